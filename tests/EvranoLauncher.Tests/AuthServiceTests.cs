using System;
using System.IO;
using Xunit;

namespace CyneRa.Tests
{
    /// <summary>
    /// Sharing the "portal" collection gives these tests and UpdateServiceTests one PortalFixture,
    /// and xUnit does not run tests of one collection in parallel, so stopping the server cannot
    /// disturb another test.
    /// </summary>
    [Collection("portal")]
    public class AuthServiceTests
    {
        private static readonly string SessionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrano-Launcher", "session.bin");
        private readonly PortalFixture _portal;

        public AuthServiceTests(PortalFixture portal)
        {
            _portal = portal;
            // Fields are username, password, gmlevel and account_id, so this account has GM level
            // 3 and id 42.
            File.WriteAllText(portal.AccountsPath, "alice,secret,3,42\n");
            // AuthService state is static, so the previous test's login and kept session have to
            // be cleared here.
            AuthService.Logout();
        }

        [Fact]
        public void GoodPairLogsInWithAccountDetails()
        {
            // The portal compares the trimmed name in the file with the username it receives, so "
            // alice " only succeeds if the identifier is trimmed before sending; the upper-case
            // "ALICE" comes from the portal's reply.
            string r = AuthService.Login(" alice ", "secret", false);

            Assert.Contains("\"ok\":true", r);
            Assert.True(AuthService.IsAuthenticated);
            Assert.Equal("ALICE", AuthService.Username);
            Assert.Equal(3, AuthService.GmLevel);
            Assert.Equal(42, AuthService.AccountId);
            Assert.False(AuthService.PlayBlocked);
            // The expected StatusJson is matched exactly, so its field order and key names are
            // fixed.
            Assert.Equal("{\"ok\":true,\"authenticated\":true,\"username\":\"ALICE\",\"gmlevel\":3,\"accountId\":42,\"playBlocked\":false}",
                AuthService.StatusJson());
            string user, password;
            // Credentials stay readable in memory after a login even when the session is not kept.
            Assert.True(AuthService.TryGetCredentials(out user, out password));
            Assert.Equal("ALICE", user);
            Assert.Equal("secret", password);
            // A login with keepSession false must not write the session file.
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithAuthFailed()
        {
            string r = AuthService.Login("alice", "wrong", true);

            // The portal's auth_failed code must come back as code and as a readable French error,
            // and no session file may be written even though keepSession is true.
            Assert.Equal("{\"ok\":false,\"authenticated\":false,\"error\":\"Identifiant ou mot de passe incorrect.\",\"code\":\"auth_failed\"}", r);
            Assert.False(AuthService.IsAuthenticated);
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void EmptyFieldIsRefusedBeforeRequestAndStoppedServerIsReported()
        {
            // With the server stopped, a request would give "Connexion serveur impossible.", so
            // the missing-field message in the first two asserts shows that those logins are
            // refused before any request is sent.
            _portal.Stop();
            try
            {
                Assert.Contains("Identifiant ou mot de passe manquant.", AuthService.Login("alice", "", false));
                Assert.Contains("Identifiant ou mot de passe manquant.", AuthService.Login("  ", "secret", false));
                Assert.Contains("Connexion serveur impossible.", AuthService.Login("alice", "secret", false));
                Assert.False(AuthService.IsAuthenticated);
            }
            finally { _portal.Start(null); }
        }

        [Fact]
        public void LockMessageReachesPlayBlocked()
        {
            _portal.Stop();
            // With a lock message, the portal adds play_blocked and players_lock_message to each
            // successful login.
            _portal.Start("Serveur en maintenance");
            try
            {
                AuthService.Login("alice", "secret", false);

                Assert.True(AuthService.PlayBlocked);
                Assert.Equal("Serveur en maintenance", AuthService.PlayBlockedMessage);
                Assert.Contains("\"playBlocked\":true", AuthService.StatusJson());
            }
            finally
            {
                _portal.Stop();
                // Restarted without a lock message so later tests get ordinary logins.
                _portal.Start(null);
            }
        }

        [Fact]
        public void KeptSessionIsRestored()
        {
            AuthService.Login("alice", "secret", true);
            Assert.True(File.Exists(SessionFile));

            string r = AuthService.TryRestoreSession();

            Assert.Contains("\"restored\":true", r);
            Assert.Equal("ALICE", AuthService.Username);
        }

        [Fact]
        public void ChangedPasswordClearsKeptSession()
        {
            AuthService.Login("alice", "secret", true);
            // Changing the password in the accounts file makes the restore attempt fail at the
            // portal.
            File.WriteAllText(_portal.AccountsPath, "alice,changed,3,42\n");

            string r = AuthService.TryRestoreSession();

            Assert.Contains("\"restored\":false", r);
            // A refused restore must delete the kept session.
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void StoppedServerKeepsSessionAndReturnsUsername()
        {
            AuthService.Login("alice", "secret", true);
            _portal.Stop();
            try
            {
                string r = AuthService.TryRestoreSession();

                // An unreachable server is not treated as a refusal: the file stays, and the reply
                // carries the lower-case "alice" given to Login rather than the "ALICE" the portal
                // returned.
                Assert.Contains("\"restored\":false,\"username\":\"alice\",\"error\":\"Connexion serveur impossible.\"", r);
                Assert.True(File.Exists(SessionFile));
            }
            finally { _portal.Start(null); }
        }

        [Fact]
        public void LogoutClearsStateAndKeptSession()
        {
            AuthService.Login("alice", "secret", true);

            AuthService.Logout();

            Assert.False(AuthService.IsAuthenticated);
            Assert.Equal("", AuthService.Username);
            Assert.Equal(0, AuthService.AccountId);
            // Logout must also remove a kept session, not only clear the in-memory state.
            Assert.False(File.Exists(SessionFile));
            string user, password;
            Assert.False(AuthService.TryGetCredentials(out user, out password));
        }
    }
}
