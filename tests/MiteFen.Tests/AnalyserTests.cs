using System;
using System.Linq;
using System.Threading;
using MiteFen.Maps;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen.Tests
{
    public class AnalyserTests
    {
        // The blocks of the sheet's used range as "address type", sorted.
        private static string[] Blocks(Action<Excel.Worksheet> fill)
        {
            var app = new Excel.Application();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            fill(sheet);
            var blocks = Analyser.Analyse(new FastRange(sheet.UsedRange), new LongActionInfo(),
                CancellationToken.None, new Progress<ILongActionInfo>());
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
                s.Range["A5"].Formula = "=A1*3";
                s.Range["B5"].Formula = "=B1*3";
                s.Range["C5"].Formula = "=C1*3";
            });
            Assert.Equal(new[] {
                "A1:A3 Number", "A4:C4 Empty", "A5 UniqueFormula", "B1 UniqueFormula",
                "B2:B3 FormulaCopiedDown", "B5:C5 FormulaCopiedAcross", "C1:C3 Empty" }, blocks);
        }

        [Fact]
        public void FormulaCopiedBothWaysIsCopiedDownAndAcrossInside()
        {
            var blocks = Blocks(s => s.Range["A1:C3"].Formula = "=ROW()*COLUMN()");
            Assert.Equal(new[] {
                "A1 UniqueFormula", "A2:A3 FormulaCopiedDown", "B1:C1 FormulaCopiedAcross",
                "B2:C3 FormulaCopiedDownAndAcross" }, blocks);
        }
    }
}
