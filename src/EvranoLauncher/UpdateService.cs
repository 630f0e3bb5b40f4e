/*
 * Checks a remote endpoint for a newer launcher version, then downloads and silently runs the
 * setup program, reporting every outcome as a small JSON string instead of throwing.
 * CheckForUpdate fetches the server reply, pulls the version and download fields out with a regex,
 * and compares versions with IsNewer. StartUpdate downloads the setup into a fixed temp folder,
 * launches it, and hands the process to a background worker that deletes the file after a zero
 * exit code. EnsureTls changes process-wide ServicePointManager settings before each network call.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CyneRa
{
    internal static class UpdateService
    {
        /// <summary>
        /// Holds 0 when idle and 1 while StartUpdate is running, and is changed only through
        /// Interlocked so that two concurrent calls cannot both pass the guard.
        /// </summary>
        static int _updateBusy;
        public delegate void UpdateProgressHandler(string status);

        /// <summary>
        /// Both endpoints come from appSettings, and the literal is used only when the key is
        /// absent.
        /// </summary>
        static readonly string CheckUrl = ConfigurationManager.AppSettings["UpdateCheckUrl"] ?? "https://updates.example/index.php?p=maj&app=Awr-Launcher";
        static readonly string DirectBase = ConfigurationManager.AppSettings["UpdateDirectBase"] ?? "https://updates.example/telechargements/exes/";

        /// <summary>
        /// Reads the trimmed VERSION file next to the executable on every access. It falls back to
        /// the built-in constant when the file is missing, blank or unreadable.
        /// </summary>
        public static string LocalVersion
        {
            get
            {
                try
                {
                    string vpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VERSION");
                    if (File.Exists(vpath))
                    {
                        string v = (File.ReadAllText(vpath) ?? "").Trim();
                        if (v.Length > 0) return v;
                    }
                }
                catch { }

                return "1.0.24";
            }
        }

        /// <summary>
        /// Never throws, because any exception becomes an ok:false JSON reply. The quiet flag
        /// silences the routine log lines, but the new-version line is always logged.
        /// </summary>
        public static string CheckForUpdate(bool quiet)
        {
            try
            {
                EnsureTls();
                if (!quiet) AppLog.Info("Verif maj: local=" + LocalVersion + " url=" + CheckUrl);
                string json = HttpGet(CheckUrl);

                if (String.IsNullOrWhiteSpace(json))
                {
                    if (!quiet) AppLog.Warn("Verif maj: reponse vide");
                    return "{\"ok\":false,\"error\":\"reponse vide\"}";
                }
                if (!quiet) AppLog.Info("Verif maj: reponse=" + Truncate(json, 220));

                // Only quoted string values match, so url is required while file is optional and
                // only chooses a direct link.
                string remote = ExtractJsonString(json, "version");
                string url = ExtractJsonString(json, "url");
                string file = ExtractJsonString(json, "file");
                if (string.IsNullOrEmpty(remote) || string.IsNullOrEmpty(url))
                {
                    if (!quiet) AppLog.Warn("Verif maj: JSON incomplet");
                    return "{\"ok\":false,\"error\":\"json\"}";
                }

                // Equal versions count as not newer. For example, remote "1.0.24" against local
                // "1.0.24" reports update:false.
                if (!IsNewer(remote, LocalVersion))
                {
                    if (!quiet) AppLog.Info("Verif maj: a jour (remote=" + remote + ")");
                    return "{\"ok\":true,\"update\":false,\"version\":\"" + remote + "\"}";
                }

                string dl = PreferDirectDownloadUrl(file, url);
                AppLog.Info("Verif maj: nouvelle version " + remote + " dl=" + dl);
                return "{\"ok\":true,\"update\":true,\"version\":\"" + remote + "\",\"url\":\"" + Escape(dl) + "\"}";
            }
            catch (Exception ex)
            {
                if (!quiet) AppLog.Error("Verif maj: " + ex.Message);
                return "{\"ok\":false,\"error\":\"" + Escape(ex.Message) + "\"}";
            }
        }

        public static string StartUpdate(string downloadUrl)
        {
            return StartUpdate(downloadUrl, null);
        }

        /// <summary>
        /// Returns JSON for every outcome: a missing URL, a busy guard, an already running setup, a
        /// failed download or a successful launch. The optional progress callback receives status
        /// text from the calling thread and from WebClient events.
        /// </summary>
        public static string StartUpdate(string downloadUrl, UpdateProgressHandler onProgress)
        {
            if (String.IsNullOrWhiteSpace(downloadUrl))
                return "{\"ok\":false,\"error\":\"URL maj manquante.\"}";
            // Atomically switches the flag from 0 to 1, and a second caller sees 1 and returns
            // busy without downloading.
            if (Interlocked.CompareExchange(ref _updateBusy, 1, 0) != 0)
                return "{\"ok\":true,\"busy\":true,\"message\":\"Mise a jour deja en cours.\"}";

            try
            {
                if (IsSetupAlreadyRunning())
                {
                    AppLog.Info("Maj: launcher deja en cours");
                    return "{\"ok\":true,\"busy\":true,\"message\":\"Launcher de mise a jour deja en cours.\"}";
                }

                Report(onProgress, "Telechargement...");
                EnsureTls();
                AppLog.Info("Telechargement maj: " + downloadUrl);
                // Uses a fixed temp path, so each run overwrites the previous download.
                string tmpDir = Path.Combine(Path.GetTempPath(), "Awr-Launcher-ota");
                Directory.CreateDirectory(tmpDir);
                string tmp = Path.Combine(tmpDir, "Awr-Launcher-Setup-update.exe");

                DownloadFileFast(downloadUrl, tmp, onProgress);
                // Any file under 1024 bytes is treated as a failed download and is never executed.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 1024)
                {
                    AppLog.Error("Telechargement maj echoue (fichier trop petit)");
                    return "{\"ok\":false,\"error\":\"Telechargement maj impossible.\"}";
                }

                Report(onProgress, "Installation...");
                // Passes silent-install switches to the setup and does not wait for it. The exit
                // code is checked later by the cleanup worker.
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = tmp,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS",
                    UseShellExecute = true
                });
                AppLog.Info("Launcher de mise a jour lance: " + tmp);
                ScheduleDeleteAfterSuccessfulInstall(tmp, p);
                return "{\"ok\":true,\"message\":\"Launcher de mise a jour lance.\"}";
            }
            catch (Exception ex)
            {
                AppLog.Error("StartUpdate: " + ex.Message);
                return "{\"ok\":false,\"error\":\"" + Escape(ex.Message) + "\"}";
            }
            finally
            {
                // The flag is released on every exit, including right after launch, so later calls
                // rely on IsSetupAlreadyRunning to detect the running installer.
                Interlocked.Exchange(ref _updateBusy, 0);
            }
        }

        /// <summary>
        /// Turns the asynchronous WebClient download into a blocking call by waiting on an event
        /// that the completion handler sets. It gives up after 10 minutes with a TimeoutException.
        /// </summary>
        static void DownloadFileFast(string downloadUrl, string tmp, UpdateProgressHandler onProgress)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "Awr-Launcher/" + LocalVersion;
                wc.Proxy = null;
                int lastPct = -1;
                var done = new ManualResetEvent(false);
                Exception err = null;

                wc.DownloadProgressChanged += (s, e) =>
                {
                    // WebClient raises many events with the same percentage, so only a change is
                    // passed to the callback.
                    if (e.ProgressPercentage == lastPct) return;
                    lastPct = e.ProgressPercentage;
                    Report(onProgress, "Telechargement " + e.ProgressPercentage + "%");
                };
                wc.DownloadFileCompleted += (s, e) =>
                {
                    err = e.Error;
                    done.Set();
                };

                wc.DownloadFileAsync(new Uri(downloadUrl), tmp);
                if (!done.WaitOne(TimeSpan.FromMinutes(10)))
                    throw new TimeoutException("Telechargement maj trop long");
                // Rethrows the error captured on the completion thread so that StartUpdate's catch
                // turns it into JSON.
                if (err != null) throw err;
            }
        }

        /// <summary>
        /// Accepts only a bare file name ending in .exe. For example, "Setup-2.0.exe" becomes
        /// DirectBase plus that name, while "../x.exe" or "a/b.exe" fall back to the server's url.
        /// </summary>
        static string PreferDirectDownloadUrl(string file, string fallbackUrl)
        {
            if (string.IsNullOrWhiteSpace(file)) return fallbackUrl;
            string name = file.Trim();
            // nom de fichier seulement, pas de chemin
            if (name.IndexOf("..", StringComparison.Ordinal) >= 0) return fallbackUrl;
            if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) return fallbackUrl;
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return fallbackUrl;
            return DirectBase + name;
        }

        /// <summary>
        /// Exceptions from the callback are swallowed so that a UI error cannot abort the download
        /// or the install.
        /// </summary>
        static void Report(UpdateProgressHandler onProgress, string status)
        {
            try
            {
                if (onProgress != null) onProgress(status);
            }
            catch { }
        }

        /// <summary>
        /// Matches any process whose name contains the setup prefix, and the contains test already
        /// covers the StartsWith case. An error during enumeration yields false. Each Process
        /// object is disposed whether it matches or not.
        /// </summary>
        static bool IsSetupAlreadyRunning()
        {
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        string name = p.ProcessName ?? "";
                        // Pas notre processus principal Awr-Launcher (celui du lanceur de jeu)
                        if (name.StartsWith("Awr-Launcher-Setup", StringComparison.OrdinalIgnoreCase) ||
                            name.IndexOf("Awr-Launcher-Setup", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    catch { }
                    finally
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Supprime le setup seulement si process terminé avec ExitCode 0.
        /// </summary>
        static void ScheduleDeleteAfterSuccessfulInstall(string setupPath, Process proc)
        {
            // Runs on the thread pool so that StartUpdate can return while the installer is still
            // running.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (proc == null) return;
                    try
                    {
                        // Waits up to 15 minutes and leaves the file in place on timeout. If the
                        // wait itself throws, the code still tries to read the exit code.
                        if (!proc.WaitForExit(15 * 60 * 1000))
                        {
                            AppLog.Warn("Launcher maj toujours actif apres 15 min");
                            return;
                        }
                    }
                    catch { }

                    // Stays -1 when ExitCode cannot be read, which counts as failure and keeps the
                    // file.
                    int exit = -1;
                    try { exit = proc.ExitCode; } catch { }
                    try { proc.Dispose(); } catch { }

                    if (exit != 0)
                    {
                        AppLog.Warn("Launcher maj exit=" + exit);
                        return;
                    }
                    // Tries up to 10 times with 500 ms between attempts, about 5 seconds, in case
                    // the setup file is still locked after exit. A file that is already gone ends
                    // the loop.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            if (!File.Exists(setupPath)) return;
                            File.Delete(setupPath);
                            AppLog.Info("Setup maj supprime apres succes");
                            return;
                        }
                        catch { Thread.Sleep(500); }
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Nettoyage setup maj: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Compares the major, minor and patch numbers in order. For example, "1.2" against
        /// "1.0.24" parses to [1,2,0] and [1,0,24]; the first parts tie, then 2 &gt; 0 returns
        /// true.
        /// </summary>
        public static bool IsNewer(string remote, string local)
        {
            int[] r = ParseVer(remote);
            int[] l = ParseVer(local);
            for (int i = 0; i < 3; i++)
            {
                if (r[i] > l[i]) return true;
                if (r[i] < l[i]) return false;
            }
            return false;
        }

        /// <summary>
        /// Always returns three numbers. Missing or non-numeric parts become 0, so "1.x.3" gives
        /// [1,0,3] and extra parts after the third are ignored.
        /// </summary>
        static int[] ParseVer(string v)
        {
            int[] o = new int[3];
            if (String.IsNullOrWhiteSpace(v)) return o;
            string[] parts = v.Trim().Split('.');
            for (int i = 0; i < 3 && i < parts.Length; i++)
            {
                int n;
                int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                o[i] = n;
            }
            return o;
        }

        /// <summary>
        /// Tries the combined protocol set first and falls back to Tls12 alone if that assignment
        /// is rejected. These are global settings that affect every request in the process.
        /// </summary>
        static void EnsureTls()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            ServicePointManager.Expect100Continue = false;
            // Raises the limit to at least 16 and never lowers a larger existing value.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }

        /// <summary>
        /// Uses 8-second connect and read timeouts. A non-success HTTP status makes GetResponse
        /// throw, and CheckForUpdate catches it.
        /// </summary>
        static string HttpGet(string url)
        {
            EnsureTls();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.Proxy = null;
            req.UserAgent = "Awr-Launcher/" + LocalVersion;
            req.Accept = "application/json,text/plain,*/*";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        static string ExtractJsonString(string json, string key)
        {
            // Captures the first non-empty quoted value for the key, ignoring case. Numbers, nulls
            // and empty strings do not match and give null.
            var m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, which is enough for the messages embedded in
        /// the JSON replies here.
        /// </summary>
        static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Cuts to n characters and appends an ellipsis. For example, Truncate("abcdef", 3) gives
        /// "abc...".
        /// </summary>
        static string Truncate(string s, int n)
        {
            if (s == null) return "";
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }
}
