/*
 * Writes a per-user browser emulation entry for the running executable so its embedded WebBrowser
 * control picks up that mode; any registry error is swallowed and startup continues.
 */
using Microsoft.Win32;
using System;

namespace CyneRa
{
    /// <summary>
    /// IE11 emulation for WebBrowser ActiveX — HKCU, no admin needed.
    /// </summary>
    internal static class BrowserEmulation
    {
        public static void EnableIe11()
        {
            try
            {
                string exe = AppDomain.CurrentDomain.FriendlyName;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    // FriendlyName may or may not already end in ".exe", so both names are
                    // written, for example "App.exe" and "App.exe.exe".
                    key.SetValue(exe, 11001, RegistryValueKind.DWord);
                    key.SetValue(exe + ".exe", 11001, RegistryValueKind.DWord);
                }
            }
            catch { /* ignore */ }
        }
    }
}
