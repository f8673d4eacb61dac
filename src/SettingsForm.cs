/*
 * Windows Forms dialogs for the bridge's desktop side, none of which acts on settings or payments
 * itself; each raises events or exposes results for a host to handle. SettingsForm loads a
 * BridgeConfig into its controls, and on save builds a fresh BridgeConfig from them and hands it
 * out through SaveRequested. The host must call SetRunning after it starts or stops listening,
 * because that flag decides what the Start/Stop button does. PairingForm is a modal dialog whose
 * trimmed inputs are read after it closes. LogViewerForm polls two log files once a second, and
 * PaymentProgressForm shows one request's amounts until Complete closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LinklyTcpRestBridge {
    /// <summary>
    /// Settings window laid out with absolute pixel coordinates; every button only raises an event,
    /// and the start and test buttons save first, so subscribers see the current fields before
    /// acting.
    /// </summary>
    internal sealed class SettingsForm : Form {
        private readonly NumericUpDown _port = new NumericUpDown();
        private readonly TextBox _address = new TextBox();
        private readonly ComboBox _environment = new ComboBox();
        private readonly TextBox _secretStatus = new TextBox();
        private readonly TextBox _posName = new TextBox();
        private readonly TextBox _posVersion = new TextBox();
        private readonly TextBox _posId = new TextBox();
        private readonly TextBox _posVendorId = new TextBox();
        private readonly CheckBox _autoStart = new CheckBox();
        private readonly CheckBox _startMinimized = new CheckBox();
        private readonly CheckBox _debugMode = new CheckBox();
        private readonly CheckBox _transactionLogEnabled = new CheckBox();
        private readonly Label _status = new Label();
        private readonly Button _startStop = new Button();
        /// <summary>
        /// Mirrors the host's listening state; it changes only through SetRunning and is never
        /// inferred from button clicks.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Raised synchronously from Save, which also runs before Start, Transaction $1 and Refund
        /// $1, so this event always fires before those requests.
        /// </summary>
        public event EventHandler<SettingsSavedEventArgs> SaveRequested;
        public event EventHandler StartRequested;
        public event EventHandler StopRequested;
        public event EventHandler TestTransactionRequested;
        public event EventHandler TestRefundRequested;
        public event EventHandler PairSecretRequested;
        public event EventHandler ViewLogsRequested;
        public event EventHandler ExitRequested;

        public SettingsForm(BridgeConfig config, bool running, bool autoStart) {
            Text = "Linkly Bridge Settings";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(460, 500);

            // LoadFrom clamps the configured port into this 1–65535 range, because NumericUpDown
            // rejects values outside Minimum and Maximum.
            _port.Minimum = 1;
            _port.Maximum = 65535;
            _port.Width = 120;
            // DropDownList limits the choice to the two listed environments; Save falls back to
            // "sandbox" when nothing is selected.
            _environment.DropDownStyle = ComboBoxStyle.DropDownList;
            _environment.Items.AddRange(new object[] { "sandbox", "production" });
            _secretStatus.ReadOnly = true;
            _autoStart.Text = "Start with Windows";
            _startMinimized.Text = "Start minimized to system tray";
            _debugMode.Text = "Debug mode: log TCP/REST details to debug.log";
            _transactionLogEnabled.Text = "Log transaction summaries to transaction.log";

            // Input rows sit 34 px apart from y=18 to y=256; the checkboxes and buttons continue
            // below at fixed positions.
            AddRow("Listen Address", _address, 18);
            AddRow("Listen Port", _port, 52);
            AddRow("REST Environment", _environment, 86);
            AddRow("Secret File", _secretStatus, 120);
            AddRow("POS Name", _posName, 154);
            AddRow("POS Version", _posVersion, 188);
            AddRow("POS ID", _posId, 222);
            AddRow("Vendor ID", _posVendorId, 256);
            _autoStart.SetBounds(132, 292, 140, 24);
            _startMinimized.SetBounds(132, 320, 220, 24);
            _debugMode.SetBounds(132, 348, 330, 24);
            _transactionLogEnabled.SetBounds(132, 376, 330, 24);
            Controls.Add(_autoStart);
            Controls.Add(_startMinimized);
            Controls.Add(_debugMode);
            Controls.Add(_transactionLogEnabled);

            var save = new Button { Text = "Save", Width = 90 };
            var hide = new Button { Text = "Hide to Tray", Width = 120 };
            var testTransaction = new Button { Text = "Transaction $1", Width = 120 };
            var testRefund = new Button { Text = "Refund $1", Width = 120 };
            var pair = new Button { Text = "Pair Secret...", Width = 120 };
            var viewLogs = new Button { Text = "View Logs", Width = 90 };
            var exit = new Button { Text = "Exit", Width = 70 };
            _startStop.Width = 90;
            save.SetBounds(132, 410, 90, 30);
            _startStop.SetBounds(232, 410, 90, 30);
            hide.SetBounds(332, 410, 120, 30);
            testTransaction.SetBounds(132, 446, 120, 30);
            testRefund.SetBounds(262, 446, 120, 30);
            pair.SetBounds(18, 410, 100, 30);
            viewLogs.SetBounds(18, 446, 100, 30);
            exit.SetBounds(390, 446, 62, 30);
            _status.SetBounds(18, 480, 420, 20);

            save.Click += delegate { Save(); };
            // While running, the button only asks to stop; when stopped it saves first, so the
            // host holds the edited config before StartRequested. The label flips only when the
            // host calls SetRunning.
            _startStop.Click += delegate {
                if (_running) {
                    if (StopRequested != null) StopRequested(this, EventArgs.Empty);
                } else {
                    Save();
                    if (StartRequested != null) StartRequested(this, EventArgs.Empty);
                }
            };
            hide.Click += delegate { Hide(); };
            // Both test buttons save before raising their request, so a test uses what is on
            // screen rather than the last saved settings.
            testTransaction.Click += delegate { Save(); if (TestTransactionRequested != null) TestTransactionRequested(this, EventArgs.Empty); };
            testRefund.Click += delegate { Save(); if (TestRefundRequested != null) TestRefundRequested(this, EventArgs.Empty); };
            pair.Click += delegate { if (PairSecretRequested != null) PairSecretRequested(this, EventArgs.Empty); };
            viewLogs.Click += delegate { if (ViewLogsRequested != null) ViewLogsRequested(this, EventArgs.Empty); };
            exit.Click += delegate { if (ExitRequested != null) ExitRequested(this, EventArgs.Empty); };
            // Minimizing hides the window instead of leaving it minimized; it reappears only when
            // the host shows it again.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };

            Controls.Add(save);
            Controls.Add(_startStop);
            Controls.Add(hide);
            Controls.Add(testTransaction);
            Controls.Add(testRefund);
            Controls.Add(pair);
            Controls.Add(viewLogs);
            Controls.Add(exit);
            Controls.Add(_status);

            LoadFrom(config, autoStart);
            SetRunning(running);
        }

        /// <summary>
        /// Updates the flag, the button caption and the status line together; it raises no event,
        /// so the host calls it after its own start or stop has happened.
        /// </summary>
        public void SetRunning(bool running) {
            _running = running;
            _startStop.Text = running ? "Stop" : "Start";
            _status.Text = running ? "Status: listening for POS requests" : "Status: stopped";
        }

        /// <summary>
        /// Refills every control from the given config without touching the running state, e.g.
        /// after the host has saved or paired.
        /// </summary>
        public void Reload(BridgeConfig config, bool autoStart) {
            LoadFrom(config, autoStart);
        }

        private void LoadFrom(BridgeConfig config, bool autoStart) {
            _address.Text = config.ListenAddress;
            // Clamping example: a configured port of 0 shows as 1 and 70000 shows as 65535,
            // instead of the control throwing.
            _port.Value = Math.Min(_port.Maximum, Math.Max(_port.Minimum, config.ListenPort));
            _environment.SelectedItem = string.IsNullOrWhiteSpace(config.Environment) ? "sandbox" : config.Environment;
            // Only whether a secret is present is shown; the secret value is never put into the
            // form.
            _secretStatus.Text = string.IsNullOrWhiteSpace(config.Secret) ? "Missing or invalid" : "Loaded from secret file next to exe";
            _posName.Text = config.PosName ?? "";
            _posVersion.Text = config.PosVersion ?? "";
            _posId.Text = config.PosId ?? "";
            _posVendorId.Text = config.PosVendorId ?? "";
            _autoStart.Checked = autoStart;
            _startMinimized.Checked = config.StartMinimized;
            _debugMode.Checked = config.DebugMode;
            _transactionLogEnabled.Checked = config.TransactionLogEnabled;
        }

        /// <summary>
        /// Builds a new config from the controls plus fixed values (600 s socket timeout and
        /// relative data and log paths). A blank address becomes 127.0.0.1. A blank POS ID or
        /// Vendor ID gets a new GUID in "D" format, which is not written back to the textbox, so
        /// each save with an empty field produces a different ID until the host reloads.
        /// </summary>
        private void Save() {
            var config = new BridgeConfig {
                ListenAddress = string.IsNullOrWhiteSpace(_address.Text) ? "127.0.0.1" : _address.Text.Trim(),
                ListenPort = (int)_port.Value,
                SocketTimeoutSeconds = 600,
                Environment = Convert.ToString(_environment.SelectedItem ?? "sandbox"),
                Secret = "",
                PosName = _posName.Text.Trim(),
                PosVersion = _posVersion.Text.Trim(),
                PosId = string.IsNullOrWhiteSpace(_posId.Text) ? Guid.NewGuid().ToString("D") : _posId.Text.Trim(),
                PosVendorId = string.IsNullOrWhiteSpace(_posVendorId.Text) ? Guid.NewGuid().ToString("D") : _posVendorId.Text.Trim(),
                TransactionStorePath = "data\\transactions.json",
                StartMinimized = _startMinimized.Checked,
                DebugMode = _debugMode.Checked,
                DebugLogPath = "debug.log",
                TransactionLogEnabled = _transactionLogEnabled.Checked,
                TransactionLogPath = "transaction.log"
            };
            config.ApplyEnvironmentUrls();
            // The auto-start choice travels beside the config rather than inside it, matching how
            // LoadFrom receives it as a separate argument.
            if (SaveRequested != null) SaveRequested(this, new SettingsSavedEventArgs(config, _autoStart.Checked));
        }

        /// <summary>
        /// Right-aligned 100 px label at x=18 and a 300 px input at x=132, both at the given top.
        /// </summary>
        private void AddRow(string label, Control input, int top) {
            Label l = new Label { Text = label, TextAlign = ContentAlignment.MiddleRight };
            l.SetBounds(18, top, 100, 24);
            input.SetBounds(132, top, 300, 24);
            Controls.Add(l);
            Controls.Add(input);
        }
    }

    /// <summary>
    /// Carries the config built by Save and the auto-start checkbox state; both are set once in the
    /// constructor.
    /// </summary>
    internal sealed class SettingsSavedEventArgs : EventArgs {
        public BridgeConfig Config { get; private set; }
        public bool AutoStart { get; private set; }

        public SettingsSavedEventArgs(BridgeConfig config, bool autoStart) {
            Config = config;
            AutoStart = autoStart;
        }
    }

    /// <summary>
    /// Modal pairing prompt; the Pair and Cancel buttons set DialogResult, so clicking either
    /// closes the form, and Enter and Esc map to them. Callers read the properties after it closes;
    /// username and pair code are trimmed, the password is returned exactly as typed.
    /// </summary>
    internal sealed class PairingForm : Form {
        public string Username { get { return _username.Text.Trim(); } }
        public string Password { get { return _password.Text; } }
        public string PairCode { get { return _pairCode.Text.Trim(); } }

        private readonly TextBox _username = new TextBox();
        private readonly TextBox _password = new TextBox();
        private readonly TextBox _pairCode = new TextBox();

        public PairingForm() {
            Text = "Pair Linkly Cloud";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 170);
            AddRow("Username", _username, 18);
            AddRow("Password", _password, 52);
            AddRow("Pair Code", _pairCode, 86);
            Button ok = new Button { Text = "Pair", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.SetBounds(188, 124, 80, 30);
            cancel.SetBounds(278, 124, 80, 30);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void AddRow(string label, Control input, int top) {
            Label l = new Label { Text = label, TextAlign = ContentAlignment.MiddleRight };
            l.SetBounds(16, top, 90, 24);
            input.SetBounds(120, top, 230, 24);
            Controls.Add(l);
            Controls.Add(input);
        }
    }

    /// <summary>
    /// Live view of the transaction and debug logs, rebuilt from disk on every timer tick while the
    /// window is open.
    /// </summary>
    internal sealed class LogViewerForm : Form {
        private readonly BridgeConfig _config;
        private readonly TextBox _text = new TextBox();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so RefreshLogs can write to the textbox
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer();

        public LogViewerForm(BridgeConfig config) {
            _config = config;
            Text = "Linkly Bridge Logs";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 600);
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Both;
            _text.WordWrap = false;
            _text.Font = new Font("Consolas", 9F);
            _text.Dock = DockStyle.Fill;
            Controls.Add(_text);
            _timer.Interval = 1000;
            _timer.Tick += delegate { RefreshLogs(); };
            // The first refresh happens on Load before polling starts; polling stops when the form
            // closes.
            Load += delegate { RefreshLogs(); _timer.Start(); };
            FormClosed += delegate { _timer.Stop(); };
        }

        private void RefreshLogs() {
            var sb = new System.Text.StringBuilder();
            AppendFile(sb, "transaction.log", _config.TransactionLogPath);
            AppendFile(sb, "debug.log", _config.DebugLogPath);
            string next = sb.ToString();
            // When nothing changed the text is left alone, so the user's scroll position is kept;
            // on any change the view jumps to the end, where new log lines appear.
            if (_text.Text == next) return;
            _text.Text = next;
            _text.SelectionStart = _text.TextLength;
            _text.ScrollToCaret();
        }

        /// <summary>
        /// Appends a titled section holding either the file's text or "(not found)", with a blank
        /// line after each section so the two logs stay separated.
        /// </summary>
        private static void AppendFile(System.Text.StringBuilder sb, string title, string path) {
            path = ResolvePath(path);
            sb.AppendLine("==== " + title + " ====");
            if (!System.IO.File.Exists(path)) {
                sb.AppendLine("(not found)");
                sb.AppendLine();
                return;
            }
            string text = System.IO.File.ReadAllText(path);
            // Only the last 120000 characters are kept; a 150000-character file is shown from
            // character 30000 onward.
            if (text.Length > 120000) text = text.Substring(text.Length - 120000);
            sb.AppendLine(text);
            sb.AppendLine();
        }

        private static string ResolvePath(string path) {
            // A blank path falls back to transaction.log for either log, and relative paths
            // resolve against the application's base directory rather than the current directory.
            if (string.IsNullOrWhiteSpace(path)) path = "transaction.log";
            return System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }

    /// <summary>
    /// Topmost window showing one payment request while the host waits for the terminal; the host
    /// updates it through SetStatus and finishes it with Complete.
    /// </summary>
    internal sealed class PaymentProgressForm : Form {
        public event EventHandler CancelRequested;

        private readonly Label _status = new Label();
        private readonly Button _cancel = new Button();

        public PaymentProgressForm(PaymentProgressEventArgs args) {
            this.Text = "Zeller Processing...";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ShowInTaskbar = true;
            ClientSize = new Size(360, 140);
            // Amounts are read as integer cents from the request dictionary and shown through
            // FormatMoney.
            long amount = DictionaryExtensions.GetLong(args.Request, "AmtPurchase");
            long cash = DictionaryExtensions.GetLong(args.Request, "AmtCash");
            string txnType = DictionaryExtensions.GetString(args.Request, "TxnType", "");
            // Only TxnType "R", in any case, is labelled a refund; any other or missing type reads
            // as a purchase.
            string kind = string.Equals(txnType, "R", StringComparison.OrdinalIgnoreCase) ? "Refund" : "Purchase";
            Label amountLabel = new Label();
            amountLabel.SetBounds(18, 18, 320, 42);
            // Example: AmtPurchase 1250 with AmtCash 2000 shows "Purchase: $12.50   Cash: $20.00";
            // the cash part appears only when cash is above zero.
            amountLabel.Text = kind + ": " + FormatMoney(amount) + (cash > 0 ? "   Cash: " + FormatMoney(cash) : "");
            _status.SetBounds(18, 66, 320, 24);
            _status.Text = "Waiting for EFTPOS response...";
            _cancel.Text = "Cancel";
            _cancel.SetBounds(240, 96, 90, 30);
            _cancel.Click += delegate {
                // Disabling the button first means a second click cannot raise CancelRequested
                // again; what cancelling does is left to the subscriber.
                _cancel.Enabled = false;
                EventHandler handler = CancelRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            Controls.Add(amountLabel);
            Controls.Add(_status);
            Controls.Add(_cancel);
        }

        public void SetStatus(string status) {
            // Guarded so a status arriving after the window has closed is ignored rather than
            // touching disposed controls.
            if (!IsDisposed) _status.Text = status;
        }

        public void Complete(ApiResult result) {
            if (IsDisposed) return;
            var response = result == null ? null : result.Response;
            // Tries the camelCase key, then PascalCase, then an empty string, so responses using
            // either naming give a code.
            string code = response == null ? "" : DictionaryExtensions.GetString(response, "responseCode", DictionaryExtensions.GetString(response, "ResponseCode", ""));
            // With a null result or response the code is empty and the text is "Completed", so the
            // status reads "Completed:  Completed".
            string text = response == null ? "Completed" : DictionaryExtensions.GetString(response, "responseText", DictionaryExtensions.GetString(response, "ResponseText", "")).Trim();
            _status.Text = "Completed: " + code + " " + text;
            _cancel.Enabled = false;
            // One-shot timer: 1.5 s after completion it stops and disposes itself, then closes the
            // form unless the form was already disposed.
            var closeTimer = new Timer();
            closeTimer.Interval = 1500;
            closeTimer.Tick += delegate {
                closeTimer.Stop();
                closeTimer.Dispose();
                if (!IsDisposed) Close();
            };
            closeTimer.Start();
        }

        /// <summary>
        /// Cents are divided as a decimal, so 1250 becomes "$12.50" and 5 becomes "$0.05" with no
        /// floating-point rounding.
        /// </summary>
        private static string FormatMoney(long cents) {
            return "$" + (cents / 100m).ToString("0.00");
        }
    }
}
