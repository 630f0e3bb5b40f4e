using System;
using System.Configuration;
using System.IO;
using GamePortal;
using Xunit;

namespace CyneRa.Tests
{
    /// <summary>Runs the stand-in stubs/GamePortal on the port that App.config names, with its own accounts and releases.</summary>
    public sealed class PortalFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "evrano-tests-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = new Uri(ConfigurationManager.AppSettings["AuthUrl"]).Port;
        private PortalServer _server;

        public PortalFixture()
        {
            // Only the releases folder is created here; the accounts file is written by the tests.
            Directory.CreateDirectory(ReleasesDir);
            Start(null);
        }

        public string AccountsPath { get { return Path.Combine(Dir, "accounts.txt"); } }
        public string ReleasesDir { get { return Path.Combine(Dir, "releases"); } }

        public void Start(string lockMessage)
        {
            // A new PortalServer is built for each start, because Stop closes its HttpListener and
            // a closed listener cannot be started again.
            _server = new PortalServer(Port, AccountsPath, ReleasesDir, lockMessage);
            _server.Start();
        }

        public void Stop()
        {
            _server.Stop();
        }

        public void Dispose()
        {
            Stop();
            // Deletes the folder recursively, including the accounts file and every copied
            // release.
            Directory.Delete(Dir, true);
        }
    }

    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture> { }
}
