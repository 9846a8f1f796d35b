using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExcelStub;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    /// <summary>
    /// The Excel stand-in with a new workbook and the add-in loaded from MiteFen.dll as Office
    /// loads it (ThisAddIn Startup creates the Manager; the ribbon comes from GetCustomUI). A
    /// hidden form stands for Excel's window (Application.Hwnd), the owner of the add-in's forms.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public Excel.Application App { get; private set; }
        public Excel.Workbook Workbook { get; private set; }
        public AddInHost AddIn { get; private set; }
        public Manager Manager { get; private set; }
        private readonly Form _window = new Form();

        public TestHost()
        {
            App = new Excel.Application();
            App.Hwnd = _window.Handle.ToInt32();
            Workbook = App.Workbooks.Add();
            AddIn = AddInHost.Load(App, typeof(Manager).Assembly.Location);
            Manager = (Manager)AddIn.RibbonObject;
        }

        public void Dispose()
        {
            AddIn.Close();
            _window.Dispose();
        }

        /// <summary>
        /// Runs action; each modal form it shows (dialog or message box) goes to answer, whose
        /// result closes it (DialogResult.None leaves it open). Returns the forms answered.
        /// </summary>
        public static List<Form> Answer(Action action, Func<Form, DialogResult> answer)
        {
            HashSet<Form> seen = new HashSet<Form>();
            List<Form> answered = new List<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                // The timer ticks in the message loop of the modal form, on this thread.
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.Modal && form.Visible && seen.Add(form))
                        {
                            DialogResult result = answer(form);
                            if (result != DialogResult.None)
                            {
                                answered.Add(form);
                                form.DialogResult = result;
                            }
                        }
                    }
                };
                timer.Start();
                action();
            }
            return answered;
        }

        /// <summary>The message of a message box (Mono's MessageBoxForm keeps it in a private field), else the form's caption.</summary>
        public static string Message(Form form)
        {
            FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? (string)field.GetValue(form) : form.Text;
        }
    }
}
