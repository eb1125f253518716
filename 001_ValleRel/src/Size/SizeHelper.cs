using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using ValleRel.Utilities; // Import the utility class
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Size
{
    /// <summary>
    /// Static helpers that resize, extend and fit the shapes of a ShapeRange. Wherever an anchor is
    /// used it is always the last item of the range (index Count), and only the other items are
    /// changed, except in the Same* methods where the anchor is rewritten with its own size.
    /// </summary>
    public static class SizeHelper
    {
        #region === Extended Functions for Actions ===

        /// <summary>
        /// Gets the bounding box of shapes within the page breaks (print area if available, otherwise used range).
        /// Returns the starting row, ending row, starting column, and ending column, or null if no valid range.
        /// </summary>
        private static PageBreakBounds GetPageBreakBounds(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            // Null or empty selection yields null, and every Extend method stops on null.
            if (sr == null || sr.Count == 0) return null;

            // Calculate the bounding box of the selected shapes
            int shapeMinRow = int.MaxValue, shapeMinCol = int.MaxValue;
            // Maximums start at 0 so the first shape always replaces them, since Excel rows and
            // columns start at 1.
            int shapeMaxRow = 0, shapeMaxCol = 0;

            foreach (Excel.Shape shape in sr)
            {
                Excel.Range tl = shape.TopLeftCell;
                Excel.Range br = shape.BottomRightCell;

                shapeMinRow = Math.Min(shapeMinRow, tl.Row);
                shapeMinCol = Math.Min(shapeMinCol, tl.Column);
                shapeMaxRow = Math.Max(shapeMaxRow, br.Row);
                shapeMaxCol = Math.Max(shapeMaxCol, br.Column);
            }

            // Get the worksheet used range or print area
            Excel.Range usedRange;
            // A print area, when set, takes priority over the used range as the outer limit for
            // page breaks.
            if (!string.IsNullOrEmpty(ws.PageSetup.PrintArea))
            {
                usedRange = ws.Range[ws.PageSetup.PrintArea];
            }
            else
            {
                usedRange = ws.UsedRange;
            }

            // Start with the full used range as boundaries
            int minRow = usedRange.Row;
            int minCol = usedRange.Column;
            // Last row = first row + row count - 1, e.g. a range starting at row 3 with 10 rows
            // ends at row 12.
            int maxRow = minRow + usedRange.Rows.Count - 1;
            int maxCol = minCol + usedRange.Columns.Count - 1;

            // Find the page breaks that define the minimum boundaries
            int topBoundRow = minRow;
            int bottomBoundRow = maxRow;
            int leftBoundCol = minCol;
            int rightBoundCol = maxCol;

            // Horizontal page breaks (to find top and bottom boundaries)
            foreach (Excel.HPageBreak hBreak in ws.HPageBreaks)
            {
                // A horizontal break's Location is the first row of the new page, so the row
                // itself belongs below the break.
                int breakRow = hBreak.Location.Row;

                // Skip breaks outside the current used range
                if (breakRow < minRow || breakRow > maxRow) continue;

                // For shapes at the bottom, look for break above them
                if (breakRow <= shapeMinRow)
                {
                    // A break at or above the shapes' top row can become the top bound; Math.Max
                    // keeps the nearest such break.
                    topBoundRow = Math.Max(topBoundRow, breakRow);
                }

                // For shapes at the top, look for break below them
                if (breakRow > shapeMaxRow && bottomBoundRow > breakRow - 1)
                {
                    // The page above a break ends one row before it, so a break at row 41 gives a
                    // bottom bound of row 40.
                    bottomBoundRow = breakRow - 1;
                    // This break relies on the collection listing breaks in ascending order; the
                    // first break past the shapes is taken as the nearest one.
                    break;  // We found the next break after our shapes, so we're done
                }
            }

            // Vertical page breaks (to find left and right boundaries)
            foreach (Excel.VPageBreak vBreak in ws.VPageBreaks)
            {
                int breakCol = vBreak.Location.Column;

                // Same rules as the horizontal loop, applied to columns.
                if (breakCol < minCol || breakCol > maxCol) continue;

                if (breakCol <= shapeMinCol)
                {
                    leftBoundCol = Math.Max(leftBoundCol, breakCol);
                }

                if (breakCol > shapeMaxCol && rightBoundCol > breakCol - 1)
                {
                    // A vertical break at column 9 makes column 8 the right bound.
                    rightBoundCol = breakCol - 1;
                    break;
                }
            }

            // Return the boundaries within which we're working
            return new PageBreakBounds(topBoundRow, bottomBoundRow, leftBoundCol, rightBoundCol);
        }

        /// <summary>
        /// Resizes selected shapes by a user-defined ratio (width-only, height-only, or both).
        /// </summary>
        public static void RatioResize(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Ask the user which axis to resize: 1 = width, 2 = height, 3 = both
            int choice;
            // Any input other than 1, 2 or 3, including an empty string from Cancel, falls back to
            // 3 (both axes).
            string choiceInput = Microsoft.VisualBasic.Interaction.InputBox(
                "Choose resize method:\n" +
                "1  –  Width only\n" +
                "2  –  Height only\n" +
                "3  –  Both width & height",
                "Ratio Resize",
                "3");

            if (!int.TryParse(choiceInput, out choice) || choice < 1 || choice > 3)
                choice = 3;                                // default = both

            // Ask the user for the resizing ratio
            double ratio;
            string input = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter resize ratio (e.g. 0.75 for 75 %):", "Ratio Resize", "0.75");
                
            // Unparsable, zero or negative ratios become 1, so a bad entry leaves sizes unchanged
            // rather than collapsing or flipping shapes.
            if (!(double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio) || double.TryParse(input, out ratio)) || ratio <= 0) ratio = 1;

            // Apply the chosen resize option to each selected shape
            for (int i = 1; i <= sr.Count; i++)
            {
                Excel.Shape shape = null;
                try
                {
                    // Each shape is resized on its own; an exception on one shape is swallowed so
                    // the rest of the selection still gets processed.
                    shape = sr.Item(i);

                    // Width and height are scaled independently, so with choice 3 the aspect ratio
                    // is preserved only when the shape does not lock it; e.g. 200 x 100 at 0.75
                    // becomes 150 x 75.
                    double originalHeight = shape.Height;
                    if (choice == 1 || choice == 3)
                        shape.Width = ValleRel.Utilities.Utility.F(shape.Width * ratio);

                    if (choice == 2 || choice == 3)
                        shape.Height = ValleRel.Utilities.Utility.F(originalHeight * ratio);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Releasing each item right after use keeps Excel from holding references to
                    // shapes from the loop.
                    if (shape != null && System.Runtime.InteropServices.Marshal.IsComObject(shape))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                }
            }
        }

        /// <summary>
        /// Extends the left edge of the selected shapes to reach the left page break or worksheet boundary,
        /// ensuring there's also enough space for the line width of the shapes.
        /// </summary>
        public static void ExtendLeft(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the boundaries defined by page breaks
            PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
            // Left bound column is converted to points below; the left edge of that column is the
            // target line.
            if (bounds == null) return;

            // Convert the column boundary to points (offset from left)
            double boundary = ws.Columns[bounds.LeftCol].Left;
            
            // If there's only one shape, we can adjust it directly
            if (sr.Count == 1)
            {
                // With one shape, it grows only toward the page-break boundary; if its outer edge
                // is already at or past the boundary it is left alone.
                Excel.Shape shape = sr.Item(1);

                // Get line width if it exists (returns 0 if no border)
                double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);

                // Calculate gap, accounting for half the line width
                double gap = shape.Left - (lineWidth / 2) - boundary;
                // Gap is measured from the outer side of the border (Left minus half the line
                // weight), e.g. Left 100, line 2, boundary 40 gives a gap of 59.
                if (gap > 0)
                {
                    // Extend width by gap
                    shape.Width = ValleRel.Utilities.Utility.F(shape.Width + gap);

                    // Move left edge back by gap, then add half line width to ensure border expansion
                    shape.Left = ValleRel.Utilities.Utility.F(boundary + (lineWidth / 2));
                }
            }
            else
            {
                // For multiple shapes, use the left edge of the anchor
                Excel.Shape firstShape = sr.Item(sr.Count); // Get the last shape (the anchor)
                // With several shapes the page bounds are ignored and the anchor's outer left edge
                // is the target instead.
                double leftMost = firstShape.Left - ValleRel.Utilities.Utility.GetLineWeight(firstShape) / 2;

                // Adjust each shape except the anchor
                for (int i = 1; i < sr.Count; i++)
                {
                    Excel.Shape shape = sr.Item(i);
                    double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);
                    // There is no gap > 0 check here, so shapes left of the anchor are shrunk to
                    // line up with it as well.
                    double gap = shape.Left - (lineWidth / 2) - leftMost;

                    // Extend width and reposition all shapes to line up with the anchor's left edge
                    shape.Width = ValleRel.Utilities.Utility.F(shape.Width + gap);
                    // Left is set after Width so the right edge stays where it was; in the earlier
                    // example the shape ends at Left 41 with width + 59.
                    shape.Left = ValleRel.Utilities.Utility.F(leftMost + (lineWidth / 2));
                }
            }
        }

        /// <summary>
        /// Extends the right edge of selected shapes to reach the right page break or worksheet boundary,
        /// accounting for the line width of the shapes.
        /// </summary>
        public static void ExtendRight(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the boundaries defined by page breaks
            PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
            if (bounds == null) return;

            // Convert the right column boundary to points
            double boundary = ws.Columns[bounds.RightCol].Left + ws.Columns[bounds.RightCol].Width;

            // If there's only one shape, we can adjust it directly
            if (sr.Count == 1)
            {
                Excel.Shape shape = sr.Item(1);

                // Get line width if it exists (returns 0 if no border)
                double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);

                // Calculate right edge position, accounting for half the line width
                double right = shape.Left + shape.Width + (lineWidth / 2);

                // Calculate gap between right edge and boundary
                double gap = boundary - right;

                // Only the width changes; Left stays, so the right edge moves and the left edge is
                // kept.
                if (gap > 0)
                {
                    // Extend width by gap
                    shape.Width = ValleRel.Utilities.Utility.F(shape.Width + gap);
                }
            }
            else
            {
                // For multiple shapes, use the right edge of the anchor
                Excel.Shape lastShape = sr.Item(sr.Count); // Get the last shape 
                // Anchor's outer right edge, including half its border, is the common target.
                double rightMost = lastShape.Left + lastShape.Width + ValleRel.Utilities.Utility.GetLineWeight(lastShape) / 2;

                // Adjust each shape except the anchor
                for (int i = 1; i < sr.Count; i++)
                {
                    Excel.Shape shape = sr.Item(i);
                    double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);
                    double right = shape.Left + shape.Width + (lineWidth / 2);
                    // Gap can be negative, so shapes reaching past the anchor are narrowed back to
                    // it.
                    double gap = rightMost - right;

                    // Extend width
                    shape.Width = ValleRel.Utilities.Utility.F(shape.Width + gap);
                }
            }
        }

        /// <summary>
        /// Extends the top edge of selected shapes to reach the top page break or worksheet boundary,
        /// ensuring there's also enough space for the line width of the shapes.
        /// </summary>
        public static void ExtendTop(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the boundaries defined by page breaks
            PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
            if (bounds == null) return;

            // Convert the row boundary to points (offset from top)
            double boundary = ws.Rows[bounds.TopRow].Top;

            // If there's only one shape, we can adjust it directly
            if (sr.Count == 1)
            {
                Excel.Shape shape = sr.Item(1);

                // Get line width if it exists (returns 0 if no border)
                double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);

                // Calculate gap, accounting for half the line width
                double gap = shape.Top - (lineWidth / 2) - boundary;

                // Same as ExtendLeft on the vertical axis: grow only when the shape's outer top
                // lies below the boundary.
                if (gap > 0)
                {
                    // Extend height by gap
                    shape.Height = ValleRel.Utilities.Utility.F(shape.Height + gap);

                    // Move top edge back by gap, then add half line width to ensure border expansion
                    shape.Top = ValleRel.Utilities.Utility.F(boundary + (lineWidth / 2));
                }
            }
            else
            {
                // For multiple shapes, use the top edge of the anchor
                Excel.Shape firstShape = sr.Item(sr.Count); // Get the last shape (the anchor)
                // With several shapes the anchor's outer top edge replaces the page bound.
                double topMost = firstShape.Top - ValleRel.Utilities.Utility.GetLineWeight(firstShape) / 2;

                // Adjust each shape except the anchor
                for (int i = 1; i < sr.Count; i++)
                {
                    Excel.Shape shape = sr.Item(i);
                    double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);
                    double gap = shape.Top - (lineWidth / 2) - topMost;

                    // Extend height and reposition all shapes to line up with the anchor's top edge
                    shape.Height = ValleRel.Utilities.Utility.F(shape.Height + gap);
                    // Top is set after Height so each shape's bottom edge stays in place.
                    shape.Top = ValleRel.Utilities.Utility.F(topMost + (lineWidth / 2));
                }
            }
        }

        /// <summary>
        /// Extends the bottom edge of selected shapes to reach the bottom page break or worksheet boundary,
        /// accounting for the line width of the shapes.
        /// </summary>
        public static void ExtendBottom(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the boundaries defined by page breaks
            PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
            if (bounds == null) return;

            // Convert the bottom row boundary to points
            double boundary = ws.Rows[bounds.BottomRow].Top + ws.Rows[bounds.BottomRow].Height;

            // If there's only one shape, we can adjust it directly
            if (sr.Count == 1)
            {
                Excel.Shape shape = sr.Item(1);

                // Get line width if it exists (returns 0 if no border)
                double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);

                // Calculate bottom edge position, accounting for half the line width
                double bottom = shape.Top + shape.Height + (lineWidth / 2);

                // Calculate gap between bottom edge and boundary
                double gap = boundary - bottom;

                if (gap > 0)
                {
                    // Extend height by gap
                    shape.Height = ValleRel.Utilities.Utility.F(shape.Height + gap);
                }
            }
            else
            {
                // For multiple shapes, use the bottom edge of the anchor
                Excel.Shape lastShape = sr.Item(sr.Count); // Get the last shape 
                // Anchor's outer bottom edge; shapes below it are shortened because the gap may be
                // negative.
                double bottomMost = lastShape.Top + lastShape.Height + ValleRel.Utilities.Utility.GetLineWeight(lastShape) / 2;

                // Adjust each shape except the anchor
                for (int i = 1; i < sr.Count; i++)
                {
                    Excel.Shape shape = sr.Item(i);
                    double lineWidth = ValleRel.Utilities.Utility.GetLineWeight(shape);
                    double bottom = shape.Top + shape.Height + (lineWidth / 2);
                    double gap = bottomMost - bottom;

                    // Extend height
                    shape.Height = ValleRel.Utilities.Utility.F(shape.Height + gap);
                }
            }
        }

        /// <summary>
        /// Fits selected shapes horizontally relative to an anchor (last selected shape = anchor).
        /// Single‑shape mode: resize + center within the page bounds.
        /// Multi‑shape mode: code first computes width so the group exactly fills anchor; user only supplies gap.
        /// </summary>
        public static void FitToHorizontal(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Handle single shape case
            if (sr.Count == 1)
            {
                var shp = sr.Item(1);

                // margin input
                double margin;
                if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox(
                        "Enter horizontal margin (pts):", "Fit Horizontally", "10"),
                        out margin))
                    margin = 10;

                // The page bounds of the Extend methods are the space to fill; margin is placed
                // on both sides.
                Excel.Worksheet ws = (Excel.Worksheet)shp.Parent;
                PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
                double pageLeft = ws.Columns[bounds.LeftCol].Left;
                double parentW = ws.Columns[bounds.RightCol].Left + ws.Columns[bounds.RightCol].Width - pageLeft;
                double lineW = ValleRel.Utilities.Utility.GetLineWeight(shp);
                double newW = parentW - (2 * margin);

                // make sure the width stays positive
                if (newW <= 0) return;
                // Border weight is subtracted so the outer width including the line equals page
                // width - 2 x margin; e.g. page 400, margin 10, line 2 gives Width 378 and Left
                // 11 past the page's left edge.
                shp.Width = ValleRel.Utilities.Utility.F(newW - lineW);
                shp.Left = ValleRel.Utilities.Utility.F(pageLeft + margin + (lineW / 2));

                return;
            }

            // Multiple shapes case - anchor is the last shape
            Excel.Shape anchor = sr.Item(sr.Count);
            // Anchor extents include the full border weight so the fitted shapes span its outer
            // edges.
            double anchorLeft = anchor.Left - (ValleRel.Utilities.Utility.GetLineWeight(anchor) / 2);
            double anchorW = anchor.Width + ValleRel.Utilities.Utility.GetLineWeight(anchor);

            double gapH;
            // An unparsable gap falls back to 10; a negative gap is accepted and makes shapes
            // overlap.
            if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox(
                    "Enter horizontal gap (pts):", "Fit Horizontally", "10"),
                    out gapH))
                gapH = 10;

            // calculate other shapes count (excluding anchor)
            int others = sr.Count - 1;
            if (others <= 0) return;

            // calculate total space needed for gaps (gaps are needed only between shapes, not at edges)
            double totalGapWidth = (others - 1) * gapH;

            // calculate remaining width for shapes after reserving space for gaps
            double availableWidth = anchorW - totalGapWidth;

            if (availableWidth <= 0)
            {
                // not enough space for the gaps - show error
                System.Windows.Forms.MessageBox.Show(
                    "Not enough space in the anchor shape to fit other shapes with the specified gap.",
                    "Fit Error", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // each shape gets an equal portion of the available width after gaps
            double shapeWidth = availableWidth / others;
            double currentLeft = anchorLeft;

            // resize and position each shape
            for (int i = 1; i <= others; i++)
            {
                Excel.Shape s = sr.Item(i);
                double lw = ValleRel.Utilities.Utility.GetLineWeight(s);
                s.Width = ValleRel.Utilities.Utility.F(shapeWidth - lw);
                // Left is offset by half the border so each shape's outer edge starts at
                // currentLeft.
                s.Left = ValleRel.Utilities.Utility.F(currentLeft + (lw / 2));

                // move to next position together with the gap
                currentLeft += shapeWidth + gapH;
            }
        }

        /// <summary>
        /// Vertical counterpart of FitToHorizontal: a single shape fills the page bounds' height minus
        /// a margin at top and bottom; several shapes are stacked with equal heights and gaps to
        /// fill the anchor's outer height.
        /// </summary>
        public static void FitToVertical(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Handle single shape case
            if (sr.Count == 1)
            {
                var shp = sr.Item(1);

                double margin;
                if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox(
                        "Enter vertical margin (pts):", "Fit Vertically", "10"),
                        out margin))
                    margin = 10;

                // The page bounds give the height; a non-positive result after margins leaves
                // the shape untouched.
                Excel.Worksheet ws = (Excel.Worksheet)shp.Parent;
                PageBreakBounds bounds = GetPageBreakBounds(ws, sr);
                double pageTop = ws.Rows[bounds.TopRow].Top;
                double parentH = ws.Rows[bounds.BottomRow].Top + ws.Rows[bounds.BottomRow].Height - pageTop;
                double lineH = ValleRel.Utilities.Utility.GetLineWeight(shp);
                double newH = parentH - (2 * margin);

                if (newH <= 0) return;
                shp.Height = ValleRel.Utilities.Utility.F(newH - lineH);
                shp.Top = ValleRel.Utilities.Utility.F(pageTop + margin + (lineH / 2));

                return;
            }

            // Multiple shapes case - same logic as horizontal but for vertical dimension
            Excel.Shape anchor = sr.Item(sr.Count);
            double anchorTop = anchor.Top - (ValleRel.Utilities.Utility.GetLineWeight(anchor) / 2);
            double anchorH = anchor.Height + ValleRel.Utilities.Utility.GetLineWeight(anchor);

            double gapV;
            if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox(
                    "Enter vertical gap (pts):", "Fit Vertically", "10"),
                    out gapV))
                gapV = 10;

            int others = sr.Count - 1;
            if (others <= 0) return;

            double totalGapHeight = (others - 1) * gapV;
            // Example: anchor outer height 200, 4 shapes, gap 5 leaves 185, so each shape gets
            // 46.25 including its border.
            double availableHeight = anchorH - totalGapHeight;

            if (availableHeight <= 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Not enough space in the anchor shape to fit other shapes with the specified gap.",
                    "Fit Error", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            double shapeHeight = availableHeight / others;
            double currentTop = anchorTop;

            for (int i = 1; i <= others; i++)
            {
                Excel.Shape s = sr.Item(i);
                double lw = ValleRel.Utilities.Utility.GetLineWeight(s);
                s.Height = ValleRel.Utilities.Utility.F(shapeHeight - lw);
                // Top is offset by half the border so outer edges follow currentTop.
                s.Top = ValleRel.Utilities.Utility.F(currentTop + (lw / 2));

                currentTop += shapeHeight + gapV;
            }
        }

        /// <summary>
        /// Matches the width of all selected shapes to the width of the last shape (the anchor).
        /// </summary>
        public static void SameWidth(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the last shape directly by its index
            Excel.Shape lastShape = sr.Item(sr.Count);

            // Get both width and line weight directly from the shape
            double targetWidth = lastShape.Width + ValleRel.Utilities.Utility.GetLineWeight(lastShape);

            // Apply to all shapes
            for (int i = 1; i <= sr.Count; i++)
            {
                Excel.Shape shape = sr.Item(i);
                // The anchor is included in the loop and gets its own width back unchanged.
                shape.Width = ValleRel.Utilities.Utility.F(targetWidth - ValleRel.Utilities.Utility.GetLineWeight(shape));
            }
        }

        /// <summary>
        /// Matches the height of all selected shapes to the height of the last shape (the anchor).
        /// </summary>
        public static void SameHeight(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the last shape directly by its index
            Excel.Shape lastShape = sr.Item(sr.Count);

            // Get both height and line weight directly from the shape
            double targetHeight = lastShape.Height + ValleRel.Utilities.Utility.GetLineWeight(lastShape);

            // Apply to all shapes
            for (int i = 1; i <= sr.Count; i++)
            {
                Excel.Shape shape = sr.Item(i);
                shape.Height = ValleRel.Utilities.Utility.F(targetHeight - ValleRel.Utilities.Utility.GetLineWeight(shape));
            }
        }

        /// <summary>
        /// Matches both width and height of all selected shapes to those of the last shape (the anchor).
        /// </summary>
        public static void SameSize(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Get the last shape directly by its index
            Excel.Shape lastShape = sr.Item(sr.Count);

            // Get both width, height, and line weight directly from the shape
            double targetWidth = lastShape.Width + ValleRel.Utilities.Utility.GetLineWeight(lastShape);
            // The same line weight is added on both axes because the border surrounds the shape on
            // every side.
            double targetHeight = lastShape.Height + ValleRel.Utilities.Utility.GetLineWeight(lastShape);

            // Apply both dimensions to all shapes
            for (int i = 1; i <= sr.Count; i++)
            {
                Excel.Shape shape = sr.Item(i);
                double lineWeight = ValleRel.Utilities.Utility.GetLineWeight(shape);
                shape.Width = ValleRel.Utilities.Utility.F(targetWidth - lineWeight);
                shape.Height = ValleRel.Utilities.Utility.F(targetHeight - lineWeight);
            }
        }

        #endregion
    }
}
