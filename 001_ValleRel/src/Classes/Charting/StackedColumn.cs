using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ValleRel.Classes.Charting
{
    /// <summary>
    /// Tools for stacked column charts
    /// </summary>
    internal static class StackedColumn
    {
        /// <summary>
        /// Adds a "Total" series to the selected stacked column chart: the sum of the stacked
        /// series for each category, drawn as a line with no line and no markers, so only its
        /// value labels show, just above each stack.
        /// </summary>
        public static void StackedTotal()
        {
            var app = Globals.ThisAddIn.Application; // Excel.Application
            Excel.Chart chart = null;
            Excel.SeriesCollection seriesCol = null;

            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a stacked column chart first.",
                                    "No Chart Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Only plain stacked columns are accepted. On a 100% stack the axis runs to 100%,
                // and a line at the real totals would squash the columns.
                if (chart.ChartType != Excel.XlChartType.xlColumnStacked)
                {
                    MessageBox.Show("Stacked totals work only on stacked column charts.",
                                    "Wrong Chart Type", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                seriesCol = chart.SeriesCollection();
                // An empty series collection leaves nothing to add up, so the method returns
                // without a message.
                if (seriesCol == null || seriesCol.Count == 0)
                    return;

                // Sum per category over the stacked column series only, so a line already on the
                // chart (such as an earlier total) is not counted.
                var totals = new List<double>();
                for (int i = 1; i <= seriesCol.Count; i++)
                {
                    var s = seriesCol.Item(i);
                    if (s.ChartType == Excel.XlChartType.xlColumnStacked && s.Values is Array vals)
                    {
                        int k = 0;
                        // Values can come back 1-based, so the array is walked in order rather
                        // than by index. Blanks and text count as zero.
                        foreach (object v in vals)
                        {
                            if (k == totals.Count) totals.Add(0.0);
                            if (v is double d && !double.IsNaN(d) && !double.IsInfinity(d))
                                totals[k] += d;
                            k++;
                        }
                    }
                    Marshal.ReleaseComObject(s);
                }

                // The same series set-up as the waterfall's label carrier: the values are literal,
                // so the totals are those of the data at the time the button is pressed.
                dynamic total = seriesCol.NewSeries();
                total.Name = "Total";
                total.Values = totals.ToArray();
                total.ChartType = Excel.XlChartType.xlLine;
                total.AxisGroup = Excel.XlAxisGroup.xlPrimary;
                total.MarkerStyle = Excel.XlMarkerStyle.xlMarkerStyleNone;
                total.Format.Line.Visible = Office.MsoTriState.msoFalse;
                total.ApplyDataLabels(Excel.XlDataLabelsType.xlDataLabelsShowValue);
                dynamic labels = total.DataLabels();
                labels.Position = Excel.XlDataLabelPosition.xlLabelPositionAbove;
                Marshal.ReleaseComObject(labels);
                Marshal.ReleaseComObject(total);

                // The helper series has nothing to show in the legend. It is the last series, so
                // its entry is the last one. A failure leaves the entry in place.
                if (chart.HasLegend)
                {
                    try
                    {
                        dynamic entry = chart.Legend.LegendEntries(seriesCol.Count);
                        entry.Delete();
                        Marshal.ReleaseComObject(entry);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred in StackedTotal:\r\n{ex}",
                                "StackedTotal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (seriesCol != null) Marshal.ReleaseComObject(seriesCol);
                if (chart != null) Marshal.ReleaseComObject(chart);
            }
        }
    }
}
