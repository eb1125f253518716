using System;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel
{
    /// <summary>
    /// Font colour tools. Every colour is held as an OLE colour integer, the form Excel's
    /// Font.Color reads and writes, so a cell's current colour can be matched against these arrays
    /// directly.
    /// </summary>
    internal static class FontColor
    {
        // Cycle orders (OLE colours)
        private static readonly int[] BBCycleColors = new[]
        {
            ColorTranslator.ToOle(Color.Black),
            ColorTranslator.ToOle(Color.Blue)
        };

        /// <summary>
        /// Order matters: each run moves the selection to the colour after the first cell's current
        /// one, wrapping from White back to Black.
        /// </summary>
        private static readonly int[] ModelCycleColors = new[]
        {
            ColorTranslator.ToOle(Color.Black),
            ColorTranslator.ToOle(Color.Blue),
            ColorTranslator.ToOle(Color.Green),
            ColorTranslator.ToOle(Color.Red),
            ColorTranslator.ToOle(Color.Purple),
            ColorTranslator.ToOle(Color.White)
        };

        // -----------------------------------------------------------------
        // Public entry points
        // -----------------------------------------------------------------
        public static void RunBBColorCycle() => CycleFontColor(BBCycleColors, initialColorIndex: 0);
        public static void RunModelColorCycle() => CycleFontColor(ModelCycleColors, initialColorIndex: 0);

        /// <summary>
        /// Colours a multi-cell selection, or the active sheet's UsedRange when a single cell is
        /// selected. Screen updating stays off during the per-cell loop and the finally block
        /// always turns it back on, even if colouring fails.
        /// </summary>
        public static void RunAutoColor()
        {
            var app = Globals.ThisAddIn.Application;

            try
            {
                app.ScreenUpdating = false;
                // Select the whole model. 
                // Using the UsedRange ensures we don't process empty space unnecessarily, 
                // and behaves correctly if the model doesn't start at A1.
                Excel.Range rangeToColor;

                // If they actually highlighted cells, color those. Otherwise color the whole model.
                if (app.Selection is Excel.Range selection && selection.Count > 1)
                {
                    rangeToColor = selection;
                }
                else
                {
                    // UsedRange starts at the first used cell rather than A1, so empty space
                    // around the model is skipped.
                    rangeToColor = app.ActiveSheet.UsedRange;
                }

                AutoColorRange(rangeToColor);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("An error occurred during the auto-color process:\n" + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                if (app != null) app.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// Rule order per cell: provider formula is purple; otherwise an external workbook link
        /// ("[") is red; otherwise a sheet link ("!") is green; otherwise a formula with no
        /// precedents is blue. Non-formula numbers are blue. Text, blanks and ordinary formulas
        /// stay black.
        /// </summary>
        public static void AutoColorRange(Excel.Range range)
        {
            // Target Colors
            int blueColor = ColorTranslator.ToOle(Color.Blue);
            int blackColor = ColorTranslator.ToOle(Color.Black);
            int greenColor = ColorTranslator.ToOle(Color.Green);
            int redColor = ColorTranslator.ToOle(Color.Red);
            int purpleColor = ColorTranslator.ToOle(Color.Purple);

            // The keywords for your financial API functions
            string[] financialFunctions = new string[] {
        "FDS(", "PITCHBOOK(", "CIQ(", "BDP(", "BDH(", "BDS(", "TR(", "RDATA(", "YCHARTS(", "MSTAR("
    };

            // Loop through every cell in the selected range
            foreach (Excel.Range cell in range.Cells)
            {
                // First, set it to black as our baseline
                cell.Font.Color = blackColor;

                // Check if the cell contains a formula (starts with =)
                if (cell.HasFormula == true)
                {
                    dynamic cellFormula = cell.Formula;
                    // Upper-casing makes the keyword match case-insensitive. It is a plain
                    // substring test, so "=MYFDS(A1)" also matches "FDS(".
                    string formulaStr = cellFormula.ToString().ToUpper();
                    bool isFinancialFunction = false;

                    // A. Check for specific financial API functions -> PURPLE
                    foreach (string func in financialFunctions)
                    {
                        // The provider check runs before the link checks, so a provider formula
                        // that also references another sheet stays purple.
                        if (formulaStr.Contains(func))
                        {
                            cell.Font.Color = purpleColor;
                            isFinancialFunction = true;
                            break;
                        }
                    }

                    // If it's a financial API function, we are done with this cell
                    if (isFinancialFunction)
                        continue;

                    // B. Check for external workbooks ( "[" ) -> RED, cross-referenced sheets ( "!" ) -> GREEN
                    bool isFormulaTied = formulaStr.Contains("[");
                    bool isSheetTied = formulaStr.Contains("!");

                    // A formula with both "[" and "!" is red, because an external reference
                    // normally contains both.
                    if (isFormulaTied)
                    {
                        cell.Font.Color = redColor;
                    }
                    else if (isSheetTied)
                    {
                        cell.Font.Color = greenColor;
                    }
                    else
                    {
                        // C. Check for hardcoded formulas (no precedents) -> BLUE
                        try
                        {
                            // Precedents throws when the formula has no precedents.
                            var precedents = cell.Precedents;
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            // The colour is set only when Precedents throws, so a formula such as
                            // "=1+2" becomes blue. A formula that has precedents keeps the black
                            // baseline.
                            cell.Font.Color = blueColor;
                        }
                    }
                }
                // D. Check for hardcoded values (not formulas) -> BLUE
                else if (cell.Value2 is double || cell.Value2 is int || cell.Value2 is decimal)
                {
                    cell.Font.Color = blueColor;
                }
            }
        }

        // -----------------------------------------------------------------
        // Colour cycle
        // -----------------------------------------------------------------
        private static void CycleFontColor(int[] colors, int initialColorIndex)
        {
            try
            {
                var cell = Globals.ThisAddIn.Application.Selection as Excel.Range;
                if (cell == null)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Please select a cell or range.", "Selection Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Only the first cell's colour decides the next step, and the result is written to
                // the whole selection. A mixed-colour font can come back as null, which maps to -1
                // and is never in the array, so the cycle restarts at the initial index.
                int currentColor = Convert.ToInt32(cell.Cells[1, 1].Font.Color ?? -1);
                int idx = Array.IndexOf(colors, currentColor);
                // With the model cycle: Purple (index 4) goes to White (5), and White goes to
                // (5+1)%6 = 0, Black.
                int nextIdx = idx == -1 ? initialColorIndex : (idx + 1) % colors.Length;

                cell.Font.Color = colors[nextIdx];
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error applying font colour:\n" + ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
