using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Aga.Controls.Tree;
using MiteFen.Explorer;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class ExplorerTests
    {
        // Sheet1: numbers in A1:A3 and C1:C3, text in B1:B3; Sheet2!A1 = 7; the name Rate is Sheet1!C1.
        private static TestHost Book()
        {
            TestHost host = new TestHost();
            Excel.Worksheet s1 = host.Workbook.Worksheets[1];
            Excel.Worksheet s2 = host.Workbook.Worksheets.Add(After: s1);
            s1.Name = "Sheet1";
            s2.Name = "Sheet2";
            for (int row = 1; row <= 3; row++)
            {
                // Sheet1 holds A = 10, 20, 30, B = t1, t2, t3 and C = 100, 200, 300.
                s1.Range["A" + row].Value2 = row * 10;
                s1.Range["B" + row].Value2 = "t" + row;
                s1.Range["C" + row].Value2 = row * 100;
            }
            s2.Range["A1"].Value2 = 7;
            host.Workbook.Names.Add("Rate", "=Sheet1!$C$1");
            s1.Activate();
            return host;
        }

        private static Parser Explore(TestHost host, string address, string formula, bool array = false)
        {
            // The cell is always on Sheet1, so only other sheets show a sheet name in locations.
            Excel.Range cell = ((Excel.Worksheet)host.Workbook.Worksheets["Sheet1"]).Range[address];
            if (array)
                cell.FormulaArray = formula;
            else
                cell.Formula = formula;
            cell.Select();
            Parser parser = new Parser(cell, CancellationToken.None, CancellationToken.None);
            parser.Process();
            return parser;
        }

        private static Element Find(Element element, string display)
        {
            // Depth-first search returning the first match in tree order, or null when nothing
            // matches.
            return element.DisplayElement == display ? element :
                element.Children.Select(c => Find(c, display)).FirstOrDefault(e => e != null);
        }

        [Fact]
        public void ExplorePrecedentsOpensTheFormulaTree()
        {
            using (TestHost host = Book())
            {
                host.Workbook.Worksheets["Sheet1"].Range["B5"].Formula = "=SUM(A1:A3)*2";
                host.Workbook.Worksheets["Sheet1"].Range["B5"].Select();
                // A new explore from the sheet starts with the default precise evaluation, whatever
                // an earlier window left.
                Settings.PreciseEvaluation = !Settings.DefaultPreciseEvaluation;
                host.Manager.ExecuteCommand(Command.ExplorePrecedents);

                ExplorerForm form = Application.OpenForms.OfType<ExplorerForm>().Single();
                Assert.Equal(Settings.DefaultPreciseEvaluation, ((CheckBox)form.Controls.Find("_preciseBox", true).Single()).Checked);
                SplitContainer split = form.Controls.OfType<SplitContainer>().Single();
                Parser parser = (Parser)split.Panel1.Controls.OfType<TreeViewAdv>().Single().Model;
                Assert.Equal("=SUM(A1:A3)*2", split.Panel2.Controls.OfType<RichTextBox>().Single().Text);
                // SUM(A1:A3) = 10 + 20 + 30 = 60, and 60 * 2 = 120. The operator shows in its
                // right operand's info ("* operand"), and non-references have an empty location.
                Assert.Equal(new[] { "=SUM(A1:A3)*2|formula|120|B5", "SUM(A1:A3)|operand|60|", "A1:A3|number1|{10;20;30}|A1:A3", "2|* operand|2|" },
                    new[] { parser.RootElement }.Concat(parser.DeepList)
                        .Select(e => string.Join("|", e.DisplayElement, e.DisplayInfo, e.DisplayValue, e.DisplayLocation)));
                form.Close();
                // Closing the window must also take it out of OpenForms, or a later Single() would
                // find two.
                Assert.Empty(Application.OpenForms.OfType<ExplorerForm>());
            }
        }

        // Go Back walks the explored cells newest first, one entry further back per press while
        // the selection is still the one Go Back made.
        [Fact]
        public void GoBackWalksBackThroughExploredCells()
        {
            using (TestHost host = Book())
            {
                Excel.Worksheet sheet = host.Workbook.Worksheets["Sheet1"];
                foreach (string address in new[] { "B5", "B6", "B7", "B8" })
                {
                    sheet.Range[address].Formula = "=A1+1";
                    sheet.Range[address].Select();
                    // From the fourth explore on, the trial reminder may come first: OK goes on.
                    TestHost.Answer(() => host.Manager.ExecuteCommand(Command.ExplorePrecedents), f => DialogResult.OK);
                    Application.OpenForms.OfType<ExplorerForm>().Single().Close();
                }
                // The history is B5, B6, B7, B8 with B8 selected, so three presses give B7, B6,
                // B5.
                Assert.Equal(new[] { "B7", "B6", "B5" }, new[] { 1, 2, 3 }.Select(press =>
                {
                    host.Manager.ExecuteCommand(Command.GoBack);
                    return ((Excel.Range)host.App.Selection).Address[false, false];
                }).ToArray());
            }
        }

        [Fact]
        public void PreProcessSplitsArgumentsOperatorsReferencesNamesAndConstants()
        {
            using (TestHost host = Book())
            {
                // SUM(10,20,30,100) = 160, and 160 * -7 = -1120. Joined with "x", that gives the
                // text "-1120x".
                const string formula = "=SUM(A1:A3,Rate)*-Sheet2!A1&\"x\"";
                Parser parser = Explore(host, "E1", formula);
                Element root = parser.RootElement;

                // & is split first, so the root has two children: the product and the "x" joined
                // to it.
                Assert.Equal(new[] { "operand", "& operand" }, root.Children.Select(c => c.DisplayInfo));
                Assert.Equal("\"-1120x\"", root.DisplayValue);
                Element range = Find(root, "A1:A3"), name = Find(root, "Rate"), other = Find(root, "Sheet2!A1");
                Assert.Equal(new[] { "number1", "A1:A3" }, new[] { range.DisplayInfo, range.DisplayLocation });
                // PositionInRoot counts characters of the formula text including the "=": "=SUM("
                // puts A1:A3 at 5.
                Assert.Equal(formula.IndexOf("A1:A3"), range.PositionInRoot);
                Assert.True(name.IsDefinedName);
                // SUM's arguments show as number1 and number2. Rate resolves to C1 with no sheet
                // name because it is on the root's sheet.
                Assert.Equal(new[] { "number2", "C1", "100" }, new[] { name.DisplayInfo, name.DisplayLocation, name.DisplayValue });
                // A reference on another sheet keeps its sheet name, and its info shows the unary
                // minus before it.
                Assert.Equal(new[] { "- operand", "Sheet2!A1", "7" }, new[] { other.DisplayInfo, other.DisplayLocation, other.DisplayValue });
                Assert.True(Find(root, "SUM(A1:A3,Rate)").IsFunction);
                Assert.Null(Find(root, "\"x\"").Range);

                // A union in brackets is a range expression of its areas
                Element union = Find(Explore(host, "E2", "=SUM((A1:A3,C1:C3))").RootElement, "(A1:A3,C1:C3)");
                Assert.True(union.IsRangeExpressionRange);
                Assert.Equal(new[] { "A1:A3", "C1:C3" }, union.Children.Select(c => c.DisplayLocation));
            }
        }

        [Fact]
        public void PostProcessShowsBranchMatchedCellAndMaxCell()
        {
            using (TestHost host = Book())
            {
                // A1 = 10 is more than 5, so only the middle child, the true branch, is bold.
                // VLOOKUP finds 20 in row 2, and column 3 gives C2 = 200.
                Element root = Explore(host, "E1", "=IF(A1>5,VLOOKUP(20,A1:C3,3,FALSE),0)").RootElement;
                Assert.Equal(new[] { false, true, false }, root.Children.Select(c => c.DisplayBold));
                Element matched = Find(root, "matched cell");
                Assert.Equal(new[] { "C2", "200" }, new[] { matched.DisplayLocation, matched.DisplayValue });
                Assert.Equal(new[] { "A1:C3", "C2" }, Find(root, "VLOOKUP(20,A1:C3,3,FALSE)").HighlightAreas
                    .Select(a => Helpers.RangeDisplayLocation(a.FastRange.ExcelRange, RangeDisplayOption.LocalToSheet)));
                // Only two colours are used: one for the root and one for all precedents.
                Assert.Equal(new[] { Settings.HighlightColorRoot, Settings.HighlightColorPrecedents },
                    root.HighlightAreas.Select(a => a.Color).Distinct());

                // MAX(10,20,30) = 30 is in A3. Sheet2!A1 is outside the MAX and does not compete.
                Element max = Find(Explore(host, "E2", "=MAX(A1:A3)+Sheet2!A1").RootElement, "max cell");
                Assert.Equal(new[] { "A3", "30" }, new[] { max.DisplayLocation, max.DisplayValue });

                // A > 15 keeps rows 2 and 3, and B = "t3" keeps only row 3, so the matched cell is
                // A3 in the first range.
                Element counted = Find(Explore(host, "E3", "=COUNTIFS(A1:A3,\">15\",B1:B3,\"t3\")").RootElement, "matched cell");
                Assert.Equal("A3", counted.DisplayLocation);
                // A wildcard matches the whole text: no one-character text in B1:B3
                Assert.Null(Find(Explore(host, "E5", "=COUNTIF(B1:B3,\"?\")").RootElement, "matched cell"));
                // Cells past the used range are not read, also when the whole range lies past it
                Assert.Null(Find(Explore(host, "E6", "=COUNTIF(A20:A22,\"\")").RootElement, "matched cell"));

                // No matched cell for a lookup that fails
                Element failed = Explore(host, "E4", "=VLOOKUP(99,A1:C3,2,FALSE)").RootElement;
                // 99 is not in A1:A3, so the lookup fails with #N/A.
                Assert.Equal("#N/A", failed.DisplayValue);
                Assert.Null(Find(failed, "matched cell"));
            }
        }

        [Fact]
        public void ValuesAreRoundedTakenWholeInArraysAndPreciseRestoresTheCell()
        {
            using (TestHost host = Book())
            {
                // The invariant culture keeps "." as the decimal mark whatever the machine's
                // locale.
                Assert.Equal(Math.Round(10.0 / 3, Settings.RoundingPrecision).ToString(CultureInfo.InvariantCulture),
                    Explore(host, "E1", "=A1/3").RootElement.DisplayValue);

                Parser array = Explore(host, "E2", "=SUM(A1:A3*C1:C3)", true);
                // As an array formula each row multiplies: 10*100, 20*200 and 30*300 give
                // {1000;4000;9000}.
                Assert.Equal(new[] { "array formula", "{1000;4000;9000}", "{10;20;30}" },
                    new[] { array.RootElement.DisplayInfo, Find(array.RootElement, "A1:A3*C1:C3").DisplayValue, Find(array.RootElement, "A1:A3").DisplayValue });

                // Outside an array a range gives the value in the root's row
                Assert.Equal("20", Find(Explore(host, "F2", "=A1:A3+1").RootElement, "A1:A3").DisplayValue);

                // A plain text entry has no formula, so the root is the quoted text itself and has
                // no children.
                Parser text = Explore(host, "B1", "t1");
                Assert.Equal(new[] { "text", "\"t1\"" }, new[] { text.RootElement.DisplayInfo, text.RootElement.DisplayValue });
                Assert.Empty(text.RootElement.Children);

                Settings.PreciseEvaluation = true;
                try
                {
                    Parser precise = Explore(host, "E3", "=SUM(A1:A3)*2");
                    Assert.Equal("60", Find(precise.RootElement, "SUM(A1:A3)").DisplayValue);
                    // Precise evaluation must leave E3 holding exactly the formula it had before.
                    Assert.Equal("=SUM(A1:A3)*2", host.Workbook.Worksheets["Sheet1"].Range["E3"].Formula);
                }
                finally
                {
                    // Set back in finally so that a failed assert does not leave precise
                    // evaluation on for later tests.
                    Settings.PreciseEvaluation = false;
                }
            }
        }
    }
}
