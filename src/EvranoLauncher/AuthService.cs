/*
 * Logs in the launcher account by POSTing a JSON body built by string concatenation to an HTTPS
 * endpoint, then scans the JSON reply with substring searches instead of a parser. A successful
 * Login fills the static fields exposed by the properties, StatusJson and TryGetCredentials, and
 * optionally saves the credentials to a per-user file encrypted with DPAPI. TryRestoreSession
 * replays the saved credentials through Login at start-up, and Logout clears both the fields and
 * the file. Public methods return small JSON strings carrying ok and authenticated flags.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CyneRa
{
    /// <summary>
    /// Compte launcher EVRANO via une API HTTPS, pas de MySQL depuis le client.
    /// </summary>
    internal static class AuthService
    {
        /// <summary>
        /// ConfigurationManager yields null when the AuthUrl setting is absent, and the built-in
        /// endpoint is used instead.
        /// </summary>
        private static readonly string AuthUrl = ConfigurationManager.AppSettings["AuthUrl"] ?? "https://game-portal.example/index.php?p=launcher-auth";

        /// <summary>
        /// Session state is written only by a successful Login and reset by Logout; _password keeps
        /// the plain password so TryGetCredentials can hand it out.
        /// </summary>
        private static int _accountId;
        private static string _username;
        private static string _password;
        private static int _gmLevel;
        private static bool _authenticated;
        private static bool _playBlocked;
        private static string _playBlockedMessage;

        public static bool IsAuthenticated { get { return _authenticated; } }
        public static string Username { get { return _username ?? ""; } }
        public static int GmLevel { get { return _gmLevel; } }
        public static int AccountId { get { return _accountId; } }
        public static bool PlayBlocked { get { return _playBlocked; } }
        public static string PlayBlockedMessage { get { return _playBlockedMessage ?? ""; } }

        /// <summary>
        /// Prefers the in-memory credentials of a live login, otherwise falls back to the saved
        /// session file. The file can succeed even when IsAuthenticated is false, for example after
        /// a restore that failed for a temporary reason. With neither source, both outs stay null
        /// and false is returned.
        /// </summary>
        public static bool TryGetCredentials(out string username, out string password)
        {
            username = null;
            password = null;
            if (_authenticated && !string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
            {
                username = _username;
                password = _password;
                return true;
            }
            string u, p;
            if (LoadSession(out u, out p))
            {
                username = u;
                password = p;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the username needs escaping; the other fields are integers or fixed literals.
        /// </summary>
        public static string StatusJson()
        {
            if (!_authenticated)
                return "{\"ok\":true,\"authenticated\":false}";
            return "{\"ok\":true,\"authenticated\":true,\"username\":\"" + Escape(_username) + "\",\"gmlevel\":" + _gmLevel + ",\"accountId\":" + _accountId +
                ",\"playBlocked\":" + (_playBlocked ? "true" : "false") + "}";
        }

        /// <summary>
        /// Validates input, posts the credentials, and treats the reply as success only if it
        /// contains the literal "ok":true. It then copies the fields into static state and saves or
        /// clears the session file. Every failure, including network exceptions, comes back as
        /// Fail's JSON rather than an exception.
        /// </summary>
        public static string Login(string username, string password, bool keepSession)
        {
            username = (username ?? "").Trim();
            password = password ?? "";
            if (username.Length == 0 || password.Length == 0)
                return Fail("Identifiant ou mot de passe manquant.");
            try
            {
                EnsureTls();
                string body = "{\"username\":\"" + Escape(username) + "\",\"password\":\"" + Escape(password) + "\"}";
                string json = HttpPostJson(AuthUrl, body);
                if (string.IsNullOrWhiteSpace(json))
                    return Fail("Connexion serveur impossible.");

                // A plain substring test: the reply must contain "ok":true exactly, with no space
                // after the colon, to count as success.
                bool ok = json.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
                if (!ok)
                {
                    string apiError = ExtractJsonString(json, "error");
                    string message = ExtractJsonString(json, "message");
                    if (string.IsNullOrEmpty(message))
                    {
                        // A server message always wins. Otherwise the error code picks a fallback
                        // text, for example error "auth_failed" without a message gives the
                        // wrong-password text. The code is passed on to Fail so TryRestoreSession
                        // can recognise it.
                        if (string.Equals(apiError, "update", StringComparison.OrdinalIgnoreCase))
                            message = "Mets a jour Evrano-Launcher.";
                        else if (string.Equals(apiError, "auth_failed", StringComparison.OrdinalIgnoreCase))
                            message = "Identifiant ou mot de passe incorrect.";
                        else
                            message = "Identifiants incorrects.";
                    }
                    return Fail(message, apiError);
                }

                string login = ExtractJsonString(json, "username");
                // The server's username is preferred over the typed one; either way it is
                // uppercased below, so "abc" is stored as "ABC".
                if (string.IsNullOrEmpty(login))
                    login = username.ToUpperInvariant();
                int gm = ExtractJsonInt(json, "gmlevel", 0);
                int aid = ExtractJsonInt(json, "account_id", 0);
                // Both the snake_case and camelCase spellings of the flag are accepted.
                bool blocked = json.IndexOf("\"play_blocked\":true", StringComparison.Ordinal) >= 0 ||
                    json.IndexOf("\"playBlocked\":true", StringComparison.Ordinal) >= 0;
                string blockedMsg = ExtractJsonString(json, "players_lock_message");
                // players_lock_message takes precedence; maintenance_message is used only when the
                // first is absent or empty.
                if (string.IsNullOrEmpty(blockedMsg))
                    blockedMsg = ExtractJsonString(json, "maintenance_message");

                // Nothing is assigned until the whole reply has been read, so a failure anywhere
                // above leaves the previous session state untouched.
                _accountId = aid;
                _username = login.ToUpperInvariant();
                _password = password;
                _gmLevel = gm;
                _authenticated = true;
                _playBlocked = blocked;
                _playBlockedMessage = blockedMsg ?? "";

                AppLog.Info("Connexion OK (API HTTPS): " + _username + " gm=" + gm);
                if (keepSession)
                    SaveSession(username, password);
                else
                    ClearSession();

                // The success reply leaves out accountId and playBlocked; StatusJson reports
                // those.
                return "{\"ok\":true,\"authenticated\":true,\"username\":\"" + Escape(_username) + "\",\"gmlevel\":" + gm + "}";
            }
            catch (Exception ex)
            {
                AppLog.Error("Login API: " + ex.Message);
                return Fail("Connexion serveur impossible.");
            }
        }

        /// <summary>
        /// Replays the saved credentials through Login with keepSession true, which rewrites the
        /// file on success. On success, "restored":true is inserted right after the authenticated
        /// flag. A wrong-password failure deletes the saved session; any other failure keeps it and
        /// returns the saved username with the error.
        /// </summary>
        public static string TryRestoreSession()
        {
            string u, p;
            if (!LoadSession(out u, out p))
                return "{\"ok\":true,\"authenticated\":false,\"restored\":false}";
            string r = Login(u, p, true);
            if (r.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0 &&
                r.IndexOf("\"authenticated\":true", StringComparison.Ordinal) >= 0)
                return r.Replace("\"authenticated\":true", "\"authenticated\":true,\"restored\":true");

            string code = ExtractJsonString(r, "code");
            string err = ExtractJsonString(r, "error");
            // Counts as a wrong password when Fail's code is "auth_failed", or when there is no
            // code and the message contains "incorrect". For example, the fallback text
            // "Identifiants incorrects." qualifies.
            bool invalidPassword = string.Equals(code, "auth_failed", StringComparison.OrdinalIgnoreCase) ||
                (string.IsNullOrEmpty(code) && err != null && err.IndexOf("incorrect", StringComparison.OrdinalIgnoreCase) >= 0);
            if (invalidPassword)
            {
                ClearSession();
                return "{\"ok\":true,\"authenticated\":false,\"restored\":false}";
            }

            AppLog.Warn("Session conservee apres echec temporaire: " + (err ?? code ?? "?"));
            return "{\"ok\":true,\"authenticated\":false,\"restored\":false,\"username\":\"" + Escape(u) + "\",\"error\":\"" + Escape(err ?? "Reconnexion impossible.") + "\"}";
        }

        /// <summary>
        /// Resets every static session field and deletes the saved file, so TryGetCredentials
        /// returns false until the next login.
        /// </summary>
        public static string Logout()
        {
            _authenticated = false;
            _username = null;
            _password = null;
            _accountId = 0;
            _gmLevel = 0;
            _playBlocked = false;
            _playBlockedMessage = null;
            ClearSession();
            AppLog.Info("Deconnexion");
            return "{\"ok\":true,\"authenticated\":false}";
        }

        /// <summary>
        /// Per-user file holding the DPAPI-protected bytes of "username\npassword".
        /// </summary>
        private static string SessionPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evrano-Launcher", "session.bin");
            }
        }

        /// <summary>
        /// CurrentUser scope means only the same Windows user can decrypt the file; a failure is
        /// only logged and the login still succeeds.
        /// </summary>
        private static void SaveSession(string username, string password)
        {
            try
            {
                string dir = Path.GetDirectoryName(SessionPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                byte[] plain = Encoding.UTF8.GetBytes(username + "\n" + password);
                byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(SessionPath, enc);
                AppLog.Info("Session conservee (DPAPI)");
            }
            catch (Exception ex)
            {
                AppLog.Warn("SaveSession: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits the decrypted text at the first newline, and everything after it is the password.
        /// For example, "abc\nx\ny" gives username "abc" and password "x\ny". A missing newline or
        /// one at position 0 returns false, as does a file that cannot be read or decrypted (for
        /// example one protected by another user).
        /// </summary>
        private static bool LoadSession(out string username, out string password)
        {
            username = null;
            password = null;
            try
            {
                if (!File.Exists(SessionPath)) return false;
                byte[] enc = File.ReadAllBytes(SessionPath);
                byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                string txt = Encoding.UTF8.GetString(plain);
                int nl = txt.IndexOf('\n');
                if (nl <= 0) return false;
                username = txt.Substring(0, nl);
                password = txt.Substring(nl + 1);
                return username.Length > 0 && password.Length > 0;
            }
            catch (Exception ex)
            {
                AppLog.Warn("LoadSession: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletion errors are swallowed, so the file may remain afterwards.
        /// </summary>
        public static void ClearSession()
        {
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Assigns rather than adds: the process-wide protocol set becomes TLS 1.2 only, and this
        /// affects every later HttpWebRequest.
        /// </summary>
        private static void EnsureTls()
        {
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Uses 20-second connect and read/write timeouts. A WebException that carries an HTTP
        /// response, such as a 401 or 500, still returns its body, so the API's JSON error reaches
        /// Login. Only failures with no response at all, such as DNS errors or timeouts, are
        /// rethrown.
        /// </summary>
        private static string HttpPostJson(string url, string jsonBody)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "Evrano-Launcher/" + UpdateService.LocalVersion;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            byte[] data = Encoding.UTF8.GetBytes(jsonBody ?? "{}");
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (var reader = new StreamReader(st ?? Stream.Null, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    using (HttpWebResponse resp = (HttpWebResponse)wex.Response)
                    using (Stream st = resp.GetResponseStream())
                    using (var reader = new StreamReader(st ?? Stream.Null, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
                throw;
            }
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of the quoted key, skips spaces and tabs
        /// after the next colon, and reads a quoted string. It returns "" when the key is absent or
        /// the value is not a string. Each backslash keeps the character after it, so
        /// {"error":"a\"b"} with key "error" yields a"b.
        /// </summary>
        internal static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i + pat.Length);
            if (i < 0) return "";
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            if (i >= json.Length || json[i] != '"') return "";
            i++;
            var sb = new StringBuilder();
            // Stops at the first unescaped quote; without one, everything to the end of the input
            // is returned.
            for (; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    sb.Append(json[i + 1]);
                    i++;
                    continue;
                }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same key lookup, then takes the run of digits and minus signs after the colon.
        /// For example, "gmlevel": 3 gives 3, while "gmlevel":"3" gives the fallback because the
        /// quote ends the run at zero length. Out-of-range values fail TryParse and also fall back.
        /// </summary>
        private static int ExtractJsonInt(string json, string key, int fallback)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return fallback;
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return fallback;
            i = json.IndexOf(':', i + pat.Length);
            if (i < 0) return fallback;
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            int start = i;
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
            if (i <= start) return fallback;
            int val;
            return int.TryParse(json.Substring(start, i - start), out val) ? val : fallback;
        }

        private static string Fail(string msg)
        {
            return Fail(msg, null);
        }

        /// <summary>
        /// Logs the refusal and adds the code only when it is non-empty; TryRestoreSession relies
        /// on that presence to tell wrong passwords from other errors.
        /// </summary>
        private static string Fail(string msg, string code)
        {
            AppLog.Warn("Login refuse: " + msg);
            if (string.IsNullOrEmpty(code))
                return "{\"ok\":false,\"authenticated\":false,\"error\":\"" + Escape(msg) + "\"}";
            return "{\"ok\":false,\"authenticated\":false,\"error\":\"" + Escape(msg) + "\",\"code\":\"" + Escape(code) + "\"}";
        }

        /// <summary>
        /// Only backslash and double quote are escaped, backslashes first so the ones added for
        /// quotes are not doubled again.
        /// </summary>
        private static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
