/*
 * Exercises the add-in's licence, settings, shortcut and reminder behaviour through the loaded
 * add-in. Each test opens a TestHost, and most press ribbon controls by id through Click, where a
 * callback reads and answers every modal form that opens. A callback returns DialogResult.None
 * when the form's own button should decide whether it closes. Tests that write registry settings
 * sit inside a SettingsSnapshot created before any LicenceServer, so the snapshot is disposed last
 * and also undoes the LicenceServer setting. Private state such as the Settings ErrorProvider and
 * Licence.Details is reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using MiteFen.Licensing;
using Newtonsoft.Json;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Searches every nested control, not just the top level. Single throws if no control or
        /// more than one has the name, and the cast throws on a wrong type, so a renamed or retyped
        /// control fails the test right here.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        static string Text(Form form, string name) => Find<Control>(form, name).Text;

        /// <summary>
        /// Runs the ribbon control's Click inside TestHost.Answer, so each modal form it opens is
        /// handed to answer. The list holds only forms whose answer was not None.
        /// </summary>
        static List<Form> Click(TestHost host, string id, Func<Form, DialogResult> answer) => TestHost.Answer(() => host.AddIn[id].Click(), answer);

        /// <summary>
        /// Returning None stops Answer from setting DialogResult itself, so the OK button's own
        /// handler decides whether the form closes. Such a form is left out of the list Click
        /// returns.
        /// </summary>
        static DialogResult PressOK(Form f)
        {
            Find<Button>(f, "_buttonOK").PerformClick();
            return DialogResult.None;
        }

        [Fact]
        public void AboutShowsVersionAndTrialStatus()
        {
            using (TestHost host = new TestHost())
            {
                // Filled inside the callback because the form is closed by the time Click returns.
                string shown = null;
                Form about = Click(host, "aex4About", f =>
                {
                    shown = Text(f, "labelVersion") + "|" + Text(f, "labelStatus");
                    return DialogResult.Cancel;
                }).Single();
                Assert.IsType<AboutForm>(about);
                // StartsWith because the status label may carry more text after the trial marker;
                // the test assumes no activation is stored in the registry.
                Assert.StartsWith("Version " + GL.ApplicationVersion.ToText() + "|TRIAL VERSION", shown);
            }
        }

        // An empty key is refused on the form, a typed key with the licence server's message.
        [Fact]
        public void ActivateRefusesKeyWithServerMessage()
        {
            // Disposal runs in reverse: the server process is killed first, then the snapshot
            // restores the registry, including the LicenceServer value the server wrapper wrote.
            using (new SettingsSnapshot())
            using (new LicenceServer())
            using (TestHost host = new TestHost())
            {
                var errors = new List<string>();
                Form form = Click(host, "aex4Activate", f =>
                {
                    // First OK with the key box still empty, which the form refuses before any
                    // server call.
                    Find<Button>(f, "_buttonOK").PerformClick();
                    errors.Add(Text(f, "_labelError"));
                    // A typed key is sent to the local server, whose refusal text lands in the
                    // same error label.
                    Find<TextBox>(f, "_textKey").Text = "ABCD-1234-EFGH";
                    Find<Button>(f, "_buttonOK").PerformClick();
                    errors.Add(Text(f, "_labelError"));
                    return DialogResult.Cancel;
                }).Single();
                Assert.IsType<ActivateForm>(form);
                Assert.Equal(new[] { "Please enter your activation key.", "The activation key is not valid." }, errors);
                // A refused key leaves the licence unactivated, so the Activate button stays on
                // the ribbon.
                Assert.True(Licence.Status == ELicenceStatus.NotActivated && host.AddIn["aex4Activate"].Visible);
            }
        }

        // A new shortcut is bound and labelled; a duplicate or a bad rounding value is marked and disables OK.
        [Fact]
        public void SettingsChangesShortcutAndRefusesDuplicate()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                Click(host, "aex4Options", f =>
                {
                    // Only the key box changes; the modifier box keeps the default Ctrl, so
                    // Precedents moves from Ctrl+Q to Ctrl+W.
                    Find<ComboBox>(f, "_keyPrecedents").Text = "W";
                    return PressOK(f);
                });
                Assert.Equal("Explore &Precedents: Ctrl+W", host.AddIn["aex4Precedents1"].Label);
                Assert.Equal("MiteFen.xlam!MiteFenPrecedents", host.App.KeyBindings["^w"]);
                // The old binding must be removed, not just a new one added.
                Assert.False(host.App.KeyBindings.ContainsKey("^q"));

                var marks = new List<string>();
                // Reads the private ErrorProvider on the Settings form. Each mark is the error
                // text for one box followed by OK's Enabled state, for example "Invalid
                // valueFalse".
                void Mark(Form f, string box)
                {
                    var errors = (ErrorProvider)typeof(Settings).GetField("errMain", System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance).GetValue(f);
                    marks.Add(errors.GetError(Find<ComboBox>(f, box)) + Find<Button>(f, "_buttonOK").Enabled);
                }
                Click(host, "aex4Options", f =>
                {
                    // Dependents defaults to Ctrl+Shift+Q. Ctrl with W makes it equal to the
                    // Ctrl+W now saved for Precedents, so both boxes are expected to carry the
                    // duplicate mark.
                    Find<ComboBox>(f, "_controlDependents").SelectedIndex = 0;  // Ctrl+
                    Find<ComboBox>(f, "_keyDependents").Text = "W";
                    Mark(f, "_controlPrecedents");
                    Mark(f, "_controlDependents");
                    Find<ComboBox>(f, "cmbRounding").Text = "x";
                    Mark(f, "cmbRounding");
                    return DialogResult.Cancel;
                });
                // A key chosen from the Precedents list that Go Back uses (Ctrl+BACKSPACE)
                Click(host, "aex4Options", f =>
                {
                    // Precedents keeps Ctrl from the first dialog, so copying Go Back's key index
                    // gives it Ctrl+BACKSPACE. The duplicate mark is then read on Go Back's
                    // modifier box.
                    Find<ComboBox>(f, "_keyPrecedents").SelectedIndex = Find<ComboBox>(f, "_keyGoBack").SelectedIndex;
                    Mark(f, "_controlGoBack");
                    return DialogResult.Cancel;
                });
                string dup = "Please enter a valid and unique shortcut key";
                // Four marks in call order: both duplicates, the rounding box, then Go Back. OK is
                // disabled at every one.
                Assert.Equal(new[] { dup + "False", dup + "False", "Invalid valueFalse", dup + "False" }, marks);
                // Both later dialogs were cancelled, so Dependents keeps its default.
                Assert.Equal("Explore &Dependents: Ctrl+Shift+Q", host.AddIn["aex4Dependents1"].Label);
            }
        }

        [Fact]
        public void ApplyShortcutsConfirms()
        {
            using (TestHost host = new TestHost())
            {
                // Clears the Ctrl+Q binding with an empty macro, so only Apply Shortcuts can bring
                // it back.
                host.App.OnKey("^q", "");
                Form box = Click(host, "aex4ApplyShortcuts", f => DialogResult.OK).Single();
                Assert.Equal("Keyboard shortcuts have been applied.", TestHost.Message(box));
                Assert.Equal("MiteFen.xlam!MiteFenPrecedents", host.App.KeyBindings["^q"]);
            }
        }

        [Fact]
        public void UnexpectedExceptionShowsErrorForm()
        {
            using (TestHost host = new TestHost())
            {
                string message = null;
                // Command.Unknown has no handler, so ExecuteCommand's failure path must show the
                // error form instead of throwing to the test.
                Form form = TestHost.Answer(() => host.Manager.ExecuteCommand(Command.Unknown), f =>
                {
                    message = Text(f, "_labelMessage");
                    return DialogResult.OK;
                }).Single();
                Assert.IsType<ErrorMessageForm>(form);
                Assert.EndsWith("Unsupported command: Unknown", message);
            }
        }

        // Cancel on the trial reminder stops that explore: no explorer window opens.
        [Fact]
        public void TrialReminderCancelStopsExplore()
        {
            using (TestHost host = new TestHost())
            {
                Excel.Worksheet sheet = host.App.ActiveSheet;
                sheet.Range["A1"].Value2 = 2;
                sheet.Range["B1"].Formula = "=A1*3";
                sheet.Range["B1"].Select();
                bool cancelled = false;
                // The reminder appears only on some calls, so the test keeps clicking, up to 30
                // times, until one appears. A call that opened an explorer has it closed before
                // the next click.
                for (int call = 1; call <= 30 && !cancelled; call++)
                {
                    // Every form is answered Cancel; the call counts as cancelled only if one of
                    // them was the reminder.
                    cancelled = Click(host, "aex4Precedents1", f => DialogResult.Cancel).OfType<NagForm>().Any();
                    List<SelectorForm> explorers = Application.OpenForms.OfType<SelectorForm>().ToList();
                    // A cancelled reminder must leave no explorer; a call without one opens
                    // exactly one.
                    Assert.Equal(cancelled ? 0 : 1, explorers.Count);
                    explorers.ForEach(f => f.Close());
                }
                Assert.True(cancelled);
            }
        }

        // Shortcut strings go through the Settings boxes and back unchanged, and show as their text.
        [Fact]
        public void ShortcutsRoundTripThroughSettings()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                // Excel OnKey strings, where ^ is Ctrl, + is Shift, % is Alt and braces hold a
                // named key or a literal symbol. So "^{+}" is Ctrl with the plus key and shows as
                // "Ctrl++".
                var shortcuts = new Dictionary<string, string> { { "ShortcutExplore", "%q" }, { "ShortcutDependents", "^+{TAB}" },
                    { "ShortcutGoBack", "^{+}" }, { "ShortcutMap", "^%{F5}" } };
                foreach (var s in shortcuts)
                    GL.SetApplicationRegistryValue(s.Key, s.Value);
                // OK saves whatever the boxes were filled with. Matching the registry afterwards
                // shows that parsing and writing back keep each string exactly.
                Click(host, "aex4Options", PressOK);
                using (RegistryKey key = GL.RegistryKeySettings)
                    Assert.Equal(shortcuts.Values, shortcuts.Keys.Select(name => (string)key.GetValue(name)));
                Assert.Equal(new[] { "Explore &Precedents: Alt+Q", "Explore &Dependents: Ctrl+Shift+Tab", "Go &Back: Ctrl++", "Formula &Map: Ctrl+Alt+F5" },
                    new[] { "aex4Precedents1", "aex4Dependents1", "aex4GoBack1", "aex4FormulaMap1" }.Select(id => host.AddIn[id].Label));
            }
        }

        // Status from details: none, other machine/product/user, past expiry. A stored token whose
        // signature does not verify gives no details.
        [Fact]
        public void LicenceStatusFromDetails()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                // Builds details that match this machine, product and user with expiry 100 days
                // ahead. Each optional argument spoils one field: days moves the expiry, and
                // machine or user is appended to the real value.
                LicenceDetails D(int days = 100, string machine = "", string product = "Lormevia Explorer 3+", string user = "") =>
                    new LicenceDetails { LicenceKey = "K", ProductName = product, MachineId = Licence.GetMachineId() + machine,
                        UserWindowsName = Environment.UserName.ToUpper() + user, LicenceExpiryDate = DateTime.Now.AddDays(days), TokenDate = DateTime.UtcNow };
                var details = typeof(Licence).GetProperty("Details");
                try
                {
                    // Worked out from the rows: 100 days is Activated, 10 days is Activated but
                    // ExpiresSoon, -2 days is Expired, and any mismatch is Invalid. Activate is
                    // hidden only for Activated, and the warning threshold lies somewhere between
                    // 10 and 100 days.
                    Assert.Equal(new[] { "Activated False False", "Activated True False", "Expired False True", "Invalid False True",
                        "Invalid False True", "Invalid False True", "NotActivated False True" },
                        new[] { D(), D(10), D(-2), D(machine: "1"), D(product: "Lormevia Explorer 2"), D(user: "x"), null }.Select(d =>
                        {
                            // Details is static, hence the null target; Status and ExpiresSoon are
                            // read right after each assignment.
                            details.SetValue(null, d);
                            return Licence.Status + " " + Licence.ExpiresSoon + " " + host.AddIn["aex4Activate"].Visible;
                        }));
                }
                finally
                {
                    // Cleared even on failure so later tests do not start with a set licence.
                    details.SetValue(null, null);
                }

                // The stored token is the base64 JSON of details that would otherwise count as
                // Activated. Rejecting it can only come from the Signature check that
                // CheckActivation applies.
                GL.SetApplicationRegistryValue("Activation", Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(D()))));
                GL.SetApplicationRegistryValue("Signature", Convert.ToBase64String(new byte[256]));
                Licence.CheckActivation();
                Assert.True(Licence.Details == null && Licence.Status == ELicenceStatus.NotActivated);
            }
        }

        // Three free calls; a reminder not answered OK refuses the call and makes the next call
        // remind again; OK lets it go on; from the ninth reminder on, OK starts disabled.
        [Fact]
        public void NagFreeCallsRepeatsAfterCancelFirmAfterEight()
        {
            using (TestHost host = new TestHost())
            {
                // A fresh Nag on the host's manager, so its call count starts from zero.
                Nag nag = new Nag(host.Manager);
                var okEnabled = new List<bool>();
                bool lastCancelled = false;
                // Stops once nine reminders have been seen; the 200 bound keeps a broken Nag from
                // looping for ever.
                for (int call = 1; call <= 200 && okEnabled.Count < 9; call++)
                {
                    bool shown = false, result = true;
                    TestHost.Answer(() => result = nag.Check(), f =>
                    {
                        shown = true;
                        okEnabled.Add(Find<Button>(f, "_buttonOK").Enabled);
                        // Only the second reminder gets OK; all the others are cancelled.
                        return okEnabled.Count == 2 ? PressOK(f) : DialogResult.Cancel;
                    });
                    // The first three calls never remind.
                    Assert.False(shown && call <= 3);
                    // A call right after a refused one must remind.
                    Assert.True(shown || !lastCancelled);
                    // Check returns true when no reminder was shown, or when the reminder was the
                    // one answered OK.
                    Assert.Equal(!shown || okEnabled.Count == 2, result);
                    lastCancelled = !result;
                }
                // OK is enabled on reminders one to eight and disabled on the ninth.
                Assert.Equal(new[] { true, true, true, true, true, true, true, true, false }, okEnabled);
            }
        }

        /// <summary>Keeps the add-in's registry settings and puts them back, read again.</summary>
        private sealed class SettingsSnapshot : IDisposable
        {
            /// <summary>
            /// Values are kept as the objects GetValue returned, so SetValue writes back the
            /// matching registry kind, such as string or DWORD.
            /// </summary>
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public SettingsSnapshot()
            {
                using (RegistryKey key = GL.RegistryKeySettings)
                    foreach (string name in key.GetValueNames())
                        _values[name] = key.GetValue(name);
            }

            public void Dispose()
            {
                using (RegistryKey key = GL.RegistryKeySettings)
                {
                    // All current values are deleted first, so settings the test added do not
                    // survive the restore.
                    foreach (string name in key.GetValueNames())
                        key.DeleteValue(name);
                    foreach (var v in _values)
                        key.SetValue(v.Key, v.Value);
                }
                // Runs after the registry writes, so whatever the Settings constructor loads sees
                // the restored values.
                new Settings(null).Dispose();
            }
        }

        /// <summary>The licence server stand-in on a free local port, the LicenceServer setting pointing at it.</summary>
        private sealed class LicenceServer : IDisposable
        {
            private readonly Process _process;

            public LicenceServer()
            {
                // Port 0 lets the system choose a free port. The listener is stopped at once so
                // the server process can bind that port.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                string exe = Path.Combine(Path.GetDirectoryName(typeof(Manager).Assembly.Location), "MiteFenServers.exe");
                // The port and /dev/null are passed as the server's arguments, with standard
                // output redirected so it can be read below.
                _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " /dev/null")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the process writes its first line, so the test does not send
                // requests before the process has started.
                _process.StandardOutput.ReadLine();
                GL.SetApplicationRegistryValue("LicenceServer", "http://127.0.0.1:" + port + "/api/");
            }

            public void Dispose()
            {
                // Kill then wait, so the process has exited before the next test picks a port.
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
