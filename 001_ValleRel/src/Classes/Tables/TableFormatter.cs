/*
 * Copies a table's look from the selected Excel range into a TableFormatSettings and later paints
 * it onto another selection. The selection is split into a header (row 1), a footer (last row) and
 * a body (the rows between). Capture reads font and fill from each block's top-left cell, plus its
 * border lines and number formats. Apply writes these back, skipping any value that was not
 * captured and swallowing failures piece by piece so one bad property does not stop the rest.
 */
using Microsoft.Office.Interop.Excel;
using ValleRel.Classes.Brand;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ValleRel.Classes.Tables
{
    public static class TableFormatter
    {
        /// <summary>
        /// Throws when the selection is not a Range, for example when a shape is selected. Footer
        /// and body are captured only with at least three rows, so a two-row selection stores just
        /// the header and its second row is ignored.
        /// </summary>
        public static TableFormatSettings ImportFromSelection(string name = null)
        {
            var sel = GetActiveRange();
            if (sel == null) throw new InvalidOperationException("Select a contiguous range.");

            int rows = sel.Rows.Count, cols = sel.Columns.Count;
            var set = new TableFormatSettings
            {
                IsSet = true,
                Name = string.IsNullOrWhiteSpace(name) ? sel.Worksheet.Name + "!" + sel.Address[false, false] : name
            };

            set.Header = CaptureRowBlock(sel.Rows[1], cols);

            if (rows > 2)
            { 
                set.Footer = CaptureRowBlock(sel.Rows[rows], cols);
            }


            if (rows > 2)
            {
                Range body = sel.Range[sel.Rows[2], sel.Rows[rows - 1]];
                set.Body = CaptureRowBlock(body, cols);
                set.BodyColumnFormats = CaptureBodyColumnFormats(body, cols);
            }
            return set;
        }


        /// <summary>
        /// Returns quietly when there is nothing to apply or no range is selected.
        /// </summary>
        public static void ApplyToSelection(TableFormatSettings set)
        {
            if (set == null || !set.IsSet) return;
            var sel = GetActiveRange(); if (sel == null) return;
            int rows = sel.Rows.Count;

            // The body is painted before the header and footer, so where their edges meet the
            // body's, the header and footer borders are written last.
            if (rows > 2 && set.Body.IsSet)
            {
                Range body = sel.Range[sel.Rows[2], sel.Rows[rows - 1]];
                ApplyRowBlock(body, set.Body, singleRow: false);
                // Runs after the body's uniform format, so the per-column formats replace it in
                // the columns they cover.
                ApplyBodyColumnFormats(body, set.BodyColumnFormats);
            }
            if (rows >= 1) ApplyRowBlock(sel.Rows[1], set.Header, singleRow: true);
            // The footer needs three or more rows, so on a two-row target the second row keeps its
            // formatting.
            if (rows > 2) ApplyRowBlock(sel.Rows[rows], set.Footer, singleRow: true);
        }

        /// <summary>
        /// Font and fill come only from the block's first cell, so a block whose cells differ is
        /// stored as if every cell looked like that one.
        /// </summary>
        private static RowBlockFormat CaptureRowBlock(Range block, int totalCols)
        {
            var rb = new RowBlockFormat { IsSet = true };

            var c0 = block.Cells[1, 1];
            rb.Font = new FontFormat { IsSet = true, Name = (string)c0.Font.Name, Size = (double?)c0.Font.Size, Bold = (bool?)c0.Font.Bold, Color = SafeColor(c0.Font.Color) };
            rb.FontColor = SafeColor(c0.Font.Color);
            rb.FillColor = SafeColor(c0.Interior.Color);

            rb.Borders = CaptureBorders(block);

            // A single row keeps one number format per 1-based column index. A taller block keeps
            // one format only when all its non-empty formats agree.
            if (block.Rows.Count == 1)
            {
                for (int c = 1; c <= totalCols; c++)
                {
                    var nf = block.Cells[1, c] as Range;
                    var spec = (nf != null ? nf.NumberFormat : null) as string;
                    if (!string.IsNullOrEmpty(spec))
                        rb.ColumnNumberFormats[c] = spec;
                }
            }
            else
            {
                rb.UniformNumberFormat = TryGetUniformNumberFormat(block);
            }

            return rb;
        }
        private static BorderSet CaptureBorders(Range block)
        {
            var bs = new BorderSet { IsSet = true };
            FillBorder(block.Borders[XlBordersIndex.xlEdgeTop], bs.Top);
            FillBorder(block.Borders[XlBordersIndex.xlEdgeBottom], bs.Bottom);
            FillBorder(block.Borders[XlBordersIndex.xlEdgeLeft], bs.Left);
            FillBorder(block.Borders[XlBordersIndex.xlEdgeRight], bs.Right);
            FillBorder(block.Borders[XlBordersIndex.xlInsideHorizontal], bs.InsideH);
            FillBorder(block.Borders[XlBordersIndex.xlInsideVertical], bs.InsideV);
            return bs;
        }
        /// <summary>
        /// Fills the given LineFormat in place. If reading the border throws, the line is marked
        /// unset, so SetBorder later leaves that edge alone.
        /// </summary>
        private static void FillBorder(Border b, Brand.LineFormat lf)
        {
            try
            {
                lf.IsSet = true;
                if ((XlLineStyle)b.LineStyle == XlLineStyle.xlLineStyleNone)
                {
                    lf.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    lf.Weight = null; lf.ForeColor = null;
                }
                else
                {
                    lf.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    lf.Weight = Convert.ToDouble(b.Weight);
                    lf.ForeColor = SafeColor(b.Color);
                }
            }
            catch { lf.IsSet = false; }
        }
        /// <summary>
        /// Chooses the most frequent number format in each body column. For example, three "0.00"
        /// cells and one "General" give "0.00". A column with no string format gets no entry.
        /// </summary>
        private static List<BodyColumnFormat> CaptureBodyColumnFormats(Range body, int cols)
        {
            var list = new List<BodyColumnFormat>();
            for (int c = 1; c <= cols; c++)
            {
                var col = body.Columns[c];
                var freq = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Range cell in col.Cells)
                {
                    var spec = cell.NumberFormat as string;
                    if (!string.IsNullOrEmpty(spec)) freq[spec] = freq.TryGetValue(spec, out var n) ? n + 1 : 1;
                }
                if (freq.Count > 0)
                {
                    var best = freq.OrderByDescending(kv => kv.Value).First().Key;
                    list.Add(new BodyColumnFormat { ColumnIndex = c, NumberFormat = best });
                }
            }
            return list;
        }

        /// <summary>
        /// Fill, font, number formats and borders are tried separately, so a failure in one still
        /// lets the later ones run.
        /// </summary>
        private static void ApplyRowBlock(Range block, RowBlockFormat rb, bool singleRow)
        {
            if (!rb.IsSet) return;

            try { if (rb.FillColor.HasValue) block.Interior.Color = System.Drawing.ColorTranslator.ToOle(rb.FillColor.Value); } catch { }

            try
            {
                if (rb.Font?.IsSet == true)
                {
                    if (!string.IsNullOrEmpty(rb.Font.Name)) block.Font.Name = rb.Font.Name;
                    if (rb.Font.Size.HasValue) block.Font.Size = rb.Font.Size.Value;
                    if (rb.Font.Bold.HasValue) block.Font.Bold = rb.Font.Bold.Value;
                    if (rb.Font.Color.HasValue) block.Font.Color = System.Drawing.ColorTranslator.ToOle(rb.Font.Color.Value);
                }
                // Written after the font block, so FontColor wins when both it and Font.Color are
                // set.
                if (rb.FontColor.HasValue) block.Font.Color = System.Drawing.ColorTranslator.ToOle(rb.FontColor.Value);
            }
            catch { }

            try
            {
                // Per-column formats are written by index into the target row; an index past the
                // target width is skipped, so no cell outside the selection changes.
                if (singleRow && rb.ColumnNumberFormats.Count > 0)
                {
                    foreach (var kv in rb.ColumnNumberFormats)
                    {
                        if (kv.Key > block.Columns.Count) continue;
                        var cell = block.Cells[1, kv.Key] as Range;
                        if (cell != null) cell.NumberFormat = kv.Value;
                    }
                }
                else if (!singleRow && !string.IsNullOrEmpty(rb.UniformNumberFormat))
                {
                    // Taller blocks get only the uniform format. Per-column body formats are
                    // applied later by ApplyBodyColumnFormats.
                    block.NumberFormat = rb.UniformNumberFormat;
                }
            }
            catch { }

            ApplyBorders(block, rb.Borders);
        }
        private static void ApplyBorders(Range block, BorderSet bs)
        {
            if (bs == null || !bs.IsSet) return;
            SetBorder(block.Borders[XlBordersIndex.xlEdgeTop], bs.Top);
            SetBorder(block.Borders[XlBordersIndex.xlEdgeBottom], bs.Bottom);
            SetBorder(block.Borders[XlBordersIndex.xlEdgeLeft], bs.Left);
            SetBorder(block.Borders[XlBordersIndex.xlEdgeRight], bs.Right);
            SetBorder(block.Borders[XlBordersIndex.xlInsideHorizontal], bs.InsideH);
            SetBorder(block.Borders[XlBordersIndex.xlInsideVertical], bs.InsideV);
        }
        /// <summary>
        /// Unset or null lines are skipped. An invisible line clears the edge. Otherwise the edge
        /// becomes a continuous line, and weight and color are written only when captured.
        /// </summary>
        private static void SetBorder(Border b, Brand.LineFormat lf)
        {
            if (lf == null || !lf.IsSet) return;
            try
            {
                if (lf.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                { b.LineStyle = XlLineStyle.xlLineStyleNone; return; }
                b.LineStyle = XlLineStyle.xlContinuous;
                if (lf.Weight.HasValue) b.Weight = lf.Weight.Value;
                if (lf.ForeColor.HasValue) b.Color = System.Drawing.ColorTranslator.ToOle(lf.ForeColor.Value);
            }
            catch { }
        }
        /// <summary>
        /// Columns outside 1 to the body width are dropped. A format taken from a wider table
        /// therefore touches only the columns the target has.
        /// </summary>
        private static void ApplyBodyColumnFormats(Range body, List<BodyColumnFormat> list)
        {
            if (list == null || list.Count == 0) return;
            int cols = body.Columns.Count;
            foreach (var item in list)
            {
                if (item.ColumnIndex < 1 || item.ColumnIndex > cols) continue;
                try { body.Columns[item.ColumnIndex].NumberFormat = item.NumberFormat; } catch { }
            }
        }
        /// <summary>
        /// Empty formats are ignored. The first non-empty one is kept, and any different one
        /// returns null. For example, "0.00", "", "0.00" gives "0.00", while "0.00", "0%" gives
        /// null.
        /// </summary>
        private static string TryGetUniformNumberFormat(Range block)
        {
            string first = null;
            foreach (Range cell in block.Cells)
            {
                var nf = cell.NumberFormat as string;
                if (string.IsNullOrEmpty(nf)) continue;
                if (first == null) first = nf;
                else if (!string.Equals(first, nf, StringComparison.Ordinal)) return null;
            }
            return first;
        }

        /// <summary>
        /// Converts an OLE color to a Color. Returns null for any value that cannot be turned into
        /// an integer color, so callers treat it as not captured.
        /// </summary>
        private static System.Drawing.Color? SafeColor(object ole)
        {
            try { return System.Drawing.ColorTranslator.FromOle(Convert.ToInt32(ole)); } catch { return null; }
        }
        /// <summary>
        /// Returns null when Selection is not a Range or reading it throws. Import turns that null
        /// into an exception, and apply simply returns.
        /// </summary>
        private static Range GetActiveRange()
        {
            try
            {
                var sel = Globals.ThisAddIn.Application.Selection as Range;
                if (sel != null) return sel;
            }
            catch { }
            return null;
        }
    }
}
