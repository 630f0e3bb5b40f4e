/*
 * Runs the launcher inside an AppGuard hold: if TryAcquire fails it exits at once, and otherwise
 * the finally block calls Release after the install check, the early return or the form's exit.
 */
using System;
using System.Windows.Forms;

namespace CyneRa
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            if (!AppGuard.TryAcquire()) return;
            try
            {
                if (!AppGuard.EnsureInstalledNotPortable()) return;
                BrowserEmulation.EnableIe11();
                Application.EnableVisualStyles();
                Application.Run(new MainForm());
            }
            finally
            {
                AppGuard.Release();
            }
        }
    }
}
