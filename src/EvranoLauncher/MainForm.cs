/*
 * Builds a fixed-layout Windows Forms window for logging in to the game portal and for updating
 * the launcher, and keeps its controls in step with the static AuthService state. Each login,
 * logout, restore or refresh hands a JSON reply to ShowLogin, which enables either the login
 * fields or the logout button depending on AuthService.IsAuthenticated. When the window is first
 * shown it restores a kept session on the UI thread, then checks for updates on a thread-pool
 * thread and posts the result back with BeginInvoke. ShowUpdateCheck stores the offered address in
 * _updateUrl, and StartUpdate later reads it. Replies are read by substring search and
 * ExtractJsonString rather than by a JSON parser.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyneRa
{
    internal sealed class MainForm : Form
    {
        private readonly TextBox _identifier = new TextBox();
        private readonly TextBox _password = new TextBox();
        private readonly CheckBox _keepSession = new CheckBox();
        private readonly Button _loginButton = new Button();
        private readonly Button _logoutButton = new Button();
        private readonly Label _status = new Label();
        private readonly Label _updateStatus = new Label();
        private readonly Button _updateButton = new Button();
        /// <summary>
        /// Written only by ShowUpdateCheck, where it is null unless an update was offered, and read
        /// by StartUpdate when the update button is clicked.
        /// </summary>
        private string _updateUrl;

        public MainForm()
        {
            Text = "Evrano-Launcher " + UpdateService.LocalVersion;
            ClientSize = new Size(380, 300);

            AddLabel("Identifiant", 20);
            Place(_identifier, "", 120, 18, 230);
            AddLabel("Mot de passe", 52);
            Place(_password, "", 120, 50, 230);
            _password.UseSystemPasswordChar = true;
            Place(_keepSession, "Rester connecte", 120, 80, 230);
            Place(_loginButton, "Connexion", 120, 110, 110);
            Place(_logoutButton, "Deconnexion", 240, 110, 110);
            Place(_status, "", 20, 145, 340);
            // Must follow Place, which sets every control to a height of 24; 60 leaves room for
            // the play-blocked message that ShowLogin appends after a line break.
            _status.Height = 60;
            Place(_updateStatus, "Verification des mises a jour...", 20, 215, 340);
            Place(_updateButton, "Mettre a jour", 20, 245, 130);
            // Stays disabled until ShowUpdateCheck finds an update, so StartUpdate is not reached
            // with a null _updateUrl from the button.
            _updateButton.Enabled = false;

            _loginButton.Click += delegate { ShowLogin(AuthService.Login(_identifier.Text, _password.Text, _keepSession.Checked)); };
            // "{}" carries no error key, so after logging out ShowLogin shows no server error left
            // over from an earlier reply.
            _logoutButton.Click += delegate { AuthService.Logout(); _identifier.Text = ""; ShowLogin("{}"); };
            _updateButton.Click += delegate { StartUpdate(); };
            // The session restore waits for Shown rather than running in the constructor, so the
            // window is already on screen when its network call starts.
            Shown += delegate { OnFirstShown(); };
            // Pressing Enter in any field triggers the login button.
            AcceptButton = _loginButton;
            ShowLogin("{}");
        }

        private void AddLabel(string text, int y)
        {
            // The label sits 2 pixels below the given y, while its text box is placed 2 pixels
            // above it, for example label at 22 and box at 18 for "Identifiant".
            Place(new Label(), text, 20, y + 2, 100);
        }

        private void Place(Control control, string text, int x, int y, int width)
        {
            control.Text = text;
            control.SetBounds(x, y, width, 24);
            Controls.Add(control);
        }

        private void OnFirstShown()
        {
            // This call runs on the UI thread, so the window does not respond until the restore
            // attempt returns.
            string restored = AuthService.TryRestoreSession();
            string username = AuthService.ExtractJsonString(restored, "username");
            // The username is read even from a failed restore, so a kept session whose server was
            // unreachable still fills in the identifier; the field is overwritten from
            // AuthService.Username if the restore succeeded.
            if (username.Length > 0) _identifier.Text = username;
            ShowLogin(restored);

            // Controls may only be touched on the UI thread, so the worker passes its JSON back
            // through BeginInvoke instead of calling ShowUpdateCheck directly.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string json = UpdateService.CheckForUpdate(false);
                BeginInvoke(new Action(() => ShowUpdateCheck(json)));
            });
        }

        private void ShowLogin(string json)
        {
            bool connected = AuthService.IsAuthenticated;
            _identifier.Enabled = !connected;
            _password.Enabled = !connected;
            _keepSession.Enabled = !connected;
            _loginButton.Enabled = !connected;
            _logoutButton.Enabled = connected;
            // The password box is cleared on every refresh, whether the login succeeded or failed.
            _password.Text = "";
            if (connected)
            {
                _identifier.Text = AuthService.Username;
                _status.Text = "Connecte : " + AuthService.Username + " (GM " + AuthService.GmLevel + ")";
                if (AuthService.PlayBlocked)
                    _status.Text += "\n" + AuthService.PlayBlockedMessage;
            }
            else
            {
                // Shows the reply's error text when not connected; for the "{}" passed at start-up
                // and logout there is no error to show.
                _status.Text = AuthService.ExtractJsonString(json, "error");
            }
        }

        private void ShowUpdateCheck(string json)
        {
            // The match is exact and ordinal, so it relies on the reply writing "update":true with
            // no spaces, as in {"ok":true,"update":true,"version":"1.0.25",...}.
            bool update = json.IndexOf("\"update\":true", StringComparison.Ordinal) >= 0;
            _updateUrl = update ? AuthService.ExtractJsonString(json, "url") : null;
            _updateButton.Enabled = update;
            // Three outcomes: an update offers its version, a reply with "ok":true and no update
            // reports the launcher as current, and anything else shows the reply's error.
            if (update)
                _updateStatus.Text = "Nouvelle version disponible : " + AuthService.ExtractJsonString(json, "version");
            else if (json.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                _updateStatus.Text = "Evrano-Launcher est a jour.";
            else
                _updateStatus.Text = "Verification maj impossible : " + AuthService.ExtractJsonString(json, "error");
        }

        private void StartUpdate()
        {
            // Disabled at once so a second click cannot start a second download; nothing in this
            // class enables it again.
            _updateButton.Enabled = false;
            // The address is copied before queueing, so the worker uses the value from the time of
            // the click.
            string url = _updateUrl;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Each progress status is reported from the worker thread and posted separately to
                // the UI thread.
                string result = UpdateService.StartUpdate(url, status => BeginInvoke(new Action(() => _updateStatus.Text = status)));
                string message = AuthService.ExtractJsonString(result, "message");
                // A successful update reply carries "message", a failed one carries "error", so
                // the final status falls back to the error text.
                if (message.Length == 0) message = AuthService.ExtractJsonString(result, "error");
                BeginInvoke(new Action(() => _updateStatus.Text = message));
            });
        }
    }
}
