using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
namespace ValleRel
{
    /// <summary>
    /// Makes a copy of the selected chart beside it on the same sheet, with every series moved by
    /// a number of rows and columns, for the next block of the same kind of data.
    /// </summary>
    public static class ChartOffsetDuplicator
    {
        // Points left between the source chart and its copy.
        private const double Gap = 10;

        // A1 cell references: optional '$', column letters, optional '$', row digits. Sheet names
        // and function names are not matched: a match must not touch a letter, digit, '_' or '.'
        // on the left, nor be followed by '!' or '(' on the right.
        private static readonly Regex CellRef = new Regex(
            @"(?<![A-Za-z0-9_.])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_!(])",
            RegexOptions.CultureInvariant);

        public static void DuplicateSelectedChartByOffset()
        {
            Excel.Application app = Globals.ThisAddIn?.Application;
            if (app == null) return;
            Excel.ChartObject chartObj = ChartDuplicator.GetSelectedEmbeddedChartObject(app);
            if (chartObj == null)
            {
                MessageBox.Show("Select a single embedded chart on a worksheet first.",
                    "Offset Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Excel.Worksheet sheet = chartObj.Parent as Excel.Worksheet;
            if (sheet == null)
            {
                MessageBox.Show("Only embedded charts on a worksheet are supported.",
                    "Offset Chart", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Type 1 makes InputBox return a number; on cancel it returns false, and the method
            // stops quietly.
            object rowsAnswer = app.InputBox("Rows to move the chart's data by (negative moves up):",
                "Offset Chart", "0", Type: 1);
            if (rowsAnswer is bool) return;
            object colsAnswer = app.InputBox("Columns to move the chart's data by (negative moves left):",
                "Offset Chart", "0", Type: 1);
            if (colsAnswer is bool) return;
            int rowOffset = Convert.ToInt32(rowsAnswer);
            int colOffset = Convert.ToInt32(colsAnswer);

            Excel.Workbook wb = (Excel.Workbook)sheet.Parent;
            bool oldScreen = app.ScreenUpdating;
            bool oldEvents = app.EnableEvents;
            bool oldAlerts = app.DisplayAlerts;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;

                // The moved formulas are worked out on the source's series first, so an offset
                // that leaves the sheet fails before any copy is made.
                string[] moved = OffsetSeries(chartObj.Chart, sheet, rowOffset, colOffset);

                // The copy is made on the source's own sheet, so the sheet relinking inside
                // DuplicateOnce leaves every reference as it is.
                ChartDuplicator.DuplicateOnce(chartObj, sheet, sheet, wb.Name);

                // The copy is the newest chart object on the sheet, so it is the last one.
                dynamic chartObjects = sheet.ChartObjects(Type.Missing);
                Excel.ChartObject copy = chartObjects.Item(chartObjects.Count);
                copy.Left = chartObj.Left + chartObj.Width + Gap;
                copy.Top = chartObj.Top;

                dynamic copySeries = copy.Chart.SeriesCollection(Type.Missing);
                for (int idx = 1; idx <= moved.Length; idx++) copySeries.Item(idx).Formula = moved[idx - 1];
                Marshal.ReleaseComObject(copy);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to duplicate chart:\r\n" + ex.Message,
                    "Offset Chart", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.EnableEvents = oldEvents;
                app.DisplayAlerts = oldAlerts;
            }
        }

        /// <summary>
        /// Each series' SERIES formula (name, categories and values) with every reference moved by
        /// the offset. Setting such a formula re-points a series in one step.
        /// </summary>
        private static string[] OffsetSeries(Excel.Chart chart, Excel.Worksheet sheet, int rowOffset, int colOffset)
        {
            dynamic seriesCol = chart.SeriesCollection(Type.Missing);
            var moved = new string[(int)seriesCol.Count];
            for (int idx = 1; idx <= moved.Length; idx++)
            {
                dynamic ser = seriesCol.Item(idx);
                moved[idx - 1] = OffsetReferences(sheet, ser.Formula, rowOffset, colOffset);
                Marshal.ReleaseComObject(ser);
            }
            return moved;
        }

        /// <summary>
        /// Shifts each A1 cell reference outside quotes by the offset, keeping its '$' signs. For
        /// example, with 0 rows and 1 column, "=SERIES(Data!$B$1,Data!$A$2:$A$5,Data!$B$2:$B$5,1)"
        /// becomes "=SERIES(Data!$C$1,Data!$B$2:$B$5,Data!$C$2:$C$5,1)".
        /// </summary>
        private static string OffsetReferences(Excel.Worksheet sheet, string formula, int rowOffset, int colOffset)
        {
            if (string.IsNullOrEmpty(formula)) return formula;
            // Quoted sheet names and text literals are copied unchanged; only the parts between
            // them are searched for references. The split pattern captures the quoted pieces, so
            // they land at the odd indexes and the parts between them at the even ones.
            string[] pieces = Regex.Split(formula, "('(?:[^']|'')*'|\"(?:[^\"]|\"\")*\")");
            for (int i = 0; i < pieces.Length; i += 2)
            {
                // Each cell is moved with Excel's own Offset and written back with the same '$'
                // signs. An offset that leaves the sheet throws here, before the copy is made.
                pieces[i] = CellRef.Replace(pieces[i], m =>
                {
                    Excel.Range cell = sheet.Range[m.Value].Offset[rowOffset, colOffset];
                    string moved = cell.get_Address(m.Groups[3].Value == "$", m.Groups[1].Value == "$",
                                                    Excel.XlReferenceStyle.xlA1);
                    Marshal.ReleaseComObject(cell);
                    return moved;
                });
            }
            return string.Concat(pieces);
        }
    }
}
