using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using RemoteHandler;
using RemoteHandlerInterface;
using ServiceManager;
using VALVATROServer;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Only Pause and Status have behaviour: Pause records the flag it got and Status returns
    /// CurrentStatus. Every other member returns false or an empty list.
    /// </summary>
    public class FakeRunSequenceHandler : IRemoteRunSequenceHandler
    {
        /// <summary>
        /// Stays null until Pause is called.
        /// </summary>
        public bool? PausedWithKeepflow;
        public RunStatus CurrentStatus = new RunStatus { TimeStamp = 42, Step = "2", RunState = "Running", Temperature = "37.0", Gas = "1" };
        public bool Pause(bool keepflow) { PausedWithKeepflow = keepflow; return true; }
        public RunStatus Status() => CurrentStatus;
        public bool StartRun() => false;
        public bool Resume() => false;
        public bool Abort() => false;
        public bool Seal() => false;
        public List<RunStatus> RunData() => new List<RunStatus>();
        public bool ClearErrors() => false;
    }

    /// <summary>
    /// Only IsExperimentOpen reports something: an open experiment at a fixed path that holds run
    /// data. The other members return false, and the out-parameter SaveExperiment sets null.
    /// </summary>
    public class FakeExperimentHandler : IRemoteExperimentHandler
    {
        public bool IsExperimentOpen(out string experimentFile, out bool containsRunData)
        {
            experimentFile = "/data/plate1.ValvatroExp";
            containsRunData = true;
            return true;
        }
        public bool IsApplicationVisible() => false;
        public bool ShowApplication() => false;
        public bool HideApplication() => false;
        public bool ExitApplication() => false;
        public bool CloseExperiment(bool save) => false;
        public bool SaveExperiment(out string experimentFile) { experimentFile = null; return false; }
        public bool SaveExperiment(string fileName) => false;
        public bool OpenExperiment(string filename) => false;
        public bool CreateExperiment(string filename, string templatename) => false;
        public bool ManualSetTemperature(string temperature) => false;
        public bool ManualSetPressureX(string pressure) => false;
        public bool ManualSetPressureY(string pressure) => false;
        public bool ManualSetGas(bool on, bool b, bool fast) => false;
        public bool ManualOpenWellGroups(string wells) => false;
    }

    /// <summary>Netsh stand-in first on PATH with a temp reservations file, the handlers registered
    /// as the client registers them, and the web server started as MainWindowViewModel starts it.</summary>
    public class ServerFixture : IDisposable
    {
        public readonly string TempDir = Path.Combine(Path.GetTempPath(), "ServerTests" + Guid.NewGuid().ToString("N"));
        public readonly FakeRunSequenceHandler Sequence = new FakeRunSequenceHandler();
        public readonly FakeExperimentHandler Experiment = new FakeExperimentHandler();
        public readonly string UrlaclFile;
        /// <summary>
        /// Set by EnsureStarted each time it starts the server.
        /// </summary>
        public int Port;
        /// <summary>
        /// Captured when the fixture is built, so Dispose can put PATH back.
        /// </summary>
        readonly string m_oldPath = Environment.GetEnvironmentVariable("PATH");

        public ServerFixture()
        {
            Directory.CreateDirectory(TempDir);
            UrlaclFile = Path.Combine(TempDir, "urlacl");
            Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", UrlaclFile);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netsh") + ":" + m_oldPath);
            RemoteDeviceMonitor.Instance().InitializeSequenceHandler(Sequence);
            RemoteDeviceMonitor.Instance().InitializeExperimentHandler(Experiment);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port. The listener is stopped at once and
        /// only the number is returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the server only when it is not running, for example after a test stopped it. Each
        /// start takes a new free port, and Port keeps the latest one.
        /// </summary>
        public void EnsureStarted()
        {
            if (!RemoteServiceManager.Instance().IsWebServiceEnable)
            {
                Port = FreePort();
                RemoteServiceManager.Instance().StartValvatroWebServer(Port.ToString());
                Assert.True(RemoteServiceManager.Instance().IsWebServiceEnable);
            }
        }

        /// <summary>
        /// Blocks until the response arrives. Routes sit under /onixserver/ on localhost at the
        /// fixture's current port.
        /// </summary>
        public HttpResponseMessage Get(string route)
        {
            EnsureStarted();
            using (var client = new HttpClient())
                return client.GetAsync($"http://localhost:{Port}/onixserver/{route}").Result;
        }

        public void Dispose()
        {
            RemoteServiceManager.Instance().StopValvatroWebServer();
            Environment.SetEnvironmentVariable("PATH", m_oldPath);
            Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", null);
            Directory.Delete(TempDir, true);
        }
    }

    public class RemoteWebServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture f;
        public RemoteWebServerTests(ServerFixture fixture) { f = fixture; }

        /// <summary>
        /// Fails the test unless the status is 200 OK, then reads the body synchronously.
        /// </summary>
        static string Body(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void Status_AnswersTheHandlersRunStatusAsJson()
        {
            // The expected JSON is built with the same serializer from the fake's status object,
            // so property order and format match.
            Assert.Equal(new JavaScriptSerializer().Serialize(f.Sequence.CurrentStatus), Body(f.Get("Status")));
        }

        [Fact]
        public void Pause_HandsKeepflowToTheSequenceHandler()
        {
            Assert.Equal("{\"IsOk\":true}", Body(f.Get("Pause?keepflow=true")));
            Assert.True(f.Sequence.PausedWithKeepflow);
        }

        [Fact]
        public void IsExperimentOpen_AnswersFileAndRunDataFlag()
        {
            // The fake's containsRunData of true is expected back as IsTemplateType true.
            Assert.Equal("{\"IsOpen\":true,\"FileName\":\"/data/plate1.ValvatroExp\",\"IsTemplateType\":true}", Body(f.Get("IsExperimentOpen")));
        }

        [Fact]
        public void UnknownRoute_IsNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, f.Get("NoSuchCommand").StatusCode);
        }

        [Fact]
        public void RegisteredPorts_AreListedAndPurgedThroughNetsh()
        {
            f.EnsureStarted();
            // Adds a reservation that is not a server port. After the purge it must still be
            // registered, and it is removed at the end.
            ConfigureAddress.AddAddressForEveryone("http://+:80/Temporary_Listen_Addresses/");
            RemoteServiceManager.Instance().StopValvatroWebServer();

            // The server's reservation is expected to stay in the netsh file after the server
            // stops, so its port is still listed.
            Assert.Contains(f.Port.ToString(), RemoteServiceManager.Instance().RegisteredPortList());
            RemoteServiceManager.Instance().PurgeWebRegistrations();
            Assert.Empty(RemoteServiceManager.Instance().RegisteredPortList());
            Assert.True(ConfigureAddress.IsAddressRegistered("http://+:80/Temporary_Listen_Addresses/"));
            ConfigureAddress.RemoveAddressForEveryone("http://+:80/Temporary_Listen_Addresses/");
        }

        [Fact]
        public void StartValvatroWebServer_FailsWhenThePortCannotBeRegistered()
        {
            RemoteServiceManager.Instance().StopValvatroWebServer();
            // A plain file stands where a folder is expected, so a reservations file beneath it
            // cannot be created. Port registration then fails, and the server must not start.
            var blocker = Path.Combine(f.TempDir, "not-a-folder");
            File.WriteAllText(blocker, "");
            Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", Path.Combine(blocker, "urlacl"));
            try
            {
                RemoteServiceManager.Instance().StartValvatroWebServer(ServerFixture.FreePort().ToString());
                Assert.False(RemoteServiceManager.Instance().IsWebServiceEnable);
            }
            finally
            {
                // Restored so later tests register ports in the fixture's own file. The server is
                // left stopped, and the next EnsureStarted starts it again.
                Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", f.UrlaclFile);
            }
        }
    }
}
