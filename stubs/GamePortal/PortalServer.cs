// Stand-in for the game portal's launcher API (index.php?p=launcher-auth) and for the launcher's
// update server (index.php?p=maj, telechargements/exes/). Not the real servers: an HttpListener on
// 127.0.0.1 that checks logins against an accounts file and offers the newest setup in a releases folder.
// Usage: mono GamePortal.exe [port=8787] [accounts=accounts.txt] [releases=releases] [lock message]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CyneRa;

namespace GamePortal
{
    public sealed class PortalServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;
        private readonly string _accountsPath;
        private readonly string _releasesDir;
        private readonly string _lockMessage;

        public PortalServer(int port, string accountsPath, string releasesDir, string lockMessage)
        {
            _port = port;
            _accountsPath = accountsPath;
            _releasesDir = releasesDir;
            _lockMessage = lockMessage;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            var server = new PortalServer(port,
                args.Length > 1 ? args[1] : "accounts.txt",
                args.Length > 2 ? args[2] : "releases",
                args.Length > 3 ? args[3] : null);
            server.Start();
            Console.WriteLine("GamePortal stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C to stop)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                try { ctx.Response.Close(); } catch { /* ignore */ }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string page = req.QueryString["p"];
            if (req.HttpMethod == "POST" && page == "launcher-auth")
            {
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    WriteJson(ctx, Login(reader.ReadToEnd()));
            }
            else if (req.HttpMethod == "GET" && page == "maj")
                WriteJson(ctx, NewestRelease());
            else if (req.HttpMethod == "GET" && req.Url.AbsolutePath.StartsWith("/telechargements/exes/", StringComparison.Ordinal))
                WriteFile(ctx, Path.Combine(_releasesDir, Path.GetFileName(req.Url.AbsolutePath)));
            else
                ctx.Response.StatusCode = 404;
        }

        /// <summary>accounts file: one account a line, "username,password,gmlevel,account_id".</summary>
        private string Login(string body)
        {
            string username = AuthService.ExtractJsonString(body, "username");
            string password = AuthService.ExtractJsonString(body, "password");
            foreach (string line in File.ReadAllLines(_accountsPath))
            {
                string[] f = line.Split(',');
                if (f.Length != 4 || !string.Equals(f[0].Trim(), username, StringComparison.OrdinalIgnoreCase) || f[1] != password)
                    continue;
                string json = "{\"ok\":true,\"username\":\"" + Escape(f[0].Trim().ToUpperInvariant()) + "\",\"gmlevel\":" + int.Parse(f[2]) +
                    ",\"account_id\":" + int.Parse(f[3]);
                if (_lockMessage != null)
                    json += ",\"play_blocked\":true,\"players_lock_message\":\"" + Escape(_lockMessage) + "\"";
                return json + "}";
            }
            return "{\"ok\":false,\"error\":\"auth_failed\"}";
        }

        private string NewestRelease()
        {
            string file = null, version = null;
            foreach (string path in Directory.GetFiles(_releasesDir, "Awr-Launcher-Setup-*.exe"))
            {
                Match m = Regex.Match(Path.GetFileName(path), @"^Awr-Launcher-Setup-(\d+\.\d+\.\d+)\.exe$");
                if (m.Success && (version == null || UpdateService.IsNewer(m.Groups[1].Value, version)))
                {
                    version = m.Groups[1].Value;
                    file = m.Value;
                }
            }
            if (file == null)
                return "{\"ok\":false,\"error\":\"aucune version\"}";
            return "{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1:" + _port + "/telechargements/exes/" + file + "\",\"file\":\"" + file + "\"}";
        }

        private static void WriteJson(HttpListenerContext ctx, string json)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            Write(ctx, Encoding.UTF8.GetBytes(json));
        }

        private static void WriteFile(HttpListenerContext ctx, string path)
        {
            if (!File.Exists(path))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.ContentType = "application/octet-stream";
            Write(ctx, File.ReadAllBytes(path));
        }

        private static void Write(HttpListenerContext ctx, byte[] data)
        {
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
