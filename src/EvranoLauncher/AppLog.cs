/*
 * Appends timestamped, level-tagged lines to one UTF-8 log file under the user's local application
 * data, falling back to the temp folder if that directory cannot be created. The path is resolved
 * lazily and cached, writes are serialised with a lock, and any failure is swallowed so logging
 * never throws into callers.
 */
using System;
using System.IO;
using System.Text;

namespace CyneRa
{
    internal static class AppLog
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until the first LogPath read; afterwards the same path is reused for the rest of
        /// the process.
        /// </summary>
        private static string _path;

        public static string LogPath
        {
            get
            {
                if (_path != null) return _path;
                try
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Evrano-Launcher", "logs");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "evrano-launcher.log");
                }
                catch { _path = Path.Combine(Path.GetTempPath(), "evrano-launcher.log"); }
                return _path;
            }
        }

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            try
            {
                // Local time to the second, then the level in brackets; a null message is written
                // as an empty string rather than failing.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + (message ?? "") + Environment.NewLine;
                lock (Gate)
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
            catch { /* ignore */ }
        }
    }
}
