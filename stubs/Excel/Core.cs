// Stand-in for the Office core ribbon types (Microsoft.Office.Core in office.dll), which are not
// served: only the members the add-in and the Excel window stand-in call.
namespace Microsoft.Office.Core
{
    public partial interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public partial interface IRibbonControl
    {
        string Id { get; }
    }

    public partial interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
