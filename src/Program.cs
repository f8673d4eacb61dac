/*
 * Starts the bridge as a Windows Forms app, or as a console server when the first argument is
 * "console", with a session-wide named mutex letting only one instance run. Console mode loads the
 * config, writes it out if the file is missing, and blocks until Ctrl+C stops the server. Any
 * exception goes to stderr with exit code 1.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace LinklyTcpRestBridge
{
    internal static class Program
    {
        static Mutex _singleInstance;
        static bool _ownsSingleInstance;

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                bool createdNew;
                // The creating process owns the mutex from the start, so a second launch sees
                // createdNew false and exits with 0.
                _singleInstance = new Mutex(true, @"Local\LinklyTcpRestBridge", out createdNew);
                if (!createdNew)
                {
                    MessageBox.Show("Linkly Bridge is already running.", "Linkly Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                // The finally block releases the mutex only when this is set, since releasing a
                // mutex the process does not own throws.
                _ownsSingleInstance = true;

                var consoleMode = args.Length > 0 && string.Equals(args[0], "console", StringComparison.OrdinalIgnoreCase);
                var configPath = ResolveConfigPath(args, consoleMode);
                if (!consoleMode)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new BridgeApplicationContext(configPath));
                    return 0;
                }

                var config = BridgeConfig.Load(configPath);
                if (!File.Exists(configPath)) config.Save(configPath);

                var bridge = new BridgeServer(config);
                // Cancelling keeps the process alive so Stop can end RunAsync and Main returns
                // through finally.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; bridge.Stop(); };
                bridge.RunAsync().GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
            finally
            {
                if (_singleInstance != null && _ownsSingleInstance)
                {
                    _singleInstance.ReleaseMutex();
                    _singleInstance.Dispose();
                }
            }
        }

        static string ResolveConfigPath(string[] args, bool consoleMode)
        {
            // "console a.cfg" gives a.cfg, "a.cfg" gives a.cfg, and no arguments give "config" in
            // the executable's folder.
            if (consoleMode && args.Length > 1) return args[1];
            if (!consoleMode && args.Length > 0) return args[0];
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        }
    }
}
