using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NeonPlay.Networking;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Template.Tests
{
    /// <summary>Gives each test a persistent data folder of its own; the stand-ins' state is static, so tests run one at a time.</summary>
    public abstract class TestHost : IDisposable
    {
        protected const string ApiKey = "template-api-key";

        private NadServer.Server server;
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "template-tests", Guid.NewGuid().ToString("N"));

        protected TestHost()
        {
            // This is set before any manager starts, so files the game writes land in this test's
            // own fresh folder.
            Application.persistentDataPath = DataPath;
            Directory.CreateDirectory(DataPath);
        }

        /// <summary>Sets the game going, as Unity would.</summary>
        protected static TemplateInitialiser Start()
        {
            TemplateInitialiser initialiser = new TemplateInitialiser();
            initialiser.Start();
            return initialiser;
        }

        /// <summary>Starts the game and a NAD session.</summary>
        protected static NadsManager StartSession(string apiKey)
        {
            NadsManager nadsManager = Start().AcquireManager<NadsManager>();
            nadsManager.StartSession(apiKey);
            return nadsManager;
        }

        /// <summary>Starts the NAD stand-in on a free loopback port and points the NAD url at it.</summary>
        protected NadServer.Server StartServer(string dataPath = null)
        {
            // Port 0 makes the OS pick a free port. It is read back, then released for the server
            // to bind.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            server = new NadServer.Server(port, dataPath ?? Path.Combine(AppContext.BaseDirectory, "nad-data.json"));
            // Calls to the NAD host are redirected to the local server over plain http.
            Environment.SetEnvironmentVariable(RestManager.RedirectSetting, "https://promo-api.example=http://127.0.0.1:" + port);
            return server;
        }

        /// <summary>Stops the NAD stand-in and removes the test's folder.</summary>
        public void Dispose()
        {
            // The server is null when the test never started one.
            if (server != null)
            {
                server.Dispose();
            }

            if (Directory.Exists(DataPath))
            {
                // The delete is recursive, so files written inside the folder are removed too.
                Directory.Delete(DataPath, true);
            }
        }
    }
}
