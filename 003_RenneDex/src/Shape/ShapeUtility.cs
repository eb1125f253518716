/*
 * Provides Word shape helpers run against the current selection. CellCenter records the page
 * position and size of each selected table cell, pastes the clipboard, and centers the pasted
 * shapes over those cells, matched by order. ToggleAutoFit switches text autofit on or off for
 * each selected shape, trying the newer text frame first and the legacy one second. Errors are
 * swallowed rather than reported, so a failed step leaves the document partly changed without a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace RenneDex.Shape
{
    public static partial class ShapeUtility
    {
        /* ----------------------------------------------------------
           CellCenter
           ---------------------------------------------------------- */
        public static void CellCenter(Word.Application app)
        {
            try
            {
                Selection sel = app.Selection;
                if (sel == null || sel.Range == null) return;

                if (sel.Tables == null || sel.Tables.Count == 0)
                {
                    MessageBox.Show("Please select one or more table cells.", "Cell Center");
                    return;
                }

                List<CellBox> boxes = new List<CellBox>();

                // Cells are 1-based in Word's collection, so the loop below runs from 1 to Count
                // inclusive.
                var selectedCells = sel.Cells;
                if (selectedCells == null || selectedCells.Count == 0) return;

                for (int i = 1; i <= selectedCells.Count; i++)
                {
                    var cell = selectedCells[i];
                    var cellRange = cell.Range;

                    float left = 0, top = 0, width = 0, height = 0;

                    // If any read throws, width or height stays at zero and the size check below
                    // skips the cell.
                    try
                    {
                        left = Convert.ToSingle(cellRange.Information[WdInformation.wdHorizontalPositionRelativeToPage]);
                        top = Convert.ToSingle(cellRange.Information[WdInformation.wdVerticalPositionRelativeToPage]);

                        width = Convert.ToSingle(cell.Width);
                        height = Convert.ToSingle(cell.Height);

                        // Falls back to the row height, then to 18 points, so a cell that reports
                        // no height is still centered.
                        if (height <= 0)
                            height = Convert.ToSingle(cell.Row.Height > 0 ? cell.Row.Height : 0);

                        if (height <= 0)
                            height = 18;
                    }
                    catch
                    {
                        // ignore cell errors
                    }

                    if (width > 0 && height > 0)
                        boxes.Add(new CellBox(left, top, width, height));
                }

                // Returning here, before the paste, leaves the document untouched when no cell
                // gave a usable box.
                if (boxes.Count == 0) return;

                // Paste from clipboard
                sel.Paste();

                var pastedShapes = CollectPastedShapes(app);
                // Shapes and boxes are paired by index; any extra shapes or extra cells are left
                // as they are.
                int n = Math.Min(pastedShapes.Count, boxes.Count);

                for (int i = 0; i < n; i++)
                {
                    var sh = pastedShapes[i];
                    var b = boxes[i];

                    // Page-relative anchoring matches the coordinate space of the cell positions
                    // read above.
                    sh.RelativeHorizontalPosition =
                        WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage;
                    sh.RelativeVerticalPosition =
                        WdRelativeVerticalPosition.wdRelativeVerticalPositionPage;

                    // With a cell at left 100 and width 50, a 20-wide shape gets left 100 + (50 -
                    // 20) / 2 = 115.
                    sh.Left = b.L + (b.W - sh.Width) / 2f;
                    sh.Top = b.T + (b.H - sh.Height) / 2f;
                }
            }
            catch
            {
                // Central catch
            }
        }


        /* ----------------------------------------------------------
           ToggleAutoFit
           ---------------------------------------------------------- */
        public static void ToggleAutoFit(Selection sel)
        {
            if (sel == null ||
                sel.Type != WdSelectionType.wdSelectionShape ||
                sel.ShapeRange == null ||
                sel.ShapeRange.Count < 1)
            {
                   MessageBox.Show("Please select one or more shapes.");
                   return;
            }

            // Shape-to-fit or other non-none modes are switched to none, so the toggle only turns
            // shrink-text-to-fit on from none.
            foreach (Word.Shape shape in sel.ShapeRange)
            {
                try
                {
                    TextFrame2 tf2 = shape.TextFrame2;
                    MsoAutoSize cur = tf2.AutoSize;
                    tf2.AutoSize = (cur == MsoAutoSize.msoAutoSizeNone)
                        ? MsoAutoSize.msoAutoSizeTextToFitShape
                        : MsoAutoSize.msoAutoSizeNone;
                    // Skips the legacy attempt below once the newer text frame has succeeded.
                    continue;
                }
                catch { }

                try
                {
                    var tf = shape.TextFrame;
                    if (tf != null)
                    {
                        MsoTriState cur = (MsoTriState)tf.AutoSize;
                        // Here -1 means true and 0 means false, so an autofit frame is turned off
                        // and anything else is turned on.
                        tf.AutoSize = (cur == MsoTriState.msoTrue) ? 0 : -1;
                    }
                }
                catch { }
            }
        }


        /* ----------------------------------------------------------
           Helpers
           ---------------------------------------------------------- */
        private static int docComputePages(Document doc)
        {
            try
            {
                object preferGet = false;
                // Returns Word's page count for the document, or 1 if the statistic cannot be
                // read.
                return doc.ComputeStatistics(WdStatistic.wdStatisticPages, ref preferGet);
            }
            catch
            {
                return 1;
            }
        }
        private struct CellBox
        {
            /// <summary>
            /// Cell left, top, width and height in points, measured from the page.
            /// </summary>
            public float L, T, W, H;
            public CellBox(float l, float t, float w, float h)
            {
                L = l; T = t; W = w; H = h;
            }
        }
    }
}
