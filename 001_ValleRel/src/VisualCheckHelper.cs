/*
 * Highlights cells in the current Excel selection whose formula matches a neighbour to the right
 * or below. VisualCheck reads each cell's formula into an array, marks matching pairs in two flag
 * grids, then gives each marked cell a pattern whose lines show the match direction.
 * ToggleVisualCheck looks for that pattern and colour in the selection and either clears the fill
 * or runs VisualCheck. Both methods turn screen updating off and switch it back on in a finally
 * block.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing; // Added for ColorTranslator

namespace ValleRel
{
    public static class VisualCheckHelper
    {
        // Helper to convert CSS hex color to RGB int for Excel API
        private static readonly int HighlightColor = ColorTranslator.ToOle(ColorTranslator.FromHtml("#F3BFD7"));
        /// <summary>
        /// The white fill sits under the pattern lines, so painted cells lose any earlier fill
        /// colour.
        /// </summary>
        private static readonly int BackgroundColor = ColorTranslator.ToOle(System.Drawing.Color.White);

        public static void VisualCheck()
        {
            // Getting application instance
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;

            // Getting selected range
            Range selection = app.Selection as Range;
            // A selection that is not a Range, such as a chart or shape, returns with no change.
            if (selection == null) return;

            // Disabling screen updating for better performance
            app.ScreenUpdating = false;

            try
            {
                int rowCount = selection.Rows.Count;
                int colCount = selection.Columns.Count;

                // Store cell values
                string[,] cellValuesArray = new string[rowCount, colCount];

                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= colCount; col++)
                    {
                        Range cell = selection.Cells[row, col] as Range;
                        // Only formulas are compared, in R1C1 notation.
                        string value = cell.HasFormula ? cell.FormulaR1C1 : null;
                        cellValuesArray[row - 1, col - 1] = value;
                    }
                }

                // Arrays for marking adjacent cells
                bool[,] rightMatches = new bool[rowCount, colCount];
                bool[,] downMatches = new bool[rowCount, colCount];

                // Marking right side matches
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount - 1; j++)
                    {
                        string current = cellValuesArray[i, j];
                        string right = cellValuesArray[i, j + 1];

                        // Null or empty entries are skipped, so two equal constants or two blanks
                        // never count as a match.
                        if (!string.IsNullOrEmpty(current) && current == right)
                        {
                            rightMatches[i, j] = true;
                            // Both cells of a pair are flagged. In a run of three equal formulas
                            // the middle cell is set twice, and all three end up flagged.
                            rightMatches[i, j + 1] = true;  // Mark for the whole adjacency, not just the source
                        }
                    }
                }

                // Marking down new matches
                for (int j = 0; j < colCount; j++)
                {
                    for (int i = 0; i < rowCount - 1; i++)
                    {
                        string current = cellValuesArray[i, j];
                        string bottom = cellValuesArray[i + 1, j];

                        if (!string.IsNullOrEmpty(current) && current == bottom)
                        {
                            downMatches[i, j] = true;
                            downMatches[i + 1, j] = true;  // Mark for the whole adjacency, not just the source
                        }
                    }
                }

                // Painting cells
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        Range cell = selection.Cells[i + 1, j + 1] as Range;
                        bool shouldPaint = false;

                        // Grid marks a match in both directions, horizontal lines mark a
                        // right-only match and vertical lines mark a down-only match.
                        if (rightMatches[i, j] && downMatches[i, j])
                        {
                            cell.Interior.Pattern = XlPattern.xlPatternGrid;
                            shouldPaint = true;
                        }
                        else if (rightMatches[i, j])
                        {
                            cell.Interior.Pattern = XlPattern.xlPatternLightHorizontal;
                            shouldPaint = true;
                        }
                        else if (downMatches[i, j])
                        {
                            cell.Interior.Pattern = XlPattern.xlPatternLightVertical;
                            shouldPaint = true;
                        }

                        // Cells with no match keep whatever formatting they already had.
                        if (shouldPaint)
                        {
                            cell.Interior.PatternColor = HighlightColor;
                            cell.Interior.Color = BackgroundColor;
                        }
                    }
                }
            }
            finally
            {
                // Turning screen updates back on
                app.ScreenUpdating = true;
            }
        }

        public static void ToggleVisualCheck()
        {
            // Getting selection
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            Range selection = app.Selection as Range;
            if (selection == null) return;

            // Disabling screen updates for better performance
            app.ScreenUpdating = false;

            try
            {
                bool anyHighlighted = false;

                foreach (Range cell in selection.Cells)
                {
                    // Checking if the cell already has the highlight pattern
                    object currentColor = cell.Interior.PatternColor;
                    // PatternColor comes back as an object that can be an int or a double. The
                    // type check ensures Convert only runs on numeric values.
                    if ((currentColor is int || currentColor is double) && Convert.ToInt32(currentColor) == HighlightColor)
                    {
                        XlPattern pattern = (XlPattern)cell.Interior.Pattern;
                        // Only the three patterns VisualCheck sets count, so a cell that has the
                        // highlight colour with another pattern is ignored.
                        if (pattern == XlPattern.xlPatternGrid ||
                            pattern == XlPattern.xlPatternLightHorizontal ||
                            pattern == XlPattern.xlPatternLightVertical)
                        {
                            anyHighlighted = true;
                            // One highlighted cell is enough to switch the whole selection to
                            // removal.
                            break;
                        }
                    }
                }

                if (anyHighlighted)
                {
                    // The reset covers every cell in the selection, so user fills on cells that
                    // were never highlighted are cleared too.
                    RemoveVisualCheckFormatting(selection);
                }
                else
                {
                    // VisualCheck sets ScreenUpdating to true in its own finally block, so updates
                    // are back on before this method's finally runs.
                    VisualCheck();
                }
            }
            finally
            {
                app.ScreenUpdating = true;
            }
        }

        private static void RemoveVisualCheckFormatting(Range rangeToRemove)
        {
            if (rangeToRemove == null) return;

            // The pattern, the pattern colour and the fill are reset together, leaving the cells
            // with no interior formatting.
            rangeToRemove.Interior.Pattern = XlPattern.xlPatternNone;
            rangeToRemove.Interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
            rangeToRemove.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
        }

    }
}
