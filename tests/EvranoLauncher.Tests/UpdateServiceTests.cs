using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CyneRa.Tests
{
    [Collection("portal")]
    public class UpdateServiceTests
    {
        private static readonly string SetupLog = Path.Combine(Path.GetTempPath(), "Awr-Launcher-Setup-stub.log");
        /// <summary>
        /// The test expects the download to be saved here and removed once the setup has run.
        /// </summary>
        private static readonly string Download = Path.Combine(Path.GetTempPath(), "Awr-Launcher-ota", "Awr-Launcher-Setup-update.exe");
        private readonly PortalFixture _portal;

        public UpdateServiceTests(PortalFixture portal)
        {
            _portal = portal;
            foreach (string file in Directory.GetFiles(portal.ReleasesDir)) File.Delete(file);
        }

        private string Release(string version)
        {
            string file = "Awr-Launcher-Setup-" + version + ".exe";
            // Setup.exe is the stub installer copied next to the test assembly.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), Path.Combine(_portal.ReleasesDir, file));
            return file;
        }

        [Fact]
        public void UpdateIsOfferedOnlyForNewerRelease()
        {
            Release("1.0.24");
            Assert.Equal("{\"ok\":true,\"update\":false,\"version\":\"1.0.24\"}", UpdateService.CheckForUpdate(true));

            string file = Release("1.0.25");
            Assert.Equal("{\"ok\":true,\"update\":true,\"version\":\"1.0.25\",\"url\":\"" +
                ConfigurationManager.AppSettings["UpdateDirectBase"] + file + "\"}", UpdateService.CheckForUpdate(true));
        }

        [Fact]
        public void StartUpdateDownloadsRunsSetupSilentlyAndDeletesIt()
        {
            string url = "http://127.0.0.1:" + _portal.Port + "/telechargements/exes/" + Release("1.0.25");
            // The log is deleted first so the assert reads only this run's arguments.
            File.Delete(SetupLog);
            var statuses = new List<string>();

            // List.Add serves as the progress callback, so every status reported is recorded in
            // order.
            string r = UpdateService.StartUpdate(url, statuses.Add);

            Assert.Equal("{\"ok\":true,\"message\":\"Launcher de mise a jour lance.\"}", r);
            Assert.Equal("Telechargement...", statuses[0]);
            Assert.Equal("Installation...", statuses[statuses.Count - 1]);
            // The setup runs and the download is removed after StartUpdate returns, so the test
            // polls every 100 ms for up to 30 seconds.
            Stopwatch watch = Stopwatch.StartNew();
            while (File.Exists(Download) && watch.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(100);
            Assert.False(File.Exists(Download));
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS", File.ReadAllText(SetupLog).Trim());
        }

        [Fact]
        public void StartUpdateRefusesEmptyAddressAndTooSmallDownload()
        {
            // The portal serves this 1023-byte file normally, so the refusal must come from
            // UpdateService's handling of the downloaded data.
            File.WriteAllBytes(Path.Combine(_portal.ReleasesDir, "small.exe"), new byte[1023]);

            // A URL that is only a space is refused with its own error before any download.
            Assert.Equal("{\"ok\":false,\"error\":\"URL maj manquante.\"}", UpdateService.StartUpdate(" "));
            Assert.Equal("{\"ok\":false,\"error\":\"Telechargement maj impossible.\"}",
                UpdateService.StartUpdate("http://127.0.0.1:" + _portal.Port + "/telechargements/exes/small.exe"));
        }
    }
}
