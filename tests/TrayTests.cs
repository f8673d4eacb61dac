/*
 * Exercises the tray application end to end: each test builds a BridgeApplicationContext on a
 * TestEnv's config file, drives it by clicking tray menu items and form buttons, and checks the
 * listener, files, balloons and open windows that result. Private tray state is reached by
 * reflection, and open windows are found through Application.OpenForms. Results that arrive later
 * are awaited with TestEnv.Pump on a condition. Run always ends the context, even when an
 * assertion throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace LinklyTcpRestBridge.Tests
{
    /// <summary>The tray program as Program starts it, driven through its menu and windows under Xvfb.</summary>
    public class TrayTests
    {
        private static NotifyIcon Tray(BridgeApplicationContext context)
        {
            // The tray is a private field read by reflection, so renaming _tray makes GetField
            // return null and every helper fail with a NullReferenceException.
            return (NotifyIcon)typeof(BridgeApplicationContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
        }

        private static string Balloon(BridgeApplicationContext context)
        {
            // Balloons are compared as "Title: Text", for example "Test complete: Refund HTTP
            // 200".
            return Tray(context).BalloonTipTitle + ": " + Tray(context).BalloonTipText;
        }

        private static List<string> RecordBalloons(BridgeApplicationContext context)
        {
            var shown = new List<string>();
            // Each shown balloon is captured as it appears, so a later balloon replacing the title
            // and text does not hide an earlier one from the test.
            Tray(context).BalloonTipShown += delegate { shown.Add(Balloon(context)); };
            return shown;
        }

        private static void Menu(BridgeApplicationContext context, string text)
        {
            // Single throws unless exactly one menu item has this text, so menu labels must stay
            // unique. PerformClick runs the handler before returning.
            Tray(context).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Returns null when no form of that type is open, which the payment test relies on while
        /// it waits for its window, and throws if two are open.
        /// </summary>
        private static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().SingleOrDefault(); }

        private static void Click(Form form, string text) { form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); }

        private static void Run(TestEnv env, Action<BridgeApplicationContext> test)
        {
            var context = new BridgeApplicationContext(env.ConfigPath);
            // ExitThread in finally tears the context down even after a failed assertion, so one
            // test's tray and listener do not carry over into the next.
            try { test(context); }
            finally { context.ExitThread(); }
        }

        [Fact]
        public void MenuAndSettingsButtonsStartAndStopTheListenerAndExitEndsIt()
        {
            using (var env = new TestEnv(stub: false))
                Run(env, context =>
                {
                    Menu(context, "Start Listener");
                    Assert.True(TestEnv.Pump(env.Accepts));
                    Menu(context, "Stop Listener");
                    // Stopping is checked without Pump, so the listener must already refuse
                    // connections when the click returns; starting is only awaited.
                    Assert.False(env.Accepts());
                    // No step opens the settings window first, so the context is expected to have
                    // one open already.
                    var settings = Open<SettingsForm>();
                    Click(settings, "Hide to Tray");
                    Assert.False(settings.Visible);
                    Menu(context, "Settings");
                    Assert.True(settings.Visible);
                    Click(settings, "Start");
                    Assert.True(TestEnv.Pump(env.Accepts));
                    Click(settings, "Stop");
                    Assert.False(env.Accepts());
                    Menu(context, "Start Listener");
                    Assert.True(TestEnv.Pump(env.Accepts));
                    Menu(context, "Exit");
                    Assert.False(env.Accepts());
                    // Exit must both stop the listener and hide the tray icon.
                    Assert.False(Tray(context).Visible);
                });
        }

        [Fact]
        public void StartNotifiesAMissingSecretOrTheListenerAddress()
        {
            using (var env = new TestEnv(secret: false, stub: false))
                Run(env, context =>
                {
                    var shown = RecordBalloons(context);
                    Menu(context, "Start Listener");
                    // With no secret file, Start must show this balloon instead of starting, which
                    // the next assertion confirms.
                    Assert.True(TestEnv.Pump(() => Balloon(context) == "Missing Linkly secret: Make sure a secret file exists next to the exe."));
                    Assert.False(env.Accepts());
                    // Saving reloads the settings, which then find the new secret file.
                    File.WriteAllText(env.Path("secret"), "test-secret-0123456789abcdef");
                    Click(Open<SettingsForm>(), "Save");
                    Menu(context, "Start Listener");
                    // Checked against the recorded list, because a later balloon could overwrite
                    // the current one before Pump sees it.
                    Assert.True(TestEnv.Pump(() => shown.Contains("Listener started: 127.0.0.1:" + env.Port)));
                });
        }

        [Fact]
        public void SaveWritesSettingsAndStartWithWindowsAndRestartsTheListener()
        {
            using (var env = new TestEnv(stub: false))
                Run(env, context =>
                {
                    Menu(context, "Start Listener");
                    Assert.True(TestEnv.Pump(env.Accepts));
                    var shown = RecordBalloons(context);
                    var settings = Open<SettingsForm>();
                    var autoStart = settings.Controls.OfType<CheckBox>().Single(c => c.Text == "Start with Windows");
                    // The form holds exactly one NumericUpDown, the listen port.
                    settings.Controls.OfType<NumericUpDown>().Single().Value = 4321;
                    autoStart.Checked = true;
                    Click(settings, "Save");
                    Assert.Contains("\"ListenPort\":4321", env.Read("config"));
                    // StartupManager reads the real start-with-Windows setting, so it is switched
                    // back off before the test ends.
                    Assert.True(StartupManager.IsEnabled());
                    // On failure, the message lists every balloon seen, joined with "|".
                    Assert.True(TestEnv.Pump(() => shown.Contains("Settings saved: The listener was restarted with the new settings.")), string.Join("|", shown));
                    // The environment's port still wins over the file's.
                    Assert.True(TestEnv.Pump(env.Accepts));
                    autoStart.Checked = false;
                    Click(settings, "Save");
                    Assert.False(StartupManager.IsEnabled());
                });
        }

        [Fact]
        public void ViewLogsShowsTheLogsAndRefreshes()
        {
            using (var env = new TestEnv(stub: false))
                Run(env, context =>
                {
                    // The log file exists before the viewer opens, so the first render must
                    // already include it.
                    File.WriteAllText(env.Path("transaction.log"), "{\"txnRef\":\"LOGGED1\"}\n");
                    Click(Open<SettingsForm>(), "View Logs");
                    var text = Open<LogViewerForm>().Controls.OfType<TextBox>().Single();
                    var newLine = Environment.NewLine;
                    Assert.True(TestEnv.Pump(() => text.Text.Contains("==== transaction.log ====" + newLine + "{\"txnRef\":\"LOGGED1\"}")));
                    Assert.Contains("==== debug.log ====" + newLine + "(not found)", text.Text);
                    File.AppendAllText(env.Path("transaction.log"), "{\"txnRef\":\"LOGGED2\"}\n");
                    // Nothing is clicked after the append, so the viewer must refresh by itself.
                    Assert.True(TestEnv.Pump(() => text.Text.Contains("LOGGED2")));
                });
        }

        [Fact]
        public void OneDollarTestsRunAgainstTheServiceAndAreLogged()
        {
            using (var env = new TestEnv())
                Run(env, context =>
                {
                    // These buttons run without starting the listener; the default TestEnv
                    // supplies the stub service they call.
                    Click(Open<SettingsForm>(), "Transaction $1");
                    Assert.True(TestEnv.Pump(() => Balloon(context) == "Test complete: Transaction HTTP 200"));
                    Click(Open<SettingsForm>(), "Refund $1");
                    Assert.True(TestEnv.Pump(() => Balloon(context) == "Test complete: Refund HTTP 200"));
                    // Each test writes one line, so two tests give two lines in order.
                    var lines = env.Read("transaction.log").Trim().Split('\n');
                    Assert.Equal(2, lines.Length);
                    // One dollar is sent as 100 in amtPurchase, and manual tests are tagged
                    // MANUAL.
                    Assert.Contains("\"source\":\"MANUAL\",\"httpStatus\":200,\"httpSuccess\":true,\"txnType\":\"P\",\"merchant\":\"00\",\"amtPurchase\":100", lines[0]);
                    Assert.Contains("\"txnType\":\"R\"", lines[1]);
                    Assert.Contains("\"success\":true", lines[1]);
                });
        }

        [Fact]
        public void PairingSavesTheSecretAndReloadsTheSettings()
        {
            using (var env = new TestEnv(secret: false))
                Run(env, context =>
                {
                    var settings = Open<SettingsForm>();
                    string confirmed = null;
                    // A WinForms timer ticks on the UI thread and is started before the click, so
                    // it can fill in and dismiss windows the click opens even if the click does
                    // not return until they close.
                    var timer = new Timer { Interval = 100 };
                    timer.Tick += delegate
                    {
                        // OpenForms is copied first because Close removes a form from it during
                        // the loop.
                        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            var pairing = form as PairingForm;
                            if (pairing != null && pairing.Visible)
                            {
                                // The boxes are taken in control order: user name, password, then
                                // pairing code.
                                var boxes = pairing.Controls.OfType<TextBox>().ToList();
                                boxes[0].Text = "user";
                                boxes[1].Text = "pass";
                                boxes[2].Text = "PAIR-123";
                                Click(pairing, "Pair");
                            }
                            else if (form.Text == "Linkly Bridge" && form.Visible)
                            {
                                confirmed = form.Text;
                                form.Close();
                            }
                        }
                    };
                    timer.Start();
                    Click(settings, "Pair Secret...");
                    Assert.True(TestEnv.Pump(() => confirmed != null));
                    timer.Dispose();
                    Assert.Contains("\"secret\":", env.Read("secret"));
                    // The secret must survive a fresh BridgeConfig.Load and be at least 20
                    // characters long.
                    Assert.True(BridgeConfig.Load(env.ConfigPath).Secret.Length >= 20);
                    Assert.Contains(settings.Controls.OfType<TextBox>(), t => t.Text == "Loaded from secret file next to exe");
                });
        }

        [Fact]
        public void PaymentWindowShowsTheAmountAndCancelEndsThePayment()
        {
            using (var env = new TestEnv())
                Run(env, context =>
                {
                    // The stub holds its reply for 30 seconds, so the payment is still pending
                    // while the window is checked and Cancel is clicked.
                    env.Stub.DelayMs = 30000;
                    Menu(context, "Start Listener");
                    Assert.True(TestEnv.Pump(env.Accepts));
                    // Send blocks until a reply arrives, so it runs on a worker thread while the
                    // UI thread keeps handling the window.
                    var reply = Task.Run(() => env.Send(TestEnv.Purchase("CANCEL1", 4200)));
                    PaymentProgressForm form = null;
                    Assert.True(TestEnv.Pump(() => (form = Open<PaymentProgressForm>()) != null));
                    // 4200 cents is shown as "$42.00".
                    Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Purchase: $42.00");
                    Click(form, "Cancel");
                    Assert.True(TestEnv.Pump(() => reply.IsCompleted));
                    // Cancel must end the request with a cancelled reply well before the stub's
                    // delay runs out.
                    Assert.StartsWith("M00TMOPERATOR CANCELLED", reply.Result);
                    Assert.True(TestEnv.Pump(() => form.IsDisposed));
                });
        }
    }
}
