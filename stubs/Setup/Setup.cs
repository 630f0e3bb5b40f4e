// Stand-in for the launcher's installer (Setup.exe, offered as Awr-Launcher-Setup-<version>.exe) that
// UpdateService.StartUpdate runs with /VERYSILENT ...: installs nothing, appends the arguments it was
// started with to Awr-Launcher-Setup-stub.log in the temp folder and exits with 0.
using System;
using System.IO;

namespace Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "Awr-Launcher-Setup-stub.log"), string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
