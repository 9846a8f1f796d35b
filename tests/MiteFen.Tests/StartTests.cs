/*
 * Loads the add-in as Office would. It checks that each ribbon id exists, that default shortcut
 * labels and tips appear, and that Ctrl+Q is bound to a macro. It then reaches Go Back both from
 * its button and from its key binding's macro.
 */
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class StartTests
    {
        // Office's start: ThisAddIn -> Manager, its ribbon from the embedded XML, the VBA add-in's
        // macros bound to the keys; Go Back reached from its button and from its key's macro.
        [Fact]
        public void AddInStartsWithRibbonAndKeyMacros()
        {
            using (TestHost host = new TestHost())
            {
                foreach (string id in new[] { "aex4Precedents1", "aex4Precedents2", "aex4Precedents3", "aex4Dependents1",
                    "aex4Dependents2", "aex4GoBack1", "aex4GoBack2", "aex4FormulaMap1", "aex4FormulaMap2", "aex4ExplorerFormula",
                    "aex4Options", "aex4Activate", "aex4Help", "aex4About", "aex4ApplyShortcuts", "aex4MapColours" })
                {
                    Assert.NotNull(host.AddIn[id]);
                }
                Assert.Equal("Explore &Precedents: Ctrl+Q", host.AddIn["aex4Precedents3"].Label);
                Assert.Equal("Explore &Dependents: Ctrl+Shift+Q", host.AddIn["aex4Dependents1"].Screentip);
                Assert.Equal("Formula &Map: Ctrl+Shift+M", host.AddIn["aex4FormulaMap2"].Label);
                Assert.True(host.AddIn["aex4Activate"].Visible);
                Assert.Equal("MiteFen.xlam!MiteFenPrecedents", host.App.KeyBindings["^q"]);

                Excel.Worksheet sheet = host.App.ActiveSheet;
                // History holds A1 then B2:C3, so Go Back from B2:C3 returns to A1.
                host.Manager.History.AddRange(sheet.Range["A1"]);
                host.Manager.History.AddRange(sheet.Range["B2:C3"]);
                sheet.Range["B2:C3"].Select();
                host.AddIn["aex4GoBack1"].Click();
                Assert.Equal("$A$1", host.App.ActiveCell.get_Address());

                // Reselected because the button's Go Back already moved to A1.
                sheet.Range["B2:C3"].Select();
                host.App.Run(host.App.KeyBindings["^{BACKSPACE}"]);
                Assert.Equal("$A$1", host.App.ActiveCell.get_Address());
            }
        }
    }
}
