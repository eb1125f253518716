/*
 * Cycles the number format of the current Excel selection through fixed lists of format strings
 * and forwards decimal-place changes to Excel's built-in commands. Each public cycle method passes
 * one array to CycleFormat. CycleFormat reads the format of the top-left selected cell, finds it
 * in that array case-insensitively, and writes the next entry to the whole selection, wrapping at
 * the end. Errors are shown in message boxes and not rethrown.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel
{
    internal static class NumberFormats
    {
        // --------------------------------------------------
        // Format cycle
        // --------------------------------------------------
        private static void CycleFormat(string[] formats)
        {
            try
            {
                Excel.Application app = Globals.ThisAddIn.Application;
                dynamic selection = app.Selection;

                // The type test rejects selections that are not cell ranges, so the cast below
                // cannot yield null.
                if (selection == null || !(app.Selection is Excel.Range))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Please select a cell or range.", "Selection Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                Excel.Range rng = app.Selection as Excel.Range;
                // Only the top-left cell decides the position in the cycle. A value that is not a
                // string becomes empty, which matches no entry, so the cycle restarts at the first
                // format.
                dynamic cellFormat = rng.Cells[1, 1].NumberFormat;
                string currentFormat = (cellFormat as string) ?? string.Empty;
                int idx = -1;

                for (int i = 0; i < formats.Length; i++)
                {
                    if (string.Equals(currentFormat, formats[i], StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }

                // An unknown format starts at index 0. Otherwise the index advances and wraps:
                // with three formats, index 2 gives (2 + 1) % 3 = 0.
                int nextIdx = idx == -1 ? 0 : (idx + 1) % formats.Length;
                string newFormat = formats[nextIdx];

                // Applies to every selected cell, not just the one that was read.
                rng.NumberFormat = newFormat;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error applying format: " + ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // --------------------------------------------------
        // Public cycle helpers
        // --------------------------------------------------
        public static void RunNumberCycle() { CycleFormat(NumberCycleFormats); }
        public static void RunCurrencyCycle() { CycleFormat(CurrencyCycleFormats); }
        public static void RunPercentCycle() { CycleFormat(PercentCycleFormats); }
        public static void RunDateCycle() { CycleFormat(DateCycleFormats); }
        public static void RunMultipleCycle() { CycleFormat(MultipleCycleFormats); }
        public static void RunBinaryCycle() { CycleFormat(BinaryCycleFormats); }

        public static void RunPlusDecimals()
        {
            // ExecuteMso runs Excel's built-in ribbon command by its control id on the current
            // selection, so the step size follows Excel's own rules.
            Globals.ThisAddIn.Application.CommandBars.ExecuteMso("DecimalsIncrease");
        }

        public static void RunMinusDecimals()
        {
            Globals.ThisAddIn.Application.CommandBars.ExecuteMso("DecimalsDecrease");
        }

        // --------------------------------------------------
        // Format arrays
        // --------------------------------------------------
        private static readonly string[] NumberCycleFormats =
        {
            "#,##0_);(#,##0);\"–\"_);_)@",
            "#,##0.0_);(#,##0.0);\"–\"_);@",
            "#,##0.00_);(#,##0.00);\"–\"_);@"
        };

        private static readonly string[] CurrencyCycleFormats =
        {
            "$#,##0_);($#,##0);\"–\"_);@_)",
            "€#,##0_);(€#,##0);\"–\"_);@_)",
            "£#,##0_);(£#,##0);\"–\"_);@_)",
            "¥#,##0_);(¥#,##0);\"–\"_);@_)"
        };

        private static readonly string[] PercentCycleFormats =
        {
            "0%;(0%);\"–\"_);@_)",
            "0.0%;(0.0%);\"–\"_);@_)",
            "0.00%;(0.00%);\"–\"_);@_)",
            "\"S+\"0_);\"S-\"0_);\"–\"_);@_)"
        };

        /// <summary>
        /// A backslash shows the next character literally, so these display the year followed by a
        /// single letter.
        /// </summary>
        private static readonly string[] DateCycleFormats =
        {
            "m/d/yyyy_);@_)",
            "mm-yy_);@_)",
            "yyyy\\A_);@_)",
            "yyyy\\E_);@_)",
            "mmmm d, yyyy_);@_)"
        };

        private static readonly string[] MultipleCycleFormats =
        {
            "#,##0\"x\"_);(#,##0\"x\");\"–\"_);@_)",
            "#,##0.0\"x\"_);(#,##0.0\"x\");\"–\"_);@_)",
            "#,##0.00\"x\"_);(#,##0.00\"x\");\"–\"_);@_)"
        };

        /// <summary>
        /// The four sections apply to positive, negative, zero and text values in that order. A
        /// positive number shows the first word, zero shows the second word, and negatives and text
        /// show a dash.
        /// </summary>
        private static readonly string[] BinaryCycleFormats =
        {
            "\"Yes\"_);\"–\"_);\"No\"_);\"–\"_)",
            "\"True\"_);\"–\"_);\"False\"_);\"–\"_)",
            "\"Y\"_);\"–\"_);\"N\"_);\"–\"_)",
            "\"On\"_);\"–\"_);\"Off\"_);\"–\"_)"
        };
    }
}
