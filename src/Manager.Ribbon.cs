using System.IO;
using System.Reflection;
using Office = Microsoft.Office.Core;

namespace MiteFen
{
    public partial class Manager : Office.IRibbonExtensibility
    {
        // The ribbon XML is embedded in the assembly (Ribbon.xml)
        public string GetCustomUI(string ribbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MiteFen.Ribbon.xml"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Opens the VBA add-in that holds the macros the shortcut keys run
        private void OpenAddin()
        {
            GL.ExcelApp.Workbooks.Open(Path.Combine(GL.InstallationPath, AddinName));
        }
    }
}
