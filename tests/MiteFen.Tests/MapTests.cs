/*
 * Tests the formula map in two ways. Run and OnNewSheet drive the FormulaMap and MapColors
 * commands on a host sheet and expect no dialog. Blocks instead calls Analyser on a plain Excel
 * application without the add-in and turns the result into sorted "address type" strings.
 * FormulaMap is a toggle: the first run colours each block by cell type and the second puts back
 * fills and conditional format colours. OnNewSheet's cleanup uses that toggle, and MapColours
 * keeps its colours in the registry.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Lormevia.Controls.ColorPicker;
using Microsoft.Win32;
using MiteFen.Maps;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class MapTests
    {
        private static void Run(TestHost host, Command command)
        {
            // Assert.Empty means any dialog the command shows fails the test, even though it is
            // cancelled.
            Assert.Empty(TestHost.Answer(() => host.Manager.ExecuteCommand(command), f => DialogResult.Cancel));
        }

        // A new workbook with the add-in; a failed test leaves no map or window for the next one.
        private static void OnNewSheet(Action<TestHost, Excel.Worksheet> test)
        {
            using (TestHost host = new TestHost())
            {
                Excel.Worksheet sheet = host.App.ActiveSheet;
                try
                {
                    test(host, sheet);
                }
                finally
                {
                    // Copied to a list first because closing a window changes
                    // Application.OpenForms.
                    foreach (MapColours window in Application.OpenForms.OfType<MapColours>().ToList())
                        window.Close();
                    sheet.Range["A1"].Select();
                    // A map still shown is toggled off from A1, so cells are uncoloured even when
                    // an assertion failed partway.
                    if (Map.Count > 0) host.Manager.ExecuteCommand(Command.FormulaMap);
                }
            }
        }

        private static int Bgr(CellType type)
        {
            // Interior.Color holds colours in Excel's BGR order, so the map colour is converted
            // before comparing.
            return MapColours.GetColor(type).ToBgr();
        }

        [Fact]
        public void FormulaMapColoursBlocksAndSecondToggleRestoresFills()
        {
            OnNewSheet((host, sheet) =>
            {
                for (int r = 1; r <= 3; r++)
                {
                    sheet.Range["A" + r].Value2 = r;
                    sheet.Range["B" + r].Formula = "=A" + r + "*2";
                }
                sheet.Range["C1"].Value2 = "text";
                sheet.Range["C1"].Interior.Color = 0x00FFFF;
                sheet.Range["A1:A3"].FormatConditions.Add(Excel.XlFormatConditionType.xlCellValue,
                    Excel.XlFormatConditionOperator.xlGreater, "1").Interior.Color = 0x0000FF;
                sheet.Range["A1"].Select();

                Run(host, Command.FormulaMap);
                // A1:A3 are numbers and form one block, even though the conditional format applies
                // to A2:A3 only.
                Assert.Equal(Bgr(CellType.Number), (int)sheet.Range["A1:A3"].Interior.Color);
                Assert.Equal(Bgr(CellType.UniqueFormula), (int)sheet.Range["B1"].Interior.Color);
                Assert.Equal(Bgr(CellType.FormulaCopiedDown), (int)sheet.Range["B2:B3"].Interior.Color);
                Assert.Equal(Bgr(CellType.Text), (int)sheet.Range["C1"].Interior.Color);
                // While the map is shown, the conditional format fill is cleared so the map colour
                // stays visible.
                Assert.Equal((int)Excel.XlColorIndex.xlColorIndexNone, (int)sheet.Range["A1"].FormatConditions[1].Interior.ColorIndex);

                Run(host, Command.FormulaMap);
                // The second run clears map fills; C1's own fill and the condition's colour come
                // back, as the next two lines check.
                Assert.Equal((int)Excel.XlColorIndex.xlColorIndexNone, (int)sheet.Range["A1:B3"].Interior.ColorIndex);
                Assert.Equal(0x00FFFF, (int)sheet.Range["C1"].Interior.Color);
                Assert.Equal(0x0000FF, (int)sheet.Range["A1"].FormatConditions[1].Interior.Color);
            });
        }

        [Fact]
        public void MapColoursRecoloursTheShownMapAndKeepsTheColour()
        {
            OnNewSheet((host, sheet) =>
            {
                sheet.Range["A1"].Value2 = 1;
                sheet.Range["A2"].Value2 = 2;
                sheet.Range["A1"].Select();
                Run(host, Command.FormulaMap);
                Run(host, Command.MapColors);
                MapColours window = Application.OpenForms.OfType<MapColours>().Single();
                // The picker for numbers is found by its Tag, the CellType it edits.
                CustomToolStripSplitButton picker = window.Controls[0].Controls.OfType<ToolStrip>()
                    .SelectMany(s => s.Items.OfType<CustomToolStripSplitButton>()).Single(b => (CellType)b.Tag == CellType.Number);

                // The first two swatches of the picker's palette, clicked as the user would: they
                // differ, so at least one click changes the colour.
                Control palette = ((ToolStripControlHost)picker.DropDownItems[0]).Control;
                // OnMouseClick is protected, so it is invoked by reflection at x with y = 10, as a
                // real left click would arrive.
                Action<int> click = x => typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(palette, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0) });
                foreach (int x in new[] { 10, 28 })
                {
                    click(x);
                    Color picked = picker.Color;
                    // Each pick must reach three places at once: the shown cells, MapColours'
                    // current colour, and the MapColorNumber registry value.
                    Assert.Equal(picked.ToBgr(), (int)sheet.Range["A1:A2"].Interior.Color);
                    Assert.Equal(picked.ToArgb(), MapColours.GetColor(CellType.Number).ToArgb());
                    using (RegistryKey key = GL.RegistryKeySettings)
                        Assert.Equal(picked.ToArgb(), key.GetColor("MapColorNumber", Color.Empty).ToArgb());
                }

                // "No colour" leaves the blocks uncoloured, and is kept as no colour.
                picker.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "No colour").PerformClick();
                Assert.Equal((int)Excel.XlColorIndex.xlColorIndexNone, (int)sheet.Range["A1:A2"].Interior.ColorIndex);
                using (RegistryKey key = GL.RegistryKeySettings)
                    Assert.True(key.GetColor("MapColorNumber", Color.Red).IsEmpty);
                // Picks the first swatch again, so a colour rather than "no colour" is left stored
                // for numbers.
                click(10);

                Run(host, Command.MapColors);
                // A second MapColors closes the window instead of opening another.
                Assert.True(window.IsDisposed);
            });
        }

        // The blocks of the sheet's used range as "address type", sorted.
        private static string[] Blocks(Action<Excel.Worksheet> fill)
        {
            var app = new Excel.Application();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            fill(sheet);
            // No cancellation and a progress sink nobody reads; the analysis runs on the calling
            // thread.
            var blocks = Analyser.Analyse(new FastRange(sheet.UsedRange), new LongActionInfo(),
                CancellationToken.None, new Progress<ILongActionInfo>());
            // Address[false, false] gives relative addresses such as "A1:B1".
            return blocks.Select(b => b.FastRange.ExcelRange.Address[false, false] + " " + b.Type).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void ConstantsAreNumbersOrText()
        {
            var blocks = Blocks(s =>
            {
                s.Range["A1"].Value2 = 1;
                s.Range["B1"].Value2 = 2.5;
                s.Range["A2"].Value2 = "a";
                s.Range["B2"].Value2 = "b";
                // An error constant counts as a number, so A3 and B3 make one Number block.
                s.Range["A3"].Formula = "#N/A";
                s.Range["B3"].Value2 = 3;
            });
            Assert.Equal(new[] { "A1:B1 Number", "A2:B2 Text", "A3:B3 Number" }, blocks);
        }

        // A formula equal in R1C1 to the one above is copied down, to the one left copied
        // across; runs of one type and width stack into one block.
        [Fact]
        public void FormulasAreUniqueOrCopiedDownOrAcross()
        {
            var blocks = Blocks(s =>
            {
                for (int r = 1; r <= 3; r++)
                {
                    s.Range["A" + r].Value2 = r;
                    s.Range["B" + r].Formula = "=A" + r + "*2";
                }
                // A5 "=A1*3" has nothing above it, so it is unique. In R1C1, B5 "=B1*3" and C5
                // "=C1*3" both read R[-4]C*3, equal to the cell to the left, so B5:C5 is copied
                // across.
                s.Range["A5"].Formula = "=A1*3";
                s.Range["B5"].Formula = "=B1*3";
                s.Range["C5"].Formula = "=C1*3";
            });
            // Empty cells inside the used range A1:C5 are blocks too, here C1:C3 and the row
            // A4:C4.
            Assert.Equal(new[] {
                "A1:A3 Number", "A4:C4 Empty", "A5 UniqueFormula", "B1 UniqueFormula",
                "B2:B3 FormulaCopiedDown", "B5:C5 FormulaCopiedAcross", "C1:C3 Empty" }, blocks);
        }

        [Fact]
        public void FormulaCopiedBothWaysIsCopiedDownAndAcrossInside()
        {
            // One formula in all nine cells: only A1 has nothing to copy from. The rest of column
            // 1 matches above, the rest of row 1 matches left, and the inside matches both.
            var blocks = Blocks(s => s.Range["A1:C3"].Formula = "=ROW()*COLUMN()");
            Assert.Equal(new[] {
                "A1 UniqueFormula", "A2:A3 FormulaCopiedDown", "B1:C1 FormulaCopiedAcross",
                "B2:C3 FormulaCopiedDownAndAcross" }, blocks);
        }
    }
}
