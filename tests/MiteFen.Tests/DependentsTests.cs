using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Aga.Controls.Tree;
using MiteFen.Dependents;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class DependentsTests
    {
        // Sheet1: A1:A3 numbers used by B1:B3 ("A1" in a string is no reference); Sheet2 uses
        // Sheet1!A2 and its own A3; the hidden 'My Sheet' uses Sheet1!A3; the name Rates is A1:A3.
        private static TestHost Book()
        {
            TestHost host = new TestHost();
            Excel.Worksheet s1 = host.Workbook.Worksheets[1];
            Excel.Worksheet s2 = host.Workbook.Worksheets.Add(After: s1);
            Excel.Worksheet s3 = host.Workbook.Worksheets.Add(After: s2);
            s1.Name = "Sheet1";
            s2.Name = "Sheet2";
            s3.Name = "My Sheet";
            s1.Range["A1:A3"].Value2 = 5;
            s1.Range["B1"].Formula = "=A1*2";
            s1.Range["B2"].Formula = "=A2*2";
            s1.Range["B3"].Formula = "=SUM(A1:A3)";
            s1.Range["C1"].Formula = "=\"A1\"&D1";
            s2.Range["A1"].Formula = "=Sheet1!A2+1";
            s2.Range["A2"].Formula = "=A3";
            s3.Range["B2"].Formula = "=Sheet1!A3";
            s3.Visible = Excel.XlSheetVisibility.xlSheetHidden;
            host.Workbook.Names.Add("Rates", s1.Range["A1:A3"]);
            // Command() selects on the active sheet, so every test starts on Sheet1.
            s1.Activate();
            return host;
        }

        // Every line of the tree: indent per level, display and the count (leaves have none).
        private static string[] Lines(TreeModel model)
        {
            List<string> lines = new List<string>();
            AddLines(lines, model.RootItem, "");
            return lines.ToArray();
        }

        private static void AddLines(List<string> lines, TreeItem item, string indent)
        {
            // TrimEnd drops the space left before an empty DisplayCount, so a leaf line is only
            // its display.
            lines.Add(indent + (item.Display + " " + item.DisplayCount).TrimEnd());
            foreach (TreeItem child in item.Children)
                AddLines(lines, child, indent + " ");
        }

        private static TreeModel Run(TestHost host, string sheet, string address, LaunchType type, CancellationToken stop = default(CancellationToken), CancellationToken cancel = default(CancellationToken))
        {
            Excel.Worksheet ws = host.Workbook.Worksheets[sheet];
            // Excel refuses to select a range on a sheet that is not active, so Activate has to
            // come first.
            ws.Activate();
            ws.Range[address].Select();
            return Finder.Start(new SelectionLaunch(type), stop, cancel, null);
        }

        // The ResultsForm the command opens: its model, the form closed.
        private static TreeModel Command(TestHost host, string address, Command command)
        {
            ((Excel.Worksheet)host.App.ActiveSheet).Range[address].Select();
            host.Manager.ExecuteCommand(command);
            // Single() fails when another ResultsForm is still open, which is why each call closes
            // its form before returning.
            ResultsForm form = Application.OpenForms.OfType<ResultsForm>().Single();
            TreeModel model = (TreeModel)form.Controls.OfType<TreeViewAdv>().Single().Model;
            form.Close();
            return model;
        }

        [Fact]
        public void ExploreDependentsListsUsersBySheet()
        {
            using (TestHost host = Book())
            {
                TreeModel model = Command(host, "A1:A3", MiteFen.Command.ExploreDependents);
                // Sheet2 counts 1 because Sheet2!A2's =A3 is Sheet2's own A3, not Sheet1!A3. The
                // three users on Sheet1 show as the single leaf B1:B3.
                Assert.Equal(new[] { "A1:A3 3", " B1:B3", " Sheet2 1", "  Sheet2!A1", " My Sheet 1", "  'My Sheet'!B2" }, Lines(model));
                Assert.False(model.Incomplete);
                // Finding a user on a hidden sheet must not unhide that sheet.
                Assert.Equal(Excel.XlSheetVisibility.xlSheetHidden, ((Excel.Worksheet)host.Workbook.Worksheets["My Sheet"]).Visible);
            }
        }

        [Fact]
        public void ExplorePrecedentsListsWhatTheFormulasUse()
        {
            using (TestHost host = Book())
            {
                TreeModel model = Command(host, "B2:B3", MiteFen.Command.ExplorePrecedents);
                // B3's A1:A3 and B2's A2 stay separate lines; A2 is not merged into the range that
                // contains it.
                Assert.Equal(new[] { "B2:B3 2", " A1:A3", " A2" }, Lines(model));
            }
        }

        // Defined names count as references both ways; precedents stop at the used range.
        [Fact]
        public void NamesAndWholeColumnsAreReferences()
        {
            using (TestHost host = Book())
            {
                Excel.Worksheet s2 = host.Workbook.Worksheets["Sheet2"];
                s2.Range["C1"].Formula = "=SUM(Rates)";
                s2.Range["C2"].Formula = "=SUM(Sheet1!C:C)";
                Assert.Contains("  Sheet2!C1", Lines(Run(host, "Sheet1", "A2", LaunchType.Dependents)));
                // Sheet1's used range is A1:C3 (C1 holds a formula), so Sheet1!C:C shows as C1:C3.
                // Rates shows as the range it names, A1:A3.
                Assert.Equal(new[] { "C1:C2 2", " Sheet1 2", "  Sheet1!A1:A3", "  Sheet1!C1:C3" },
                    Lines(Run(host, "Sheet2", "C1:C2", LaunchType.Precedents)));
            }
        }

        // Nothing found says so; stop keeps a partial list marked incomplete; cancel throws.
        [Fact]
        public void NothingFoundStopAndCancel()
        {
            using (TestHost host = Book())
            {
                // A cell without dependents still gets a tree: count 0 and one message line.
                Assert.Equal(new[] { "B3 0", " No dependents found." }, Lines(Run(host, "Sheet1", "B3", LaunchType.Dependents)));
                // A stop token that is already cancelled still returns a model, marked Incomplete,
                // rather than throwing.
                Assert.True(Run(host, "Sheet1", "A1", LaunchType.Dependents, new CancellationToken(true)).Incomplete);
                Assert.Throws<OperationCanceledException>(() => Run(host, "Sheet1", "A1", LaunchType.Dependents, cancel: new CancellationToken(true)));
            }
        }
    }
}
