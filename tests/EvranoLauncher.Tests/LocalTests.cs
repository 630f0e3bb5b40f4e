/*
 * Checks three local behaviours that need no portal: version comparison in UpdateService.IsNewer,
 * the browser-emulation registry entry and AppLog output.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CyneRa.Tests
{
    public class LocalTests
    {
        /// <summary>
        /// Besides equal-length versions, the data expects "1.1" to be newer than "1.0.24", "1" not
        /// to be newer than "1.0.1", and an unreadable "abc" never to be newer.
        /// </summary>
        [Theory]
        [InlineData("1.0.25", "1.0.24", true)]
        [InlineData("1.1.0", "1.0.99", true)]
        [InlineData("2.0.0", "1.9.9", true)]
        [InlineData("1.0.23", "1.0.24", false)]
        [InlineData("1.0.99", "1.1.0", false)]
        [InlineData("0.9.9", "1.0.0", false)]
        [InlineData("1.0.24", "1.0.24", false)]
        [InlineData("1.1", "1.0.24", true)]
        [InlineData("1", "1.0.1", false)]
        [InlineData("abc", "1.0.24", false)]
        public void IsNewerComparesEachPartAsNumber(string remote, string local, bool expected)
        {
            Assert.Equal(expected, UpdateService.IsNewer(remote, local));
        }

        [Fact]
        public void EnableIe11WritesEmulationEntryForProcess()
        {
            BrowserEmulation.EnableIe11();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                // The entry is keyed by the running process's FriendlyName, which here is the test
                // host, not the launcher.
                Assert.Equal(11001, key.GetValue(AppDomain.CurrentDomain.FriendlyName));
            }
        }

        [Fact]
        public void AppLogWritesLevelAndMessageToLogFile()
        {
            // The GUID makes the message unique, so the assert cannot match a line left in the log
            // file by an earlier run.
            string message = "test " + Guid.NewGuid();
            AppLog.Warn(message);
            Assert.Contains("[WARN] " + message, File.ReadAllText(AppLog.LogPath));
        }
    }
}
