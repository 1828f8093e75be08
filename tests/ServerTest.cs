/*
 * Gives each test a new temporary storage directory and a backup server on its own loopback port,
 * then sets up the static CommunicationService against that server. Tests may start more servers
 * through StartServer. Dispose stops every one of them, then deletes the storage. The assembly
 * runs tests one at a time because the service is set up through a static call that every test
 * shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BAWebService2Server;
using DalnoVan.Service.Communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalnoVan.Service.Communication.Tests
{
    /// <summary>
    /// Starts a 4.2 server stand-in on a free loopback port for each test and points the static
    /// services at it, signed in as alice.
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        protected readonly string storage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<BackupServer> servers = new List<BackupServer>();
        protected readonly BackupServer server;
        protected readonly string url;

        protected ServerTest()
        {
            // The server starts first because its url is needed for the call below.
            server = StartServer("4.2.0.0", out url);
            CommunicationService.InitCommunicationService("alice", "secret", 10000, url, storage, false);
        }

        protected BackupServer StartServer(string version, out string serverUrl)
        {
            serverUrl = FreeUrl();
            BackupServer started = new BackupServer(serverUrl, version, storage, "Installer:SERVICE_PASSWORD_PLACEHOLDER", "alice:secret");
            // Recording each server lets Dispose stop servers that tests start later too.
            servers.Add(started);
            return started;
        }

        protected static string FreeUrl()
        {
            // Port 0 asks the operating system for an unused port. The probe stops so that the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Waits up to 30 s for a journal line containing the text, for calls made on a thread.
        /// </summary>
        protected static string WaitFor(BackupServer journalServer, string text)
        {
            // 300 tries of 100 ms each give the 30 s limit. The first matching line wins.
            for (int i = 0; i < 300; i++)
            {
                string line = journalServer.Journal.FirstOrDefault(l => l.Contains(text));
                if (line != null)
                {
                    return line;
                }
                Thread.Sleep(100);
            }
            // Null means no matching line appeared in time.
            return null;
        }

        public void Dispose()
        {
            servers.ForEach(s => s.Dispose());
            if (Directory.Exists(storage))
            {
                Directory.Delete(storage, true);
            }
        }
    }
}
