using System.Linq;
using System.Windows.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    /// <summary>The formula tools (Classes.FormulaTools), pressed on the ribbon.</summary>
    public class ExcelRangeFormulaTests
    {
        private static ExcelHost WithFormula(string formula)
        {
            var xl = new ExcelHost("B1=4", "C1=2", "A1=" + formula);
            xl.Select("A1");
            return xl;
        }

        /// <summary>The second formula only starts with an IFERROR call: it is wrapped as a whole.</summary>
        [Theory]
        [InlineData("=B1/C1", "=IFERROR(B1/C1,\"NA\")")]
        [InlineData("=IFERROR(B1/C1,0)*100", "=IFERROR(IFERROR(B1/C1,0)*100,\"NA\")")]
        public void ErrorWrapNA_WrapsTheFormulaInIferrorGivingNA(string formula, string wrapped)
        {
            var xl = WithFormula(formula);
            xl.Press("b_ErrorWrapNA");
            Assert.Equal(wrapped, xl["A1"].Formula);
        }

        [Fact]
        public void ErrorWrapZero_WrapsTheFormulaInIferrorGivingZero()
        {
            var xl = WithFormula("=B1/C1");
            xl.Press("b_ErrorWrapZero");
            Assert.Equal("=IFERROR(B1/C1,0)", xl["A1"].Formula);
        }

        [Theory]
        [InlineData("=IFERROR(B1+C1,0)", "=B1+C1")]
        [InlineData("=IFERROR(B1&\", \"&C1,\"\")", "=B1&\", \"&C1")]
        public void ErrorWrap_OnAWrappedFormula_GivesBackTheOriginalFormula(string formula, string original)
        {
            var xl = WithFormula(formula);
            xl.Press("b_ErrorWrapNA");
            Assert.Equal(original, xl["A1"].Formula);
        }

        [Fact]
        public void MagnitudePlus_ScalesTheWholeFormulaByAThousand()
        {
            var xl = WithFormula("=B1+C1");
            xl["A2"].Formula = "=B1+C1*10^3";
            xl["A3"].Formula = "=Price-C1*10^3";   // a name that ends in E
            xl.Select("A1:A3");
            xl.Press("b_Magnitude_Plus");
            Assert.Equal("=(B1+C1)*10^3", xl["A1"].Formula);
            Assert.Equal("=(B1+C1*10^3)*10^3", xl["A2"].Formula);
            Assert.Equal("=(Price-C1*10^3)*10^3", xl["A3"].Formula);
        }

        [Fact]
        public void MagnitudeMinus_LowersAnExistingPowerOfTen()
        {
            var xl = WithFormula("=B1*10^6");
            xl.Press("b_Magnitude_Minus");
            Assert.Equal("=B1*10^3", xl["A1"].Formula);
        }

        [Fact]
        public void MagnitudeMinus_RemovingTheLastPowerOfTen_LeavesThePlainFormula()
        {
            var xl = WithFormula("=(B1+C1)*10^3");
            xl.Press("b_Magnitude_Minus");
            Assert.Equal("=B1+C1", xl["A1"].Formula);
        }

        [Fact]
        public void FlipSign_MultipliesTheWholeFormulaByMinusOne()
        {
            var xl = WithFormula("=B1-C1");
            xl["A2"].Formula = "=B1+C1*-1";
            xl.Select("A1:A2");
            xl.Press("b_FlipSign");
            Assert.Equal("=(B1-C1)*-1", xl["A1"].Formula);
            Assert.Equal("=(B1+C1*-1)*-1", xl["A2"].Formula);
        }

        [Fact]
        public void FlipSign_FoldsIntoAPowerOfTenTailAndTogglesBackOff()
        {
            var xl = WithFormula("=B1*-1*10^3");
            xl.Press("b_FlipSign");
            Assert.Equal("=B1*10^3", xl["A1"].Formula);
        }

        /// <summary>A2 is empty and A3 holds text: both stay as they are.</summary>
        [Fact]
        public void FlipSign_TurnsAConstantIntoAFormula()
        {
            var xl = WithFormula("5");
            xl["A3"].Formula = "apple";
            xl.Select("A1:A3");
            xl.Press("b_FlipSign");
            Assert.Equal("=5*-1", xl["A1"].Formula);
            Assert.Equal("", xl["A2"].Formula);
            Assert.Equal("apple", xl["A3"].Formula);
        }

        [Theory]
        [InlineData("=SUM(B1:C1)/SUM(B1:C1)+B1*B1", "=LET(a,SUM(B1:C1),b,B1:C1,d,B1,a/a+d*d)")]
        [InlineData("=B1+B1+B10", "=LET(a,B1,a+a+B10)")]
        [InlineData("=\"B1 is \"&B1&\" of \"&B1", "=LET(a,B1,\"B1 is \"&a&\" of \"&a)")]
        [InlineData("='FY24'!B1+'FY24'!B1*LOG10(C1)+LOG10(B1)", "='FY24'!B1+'FY24'!B1*LOG10(C1)+LOG10(B1)")]
        public void ConvertToLet_NamesEachRepeatedCallAndWholeReference(string formula, string let)
        {
            var xl = WithFormula(formula);
            xl.Press("b_ConvertToLet");
            Assert.Equal(let, xl["A1"].Formula);
        }

        [Theory]
        [InlineData("=B1+C$1+$B1+$C$1", "=$B$1+$C1+B1+C$1")]
        [InlineData("=Sheet2!B1*LOG10(C1)&\" Q1\"", "=Sheet2!$B$1*LOG10($C$1)&\" Q1\"")]
        [InlineData("='FY24'!B1*2&\"see B1\"", "='FY24'!$B$1*2&\"see B1\"")]
        [InlineData("=B1+C1*10^3", "=$B$1+$C$1*10^3")]
        public void AnchorCycle_MovesEachWholeReferenceOneStepAlongItsAnchors(string formula, string cycled)
        {
            var xl = WithFormula(formula);
            xl.Press("b_AnchorCycle");
            Assert.Equal(cycled, xl["A1"].Formula);
        }

        /// <summary>Each row is tested against the criteria as SUMIF and SUMIFS (sum range first, then each criteria
        /// pair) test it: a comparison, a plain value or text; row 4's criteria cells are empty.</summary>
        [Theory]
        [InlineData("=SUMIF(A1:A4,\">0\",B1:B4)", "=SUM(B1,B3)")]
        [InlineData("=SUMIF(A1:A4,1,B1:B4)", "=SUM(B1,B3)")]
        [InlineData("=SUMIF(C1:C4,\"y\",B1:B4)", "=SUM(B2,B3)")]
        [InlineData("=SUMIFS(B1:B4,A1:A4,\">0\")", "=SUM(B1,B3)")]
        [InlineData("=SUMIFS(B1:B4,A1:A4,1,C1:C4,\"y\")", "=SUM(B3)")]
        [InlineData("=SUMIF(Data!B1:B3,\">5\",Data!B1:B3)", "=SUM(Data!B2,Data!B3)")]
        public void SolveFormula_TurnsASumifIntoASumOfTheRowsWhoseTestHolds(string formula, string solved)
        {
            var xl = new ExcelHost("A1=1", "A2=0", "A3=1", "B1=10", "B2=30", "B3=20", "B4=40", "C1=x", "C2=y", "C3=y", "D1=" + formula);
            AddDataSheet(xl);
            xl.Select("D1");
            xl.Press("b_SolveFormula");
            Assert.Equal(solved, xl["D1"].Formula);
        }

        /// <summary>Adds a sheet Data behind the first one, which stays active: keys k1 to k3 in A1:A3, 5, 7 and 9 in B1:B3.</summary>
        private static void AddDataSheet(ExcelHost xl)
        {
            Excel.Worksheet data = xl.Book.Worksheets.Add(After: xl.Sheet);
            data.Name = "Data";
            data.Range["A1:B3"].Value2 = new object[,] { { "k1", 5.0 }, { "k2", 7.0 }, { "k3", 9.0 } };
            xl.Sheet.Activate();
        }

        /// <summary>The stand-in evaluates XLOOKUP but not INDEX or CHOOSE; what a lookup returns on another sheet keeps that sheet.</summary>
        [Fact]
        public void SolveFormula_KeepsALookupThatExcelCannotEvaluate()
        {
            var xl = new ExcelHost("B1=10", "B2=30", "D1==INDEX(B1:B2,2)", "D2==CHOOSE(2,B1,B2)",
                                   "D3==XLOOKUP(\"k2\",Data!A1:A3,Data!B1:B3)", "D4==XLOOKUP(\"k3\",Data!A1:A3,Data!A1:B3)");
            AddDataSheet(xl);
            xl.Select("D1:D4");
            xl.Press("b_SolveFormula");
            Assert.Equal("=INDEX(B1:B2,2)", xl["D1"].Formula);
            Assert.Equal("=CHOOSE(2,B1,B2)", xl["D2"].Formula);
            Assert.Equal("=Data!B2", xl["D3"].Formula);
            Assert.Equal("=Data!$A$3:$B$3", xl["D4"].Formula);
        }

        [Fact]
        public void FormulaTools_WithAChartSelected_AskForCells()
        {
            var xl = WithFormula("=B1/C1");
            xl.App.SetSelection(((Excel.ChartObjects)xl.Sheet.ChartObjects()).Add(10, 10, 200, 100));

            UserAnswers.Message(() => xl.Press("b_ErrorWrapNA"));

            Assert.Equal("=B1/C1", xl["A1"].Formula);
        }

        /// <summary>The user types the beginning and ending into the dialog and clicks OK (or, with text = null, clicks OK on it empty).</summary>
        private static void Wrap(ExcelHost xl, string begin, string end)
        {
            bool typed = false;
            UserAnswers.While(() => xl.Press("b_FormulaWrap"), form =>
            {
                if (form == null) return false;
                if (form is FormulaWrapDialog dialog && !typed)
                {
                    var boxes = dialog.Controls.OfType<TextBox>().OrderBy(t => t.Top).ToList();
                    boxes[0].Text = begin;
                    boxes[1].Text = end;
                    typed = true;
                    ((Button)dialog.AcceptButton).PerformClick();
                    return begin.Length + end.Length > 0;
                }
                if (form is FormulaWrapDialog) return false;
                UserAnswers.Buttons(form).First().PerformClick();   // the message about blank strings
                return true;
            });
        }

        [Fact]
        public void FormulaWrap_WrapsEachFormulaInWhatTheUserTypes()
        {
            var xl = new ExcelHost("B1=1.234", "A1==B1*2", "A2==B1+1");
            xl.Select("A1:A2");
            Wrap(xl, "ROUND(", ",2)");
            Assert.Equal("=ROUND(B1*2,2)", xl["A1"].Formula);
            Assert.Equal("=ROUND(B1+1,2)", xl["A2"].Formula);
        }

        [Fact]
        public void FormulaWrap_LeavesAFormulaThatIsAlreadyWrapped()
        {
            var xl = WithFormula("=ROUND(B1*2,2)");
            Wrap(xl, "ROUND(", ",2)");
            Assert.Equal("=ROUND(B1*2,2)", xl["A1"].Formula);
        }

        [Fact]
        public void FormulaWrap_WithBothStringsBlank_SaysSoAndChangesNothing()
        {
            var xl = WithFormula("=B1*2");
            Wrap(xl, "", "");
            Assert.Equal("=B1*2", xl["A1"].Formula);
        }
    }
}
