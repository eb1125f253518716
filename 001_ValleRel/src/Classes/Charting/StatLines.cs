using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes.Charting
{
    /// <summary>
    /// Statistic reference lines drawn over a chart's data
    /// </summary>
    internal static class StatLines
    {
        /// <summary>
        /// Adds a "Median" series to the selected chart: the median of the first series' values,
        /// repeated once per point, drawn as a flat line across the chart.
        /// </summary>
        public static void AddMedianLine()
        {
            var app = Globals.ThisAddIn.Application; // Excel.Application
            Excel.Chart chart = null;
            Excel.SeriesCollection seriesCol = null;
            Excel.Series first = null;

            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                seriesCol = chart.SeriesCollection();
                // With no series there is nothing to measure, so the method returns without a
                // message.
                if (seriesCol == null || seriesCol.Count == 0)
                    return;

                first = seriesCol.Item(1);
                // Values comes back as an untyped array. Every point counts for the line's length;
                // only the numbers count for the median, so blanks and text are skipped.
                var numbers = new List<double>();
                int points = 0;
                if (first.Values is Array vals)
                {
                    foreach (object v in vals)
                    {
                        points++;
                        if (v is double d && !double.IsNaN(d) && !double.IsInfinity(d))
                            numbers.Add(d);
                    }
                }
                if (numbers.Count == 0)
                    return;

                // The middle value, or the mean of the two middle values for an even count.
                numbers.Sort();
                int mid = numbers.Count / 2;
                double median = numbers.Count % 2 == 1
                    ? numbers[mid]
                    : (numbers[mid - 1] + numbers[mid]) / 2.0;

                // One constant value per point gives a level line over the whole category range.
                dynamic line = seriesCol.NewSeries();
                line.Name = "Median";
                line.Values = Enumerable.Repeat(median, points).ToArray();
                line.ChartType = Excel.XlChartType.xlLine;
                line.AxisGroup = first.AxisGroup;
                line.MarkerStyle = Excel.XlMarkerStyle.xlMarkerStyleNone;
                Marshal.ReleaseComObject(line);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred in AddMedianLine:\r\n{ex}",
                                "Median Line Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (first != null) Marshal.ReleaseComObject(first);
                if (seriesCol != null) Marshal.ReleaseComObject(seriesCol);
                if (chart != null) Marshal.ReleaseComObject(chart);
            }
        }
    }
}
