// Stand-in for Office's loading of a VSTO add-in: creates the add-in's AddInBase class, hands it
// the Excel Application, raises Startup, asks for its ribbon (CreateRibbonExtensibilityObject,
// GetCustomUI), parses the ribbon XML into controls and calls the callbacks named in it by
// reflection (onLoad, onAction, getLabel, getScreentip, getVisible); raises Shutdown on Close.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;

namespace ExcelStub
{
    public partial class AddInHost : IRibbonUI
    {
        private const string RibbonID = "Microsoft.Excel.Workbook";

        public AddInBase AddIn { get; private set; }

        /// The object the add-in gave for its ribbon; its methods are the callbacks.
        public IRibbonExtensibility RibbonObject { get; private set; }

        public string CustomUI { get; private set; }

        /// Every element of the ribbon XML that has an id, in document order.
        public List<RibbonControl> Controls { get; private set; } = new List<RibbonControl>();

        /// Raised, on the calling thread, when the add-in invalidates a control.
        public event Action<RibbonControl> ControlInvalidated;

        public static AddInHost Load(Application app, string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Type type = assembly.GetTypes().First(t => typeof(AddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            AddInHost host = new AddInHost();
            host.AddIn = (AddInBase)Activator.CreateInstance(type, true);
            host.AddIn.HostStartup(app);
            host.RibbonObject = host.AddIn.HostRibbon();
            if (host.RibbonObject != null)
            {
                host.CustomUI = host.RibbonObject.GetCustomUI(RibbonID);
                host.LoadRibbon();
            }
            return host;
        }

        private void LoadRibbon()
        {
            XElement root = XDocument.Parse(CustomUI).Root;
            Dictionary<XElement, RibbonControl> byElement = new Dictionary<XElement, RibbonControl>();
            foreach (XElement element in root.Descendants().Where(e => e.Attribute("id") != null))
            {
                RibbonControl control = new RibbonControl(this, element);
                XElement parent = element.Ancestors().FirstOrDefault(byElement.ContainsKey);
                control.Parent = parent == null ? null : byElement[parent];
                byElement[element] = control;
                Controls.Add(control);
            }
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null)
            {
                Callback(onLoad, this);
            }
        }

        public RibbonControl this[string id]
        {
            get { return Controls.FirstOrDefault(c => c.Id == id); }
        }

        public void InvalidateControl(string ControlID)
        {
            RibbonControl control = this[ControlID];
            if (control != null)
            {
                ControlInvalidated?.Invoke(control);
            }
        }

        public void Close()
        {
            AddIn.HostShutdown();
        }

        internal object Callback(string name, object argument)
        {
            MethodInfo method = RibbonObject.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                throw new MissingMethodException(RibbonObject.GetType().Name, name);
            }
            try
            {
                return method.Invoke(RibbonObject, new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    /// A ribbon element with an id (tab, group, box, button) as the callbacks receive it.
    public partial class RibbonControl : IRibbonControl
    {
        private readonly AddInHost _host;
        private readonly XElement _element;

        internal RibbonControl(AddInHost host, XElement element)
        {
            _host = host;
            _element = element;
            Id = (string)element.Attribute("id");
        }

        public string Id { get; private set; }

        /// The element's name in the XML: "button", "group" ...
        public string Kind
        {
            get { return _element.Name.LocalName; }
        }

        public RibbonControl Parent { get; internal set; }

        public string Label
        {
            get { return (string)Get("getLabel", "label") ?? string.Empty; }
        }

        public string Screentip
        {
            get { return (string)Get("getScreentip", "screentip"); }
        }

        /// Hidden when the control or any container around it is hidden.
        public bool Visible
        {
            get
            {
                object visible = Get("getVisible", "visible");
                return (visible == null || Convert.ToBoolean(visible)) && (Parent == null || Parent.Visible);
            }
        }

        public void Click()
        {
            string onAction = (string)_element.Attribute("onAction");
            if (onAction != null)
            {
                _host.Callback(onAction, this);
            }
        }

        private object Get(string callbackAttribute, string attribute)
        {
            string callback = (string)_element.Attribute(callbackAttribute);
            return callback != null ? _host.Callback(callback, this) : (string)_element.Attribute(attribute);
        }
    }
}
