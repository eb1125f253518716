/*
 * Draws a compound annual growth rate (CAGR) annotation on the selected Excel chart. Both public
 * methods follow the same path: check that a chart with a series is active, read the X and Y
 * references from the first series' SERIES formula, ask the user for a cell where a small helper
 * table of worksheet formulas is written, add a scatter-line series fed by that table, style it as
 * a black arrow, and link one data label to the table's CAGR cell. insertArrowCAGR draws a
 * straight arrow lifted above the data, while insertElbowCAGR draws a bracket that rises above the
 * series maximum and drops to the last value. The methods share no state and read the active
 * application, workbook and sheet each time. Because the table holds formulas, the arrow and its
 * label follow later edits to the source data.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;

namespace ValleRel.Classes.Charting
{
    /// <summary>
    /// Has no fields, so the two methods can be called in any order and neither depends on the
    /// other having run.
    /// </summary>
    public class CAGRArrow
    {
        /// <summary>
        /// Builds a 4x4 helper table whose X row holds 1, the midpoint and n, and whose Y row holds
        /// the first and last values each lifted by one average step. The new series draws a
        /// three-point line from these rows and puts the label on the middle point.
        /// </summary>
        public void insertArrowCAGR()
        {
            Excel.Application app = Globals.ThisAddIn.Application;
            Excel.Workbook wb = app.ActiveWorkbook;
            // The helper table and the new series' X and Y addresses are resolved against this
            // active sheet.
            Excel.Worksheet ws = wb.ActiveSheet;

            Excel.Chart chart = null;
            // A null chart and an exception while reading ActiveChart both end in the same warning
            // and an early return, before anything in the workbook is changed.
            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a chart first.", "No Chart Selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch
            {
                MessageBox.Show("Please select a chart first.", "No Chart Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get data from the first series
            if (chart.SeriesCollection().Count == 0)
            {
                MessageBox.Show("The selected chart has no data series.", "No Data",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Excel.Series originalSeries = chart.SeriesCollection(1) as Excel.Series;
            string formula = originalSeries.Formula;

            // Parse formula to get ranges (e.g., =SERIES(name,xrange,yrange,order))
            string[] formulaParts = formula.Split(',');
            // Splitting on commas gives index 1 as the X reference and index 2 as the Y reference
            // only when the series name holds no comma.
            string xRange = formulaParts[1];
            string yRange = formulaParts[2];

            // Keep the sheet part so the ranges resolve on the data sheet
            string xSheet = xRange.Contains("!") ? xRange.Substring(0, xRange.IndexOf("!") + 1) : "";
            string ySheet = yRange.Contains("!") ? yRange.Substring(0, yRange.IndexOf("!") + 1) : "";

            // Strip sheet name from ranges
            if (xRange.Contains("!"))
                xRange = xRange.Substring(xRange.IndexOf("!") + 1);
            if (yRange.Contains("!"))
                yRange = yRange.Substring(yRange.IndexOf("!") + 1);

            Excel.Range xValuesRange;


            // Get user input for table location
            Excel.Range tableLocation = null;
            try
            {
                // Type 8 makes InputBox return a cell reference as a Range. Cancelling returns a
                // non-Range value, so the as-cast yields null and the method returns without
                // changes.
                tableLocation = app.InputBox(
                    "Select a cell for the intermediate calculations table (4 rows x 4 columns will be used):",
                    "Select Table Location",
                    Type: 8) as Excel.Range;

                if (tableLocation == null)
                    return;
            }
            catch
            {
                return;
            }

            // Clear any existing content in the table area
            Excel.Range tableArea = ws.Range[tableLocation, tableLocation.Offset[3, 3]];
            tableArea.Clear();

            // Get start and end cells from original data
            xValuesRange = app.Range[xSheet + xRange];
            var yValuesRange = app.Range[ySheet + yRange];
            // A range on the chart's own sheet needs no sheet part
            if (xValuesRange.Worksheet.Name == ws.Name) xSheet = "";
            if (yValuesRange.Worksheet.Name == ws.Name) ySheet = "";

            // Determine if data is horizontal or vertical
            bool isVertical = xValuesRange.Columns.Count == 1;
            string countFunction = isVertical ? "ROWS" : "COLUMNS";

            // Get start and end cell addresses
            string startCellAddress = isVertical ?
                yValuesRange.Cells[1, 1].Address[false, false] :
                yValuesRange.Cells[1, 1].Address[false, false];

            // The last value is the bottom cell of the first column for vertical data, or the
            // right-most cell of the first row for horizontal data.
            string endCellAddress = isVertical ?
                yValuesRange.Cells[yValuesRange.Rows.Count, 1].Address[false, false] :
                yValuesRange.Cells[1, yValuesRange.Columns.Count].Address[false, false];

            startCellAddress = ySheet + startCellAddress;
            endCellAddress = ySheet + endCellAddress;

            // Populate intermediate calculations table
            tableLocation.Value = "Label";
            // CAGR is (last/first)^(1/(n-1))-1. For five values from 100 to 200 this gives
            // 2^(1/4)-1, about 18.9%, which the number format shows as "CAGR: 18.9%".
            tableLocation.Offset[0, 2].Formula = $"=({endCellAddress}/{startCellAddress})^(1/({countFunction}({ySheet}{yRange})-1))-1";
            tableLocation.Offset[0, 2].NumberFormat = "\"CAGR: \" 0.0%";

            tableLocation.Offset[1, 0].Value = "Y-Offset";
            // The average step per period, (last-first)/(n-1), is used to lift the arrow above the
            // data. With 100 to 200 over five points it is 25.
            tableLocation.Offset[1, 1].Formula = $"=({endCellAddress}-{startCellAddress})/({countFunction}({ySheet}{yRange})-1)";

            tableLocation.Offset[2, 0].Value = "X-Axis";
            tableLocation.Offset[2, 1].Value = 1;
            tableLocation.Offset[2, 3].Formula = $"={countFunction}({xSheet}{xRange})";
            // The X row becomes 1, (1+n)/2 and n, so with n = 5 the three points sit at x = 1, 3
            // and 5.
            tableLocation.Offset[2, 2].Formula = $"=AVERAGE({tableLocation.Offset[2, 1].Address[false, false, Excel.XlReferenceStyle.xlA1]},{tableLocation.Offset[2, 3].Address[false, false, Excel.XlReferenceStyle.xlA1]})";

            tableLocation.Offset[3, 0].Value = "Y-Axis";
            string yOffsetAddress = tableLocation.Offset[1, 1].Address[false, false, Excel.XlReferenceStyle.xlA1];
            // The Y row starts and ends one step above the first and last values, with their mean
            // in the middle. With the numbers above this gives 125, 162.5 and 225, so the middle
            // point lies on the straight line.
            tableLocation.Offset[3, 1].Formula = $"={startCellAddress}+{yOffsetAddress}";
            tableLocation.Offset[3, 3].Formula = $"={endCellAddress}+{yOffsetAddress}";
            tableLocation.Offset[3, 2].Formula = $"=AVERAGE({tableLocation.Offset[3, 1].Address[false, false, Excel.XlReferenceStyle.xlA1]},{tableLocation.Offset[3, 3].Address[false, false, Excel.XlReferenceStyle.xlA1]})";

            // Add new series for CAGR line
            Excel.Series cagrSeries = chart.SeriesCollection().NewSeries();
            cagrSeries.Name = "CAGR_Series";

            // Set series data
            string xValues = tableLocation.Offset[2, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                           tableLocation.Offset[2, 3].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
            string yValues = tableLocation.Offset[3, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                           tableLocation.Offset[3, 3].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];

            cagrSeries.XValues = ws.Range[xValues];
            cagrSeries.Values = ws.Range[yValues];
            // Scatter with lines places each point at the numeric X taken from the table, not at a
            // category slot.
            cagrSeries.ChartType = Excel.XlChartType.xlXYScatterLines;

            // Remove secondary axes
            chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlSecondary).Delete();
            chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlSecondary).Delete();

            // Format the CAGR line
            cagrSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
            cagrSeries.Format.Line.Weight = 1f;
            cagrSeries.Format.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Black);
            // The arrowhead is drawn at the series' last point, (n, last+step), so the arrow
            // points toward the final period.
            cagrSeries.Format.Line.EndArrowheadStyle = Microsoft.Office.Core.MsoArrowheadStyle.msoArrowheadOpen;
            cagrSeries.Format.Line.EndArrowheadLength = Microsoft.Office.Core.MsoArrowheadLength.msoArrowheadLong;
            cagrSeries.Format.Line.EndArrowheadWidth = Microsoft.Office.Core.MsoArrowheadWidth.msoArrowheadWide;

            cagrSeries.MarkerStyle = Excel.XlMarkerStyle.xlMarkerStyleNone;

            // Delete all data labels then add CAGR label to middle point
            cagrSeries.HasDataLabels = true;

            foreach (Excel.DataLabel label in cagrSeries.DataLabels())
            {
                label.Delete();
            }

            // Point 2 is the middle of the three points, at x = (1+n)/2.
            cagrSeries.Points(2).HasDataLabel = true;

            Excel.DataLabel arrowLabel = cagrSeries.Points(2).DataLabel;
            arrowLabel.Position = Excel.XlDataLabelPosition.xlLabelPositionAbove;
            arrowLabel.Format.TextFrame2.WordWrap = Microsoft.Office.Core.MsoTriState.msoFalse;

            var labelCell = tableLocation.Offset[0, 2];
            // The external flag gives a workbook- and sheet-qualified absolute reference. The
            // label then shows the CAGR cell's text and updates when the cell recalculates.
            arrowLabel.Formula = "=" + labelCell.Address[true, true, Excel.XlReferenceStyle.xlA1, true];

            MessageBox.Show("CAGR arrow has been added successfully!", "Success",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds a helper table whose points form a bracket: up from the first value, across above
        /// the series maximum and down to the last value, with the arrowhead on the down leg. More
        /// than four X columns adds a middle top point, giving five points instead of four. The
        /// label goes on the top middle point in that case, and on the top-left corner otherwise.
        /// </summary>
        public void insertElbowCAGR()
        {
            Excel.Application app = Globals.ThisAddIn.Application;
            Excel.Workbook wb = app.ActiveWorkbook;
            Excel.Worksheet ws = wb.ActiveSheet;

            Excel.Chart chart = null;
            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a chart first.", "No Chart Selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch
            {
                MessageBox.Show("Please select a chart first.", "No Chart Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get data from the first series
            if (chart.SeriesCollection().Count == 0)
            {
                MessageBox.Show("The selected chart has no data series.", "No Data",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Excel.Series originalSeries = chart.SeriesCollection(1) as Excel.Series;
            string formula = originalSeries.Formula;

            // Parse formula to get ranges
            string[] formulaParts = formula.Split(',');
            string xRange = formulaParts[1];
            string yRange = formulaParts[2];

            // Strip sheet name from ranges on the chart's own sheet; a range on another sheet
            // keeps it, so the formulas below read the data sheet
            if (xRange.Contains("!") && app.Range[xRange].Worksheet.Name == ws.Name)
                xRange = xRange.Substring(xRange.IndexOf("!") + 1);
            if (yRange.Contains("!") && app.Range[yRange].Worksheet.Name == ws.Name)
                yRange = yRange.Substring(yRange.IndexOf("!") + 1);
            // Computed after stripping, so it is empty for same-sheet data and holds "Name!" only
            // for data on another sheet.
            string ySheet = yRange.Contains("!") ? yRange.Substring(0, yRange.IndexOf("!") + 1) : "";

            // Determine table size from data width
            var xValuesRange = app.Range[xRange];
            // More than four X columns selects the wider table. tableStartingColumnOffset is the
            // last column offset, covering columns 0 to 4 or 0 to 5.
            bool isWideData = xValuesRange.Columns.Count > 4;
            int tableStartingColumnOffset = isWideData ? 5 : 4;
            string tableSizeMessage = isWideData ? "6 rows x 6 columns" : "5 rows x 5 columns";

            // Get user input for table location
            Excel.Range tableLocation = null;
            try
            {
                tableLocation = app.InputBox(
                    $"Select a cell for the intermediate calculations table ({tableSizeMessage} will be used):",
                    "Select Table Location",
                    Type: 8) as Excel.Range;

                if (tableLocation == null)
                    return;
            }
            catch
            {
                return;
            }

            // Clear any existing content in the table area
            Excel.Range tableArea = ws.Range[tableLocation, tableLocation.Offset[4, tableStartingColumnOffset]];
            tableArea.Clear();

            // Get start and end cells from original data
            var yValuesRange = app.Range[yRange];

            // Determine if data is horizontal or vertical
            bool isVertical = xValuesRange.Columns.Count == 1;
            string countFunction = isVertical ? "ROWS" : "COLUMNS";

            // Get start and end cell addresses
            string startCellAddress = isVertical ?
                yValuesRange.Cells[1, 1].Address[false, false] :
                yValuesRange.Cells[1, 1].Address[false, false];

            string endCellAddress = isVertical ?
                yValuesRange.Cells[yValuesRange.Rows.Count, 1].Address[false, false] :
                yValuesRange.Cells[1, yValuesRange.Columns.Count].Address[false, false];

            // For same-sheet data ySheet is empty, so the addresses stay bare, for example "B2".
            startCellAddress = ySheet + startCellAddress;
            endCellAddress = ySheet + endCellAddress;

            // Populate intermediate calculations table
            tableLocation.Value = "Label";
            // Same CAGR formula as the arrow, placed one column further right. With 100 and 200
            // over four points it gives 2^(1/3)-1, about 26.0%.
            tableLocation.Offset[0, 3].Formula = $"=({endCellAddress}/{startCellAddress})^(1/({countFunction}({yRange})-1))-1";
            tableLocation.Offset[0, 3].NumberFormat = "\"CAGR: \" 0.0%";

            tableLocation.Offset[1, 0].Value = "Y-Offset";
            tableLocation.Offset[1, 1].Formula = $"=({endCellAddress}-{startCellAddress})/({countFunction}({yRange})-1)";

            tableLocation.Offset[2, 0].Value = "Y-Hook";
            // Y-Hook equals the average step, like Y-Offset. Y-Offset lifts the ends above the
            // first and last values, and Y-Hook adds one more step above the maximum so the top
            // bar clears the highest point.
            tableLocation.Offset[2, 1].Formula = $"=({endCellAddress}-{startCellAddress})/({countFunction}({yRange})-1)";

            tableLocation.Offset[3, 0].Value = "X-Axis";

            string yOffsetAddressForCAGRLabelPosition = tableLocation.Offset[1, 1].Address[false, false, Excel.XlReferenceStyle.xlA1];
            string yHookAddress = tableLocation.Offset[2, 1].Address[false, false, Excel.XlReferenceStyle.xlA1];

            // The wide X row is 1, 1, (1+n)/2, n, n; with n = 6 it is 1, 1, 3.5, 6, 6. The
            // repeated 1 and n make the vertical legs.
            if (isWideData)
            {
                tableLocation.Offset[3, 1].Value = 1;
                tableLocation.Offset[3, 2].Value = 1;
                tableLocation.Offset[3, 4].Formula = $"={countFunction}({xRange})";
                tableLocation.Offset[3, 5].Formula = $"={countFunction}({xRange})";
                tableLocation.Offset[3, 3].Formula = $"=AVERAGE({tableLocation.Offset[3, 2].Address[false, false, Excel.XlReferenceStyle.xlA1]},{tableLocation.Offset[3, 4].Address[false, false, Excel.XlReferenceStyle.xlA1]})";
            }
            else
            {
                // The narrow X row is 1, 1, n, n, a vertical leg, a top bar and a second vertical
                // leg with no middle point.
                tableLocation.Offset[3, 1].Value = 1;
                tableLocation.Offset[3, 2].Value = 1;
                tableLocation.Offset[3, 3].Formula = $"={countFunction}({xRange})";
                tableLocation.Offset[3, 4].Formula = $"={countFunction}({xRange})";
            }

            tableLocation.Offset[4, 0].Value = "Y-Axis";
            if (isWideData)
            {
                // With 100 to 200 over six points the step is 20 and the max is 200, so the Y row
                // is 120, 240, 240, 240 and 220.
                tableLocation.Offset[4, 1].Formula = $"={startCellAddress}+{yOffsetAddressForCAGRLabelPosition}";
                tableLocation.Offset[4, 2].Formula = $"=MAX({yRange})+{yOffsetAddressForCAGRLabelPosition}+{yHookAddress}";
                tableLocation.Offset[4, 3].Formula = $"=MAX({yRange})+{yOffsetAddressForCAGRLabelPosition}+{yHookAddress}";
                tableLocation.Offset[4, 4].Formula = $"=MAX({yRange})+{yOffsetAddressForCAGRLabelPosition}+{yHookAddress}";
                tableLocation.Offset[4, 5].Formula = $"={endCellAddress}+{yOffsetAddressForCAGRLabelPosition}";
            }
            else
            {
                // With values 100, 120, 150 and 200 the step is about 33.3, giving a Y row of
                // 133.3, 266.7, 266.7 and 233.3.
                tableLocation.Offset[4, 1].Formula = $"={startCellAddress}+{yOffsetAddressForCAGRLabelPosition}";
                tableLocation.Offset[4, 2].Formula = $"=MAX({yRange})+{yOffsetAddressForCAGRLabelPosition}+{yHookAddress}";
                tableLocation.Offset[4, 3].Formula = $"=MAX({yRange})+{yOffsetAddressForCAGRLabelPosition}+{yHookAddress}";
                tableLocation.Offset[4, 4].Formula = $"={endCellAddress}+{yOffsetAddressForCAGRLabelPosition}";
            }

            // Add new series for CAGR line
            Excel.Series cagrSeries = chart.SeriesCollection().NewSeries();
            cagrSeries.Name = "CAGR_Elbow_Series";

            // Set series data
            string xValues, yValues;
            int labelPoint;
            // The wide bracket labels point 3, the middle of the top bar at x = (1+n)/2. The
            // narrow one labels point 2, the top-left corner at x = 1.
            if (isWideData)
            {
                xValues = tableLocation.Offset[3, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                         tableLocation.Offset[3, 5].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
                yValues = tableLocation.Offset[4, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                         tableLocation.Offset[4, 5].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
                labelPoint = 3;
            }
            else
            {
                xValues = tableLocation.Offset[3, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                         tableLocation.Offset[3, 4].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
                yValues = tableLocation.Offset[4, 1].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1] + ":" +
                         tableLocation.Offset[4, 4].Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
                labelPoint = 2;
            }

            // These addresses carry no sheet name, so ws.Range reads them on the active sheet.
            cagrSeries.XValues = ws.Range[xValues];
            cagrSeries.Values = ws.Range[yValues];
            cagrSeries.ChartType = Excel.XlChartType.xlXYScatterLines;

            // Remove secondary axes
            chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlSecondary).Delete();
            chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlSecondary).Delete();

            // Format the CAGR line
            cagrSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
            cagrSeries.Format.Line.Weight = 1f;
            cagrSeries.Format.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Black);
            // The arrowhead is drawn at the last point, the bottom of the right leg at (n,
            // last+step), so it points down toward the final value.
            cagrSeries.Format.Line.EndArrowheadStyle = Microsoft.Office.Core.MsoArrowheadStyle.msoArrowheadOpen;
            cagrSeries.Format.Line.EndArrowheadLength = Microsoft.Office.Core.MsoArrowheadLength.msoArrowheadLong;
            cagrSeries.Format.Line.EndArrowheadWidth = Microsoft.Office.Core.MsoArrowheadWidth.msoArrowheadWide;

            cagrSeries.MarkerStyle = Excel.XlMarkerStyle.xlMarkerStyleNone;

            // Delete all data labels then add CAGR label to middle point
            cagrSeries.HasDataLabels = true;

            // Turning labels on creates one per point. Deleting them all leaves only the label
            // enabled on labelPoint.
            foreach (Excel.DataLabel label in cagrSeries.DataLabels())
            {
                label.Delete();
            }

            cagrSeries.Points(labelPoint).HasDataLabel = true;

            Excel.DataLabel elbowLabel = cagrSeries.Points(labelPoint).DataLabel;
            elbowLabel.Position = Excel.XlDataLabelPosition.xlLabelPositionAbove;
            elbowLabel.Format.TextFrame2.WordWrap = Microsoft.Office.Core.MsoTriState.msoFalse;

            var labelCell = tableLocation.Offset[0, 3];
            // The label is linked through a workbook- and sheet-qualified absolute reference, so
            // it shows the CAGR cell's formatted text and follows recalculation.
            elbowLabel.Formula = "=" + labelCell.Address[true, true, Excel.XlReferenceStyle.xlA1, true];

            MessageBox.Show("CAGR elbow has been added successfully!", "Success",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
