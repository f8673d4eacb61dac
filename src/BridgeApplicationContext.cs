/*
 * Runs a tray-icon application that loads and saves a configuration file and starts or stops a
 * background BridgeServer from either the tray menu or a settings window. It also opens a progress
 * window for each payment session the server reports. A hidden Control created on the constructing
 * thread is the marshaling point: server events, balloon messages and payment windows reach the UI
 * through its BeginInvoke. The fields _server and _serverTask together define the running state
 * read by IsRunning, and StopBridge clears both. Manual test transactions and pairing run on
 * thread-pool tasks, each with its own freshly loaded config and logger.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LinklyTcpRestBridge
{
    /// <summary>
    /// Carries one session's id, request dictionary and result to the payment handlers; the setters
    /// are private, so the values are fixed once the constructor has run.
    /// </summary>
    internal sealed class PaymentProgressEventArgs : EventArgs
    {
        public string SessionId { get; private set; }
        public Dictionary<string, object> Request { get; private set; }
        public ApiResult Result { get; private set; }

        public PaymentProgressEventArgs(string sessionId, Dictionary<string, object> request, ApiResult result)
        {
            SessionId = sessionId;
            Request = request;
            Result = result;
        }
    }

    internal sealed class BridgeApplicationContext : ApplicationContext
    {
        private readonly string _configPath;
        /// <summary>
        /// Never shown, and used only as a BeginInvoke target, so callbacks from background threads
        /// run on the thread that built this context.
        /// </summary>
        private readonly Control _uiInvoker;
        private readonly NotifyIcon _tray;
        private BridgeConfig _config;
        private BridgeServer _server;
        private Task _serverTask;
        private SettingsForm _settingsForm;
        /// <summary>
        /// Maps session ids to open progress windows; entries are added and removed only inside
        /// UI-thread callbacks, and a second start for the same id overwrites the stored entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, PaymentProgressForm> _paymentForms = new ConcurrentDictionary<string, PaymentProgressForm>();

        public BridgeApplicationContext(string configPath)
        {
            _configPath = configPath;
            _uiInvoker = new Control();
            // Reading Handle forces the window handle to exist now, because BeginInvoke on a
            // control without a handle throws; every later marshaled call depends on this line.
            _ = _uiInvoker.Handle;

            // Loading without requiring a secret lets the app open before pairing has produced
            // one; the immediate Save rewrites the file from the loaded values.
            _config = BridgeConfig.Load(_configPath, requireSecret: false);
            _config.Save(_configPath);

            _tray = new NotifyIcon();
            _tray.Icon = SystemIcons.Application;
            _tray.Text = "Linkly TCP/REST Bridge";
            _tray.Visible = true;
            _tray.ContextMenuStrip = BuildMenu();
            _tray.DoubleClick += (s, e) => ShowSettings();

            // With StartMinimized set, the listener starts and no window opens; otherwise only the
            // settings window appears and the listener waits for a Start request.
            if (_config.StartMinimized)
            {
                StartBridge();
            }
            else
            {
                ShowSettings();
            }
        }

        private ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Settings", null, (s, e) => ShowSettings());
            menu.Items.Add("Start Listener", null, (s, e) => StartBridge());
            menu.Items.Add("Stop Listener", null, (s, e) => StopBridge());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitThread());
            return menu;
        }

        private void ShowSettings()
        {
            // One settings form is reused; a new one, with fresh subscriptions, is built only when
            // none exists or the previous one was disposed.
            if (_settingsForm == null || _settingsForm.IsDisposed)
            {
                _settingsForm = new SettingsForm(_config, IsRunning, StartupManager.IsEnabled());
                _settingsForm.SaveRequested += SaveSettings;
                _settingsForm.StartRequested += (s, e) => StartBridge();
                _settingsForm.StopRequested += (s, e) => StopBridge();
                _settingsForm.TestTransactionRequested += (s, e) => RunCloudTest("P");
                _settingsForm.TestRefundRequested += (s, e) => RunCloudTest("R");
                _settingsForm.PairSecretRequested += (s, e) => ShowPairing();
                _settingsForm.ViewLogsRequested += (s, e) => ShowLogs();
                _settingsForm.ExitRequested += (s, e) => ExitThread();
                _settingsForm.FormClosing += (s, e) =>
                {
                    // A user close only hides the form, so the same instance and its handlers
                    // survive; other close reasons, such as application exit, are not cancelled.
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;
                        _settingsForm.Hide();
                    }
                };
            }

            // Refreshed on every show because the listener may have started or stopped while the
            // form was hidden.
            _settingsForm.SetRunning(IsRunning);
            _settingsForm.Show();
            _settingsForm.WindowState = FormWindowState.Normal;
            _settingsForm.Activate();
        }

        private void SaveSettings(object sender, SettingsSavedEventArgs e)
        {
            // The old server is stopped before _config is replaced, so it never runs alongside the
            // new settings. Reloading after the save makes _config the copy read back from disk
            // rather than the form's object.
            bool wasRunning = IsRunning;
            if (wasRunning) StopBridge();

            _config = e.Config;
            _config.Save(_configPath);
            StartupManager.SetEnabled(e.AutoStart, _configPath);
            _config = BridgeConfig.Load(_configPath, requireSecret: false);

            if (wasRunning) StartBridge();
            _settingsForm.SetRunning(IsRunning);
            ShowBalloon("Settings saved", wasRunning ? "The listener was restarted with the new settings." : "The new settings will be used when the listener starts.");
        }

        private void StartBridge()
        {
            // This guard keeps a second server from being created while one is running; a missing
            // secret returns before any server exists.
            if (IsRunning) return;

            if (string.IsNullOrWhiteSpace(_config.Secret))
            {
                ShowBalloon("Missing Linkly secret", "Make sure a secret file exists next to the exe.");
                ShowSettings();
                return;
            }

            try
            {
                _server = new BridgeServer(_config);
                _server.Log += text => ShowBalloon("Linkly Bridge", text);
                _server.PaymentStarted += OnPaymentStarted;
                _server.PaymentCompleted += OnPaymentCompleted;
                // The continuation runs off the UI thread whenever the server task ends, whether
                // it completed or faulted; it reports the innermost exception message and marshals
                // the form update through BeginInvoke.
                _serverTask = Task.Run(() => _server.RunAsync());
                _serverTask.ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        ShowBalloon("Listener stopped", t.Exception.GetBaseException().Message);
                    }

                    if (_settingsForm != null && !_settingsForm.IsDisposed)
                    {
                        _settingsForm.BeginInvoke(new Action(() => _settingsForm.SetRunning(IsRunning)));
                    }
                });
                // Set to true directly because the task was just started and has had no chance to
                // complete.
                if (_settingsForm != null && !_settingsForm.IsDisposed) _settingsForm.SetRunning(true);
                ShowBalloon("Listener started", _config.ListenAddress + ":" + _config.ListenPort);
            }
            catch (Exception ex)
            {
                ShowBalloon("Start failed", ex.Message);
            }
        }

        /// <summary>
        /// With no server it only clears the fields and still posts the stopped balloon;
        /// ExitThreadCore also relies on this.
        /// </summary>
        private void StopBridge()
        {
            if (_server != null) _server.Stop();
            _server = null;
            _serverTask = null;
            if (_settingsForm != null && !_settingsForm.IsDisposed) _settingsForm.SetRunning(false);
            ShowBalloon("Listener stopped", "Linkly Bridge is no longer accepting POS connections.");
        }

        private void OnPaymentStarted(PaymentProgressEventArgs e)
        {
            // Server events can arrive on any thread, so window creation is posted to the UI
            // thread; a cancel click updates the status at once, sends the cancel on the thread
            // pool and posts the outcome back through the form.
            if (_uiInvoker.IsDisposed) return;
            _uiInvoker.BeginInvoke(new Action(() =>
            {
                var form = new PaymentProgressForm(e);
                form.CancelRequested += (s, ev) =>
                {
                    form.SetStatus("Sending cancel...");
                    Task.Run(async () =>
                    {
                        try
                        {
                            if (_server != null)
                            {
                                await _server.CancelSessionAsync(e.SessionId).ConfigureAwait(false);
                            }
                            form.BeginInvoke(new Action(() => form.SetStatus("Cancel sent.")));
                        }
                        catch (Exception ex)
                        {
                            form.BeginInvoke(new Action(() => form.SetStatus("Cancel failed: " + ex.Message)));
                        }
                    });
                };
                _paymentForms[e.SessionId] = form;
                form.Show();
                form.BringToFront();
                form.Activate();
            }));
        }

        private void OnPaymentCompleted(PaymentProgressEventArgs e)
        {
            if (_uiInvoker.IsDisposed) return;
            _uiInvoker.BeginInvoke(new Action(() =>
            {
                PaymentProgressForm form;
                // TryRemove takes the entry out, so a session's result is delivered at most once;
                // if no window was registered or it was already disposed, the result is not shown.
                if (_paymentForms.TryRemove(e.SessionId, out form) && !form.IsDisposed)
                {
                    form.Complete(e.Result);
                }
            }));
        }

        private void RunCloudTest(string txnType)
        {
            // A fresh load from disk is used rather than _config, so the test runs with whatever
            // settings are currently saved.
            var cfg = BridgeConfig.Load(_configPath, requireSecret: false);
            if (string.IsNullOrWhiteSpace(cfg.Secret))
            {
                ShowBalloon("Missing Linkly secret", "Make sure a secret file exists next to the exe.");
                return;
            }

            Task.Run(async () =>
            {
                var logger = new DebugLogger(cfg);
                try
                {
                    var client = new LinklyRestClient(cfg, logger);
                    var tx = new TransactionLogger(cfg);
                    // The log line calls this a $1 test, so the 100 passed here is the amount in
                    // cents.
                    var req = TcpMapper.ToManualTestTransaction(txnType, 100);
                    logger.Write("MANUAL TEST", (txnType == "R" ? "Refund" : "Transaction") + " $1 started");
                    var result = await client.PostAsync("transaction", req, null).ConfigureAwait(false);
                    // The request and response go to the transaction log under "MANUAL", and the
                    // status plus the body, with null treated as empty, go to the debug log.
                    tx.Write("MANUAL", req, result);
                    logger.Write("MANUAL TEST RESULT", "HTTP " + result.StatusCode + " success=" + result.HttpSuccess + Environment.NewLine + (result.Body ?? ""));
                    ShowBalloon("Test complete", (txnType == "R" ? "Refund" : "Transaction") + " HTTP " + result.StatusCode);
                }
                catch (Exception ex)
                {
                    logger.Write("MANUAL TEST ERROR", ex.ToString());
                    ShowBalloon("Test failed", ex.Message);
                }
            });
        }

        private void ShowPairing()
        {
            using (var form = new PairingForm())
            {
                // The dialog is modal on the UI thread; the pairing call itself runs on the thread
                // pool so the UI stays responsive while it waits.
                if (form.ShowDialog() != DialogResult.OK) return;
                var cfg = BridgeConfig.Load(_configPath, requireSecret: false);
                Task.Run(async () =>
                {
                    var logger = new DebugLogger(cfg);
                    try
                    {
                        var client = new LinklyRestClient(cfg, logger);
                        string secret = await client.PairAsync(form.Username, form.Password, form.PairCode).ConfigureAwait(false);
                        // The secret is written through the loaded config, then _config is
                        // reloaded so a later StartBridge sees the new secret.
                        cfg.SaveSecret(secret);
                        _config = BridgeConfig.Load(_configPath, requireSecret: false);
                        logger.Write("PAIRING", "Pairing secret saved to " + _config.SecretFilePath);
                        if (_settingsForm != null && !_settingsForm.IsDisposed)
                        {
                            _settingsForm.BeginInvoke(new Action(() =>
                            {
                                _settingsForm.Reload(_config, StartupManager.IsEnabled());
                                MessageBox.Show("Pairing complete. Secret saved.", "Linkly Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("PAIRING ERROR", ex.ToString());
                        MessageBox.Show(ex.Message, "Pairing failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });
            }
        }

        private void ShowLogs()
        {
            var viewer = new LogViewerForm(_config);
            viewer.Show();
        }

        private bool IsRunning
        {
            // Running means a server exists and its task is either not yet assigned or not
            // finished; for example, after RunAsync faults, _server is still set but the completed
            // task makes this false.
            get { return _server != null && (_serverTask == null || !_serverTask.IsCompleted); }
        }

        private void ShowBalloon(string title, string text)
        {
            // Callable from any thread; once the marshaling control is disposed, messages are
            // silently dropped.
            if (_uiInvoker.IsDisposed) return;
            _uiInvoker.BeginInvoke(new Action(() => ShowBalloonDirect(title, text)));
        }
        
        private void ShowBalloonDirect(string title, string text)
        {
            // Empty text shows nothing, and longer text is cut to 180 characters, so a
            // 250-character exception message shows only its first 180; the balloon is requested
            // for 1500 ms.
            if (string.IsNullOrWhiteSpace(text)) return;
            if (text.Length > 180) text = text.Substring(0, 180);
            _tray.BalloonTipTitle = title;
            _tray.BalloonTipText  = text;
            _tray.ShowBalloonTip(1500);
        }

        protected override void ExitThreadCore()
        {
            // The listener is stopped first. Disposing the marshaling control then turns later
            // ShowBalloon and server callbacks into no-ops, and the icon is hidden before disposal
            // so it does not remain in the tray.
            StopBridge();
            if (_uiInvoker != null && !_uiInvoker.IsDisposed) _uiInvoker.Dispose();
            _tray.Visible = false;
            _tray.Dispose();
            base.ExitThreadCore();
        }

    }
}
