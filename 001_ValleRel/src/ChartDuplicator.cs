/*
 * Copies the selected embedded Excel chart onto the worksheets the user picks and repoints each
 * copy's sheet references at its new sheet. DuplicateSelectedChart finds the chart, gets
 * destinations from SheetPickerForm and calls DuplicateOnce for each sheet, with screen updating,
 * events and alerts switched off. DuplicateOnce adds an empty chart object with the same bounds,
 * pastes the source chart area into it and restores its geometry. It then passes the copy to
 * RelinkAllReferences, which rewrites series formulas, value strings, point data labels, the chart
 * title and axis titles through ReplaceSheetRefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
namespace ValleRel
{
    public static class ChartDuplicator
    {
        public static void DuplicateSelectedChart()
        {
            // With no add-in or application available the method returns without any message.
            Excel.Application app = Globals.ThisAddIn?.Application;
            if (app == null) return;
            Excel.ChartObject chartObj = GetSelectedEmbeddedChartObject(app);
            if (chartObj == null)
            {
                MessageBox.Show("Select a single embedded chart on a worksheet first.",
                    "Duplicate Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A chart object whose parent is not a worksheet is rejected here, before the sheet
            // picker opens.
            Excel.Worksheet srcSheet = chartObj.Parent as Excel.Worksheet;
            if (srcSheet == null)
            {
                MessageBox.Show("Only embedded charts on a worksheet are supported.",
                    "Duplicate Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Excel.Workbook wb = (Excel.Workbook)srcSheet.Parent;
            // The workbook name is read once and later matched inside book-qualified references
            // such as [Book1.xlsx]Data!.
            string wbName = wb.Name;
            List<Excel.Worksheet> targets;
            using (SheetPickerForm f = new SheetPickerForm(wb, srcSheet))
            {
                // Cancelling the dialog leaves the workbook untouched. SelectedSheets is read
                // inside the using block, before the form is disposed.
                if (f.ShowDialog() != DialogResult.OK) return;
                targets = f.SelectedSheets;
            }
            if (targets == null || targets.Count == 0)
            {
                MessageBox.Show("No destination sheets selected.",
                    "Duplicate Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The three flags are saved so the finally block can restore them whether the copies
            // succeed or throw.
            bool oldScreen = app.ScreenUpdating;
            bool oldEvents = app.EnableEvents;
            bool oldAlerts = app.DisplayAlerts;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
                // An exception from one destination ends the loop. Copies already made stay in
                // place, and the catch shows only the error message.
                foreach (Excel.Worksheet dst in targets)
                    DuplicateOnce(chartObj, srcSheet, dst, wbName);
                MessageBox.Show("Duplicated chart to " + targets.Count + " sheet(s).",
                    "Duplicate Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to duplicate chart:\r\n" + ex.Message,
                    "Duplicate Chart", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.EnableEvents = oldEvents;
                app.DisplayAlerts = oldAlerts;
            }
        }
        /// <summary>
        /// Checks the selection in three steps: the selection as a chart object, then as a chart
        /// whose parent is a chart object, then the active chart's parent. It returns null when
        /// none of them gives a chart object.
        /// </summary>
        internal static Excel.ChartObject GetSelectedEmbeddedChartObject(Excel.Application app)
        {
            Excel.ChartObject co = app.Selection as Excel.ChartObject;
            if (co != null) return co;
            Excel.Chart ch = app.Selection as Excel.Chart;
            if (ch != null)
            {
                co = ch.Parent as Excel.ChartObject;
                if (co != null) return co;
            }
            Excel.Chart active = app.ActiveChart;
            co = active?.Parent as Excel.ChartObject;
            if (co != null) return co;
            return null;
        }
        internal static void DuplicateOnce(Excel.ChartObject src, Excel.Worksheet srcSheet, Excel.Worksheet dstSheet, string wbName)
        {
            // The collection is late-bound through dynamic, so Add is resolved at run time.
            dynamic chartObjects = dstSheet.ChartObjects(Type.Missing);
            // Creates an empty container with the source's left, top, width and height. The pasted
            // chart fills it.
            Excel.ChartObject co = chartObjects
                           .Add(src.Left, src.Top, src.Width, src.Height) as Excel.ChartObject;
            // Copy
            src.Chart.ChartArea.Copy();
            co.Activate();
            co.Chart.Paste(Type.Missing);
            // Paste can reset position - restore it
            co.Left = src.Left;
            co.Top = src.Top;
            co.Width = src.Width;
            co.Height = src.Height;
            // Failures when setting Placement are ignored, so the copy keeps its default
            // placement.
            try { co.Placement = src.Placement; } catch { }
            // The pasted chart still refers to the source sheet, so its references are rewritten
            // to the destination here.
            RelinkAllReferences(co.Chart, wbName, srcSheet.Name, dstSheet.Name);
        }
        private static void RelinkAllReferences(Excel.Chart chart, string wbName, string fromSheetName, string toSheetName)
        {
            if (chart == null) return;
            dynamic seriesCol = chart.SeriesCollection(Type.Missing);
            int count = 0;
            // If Count cannot be read, count stays 0 and no series are visited. Series are indexed
            // from 1.
            try { count = (int)seriesCol.Count; } catch { count = 0; }
            for (int idx = 1; idx <= count; idx++)
            {
                dynamic ser = seriesCol.Item(idx);
                if (ser == null) continue;
                // Each property is read and written in its own try block, so a failure on one
                // leaves the others processed.
                try
                {
                    string f;
                    try
                    {
                        // The SERIES formula holds the name, category and value references
                        // together. It is written back only when the rewrite changed it.
                        f = ser.Formula;
                        if (!string.IsNullOrEmpty(f))
                        {
                            string nf = ReplaceSheetRefs(f, wbName, fromSheetName, toSheetName);
                            if (!string.Equals(nf, f, StringComparison.Ordinal)) ser.Formula = nf;
                        }
                    }
                    catch { }
                    try
                    {
                        // The 'as string' cast yields null when XValues is not a string, such as
                        // an array, so that case is skipped.
                        string xv = ser.XValues as string;
                        if (xv != null)
                        {
                            string r = ReplaceSheetRefs(xv, wbName, fromSheetName, toSheetName);
                            if (!string.Equals(r, xv, StringComparison.Ordinal)) ser.XValues = r;
                        }
                    }
                    catch { }
                    try
                    {
                        string vv = ser.Values as string;
                        if (vv != null)
                        {
                            string r = ReplaceSheetRefs(vv, wbName, fromSheetName, toSheetName);
                            if (!string.Equals(r, vv, StringComparison.Ordinal)) ser.Values = r;
                        }
                    }
                    catch { }
                    try
                    {
                        // Every point's data label formula is checked, and each point object is
                        // released in its finally block.
                        dynamic pts = ser.Points(Type.Missing);
                        int pc = (int)pts.Count;
                        for (int p = 1; p <= pc; p++)
                        {
                            dynamic pt = ser.Points(p);
                            try
                            {
                                dynamic dl = pt.DataLabel;
                                if (dl != null)
                                {
                                    try
                                    {
                                        string df = dl.Formula as string;
                                        if (!string.IsNullOrEmpty(df))
                                        {
                                            string nf = ReplaceSheetRefs(df, wbName, fromSheetName, toSheetName);
                                            if (!string.Equals(nf, df, StringComparison.Ordinal)) dl.Formula = nf;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                            finally { SafeRelease(pt); }
                        }
                    }
                    catch { }
                }
                catch { }
                finally { SafeRelease(ser); }
            }
            // Title
            try
            {
                // The title formula is touched only when the chart reports a title.
                if (chart.HasTitle)
                {
                    Excel.ChartTitle t = chart.ChartTitle;
                    try
                    {
                        string f = t.Formula as string;
                        if (!string.IsNullOrEmpty(f))
                        {
                            string nf = ReplaceSheetRefs(f, wbName, fromSheetName, toSheetName);
                            if (!string.Equals(nf, f, StringComparison.Ordinal)) t.Formula = nf;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Primary category, value and series axes are tried in turn. An axis the chart lacks
            // throws inside TryReplaceAxis and is ignored there.
            TryReplaceAxis(chart, Excel.XlAxisType.xlCategory, wbName, fromSheetName, toSheetName);
            TryReplaceAxis(chart, Excel.XlAxisType.xlValue, wbName, fromSheetName, toSheetName);
            TryReplaceAxis(chart, Excel.XlAxisType.xlSeriesAxis, wbName, fromSheetName, toSheetName);
        }
        private static void TryReplaceAxis(Excel.Chart chart, Excel.XlAxisType axisType, string wbName, string fromSheet, string toSheet)
        {
            try
            {
                // Only the primary axis group is examined, so secondary axis titles keep their
                // original references.
                dynamic axes = chart.Axes(axisType, Excel.XlAxisGroup.xlPrimary);
                if (axes != null && axes.HasTitle)
                {
                    dynamic at = axes.AxisTitle;
                    try
                    {
                        string f = at.Formula;
                        if (!string.IsNullOrEmpty(f))
                        {
                            string nf = ReplaceSheetRefs(f, wbName, fromSheet, toSheet);
                            if (!string.Equals(nf, f, StringComparison.Ordinal)) at.Formula = nf;
                        }
                    }
                    catch { }
                }
                SafeRelease(axes);
            }
            catch { }
        }
        /// <summary>
        /// Replaces sheet-qualified references in a formula string.
        /// Patterns handled:
        ///   '[Book.xlsx]Sheet'!, [Book.xlsx]Sheet!, 'SheetName'!, SheetName!
        /// All matching is case-sensitive.
        /// </summary>
        private static string ReplaceSheetRefs(string formula, string wbName, string fromSheet, string toSheet)
        {
            // Example with wbName Book1.xlsx, fromSheet Data and toSheet Q1 Data. The formula
            // =SERIES(Data!$A$1,[Book1.xlsx]Data!$C$2:$C$5,1) becomes =SERIES('Q1
            // Data'!$A$1,'[Book1.xlsx]Q1 Data'!$C$2:$C$5,1). The space in the new name forces
            // quoting.
            if (string.IsNullOrEmpty(formula)) return formula;
            bool toNeedsQuotes = SheetNameNeedsQuotes(toSheet);
            // Embedded apostrophes are doubled, so O'Brien becomes 'O''Brien'!.
            string toQuoted = "'" + toSheet.Replace("'", "''") + "'!";
            string toPlain = toSheet + "!";
            string newToken = toNeedsQuotes ? toQuoted : toPlain;
            string fromQuoted = "'" + fromSheet.Replace("'", "''") + "'!";
            string fromPlain = fromSheet + "!";
            string wb = wbName;
            string fromBookedQuoted = "'[" + wb + "]" + fromSheet.Replace("'", "''") + "'!";
            string fromBookedPlain = "[" + wb + "]" + fromSheet + "!";
            string toBookedQuoted = "'[" + wb + "]" + toSheet.Replace("'", "''") + "'!";
            string toBookedPlain = "[" + wb + "]" + toSheet + "!";
            string toBookedToken = toNeedsQuotes ? toBookedQuoted : toBookedPlain;
            // Book-qualified forms are replaced first, so the unquoted pass below sees them
            // already rewritten. A quoted source name is always replaced by the quoted target,
            // which stays valid even when quotes are not needed.
            string r = formula
                .Replace(fromBookedQuoted, toBookedToken)
                .Replace(fromBookedPlain, toBookedToken)
                .Replace(fromQuoted, toQuoted);
            return ReplaceUnquotedSkippingOtherBooks(r, fromPlain, newToken);
        }
        /// <summary>
        /// Returns true when the name starts with a digit or holds any character other than a
        /// letter, digit or underscore. Q1 Data and 1Q give true, Sales_Q1 gives false, and an
        /// empty name gives false.
        /// </summary>
        private static bool SheetNameNeedsQuotes(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (char.IsDigit(name[0])) return true;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (!(char.IsLetterOrDigit(c) || c == '_')) return true;
            }
            return false;
        }
        /// <summary>
        /// Scans left to right with ordinal search and copies each span between matches unchanged,
        /// so only whole sheet qualifiers are replaced.
        /// </summary>
        private static string ReplaceUnquotedSkippingOtherBooks(string text, string needle, string replacement)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(needle)) return text;
            var sb = new StringBuilder(text.Length + 16);
            int i = 0;
            while (i < text.Length)
            {
                int j = text.IndexOf(needle, i, StringComparison.Ordinal);
                if (j < 0) { sb.Append(text, i, text.Length - i); break; }
                // A ']' just before the match marks a reference qualified by another workbook.
                // Those from the source workbook were already rewritten before this scan.
                bool insideAnotherBook = j > 0 && text[j - 1] == ']';
                // A match directly after a name character is the tail of a longer sheet name.
                bool partOfLongerName = j > 0 && (char.IsLetterOrDigit(text[j - 1]) || text[j - 1] == '_');
                sb.Append(text, i, j - i);
                sb.Append(insideAnotherBook || partOfLongerName ? needle : replacement);
                // The scan resumes after the needle in the input text, so the replacement it
                // appended is never searched again.
                i = j + needle.Length;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Releases the runtime callable wrapper only for COM objects and ignores any error from
        /// the release.
        /// </summary>
        private static void SafeRelease(object comObj)
        {
            try { if (comObj != null && Marshal.IsComObject(comObj)) Marshal.ReleaseComObject(comObj); }
            catch { }
        }
    }
}
