// Stand-in for the VSTO add-in base class (Microsoft.Office.Tools.AddInBase), which is not
// served. ExcelStub.AddInHost drives it as Office drives a VSTO add-in.
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public partial class AddInBase
    {
        private object _application;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        // The designer part of an add-in overrides this to fetch its host items.
        protected virtual void Initialize()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        // Hands the designer part the host's object, as VSTO does for "Application".
        protected T GetHostItem<T>(Type type, string cookie)
        {
            if (cookie != "Application" || !type.IsInstanceOfType(_application))
            {
                throw new ArgumentException("Unknown host item: " + cookie);
            }
            return (T)_application;
        }

        internal void HostStartup(object application)
        {
            _application = application;
            Initialize();
            OnStartup();
        }

        internal IRibbonExtensibility HostRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }

        internal void HostShutdown()
        {
            OnShutdown();
        }
    }
}
