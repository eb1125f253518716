/*
 * Adds a row of labels floating above the selected Excel chart. It finds the chart and works out
 * which cells feed its first series' Y values. It then inserts two helper rows or columns beside
 * that data: one holds a MAX(...)*1.25 formula and the other holds placeholder label text. Finally
 * it adds a scatter series with no markers and no line whose points sit at that height, with each
 * point's data label linked to a label cell. When the chart's Y cells can't be read, the user
 * picks the insertion point and the MAX range through InputBox prompts.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Drawing;

namespace ValleRel
{
    public static class StatBubbles
    {
        /// <summary>
        /// Entry point. Every failure inside the try is caught and shown in a message box, and the
        /// early returns still pass through finally.
        /// </summary>
        public static void InsertMetricsBubbles()
        {
            var app = Globals.ThisAddIn?.Application;
            if (app == null) return;

            // Both settings are saved before anything changes so that finally can put them back,
            // whether the method returns early or throws.
            bool oldUpd = app.ScreenUpdating, oldAlerts = app.DisplayAlerts;
            try
            {
                app.ScreenUpdating = false;
                app.DisplayAlerts = false;

                var chart = ResolveActiveChart(app);
                if (chart == null) { MessageBox.Show("Select a chart first.", "Metrics Bubbles"); return; }
                if (chart.SeriesCollection().Count < 1) { MessageBox.Show("The chart has no series.", "Metrics Bubbles"); return; }

                // The sheet that hosts the chart (embedded chart) or the active sheet
                var chartObject = chart.Parent as ChartObject;
                // An embedded chart's ChartObject has the worksheet as its parent. A chart sheet
                // has no ChartObject, so ActiveSheet is used instead; when that is itself a chart
                // sheet the cast gives null and the method stops.
                Worksheet ws = chartObject == null ? app.ActiveSheet as Worksheet : (Worksheet)chartObject.Parent;
                if (ws == null) return;

                int seriesCount = (int)chart.SeriesCollection().Count;

                // Try to detect the chart's first series Y values from the VISIBLE series (not by guessing sheets/used range).
                var series1 = (Series)chart.SeriesCollection(1);
                // Null when the series values are literals or can't be resolved; in that case the
                // fallback further down runs.
                var series1YValues = TryGetSeriesYRange(series1, app); // may work if Y is a range

                // Scan the series from the last one down for a real Y-range
                Range anyYRange = null;
                // Searches from the last series downward, so the first hit is the highest-numbered
                // series that has a Y range. It may end at series 1 itself, and then the widened
                // block below is just series 1.
                if (series1YValues != null && seriesCount > 1)
                {
                    for (int s = seriesCount; s >= 1; s--)
                    {
                        var alt = TryGetSeriesYRange((Series)chart.SeriesCollection(s), app);
                        if (alt != null) { anyYRange = alt; break; }
                    }
                }

                // Fast path: we know the Y range from the chart
                if (series1YValues != null)
                {
                    // From here the helper cells go on the sheet that holds the Y data, which need
                    // not be the chart's sheet.
                    ws = series1YValues.Worksheet;
                    // Guesses the orientation from the range's shape, e.g. B2:B11 is 10x1, so
                    // plotByCols is true and len is 10. A readable PlotBy then overrides the
                    // guess, and a failed read leaves the guess in place.
                    bool plotByCols = series1YValues.Rows.Count >= series1YValues.Columns.Count;
                    try
                    {
                        if (chart.PlotBy == XlRowCol.xlRows) plotByCols = false;
                        if (chart.PlotBy == XlRowCol.xlColumns) plotByCols = true;
                    }
                    catch {}

                    int len = plotByCols ? series1YValues.Rows.Count : series1YValues.Columns.Count;

                    // MAX target: defaults to the anchored Y-range; if another aligned series range is found,
                    // the whole block between the two is used.
                    var maxTarget = series1YValues;
                    // Widening needs both ranges on the same sheet with the same start row and
                    // height (or start column and width). For example, B2:B11 and D2:D11 give
                    // maxTarget B2:D11.
                    if (anyYRange != null && SameSheet(series1YValues, anyYRange))
                    {
                        bool aligned = plotByCols
                            ? series1YValues.Row == anyYRange.Row && series1YValues.Rows.Count == anyYRange.Rows.Count
                            : series1YValues.Column == anyYRange.Column && series1YValues.Columns.Count == anyYRange.Columns.Count;

                        if (aligned)
                        {
                            var s1 = series1YValues;
                            var s2 = anyYRange;
                            if (plotByCols)
                            {
                                maxTarget = ws.Range[(Range)ws.Cells[s1.Row, s1.Column], (Range)ws.Cells[s1.Row + s1.Rows.Count - 1, s2.Column]];
                            }
                            else
                            {
                                maxTarget = ws.Range[(Range)ws.Cells[s1.Row, s1.Column], (Range)ws.Cells[s2.Row, s1.Column + s1.Columns.Count - 1]];
                            }
                        }
                    }

                    // MAX formula on the data block
                    string maxF = "=MAX(" + AbsA1(maxTarget) + ")*1.25";

                    Range helperY, labelsCell;

                    if (plotByCols)
                    {
                        // insert 2 columns to the RIGHT of the data block
                        int top = series1YValues.Row;
                        // insLeft holds the last row of the helper block: top 2 and len 10 give
                        // 11.
                        int insLeft= top + len - 1;
                        // Places the helpers just past the widened block when it starts at the
                        // series column, e.g. B2:D11 gives column 5 (E). Otherwise they go just
                        // past series 1, e.g. column 3 (C). Both lie past the MAX block, so its
                        // address in maxF stays correct after the insert.
                        int insRight = (maxTarget.Column == series1YValues.Column && maxTarget.Columns.Count > 1)
                                    ? maxTarget.Column + maxTarget.Columns.Count
                                    : series1YValues.Column + series1YValues.Columns.Count;

                        ((Range)ws.Columns[insRight]).Insert(XlInsertShiftDirection.xlShiftToRight);
                        ((Range)ws.Columns[insRight + 1]).Insert(XlInsertShiftDirection.xlShiftToRight);

                        // Inserting at insRight and then at insRight+1 leaves two empty whole
                        // columns. Everything at or right of insRight moves two columns over.
                        helperY = ws.Range[(Range)ws.Cells[top, insRight], (Range)ws.Cells[insLeft, insRight]];
                        helperY.Formula = maxF;

                        labelsCell = ws.Range[(Range)ws.Cells[top, insRight + 1], (Range)ws.Cells[insLeft, insRight + 1]];
                        // "TBU" is the placeholder text that the linked data labels will show
                        // until the cells are edited.
                        labelsCell.Value2 = "TBU";
                    }
                    else
                    {
                        // insert 2 rows BELOW the data block
                        int left = series1YValues.Column;
                        int right = left + series1YValues.Columns.Count - 1;
                        // Mirrors the column case: with rows 2:4 widened, the helpers go at row 5.
                        // Otherwise they go just below series 1.
                        int insTop = (maxTarget.Row == series1YValues.Row && maxTarget.Rows.Count > 1)
                                    ? maxTarget.Row + maxTarget.Rows.Count
                                    : series1YValues.Row + series1YValues.Rows.Count;

                        ((Range)ws.Rows[insTop]).Insert(XlInsertShiftDirection.xlShiftDown);
                        ((Range)ws.Rows[insTop + 1]).Insert(XlInsertShiftDirection.xlShiftDown);

                        // Whole rows are inserted, so everything at or below insTop moves down two
                        // rows.
                        helperY = ws.Range[(Range)ws.Cells[insTop, left], (Range)ws.Cells[insTop, right]];
                        helperY.Formula = maxF;

                        labelsCell = ws.Range[(Range)ws.Cells[insTop + 1, left], (Range)ws.Cells[insTop + 1, right]];
                        labelsCell.Value2 = "TBU";
                    }

                    AddOverlaySeries(chart, helperY, labelsCell);
                    // Returning here keeps the manual fallback from also running.
                    return;
                }

                // Fallback (if chart didn’t expose ranges): insert and ask the user
                bool plotByRows = true;
                try
                {
                    if (chart.PlotBy == XlRowCol.xlRows) plotByRows = false;
                    if (chart.PlotBy == XlRowCol.xlColumns) plotByRows = true;
                }
                catch { }

                int pointCount = 0;
                try
                {
                    // The points' count stands in for the data length; if the read fails it stays
                    // 0 and the check below stops the method.
                    pointCount = (int)series1.Points(Type.Missing).Count;
                }
                catch { }

                if (pointCount < 1)
                {
                    MessageBox.Show("Could not determine point count.", "Metrics Bubbles");
                    return;
                }

                string prompt = plotByRows
                    ? "Select the TOP cell where the FIRST helper column should be inserted.\nTwo columns (Y then Labels) will be inserted."
                    : "Select the LEFTMOST cell where the FIRST helper row should be inserted.\nTwo rows (Y then Labels) will be inserted.";

                // Type 8 asks for a cell reference. Cancel returns a non-Range, so the cast gives
                // null and the method stops.
                var dest = app.InputBox(prompt, "Insert helper rows/columns", Type: 8) as Range;
                if (dest == null) return;

                var maxRange = app.InputBox("Select the FULL Y data range to MAX over (cells that feed the chart’s Y values).",
                                            "Pick range to MAX", Type: 8) as Range;
                if (maxRange == null) return;

                // Prefixes the sheet name only when maxRange is on a different sheet from ws,
                // doubling apostrophes, e.g. "=MAX('Data'!$B$2:$B$11)*1.25".
                string maxFormula = "=MAX(" + (maxRange.Worksheet.Name == ws.Name ? "" : "'" + maxRange.Worksheet.Name.Replace("'", "''") + "'!") + AbsA1(maxRange) + ")*1.25";

                if (plotByRows)
                {
                    // Only dest's row and column are used; the insertion always happens on ws.
                    int top = dest.Row;
                    int left = dest.Column;

                    ((Range)ws.Columns[left]).Insert(XlInsertShiftDirection.xlShiftToRight);        // Y
                    ((Range)ws.Columns[left + 1]).Insert(XlInsertShiftDirection.xlShiftToRight);    // Labels

                    // Covers pointCount cells from the chosen cell, e.g. C5 with 10 points gives Y
                    // in C5:C14 and labels in D5:D14.
                    var ySpill = ws.Range[(Range)ws.Cells[top, left], (Range)ws.Cells[top + pointCount - 1, left]];
                    var labSpill = ws.Range[(Range)ws.Cells[top, left + 1], (Range)ws.Cells[top + pointCount - 1, left + 1]];

                    ySpill.Formula = maxFormula;
                    labSpill.Value2 = "TBU";

                    AddOverlaySeries(chart, ySpill, labSpill);
                }
                else
                {
                    int top = dest.Row;
                    int left = dest.Column;

                    ((Range)ws.Rows[top]).Insert(XlInsertShiftDirection.xlShiftDown);      // Y row
                    ((Range)ws.Rows[top + 1]).Insert(XlInsertShiftDirection.xlShiftDown);  // Labels row

                    // The row layout follows the same idea: C5 with 10 points gives C5:L5 and
                    // C6:L6.
                    var ySpill = ws.Range[(Range)ws.Cells[top, left], (Range)ws.Cells[top, left + pointCount - 1]];
                    var labSpill = ws.Range[(Range)ws.Cells[top + 1, left], (Range)ws.Cells[top + 1, left + pointCount - 1]];

                    ySpill.Formula = maxFormula;
                    labSpill.Value2 = "TBU";

                    AddOverlaySeries(chart, ySpill, labSpill);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Metrics bubble setup failed:\r\n" + ex.Message, "Metrics Bubbles");
            }
            finally
            {
                app.DisplayAlerts = oldAlerts;
                app.ScreenUpdating = oldUpd;
            }
        }

        // Try to return the Y range of a series (works if it’s a simple range). Otherwise returns null.
        private static Microsoft.Office.Interop.Excel.Range TryGetSeriesYRange(Microsoft.Office.Interop.Excel.Series s, Microsoft.Office.Interop.Excel.Application app)
        {
            // Tries the Values property first; when it isn't a Range, the reference is parsed out
            // of the SERIES formula text.
            if (s == null) return null;

            // 1) Direct property (fast)
            if (s.Values is Microsoft.Office.Interop.Excel.Range r) return r;

            // 2) Fall back to the SERIES(...) arguments and parse the Y range argument
            try
            {
                // Falls back to FormulaR1C1 when the A1 formula comes back empty.
                string f = s.Formula;
                if (string.IsNullOrEmpty(f))
                    f = s.FormulaR1C1;

                if (!string.IsNullOrEmpty(f) && f.StartsWith("=SERIES(", StringComparison.OrdinalIgnoreCase))
                {
                    // args: (name, categories, values, order, sizes)
                    var args = SplitSeriesArgs(f);
                    // SERIES arguments are name, categories, values, order and sizes, so index 2
                    // holds the Y values.
                    if (args != null && args.Length >= 3)
                    {
                        string yArg = args[2].Trim();

                        // Skip array constants and quoted strings
                        if (!yArg.StartsWith("{") && !yArg.StartsWith("\"") && yArg.IndexOfAny(new[]{'!','$',':','\''}) >= 0)
                        {
                            try
                            {
                                // Evaluate turns the reference text into a live Range; evaluation
                                // errors are swallowed and the method returns null.
                                if (app.Evaluate(yArg) is Microsoft.Office.Interop.Excel.Range er)
                                    return er;
                            }
                            catch { /* ignore eval errors */ }
                        }
                    }
                }
            }
            catch { }

            return null;
        }
        
        // Splits the SERIES(...) arguments at top-level commas
        private static string[] SplitSeriesArgs(string seriesFormula)
        {
            // find first '(' and last ')'
            int open = seriesFormula.IndexOf('(');
            int close = seriesFormula.LastIndexOf(')');
            // Returns null when there is no opening parenthesis before a closing one.
            if (open < 0 || close < 0 || close <= open) return null;

            string inside = seriesFormula.Substring(open + 1, close - open - 1);
            var parts = new System.Collections.Generic.List<string>(5);
            // Depth counts open parentheses and brackets, so commas inside a union such as
            // (A1:A3,C1:C3) don't split arguments.
            int depth = 0;
            int start = 0;
            char quote = '\0';

            for (int i = 0; i < inside.Length; i++)
            {
                char c = inside[i];

                // commas inside quoted names or sheet names do not split
                if (c == '"' || c == '\'')
                {
                    // A quote opens only when none is open and closes only on the same character.
                    // A doubled apostrophe in a sheet name closes and reopens, so the name stays
                    // quoted.
                    if (quote == '\0') quote = c;
                    else if (quote == c) quote = '\0';
                    continue;
                }
                if (quote != '\0') continue;

                if (c == '(' || c == '[') depth++;
                else if (c == ')' || c == ']') depth--;

                if (c == ',' && depth == 0)
                {
                    parts.Add(inside.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The last argument has no trailing comma, so it is added after the loop. For
            // "=SERIES(S!$B$1,S!$A$2:$A$11,S!$B$2:$B$11,1)" this gives four parts.
            parts.Add(inside.Substring(start));

            // trim
            return parts.Select(p => p.Trim()).ToArray();
        }

        /// <summary>
        /// Builds the overlay series; yHelperRange and labelRange are expected to have the same
        /// shape.
        /// </summary>
        private static void AddOverlaySeries(Chart chart, Range yHelperRange, Range labelRange)
        {
            // Uses the longer side of the helper range as the point count: 10x1 and 1x10 both give
            // 10.
            int len = (yHelperRange.Rows.Count >= yHelperRange.Columns.Count) ? yHelperRange.Rows.Count : yHelperRange.Columns.Count;

            Series s = (Series)chart.SeriesCollection().NewSeries();
            s.ChartType = XlChartType.xlXYScatter;
            s.MarkerStyle = XlMarkerStyle.xlMarkerStyleNone;
            try { s.AxisGroup = XlAxisGroup.xlPrimary; } catch { }
            s.Format.Line.Visible = MsoTriState.msoFalse;

            // X = 1..n ; Y = helper block
            s.XValues = Enumerable.Range(1, len).Select(i => (object)(double)i).ToArray();
            s.Values = yHelperRange;

            for (int i = 1; i <= len; i++)
            {
                var p = (Microsoft.Office.Interop.Excel.Point)s.Points(i);
                p.HasDataLabel = true;
                var dl = p.DataLabel;
                try { dl.Position = XlDataLabelPosition.xlLabelPositionCenter; } catch { }

                // A helper that is wider than tall reads labels across the first row, otherwise
                // down the first column. A single cell counts as a column.
                var cell = (yHelperRange.Rows.Count < yHelperRange.Columns.Count)
                            ? (Range)labelRange.Cells[1, i]
                            : (Range)labelRange.Cells[i, 1];

                LinkDataLabelToCell(dl, cell);

                dl.Format.Fill.Visible = MsoTriState.msoTrue;
                dl.Format.Fill.Solid();
                // The light gray is converted to the OLE color integer that the RGB property
                // takes.
                dl.Format.Fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(221, 221, 221));
                dl.Format.Line.Visible = MsoTriState.msoFalse;
            }
        }
        
        /// <summary>
        /// Returns true only when both Worksheet properties give the very same wrapper object.
        /// </summary>
        private static bool SameSheet(Microsoft.Office.Interop.Excel.Range a, Microsoft.Office.Interop.Excel.Range b)
        {
            // COM objects: compare by reference
            return ReferenceEquals(a.Worksheet, b.Worksheet);
        }
        
        /// <summary>
        /// Tries three ways to get an absolute A1 address without the sheet name, e.g. $A$1:$A$10.
        /// Each later call runs only if the one before it throws.
        /// </summary>
        private static string AbsA1(Range rng)
        {
            try
            {
                return rng.Address[true, true, XlReferenceStyle.xlA1, false]; // e.g. $A$1:$A$10
            }
            catch
            {
                // Late-bound fallback
                try
                {
                    return (string)((dynamic)rng).Address[true, true, XlReferenceStyle.xlA1, false, Type.Missing];
                }
                catch
                {
                    return rng.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]; // default A1
                }
            }
        }
        
        /// <summary>
        /// Links the label to the cell so it shows the cell's current value, e.g. "='Data'!$E$2".
        /// </summary>
        private static void LinkDataLabelToCell(DataLabel dl, Range cell)
        {
            try
            {
                string addr = AbsA1(cell);
                string sheetName = cell.Worksheet.Name.Replace("'", "''");
                dynamic d = dl;
                // Set late-bound through dynamic, so a failure only surfaces at run time and goes
                // to the catch.
                d.Formula = "='" + sheetName + "'!" + addr;  // Excel 2013+ UI equivalent
            }
            catch
            {
                // fallback: static text from the cell
                try
                {
                    // When linking fails, the cell's value is copied in as fixed text and later
                    // edits to the cell won't show. An empty cell gives an empty label.
                    dl.Text = Convert.ToString(cell.Value2) ?? string.Empty;
                }
                catch
                {
                    dl.Characters[Type.Missing, Type.Missing].Text = Convert.ToString(cell.Value2) ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Checks in order: the active chart, then a selected ChartObject, a selected series'
        /// parent chart, a selected shape holding a chart, and a one-item shape range holding a
        /// chart. It returns null when none of these match.
        /// </summary>
        private static Chart ResolveActiveChart(Microsoft.Office.Interop.Excel.Application app)
        {
            if (app.ActiveChart != null) return app.ActiveChart;

            var sel = app.Selection;

            if (sel is ChartObject co) return co.Chart;

            try
            {
                if (sel is Series ser) return ser.Parent as Chart;
            }
            catch {}

            try
            {
                if (sel is Microsoft.Office.Interop.Excel.Shape sh && sh.HasChart == Microsoft.Office.Core.MsoTriState.msoTrue)
                    return sh.Chart;
                if (sel is Microsoft.Office.Interop.Excel.ShapeRange shr && shr.Count == 1 && shr.Item(1).HasChart == Microsoft.Office.Core.MsoTriState.msoTrue)
                    return shr.Item(1).Chart;
            }
            catch {}

            return null;
        }
    }
}
