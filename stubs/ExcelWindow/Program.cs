// Stand-in for Excel's own window (Excel.exe): a plain window on the Excel stand-in that shows the
// active sheet, lets the user select cells and loads the add-in from MiteFen.dll as Office does.
using System;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelWindow
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            Excel.Application app = new Excel.Application();
            if (args.Length > 0)
            {
                app.Workbooks.Open(Path.GetFullPath(args[0]));
            }
            else
            {
                app.Workbooks.Add();
            }
            string addIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiteFen.dll");
            System.Windows.Forms.Application.Run(new MainForm(app, addIn));
        }
    }
}
