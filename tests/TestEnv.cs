using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CloudPaymentStub;
using LinklyTcpRestBridge;
using Xunit;

// Tests share environment variables, the emulated registry and one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinklyTcpRestBridge.Tests
{
    /// <summary>
    /// A folder of the test's own with a settings path, the bridge's environment variables pointed
    /// into it and at a cloud stub on a free port; all undone on Dispose.
    /// </summary>
    internal sealed class TestEnv : IDisposable
    {
        private static readonly string[] Vars = { "LINKLY_BRIDGE_LISTEN_PORT", "LINKLY_BRIDGE_AUTH_BASE_URL", "LINKLY_BRIDGE_REST_BASE_URL",
            "LINKLY_BRIDGE_TRANSACTION_LOG", "LINKLY_BRIDGE_DEBUG_LOG", "LINKLY_BRIDGE_STORE", "LINKLY_BRIDGE_SECRET" };
        public readonly string Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly int StubPort = FreePort();
        public CloudStub Stub;
        public BridgeServer Server;

        public TestEnv(bool secret = true, bool stub = true)
        {
            Directory.CreateDirectory(Dir);
            Set("LINKLY_BRIDGE_LISTEN_PORT", Port.ToString());
            Set("LINKLY_BRIDGE_AUTH_BASE_URL", "http://127.0.0.1:" + StubPort + "/");
            Set("LINKLY_BRIDGE_REST_BASE_URL", "http://127.0.0.1:" + StubPort + "/");
            Set("LINKLY_BRIDGE_TRANSACTION_LOG", Path("transaction.log"));
            Set("LINKLY_BRIDGE_DEBUG_LOG", Path("debug.log"));
            Set("LINKLY_BRIDGE_STORE", Path("transactions.json"));
            if (secret) File.WriteAllText(Path("secret"), "test-secret-0123456789abcdef");
            if (stub) StartStub();
        }

        public string ConfigPath { get { return Path("config"); } }

        public string Path(string name) { return System.IO.Path.Combine(Dir, name); }

        public string Read(string name) { return File.Exists(Path(name)) ? File.ReadAllText(Path(name)) : ""; }

        public void Set(string name, string value) { Environment.SetEnvironmentVariable(name, value); }

        public CloudStub StartStub()
        {
            if (Stub != null) Stub.Stop();
            Stub = new CloudStub(StubPort, 0);
            Stub.Start();
            return Stub;
        }

        /// <summary>Starts the console mode's server from the settings file and waits for it to listen.</summary>
        public BridgeServer StartServer()
        {
            Server = new BridgeServer(BridgeConfig.Load(ConfigPath));
            Server.RunAsync();
            return Server;
        }

        /// <summary>An M frame: merchant 00, purchase of the cents, the till reference, then analysis data.</summary>
        public static string Purchase(string txnRef, long cents, string pad = "")
        {
            return ("M?00P00" + "000000000" + cents.ToString("000000000") + "      " + txnRef.PadRight(16)).PadRight(153) + pad.Length.ToString("000") + pad;
        }

        /// <summary>Sends one till frame to the bridge and returns the content of its reply.</summary>
        public string Send(string content)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var frame = TcpFrame.Build(content);
                client.GetStream().Write(frame, 0, frame.Length);
                return TcpFrame.ReadContentAsync(client.GetStream(), CancellationToken.None).Result;
            }
        }

        public bool Accepts()
        {
            try { using (new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the UI thread's messages until the condition holds or ten seconds pass.</summary>
        public static bool Pump(Func<bool> done, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public void Dispose()
        {
            if (Server != null) Server.Stop();
            if (Stub != null) Stub.Stop();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            foreach (var name in Vars) Set(name, null);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
