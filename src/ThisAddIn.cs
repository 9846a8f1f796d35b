/*
 * Office calls Initialize, which fetches the host Excel application and hooks Startup and
 * Shutdown. Startup builds the Manager from that application, and Shutdown calls the Manager's
 * Shutdown. The same Manager also serves as the ribbon object, and _manager is null until Startup
 * has run.
 */
using System;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen
{
    // The add-in class Office loads: it creates the Manager and hands Office its ribbon.
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Excel.Application Application;
        private Manager _manager;

        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Excel.Application>(typeof(Excel.Application), "Application");
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            _manager = new Manager(Application);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _manager.Shutdown();
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return _manager;
        }
    }
}
