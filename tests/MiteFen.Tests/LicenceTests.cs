using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        // About shows the version and the trial status.
        [Fact]
        public void AboutShowsVersionAndTrialStatus()
        {
            using (TestHost host = new TestHost())
            {
                string version = null, status = null;
                List<Form> forms = TestHost.Answer(() => host.AddIn["aex4About"].Click(), f =>
                {
                    version = Find<Label>(f, "labelVersion").Text;
                    status = Find<Label>(f, "labelStatus").Text;
                    return DialogResult.Cancel;
                });
                Assert.IsType<AboutForm>(forms.Single());
                Assert.Equal("Version " + GL.ApplicationVersion.ToText(), version);
                Assert.StartsWith("TRIAL VERSION", status);
            }
        }

        // Activate: an empty key is refused on the form, a typed key with the licence server's
        // message, and the licence stays not activated.
        [Fact]
        public void ActivateRefusesKeyWithServerMessage()
        {
            using (new SettingsSnapshot())
            using (new LicenceServer())
            using (TestHost host = new TestHost())
            {
                List<string> errors = new List<string>();
                List<Form> forms = TestHost.Answer(() => host.AddIn["aex4Activate"].Click(), f =>
                {
                    Button ok = Find<Button>(f, "_buttonOK");
                    ok.PerformClick();
                    errors.Add(Find<Label>(f, "_labelError").Text);
                    Find<TextBox>(f, "_textKey").Text = "ABCD-1234-EFGH";
                    ok.PerformClick();
                    errors.Add(Find<Label>(f, "_labelError").Text);
                    return DialogResult.Cancel;
                });
                Assert.IsType<ActivateForm>(forms.Single());
                Assert.Equal(new[] { "Please enter your activation key.", "The activation key is not valid." }, errors);
                Assert.Equal(ELicenceStatus.NotActivated, Licence.Status);
                Assert.True(host.AddIn["aex4Activate"].Visible);
            }
        }

        // Settings: a new shortcut is bound in the sheet and shown on the ribbon; a duplicate
        // shortcut or a bad rounding value get their error marks and disable OK.
        [Fact]
        public void SettingsChangesShortcutAndRefusesDuplicate()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                TestHost.Answer(() => host.AddIn["aex4Options"].Click(), f =>
                {
                    Find<ComboBox>(f, "_keyPrecedents").Text = "W";
                    Find<Button>(f, "_buttonOK").PerformClick();
                    return DialogResult.None;
                });
                Assert.Equal("Explore &Precedents: Ctrl+W", host.AddIn["aex4Precedents1"].Label);
                Assert.Equal("MiteFen.xlam!MiteFenPrecedents", host.App.KeyBindings["^w"]);
                Assert.False(host.App.KeyBindings.ContainsKey("^q"));

                var marks = new List<string>();
                var okEnabled = new List<bool>();
                TestHost.Answer(() => host.AddIn["aex4Options"].Click(), f =>
                {
                    ErrorProvider errors = (ErrorProvider)f.GetType().GetField("errMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    Find<ComboBox>(f, "_controlDependents").SelectedIndex = 0;  // Ctrl+
                    Find<ComboBox>(f, "_keyDependents").Text = "W";
                    marks.Add(errors.GetError(Find<ComboBox>(f, "_controlPrecedents")));
                    marks.Add(errors.GetError(Find<ComboBox>(f, "_controlDependents")));
                    okEnabled.Add(Find<Button>(f, "_buttonOK").Enabled);
                    Find<ComboBox>(f, "_keyDependents").Text = "E";
                    okEnabled.Add(Find<Button>(f, "_buttonOK").Enabled);
                    Find<ComboBox>(f, "cmbRounding").Text = "x";
                    marks.Add(errors.GetError(Find<ComboBox>(f, "cmbRounding")));
                    okEnabled.Add(Find<Button>(f, "_buttonOK").Enabled);
                    return DialogResult.Cancel;
                });
                Assert.Equal(new[] { "Please enter a valid and unique shortcut key", "Please enter a valid and unique shortcut key", "Invalid value" }, marks);
                Assert.Equal(new[] { false, true, false }, okEnabled);
                Assert.Equal("Explore &Dependents: Ctrl+Shift+Q", host.AddIn["aex4Dependents1"].Label);
            }
        }

        // Apply Shortcuts binds the keys again and confirms.
        [Fact]
        public void ApplyShortcutsConfirms()
        {
            using (TestHost host = new TestHost())
            {
                host.App.OnKey("^q", "");
                List<Form> forms = TestHost.Answer(() => host.AddIn["aex4ApplyShortcuts"].Click(), f => DialogResult.OK);
                Assert.Equal("Keyboard shortcuts have been applied.", TestHost.Message(forms.Single()));
                Assert.Equal("MiteFen.xlam!MiteFenPrecedents", host.App.KeyBindings["^q"]);
            }
        }

        // An unexpected exception in a command shows the error form.
        [Fact]
        public void UnexpectedExceptionShowsErrorForm()
        {
            using (TestHost host = new TestHost())
            {
                string message = null;
                List<Form> forms = TestHost.Answer(() => host.Manager.ExecuteCommand(Command.Unknown), f =>
                {
                    message = Find<Label>(f, "_labelMessage").Text;
                    return DialogResult.OK;
                });
                Assert.IsType<ErrorMessageForm>(forms.Single());
                Assert.EndsWith("Unsupported command: Unknown", message);
            }
        }

        // The trial reminder: Cancel on it stops that explore (no explorer window opens).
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
                for (int call = 1; call <= 30 && !cancelled; call++)
                {
                    cancelled = TestHost.Answer(() => host.AddIn["aex4Precedents1"].Click(), f => DialogResult.Cancel)
                        .OfType<NagForm>().Any();
                    List<Form> explorers = Application.OpenForms.OfType<SelectorForm>().Cast<Form>().ToList();
                    Assert.Equal(cancelled ? 0 : 1, explorers.Count);
                    Assert.False(cancelled && call <= 3);
                    explorers.ForEach(f => f.Close());
                }
                Assert.True(cancelled);
            }
        }

        // The shortcut strings survive the Settings dialog unchanged (boxes and back), and each
        // shows on the ribbon as its text.
        [Fact]
        public void ShortcutsRoundTripThroughSettings()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                var shortcuts = new Dictionary<string, string> { { "ShortcutExplore", "%q" }, { "ShortcutDependents", "^+{TAB}" },
                    { "ShortcutGoBack", "^{+}" }, { "ShortcutMap", "^%{F5}" } };
                foreach (var s in shortcuts)
                    GL.SetApplicationRegistryValue(s.Key, s.Value);
                TestHost.Answer(() => host.AddIn["aex4Options"].Click(), f =>
                {
                    Find<Button>(f, "_buttonOK").PerformClick();
                    return DialogResult.None;
                });
                using (RegistryKey key = GL.RegistryKeySettings)
                    Assert.Equal(shortcuts.Values, shortcuts.Keys.Select(name => (string)key.GetValue(name)));
                Assert.Equal(new[] { "Explore &Precedents: Alt+Q", "Explore &Dependents: Ctrl+Shift+Tab", "Go &Back: Ctrl++", "Formula &Map: Ctrl+Alt+F5" },
                    new[] { "aex4Precedents1", "aex4Dependents1", "aex4GoBack1", "aex4FormulaMap1" }.Select(id => host.AddIn[id].Label));
                Assert.Equal("<invalid shortcut>", Settings.ShortcutText("^"));
            }
        }

        // The status follows the details: none, another machine, product or user, a past expiry
        // date; the Activate button hides only when activated. A stored token whose signature
        // does not verify gives no details.
        [Fact]
        public void LicenceStatusFromDetails()
        {
            using (new SettingsSnapshot())
            using (TestHost host = new TestHost())
            {
                PropertyInfo details = typeof(Licence).GetProperty("Details");
                Func<Action<LicenceDetails>, LicenceDetails> make = change =>
                {
                    var d = new LicenceDetails { LicenceKey = "K", ProductName = "Lormevia Explorer 3+", MachineId = Licence.GetMachineId(),
                        UserWindowsName = Environment.UserName.ToUpper(), LicenceExpiryDate = DateTime.Now.AddDays(100), TokenDate = DateTime.UtcNow };
                    change(d);
                    return d;
                };
                Func<LicenceDetails, ELicenceStatus> statusOf = d =>
                {
                    details.SetValue(null, d);
                    return Licence.Status;
                };
                try
                {
                    Assert.Equal(ELicenceStatus.Activated, statusOf(make(d => { })));
                    Assert.False(Licence.ExpiresSoon);
                    Assert.False(host.AddIn["aex4Activate"].Visible);
                    Assert.Equal(ELicenceStatus.Activated, statusOf(make(d => d.LicenceExpiryDate = DateTime.Now.AddDays(10))));
                    Assert.True(Licence.ExpiresSoon);
                    Assert.Equal(ELicenceStatus.Expired, statusOf(make(d => d.LicenceExpiryDate = DateTime.Now.AddDays(-2))));
                    Assert.Equal(ELicenceStatus.Invalid, statusOf(make(d => d.MachineId += "1")));
                    Assert.Equal(ELicenceStatus.Invalid, statusOf(make(d => d.ProductName = "Lormevia Explorer 2")));
                    Assert.Equal(ELicenceStatus.Invalid, statusOf(make(d => d.UserWindowsName += "x")));
                    Assert.True(host.AddIn["aex4Activate"].Visible);
                    Assert.Equal(ELicenceStatus.NotActivated, statusOf(null));
                }
                finally
                {
                    details.SetValue(null, null);
                }

                GL.SetApplicationRegistryValue("Activation", Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(make(d => { })))));
                GL.SetApplicationRegistryValue("Signature", Convert.ToBase64String(new byte[256]));
                Licence.CheckActivation();
                Assert.Equal(ELicenceStatus.NotActivated, Licence.Status);
                Assert.Null(Licence.Details);
            }
        }

        // Nag: the first three calls never remind; a reminder not answered OK refuses the call and
        // makes the next call remind again; OK lets the call go on; from the ninth reminder on,
        // OK starts disabled.
        [Fact]
        public void NagFreeCallsRepeatsAfterCancelFirmAfterEight()
        {
            using (TestHost host = new TestHost())
            {
                Nag nag = new Nag(host.Manager);
                var okEnabled = new List<bool>();
                bool lastCancelled = false;
                for (int call = 1; call <= 200 && okEnabled.Count < 9; call++)
                {
                    bool shown = false;
                    bool result = true;
                    TestHost.Answer(() => result = nag.Check(), f =>
                    {
                        shown = true;
                        Button ok = Find<Button>(f, "_buttonOK");
                        okEnabled.Add(ok.Enabled);
                        if (okEnabled.Count != 2)
                            return DialogResult.Cancel;
                        ok.PerformClick();
                        return DialogResult.None;
                    });
                    Assert.False(shown && call <= 3);
                    Assert.True(shown || !lastCancelled);
                    Assert.Equal(!shown || okEnabled.Count == 2, result);
                    lastCancelled = shown && !result;
                }
                Assert.Equal(new[] { true, true, true, true, true, true, true, true, false }, okEnabled);
            }
        }

        /// <summary>Keeps the add-in's registry settings and puts them back, with the settings read again.</summary>
        private sealed class SettingsSnapshot : IDisposable
        {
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
                    foreach (string name in key.GetValueNames())
                        key.DeleteValue(name);
                    foreach (var v in _values)
                        key.SetValue(v.Key, v.Value);
                }
                // A new dialog reads the settings again into the static properties.
                new Settings(null).Dispose();
            }
        }

        /// <summary>The licence server stand-in on a free port of this machine, with the LicenceServer setting pointing at it.</summary>
        private sealed class LicenceServer : IDisposable
        {
            private readonly Process _process;

            public LicenceServer()
            {
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                string exe = Path.Combine(Path.GetDirectoryName(typeof(Manager).Assembly.Location), "MiteFenServers.exe");
                _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " /dev/null")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                _process.StandardOutput.ReadLine();
                GL.SetApplicationRegistryValue("LicenceServer", "http://127.0.0.1:" + port + "/api/");
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }
    }
}
