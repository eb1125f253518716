/*
 * Moves and resizes Excel worksheet shapes in a ShapeRange: it snaps them onto whole cells,
 * distributes them, aligns their edges or centers, butts them together left to right, and rotates
 * their positions. GetPageBreakBounds finds a cell rectangle for the selection's page, starting
 * from the print area (or used range) and narrowing it by the sheet's horizontal and vertical page
 * breaks. The snap, distribute and align methods call it before moving anything. Aligning one
 * shape uses that page rectangle as the anchor, while aligning several uses the last shape in the
 * range as the reference and leaves it in place. Edge alignments read the AlignToBorder setting to
 * allow for half of each visible outline's weight.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using ValleRel.Settings;
using ValleRel.Utilities;
using ValleRel.Size;

namespace ValleRel.Alignment
{
    /// <summary>
    /// Holds no state; every method works on the passed shapes and writes their Left, Top, Width or
    /// Height through interop.
    /// </summary>
    public static class AlignmentHelper
    {
        // ---------------------------------------------------------
        // 1. SNAP TO GRID & DISTRIBUTE (Page Bounds Versions)
        // ---------------------------------------------------------
        /// <summary>
        /// Calculates the safe bounding box for a selection on a worksheet page.
        /// Prevents shapes from snapping outside the Print Area, Used Range, or Manual Page Breaks.
        /// </summary>
        private static PageBreakBounds GetPageBreakBounds(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            // Returns null only for a missing or empty selection; every other path builds a bounds
            // object.
            if (sr == null || sr.Count == 0) return null;

            // The seeds are chosen so that the first shape's cells replace them in the loop below.
            int selMinRow = int.MaxValue, selMinCol = int.MaxValue;
            int selMaxRow = 0, selMaxCol = 0;

            // 1. Get the absolute bounds of the selected shapes
            foreach (Excel.Shape s in sr)
            {
                // TopLeftCell and BottomRightCell are the cells under the shape's corners, so the
                // selection span is measured in whole rows and columns.
                Excel.Range tl = s.TopLeftCell;
                Excel.Range br = s.BottomRightCell;
                selMinRow = Math.Min(selMinRow, tl.Row);
                selMinCol = Math.Min(selMinCol, tl.Column);
                selMaxRow = Math.Max(selMaxRow, br.Row);
                selMaxCol = Math.Max(selMaxCol, br.Column);
            }

            // Determine the absolute page (Print Area or Used Range)
            Excel.Range pageRange;
            // A set print area takes priority; with none, the used range serves as the page.
            if (!string.IsNullOrEmpty(ws.PageSetup.PrintArea))
            {
                pageRange = ws.Range[ws.PageSetup.PrintArea];
            }
            else
            {
                pageRange = ws.UsedRange;
            }

            int pMinRow = pageRange.Row;
            int pMinCol = pageRange.Column;
            // Example: a print area of B3:F20 gives rows 3 to 20 and columns 2 to 6.
            int pMaxRow = pMinRow + pageRange.Rows.Count - 1;
            int pMaxCol = pMinCol + pageRange.Columns.Count - 1;

            // Starts with the whole page, and each side is then narrowed by page breaks.
            int tRow = pMinRow, bRow = pMaxRow;
            int lCol = pMinCol, rCol = pMaxCol;

            // 2. Constrain by Manual Row Breaks
            foreach (Excel.HPageBreak hpb in ws.HPageBreaks)
            {
                // A break's Location row is the first row after the break. A break above the
                // selection therefore becomes the new top row unchanged, while one below ends the
                // page at the row before it.
                int breakRow = hpb.Location.Row;
                // if the break is inside of the parent page
                if (breakRow >= pMinRow && breakRow <= pMaxRow)
                {
                    // And it is right above or within the top boundary of the current selection
                    if (breakRow <= selMinRow)
                    {
                        tRow = Math.Max(tRow, breakRow);
                    }
                    // And it is below the bottom boundary of the current selection
                    else if (breakRow > selMaxRow)
                    {
                        // Example: page rows 1 to 40, selection rows 12 to 18, and breaks at rows
                        // 10 and 25 give tRow 10 and bRow 24, and the loop stops there. A break
                        // that cuts through the selection, between selMinRow and selMaxRow,
                        // matches neither branch and is skipped.
                        bRow = Math.Min(bRow, breakRow - 1);
                        break; // Breaks are sorted ascending, stop after we find the first one below
                    }
                }
            }

            // 3. Constrain by Manual Column Breaks
            foreach (Excel.VPageBreak vpb in ws.VPageBreaks)
            {
                // Applies the same narrowing as for rows, across columns.
                int breakCol = vpb.Location.Column;
                if (breakCol >= pMinCol && breakCol <= pMaxCol)
                {
                    if (breakCol <= selMinCol)
                    {
                        lCol = Math.Max(lCol, breakCol);
                    }
                    else if (breakCol > selMaxCol)
                    {
                        rCol = Math.Min(rCol, breakCol - 1);
                        break; 
                    }
                }
            }

            return new PageBreakBounds(tRow, bRow, lCol, rCol);
        }

        /// <summary>
        /// Stretches or shrinks each shape to cover exactly the cells it touches, clipped to the
        /// page bounds, so that it ends on cell borders on all four sides.
        /// </summary>
        public static void SnapSelectionToCellGrid(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            if (p == null) return;

            foreach (Excel.Shape s in sr)
            {
                Excel.Range tl = s.TopLeftCell;
                Excel.Range br = s.BottomRightCell;

                // Clamp the shape's reported boundaries within the calculated safe bounds
                int safeTopRow = Math.Max(tl.Row, p.TopRow);
                int safeLeftCol = Math.Max(tl.Column, p.LeftCol);
                int safeBttmRow = Math.Min(br.Row, p.BottomRow);
                int safeRightCol = Math.Min(br.Column, p.RightCol);
                // A shape lying outside the page on an axis snaps to its own cells on that axis.
                if (safeBttmRow < safeTopRow) { safeTopRow = tl.Row; safeBttmRow = br.Row; }
                if (safeRightCol < safeLeftCol) { safeLeftCol = tl.Column; safeRightCol = br.Column; }
                // Example: a shape over C5:E9, with bounds starting at row 6, gets C6:E9; its
                // Left, Top, Width and Height then take that range's values.
                Excel.Range safeRange = ws.Range[ws.Cells[safeTopRow, safeLeftCol], ws.Cells[safeBttmRow, safeRightCol]];

                s.Left = (float)safeRange.Left;
                s.Top = (float)safeRange.Top;
                s.Width = (float)safeRange.Width;
                s.Height = (float)safeRange.Height;
            }
        }

        public static void DistributeInPage(Excel.Worksheet ws, Excel.ShapeRange sr, bool horizontal)
        {
            // Needs at least three shapes, because two leave no gap between the outer shapes to
            // share out.
            if (sr == null || sr.Count < 3) return;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            if (p == null) return;

            // With RelativeTo set to msoFalse, Office spaces the shapes evenly between the
            // outermost two of the selection rather than across the page.
            if (horizontal)
                sr.Distribute(Office.MsoDistributeCmd.msoDistributeHorizontally, Office.MsoTriState.msoFalse);
            else
                sr.Distribute(Office.MsoDistributeCmd.msoDistributeVertically, Office.MsoTriState.msoFalse);
        }

        // ---------------------------------------------------------
        // 2. ALIGN HELPERS
        // ---------------------------------------------------------
        public static void AlignLeft(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            // When AlignToBorder is on, each shape with a visible outline is shifted by half its
            // line weight, so the outline lines up rather than the bare geometry.
            bool alignToLine = SettingsForm.CurrentSettings.AlignToBorder;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            // Uses the left edge of the page's first column, or column 1 if no bounds came back.
            double anchor = ws.Columns[p?.LeftCol ?? 1].Left;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                // Example: a visible line of weight 3 puts the shape 1.5 points to the right of
                // the anchor.
                double offset = (alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, s.Line.Weight / 2.0) : 0;
                s.Left = (float)(anchor + offset);
            }
            else
            {
                // The last shape in the range is the reference and is not moved.
                Excel.Shape ref_col = sr.Item(sr.Count);
                // Gives the reference's outer edge: with Left 100 and weight 2, targetLeft is 99,
                // and another shape with weight 4 then gets Left 101.
                double targetLeft = ref_col.Left - ((alignToLine && ref_col.Line.Visible == Office.MsoTriState.msoTrue) ? ref_col.Line.Weight / 2.0 : 0);

                foreach (Excel.Shape s in sr)
                {
                    if (s != ref_col)
                    {
                        double offset = (alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, s.Line.Weight / 2.0) : 0;
                        s.Left = (float)(targetLeft + offset);
                    }
                }
            }
        }

        public static void AlignRight(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            bool alignToLine = SettingsForm.CurrentSettings.AlignToBorder;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            // Uses the right edge of the page's last column.
            double anchor = ws.Columns[p.RightCol].Left + ws.Columns[p.RightCol].Width;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                double offset = (alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, s.Line.Weight / 2.0) : 0;
                // Subtracting the width makes the shape's right side, less half its outline, touch
                // the anchor.
                s.Left = (float)(anchor - s.Width - offset);
            }
            else
            {
                Excel.Shape s = sr.Item(sr.Count);
                // Takes the reference's right edge plus half its outline; each other shape is
                // placed so that its own right side, less its half outline, meets this value.
                double refRight = s.Left + s.Width + ((alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? s.Line.Weight / 2.0 : 0);

                foreach (Excel.Shape c in sr)
                {
                    if (c != s)
                    {
                        double offset = (alignToLine && c.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, c.Line.Weight / 2.0) : 0;
                        c.Left = (float)(refRight - offset - c.Width);
                    }
                }
            }
        }

        /// <summary>
        /// A single shape is centered horizontally on the current page; several shapes are centered on the last selected one.
        /// </summary>
        public static void AlignCenter(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // Centering makes no outline allowance and does not read the AlignToBorder setting.
            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            double pageLeft = ws.Columns[p.LeftCol].Left;
            double pageRight = ws.Columns[p.RightCol].Left + ws.Columns[p.RightCol].Width;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                // Example: a page from 0 to 400 and a width of 100 give Left 150.
                s.Left = (float)(((pageRight - pageLeft) - s.Width) / 2.0 + pageLeft);
            }
            else
            {
                Excel.Shape s = sr.Item(sr.Count);
                // Sets each other shape's horizontal center to the reference's center.
                double refCenter = s.Left + s.Width / 2.0;

                foreach (Excel.Shape c in sr)
                {
                    if (c != s)
                    {
                        c.Left = (float)(refCenter - (c.Width / 2.0));
                    }
                }
            }
        }

        public static void AlignTop(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            bool alignToLine = SettingsForm.CurrentSettings.AlignToBorder;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            // Uses the top of the page's first row.
            double anchor = ws.Rows[p.TopRow].Top;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                double offset = (alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, s.Line.Weight / 2.0) : 0;
                // The half outline pushes the shape down, so its outline's top meets the row top.
                s.Top = (float)(anchor + offset);
            }
            else
            {
                Excel.Shape s = sr.Item(sr.Count);
                // Takes the reference's top minus half its outline; the other shapes sit their own
                // half outline below it.
                double refTop = s.Top - ((alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? s.Line.Weight / 2.0 : 0);

                foreach (Excel.Shape c in sr)
                {
                    if (c != s)
                    {
                        double offset = (alignToLine && c.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, c.Line.Weight / 2.0) : 0;
                        c.Top = (float)(refTop + offset);
                    }
                }
            }
        }

        public static void AlignBottom(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            bool alignToLine = SettingsForm.CurrentSettings.AlignToBorder;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            // Uses the bottom of the page's last row.
            double anchor = ws.Rows[p.BottomRow].Top + ws.Rows[p.BottomRow].Height;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                double offset = (alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, s.Line.Weight / 2.0) : 0;
                // Example: anchor 300, height 40 and weight 2 give Top 259.
                s.Top = (float)(anchor - s.Height - offset);
            }
            else
            {
                Excel.Shape s = sr.Item(sr.Count);
                // Takes the reference's bottom edge plus half its outline; each other shape's
                // bottom, less its own half outline, is set to it.
                double refBottom = s.Top + s.Height + ((alignToLine && s.Line.Visible == Office.MsoTriState.msoTrue) ? s.Line.Weight / 2.0 : 0);

                foreach (Excel.Shape c in sr)
                {
                    if (c != s)
                    {
                        double offset = (alignToLine && c.Line.Visible == Office.MsoTriState.msoTrue) ? Math.Max(0, c.Line.Weight / 2.0) : 0;
                        c.Top = (float)(refBottom - offset - c.Height);
                    }
                }
            }
        }

        /// <summary>
        /// A single shape is centered vertically on the current page; several shapes are centered on the last selected one.
        /// </summary>
        public static void AlignMiddle(Excel.Worksheet ws, Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            PageBreakBounds p = GetPageBreakBounds(ws, sr);
            double pageTop = ws.Rows[p.TopRow].Top;
            double pageBottom = ws.Rows[p.BottomRow].Top + ws.Rows[p.BottomRow].Height;

            if (sr.Count == 1)
            {
                Excel.Shape s = sr.Item(1);
                // Example: a page from 20 to 220 and a height of 50 give Top 95.
                s.Top = (float)(((pageBottom - pageTop) - s.Height) / 2.0 + pageTop);
            }
            else
            {
                Excel.Shape s = sr.Item(sr.Count);
                // Sets each other shape's vertical center to the reference's center.
                double refMiddle = s.Top + (s.Height / 2.0);

                foreach (Excel.Shape c in sr)
                {
                    if (c != s)
                    {
                        c.Top = (float)(refMiddle - (c.Height / 2.0));
                    }
                }
            }
        }

        // ---------------------------------------------------------
        // 3. SNAP TOGETHER
        // ---------------------------------------------------------
        public static void SnapTogether(Excel.ShapeRange sr)
        {
            // Needs two shapes, because the first stays put and each later shape is placed against
            // the one before it.
            if (sr == null || sr.Count < 2) return;

            // Order shapes left-to-right, strictly using pure .Left
            var sortedShapes = sr.Cast<Excel.Shape>().OrderBy(s => s.Left).ToArray();
            // The leftmost shape keeps its position.
            double nextLeft = sortedShapes[0].Left;

            for (int i = 1; i < sortedShapes.Length; i++)
            {
                Excel.Shape prev = sortedShapes[i - 1];
                Excel.Shape curr = sortedShapes[i];
                // Reads Utility.GetLineWeight for the shape being moved and adds half of it as a
                // gap.
                double lineWeight = Utility.GetLineWeight(curr);
                
                nextLeft = prev.Left + prev.Width; // previous shape's end, then offset by half of this shape's line weight
                // Because prev was already moved on the previous pass, positions chain: with A at
                // Left 10 and width 50, a B of weight 2 gets Left 61, and C starts from B's new
                // right edge.
                curr.Left = (float)(nextLeft + (lineWeight / 2));
            }
        }

        // ---------------------------------------------------------
        // 4. CYCLE SWAP
        // ---------------------------------------------------------
        public static void CycleSwap(Excel.ShapeRange sr)
        {
            if (sr == null || sr.Count < 2) return;

            // Copies all positions before any shape moves, so later writes do not change what is
            // read.
            var coords = sr.Cast<Excel.Shape>().Select(s => new { s.Left, s.Top }).ToArray();

            for (int i = 1; i <= sr.Count; i++)
            {
                Excel.Shape s = sr.Item(i);
                // Item is 1-based while coords is 0-based, so item i takes the position of item
                // i+1, and the last item, where i % Count is 0, takes the first item's position.
                // Example with three shapes: 1 moves to 2's spot, 2 to 3's, and 3 to 1's.
                var target = coords[i % sr.Count];
                s.Left = (float)target.Left;
                s.Top = (float)target.Top;
            }
        }
    }
}
