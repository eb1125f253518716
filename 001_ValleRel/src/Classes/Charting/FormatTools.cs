/*
 * Provides actions that each fetch Excel's active chart, show an information box and stop when no
 * chart is selected, then change it: opening the Format pane, reordering stacked series, hiding or
 * zero-basing value axes, enlarging the plot area, or centring it. Public entry points pass the
 * chart to private helpers. The helpers reach axes through TryGetAxis, so an axis the chart lacks
 * comes back as null rather than an exception. Fetched chart, series, axis, legend and title
 * objects are released with Marshal.ReleaseComObject, often in finally blocks so the release also
 * happens on error. OpenChartPane, StackSort and CenterPlot catch any exception and show its full
 * text in an error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes.Charting
{
    /// <summary>
    /// Toolkit for formatting charts
    /// </summary>
    internal static class FormatTools
    {
        /// <summary>
        /// Selects the chart area of the active chart, then runs Excel's built-in
        /// ObjectFormatDialog command, which acts on the current selection. This opens the Format
        /// pane for the whole chart rather than for whichever element was selected before.
        /// </summary>
        public static void OpenChartPane() 
        { 
            var app = Globals.ThisAddIn.Application; // Excel.Application
            Excel.Chart chart = null;

            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                chart.ChartArea.Select();
                app.CommandBars.ExecuteMso("ObjectFormatDialog");
            }
            catch (Exception ex)
            {
                // Interpolating ex gives ex.ToString(), so the box shows the exception type,
                // message and stack trace, not just the message.
                MessageBox.Show($"Excel couldn’t open the Format pane.\r\n{ex}",
                                "Chart Pane Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This also runs on the early return; there chart is null, so nothing is released.
                if (chart != null) Marshal.ReleaseComObject(chart);
            }
        }

        /// <summary>
        /// Reorders the series of a stacked column chart by each series' last finite value, so the
        /// largest sits at PlotOrder 1. Fetched series are collected in seriesTotals so the finally
        /// block can release them together with the collection and the chart.
        /// </summary>
        public static void StackSort()
        {
            var app = Globals.ThisAddIn.Application; // Excel.Application
            Excel.Chart chart = null;
            Excel.SeriesCollection seriesCol = null;
            var seriesTotals = new List<(Excel.Series, double)>();

            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a stacked column chart first.",
                                    "No Chart Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Only the two stacked column types pass this check; stacked bar, line and area
                // charts are turned away with a message.
                if (chart.ChartType != Excel.XlChartType.xlColumnStacked &&
                    chart.ChartType != Excel.XlChartType.xlColumnStacked100)
                {
                    MessageBox.Show("StackSort works only on stacked column charts.",
                                    "Wrong Chart Type", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Series collection comes back as obj -> bind so we can use Count/Item
                seriesCol = chart.SeriesCollection();

                // A chart with no series ends here; the finally block still releases the chart and
                // the collection.
                if (seriesCol == null || seriesCol.Count == 0)
                    return;

                // Gather latest value per series (assumes single-level/1D data)
                for (int i = 1; i <= seriesCol.Count; i++)
                {
                    // Item is 1-based, which matches the loop running from 1 to Count.
                    var s = seriesCol.Item(i);
                    // Stays 0.0 when Values isn't an array or holds no finite double, so such a
                    // series sorts as if its last point were zero.
                    double latest = 0.0;

                    if (s.Values is Array vals)
                    {
                        // Walks from the upper bound down, so the first usable entry found is the
                        // rightmost point. Entries that aren't doubles are skipped, and so are NaN
                        // and infinities.
                        for (int j = vals.GetUpperBound(0); j >= vals.GetLowerBound(0); j--)
                        {
                            if (vals.GetValue(j) is double d && !double.IsNaN(d) && !double.IsInfinity(d))
                            {
                                latest = d;
                                break;
                            }
                        }
                    }
                    // Storing the series here is also what lets the finally block release it
                    // later.
                    seriesTotals.Add((s, latest));
                }

                // Sort descending by latest value
                var sorted = seriesTotals.OrderByDescending(t => t.Item2).ToList();

                // Apply PlotOrder: 1 = bottom ... Count = top
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Example: last values A=5, B=9 and C=2 sort to B, A, C, so B gets PlotOrder
                    // 1, A gets 2 and C gets 3. OrderByDescending is stable, so tied series keep
                    // their collection order.
                    var (series, _) = sorted[i];
                    int desired = i + 1;
                    // Writing only when the value differs skips the assignment for a series
                    // already in place.
                    if (series.PlotOrder != desired)
                        series.PlotOrder = desired;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred in StackSort:\r\n{ex}",
                                "StackSort Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Release COMs we grabbed locally
                foreach (var (s, _) in seriesTotals) Marshal.ReleaseComObject(s);
                // Series are released first, then the collection, then the chart. After an early
                // return seriesTotals is empty and only the objects already fetched are released.
                if (seriesCol != null) Marshal.ReleaseComObject(seriesCol);
                if (chart != null) Marshal.ReleaseComObject(chart);
            }
        }

        /// <summary>
        /// Hides the value axes of both the primary and the secondary group. The helper returns
        /// early for a group the chart doesn't have, so a chart with a single value axis only
        /// changes that axis.
        /// </summary>
        public static void HideYAxis()
        {
            var chart = Globals.ThisAddIn.Application.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            HideAxisCompletely(chart, Excel.XlAxisGroup.xlPrimary);
            HideAxisCompletely(chart, Excel.XlAxisGroup.xlSecondary);

            Marshal.ReleaseComObject(chart);
        }

        /// <summary>
        /// Pins the minimum of both value-axis groups to zero; the helper leaves logarithmic axes
        /// and missing groups unchanged.
        /// </summary>
        public static void ZeroYAxis()
        {
            var chart = Globals.ThisAddIn.Application.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ForceAxisStartsAtZero(chart, Excel.XlAxisGroup.xlPrimary);
            ForceAxisStartsAtZero(chart, Excel.XlAxisGroup.xlSecondary);

            Marshal.ReleaseComObject(chart);
        }

        /// <summary>
        /// passes sets how many times ApplyMaxPlotArea runs. Each run re-reads axis, title and
        /// legend sizes that the previous run's resizing may have changed. A value of zero or less
        /// leaves the chart unchanged.
        /// </summary>
        public static void MaxPlotArea(int passes = 2)
        {
            var chart = Globals.ThisAddIn.Application.ActiveChart;
            if (chart == null)
            {
                MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Pie and doughnut charts stop here, because the layout below is computed from value
            // and category axes.
            if (IsPieLike(chart.ChartType))
            {
                MessageBox.Show("MaxPlotArea is not applicable to pie or doughnut charts.",
                                "Chart Type Skipped", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Recalculate after each pass stabilises label placement.
            for (int i = 0; i < passes; i++)
            {
                ApplyMaxPlotArea(chart);
            }
        }

        /// <summary>
        /// Moves the plot area, without resizing it, to the middle of the chart-area space left
        /// over after the legend and title. For a top or left legend the origin of that space moves
        /// down or right; for a right or bottom legend the space only shrinks.
        /// </summary>
        public static void CenterPlot()
        {
            var app = Globals.ThisAddIn.Application; // Excel.Application
            Excel.Chart chart = null;
            Excel.Legend legend = null;
            Excel.ChartTitle title = null;

            try
            {
                chart = app.ActiveChart;
                if (chart == null)
                {
                    MessageBox.Show("Please select a chart first.", "No Chart Selected",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Start with usable ChartArea space
                // Left and Top will start from 0,0 of the plot
                double offsetX = 0;
                double offsetY = 0;
                // The free space starts as the whole chart area with its origin at 0,0; the legend
                // and title below shrink it and shift that origin.
                double width = chart.ChartArea.Width;
                double height = chart.ChartArea.Height;

                // Adjust for legend
                if (chart.HasLegend)
                {
                    legend = chart.Legend;
                    // Top and Left legends both shrink the space and move its origin, while Right
                    // only shrinks the width. Any other position, Bottom included, is treated as
                    // bottom and only reduces the height.
                    switch (legend.Position)
                    {
                        case Excel.XlLegendPosition.xlLegendPositionTop:
                            offsetY += legend.Height; 
                            height -= legend.Height;
                            break;
                        case Excel.XlLegendPosition.xlLegendPositionRight:
                            width -= legend.Width;
                            break;
                        case Excel.XlLegendPosition.xlLegendPositionLeft:
                            offsetX += legend.Width;
                            width -= legend.Width;
                            break;
                        case Excel.XlLegendPosition.xlLegendPositionBottom:
                        default:
                            height -= legend.Height;
                            // Bottom doesn’t need an offset
                            break;
                    }
                }

                // Adjust for the title
                if (chart.HasTitle)
                {
                    title = chart.ChartTitle;
                    // The title is treated as sitting at the top wherever it is, so it always
                    // moves the origin down by its height.
                    offsetY += title.Height;
                    height -= title.Height;
                }

                // Calculate new left and top positions - offset in chart area + half white space
                double left = offsetX + (width - chart.PlotArea.Width) / 2.0;
                // Example: chart area 400x300, right legend 80 wide, title 30 high, plot 250x200
                // gives width 320, height 270 and offsetY 30. Then left = 0 + (320-250)/2 = 35 and
                // top = 30 + (270-200)/2 = 65.
                double top = offsetY + (height - chart.PlotArea.Height) / 2.0;

                // Only Left and Top are written, so the plot area keeps its current width and
                // height.
                chart.PlotArea.Left = (float)left;
                chart.PlotArea.Top = (float)top;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred in CenterPlot:\r\n{ex}",
                                "CenterPlot Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Release the extra COMs we grabbed ourselves
                if (title != null) Marshal.ReleaseComObject(title);
                if (legend != null) Marshal.ReleaseComObject(legend);
                if (chart != null) Marshal.ReleaseComObject(chart);
            }
        }

        /// <summary>
        /// Matches only the four listed types; other pie styles such as pie-of-pie or 3-D pie
        /// return false.
        /// </summary>
        private static bool IsPieLike(Excel.XlChartType t)
            => t == Excel.XlChartType.xlPie
            || t == Excel.XlChartType.xlPieExploded
            || t == Excel.XlChartType.xlDoughnut
            || t == Excel.XlChartType.xlDoughnutExploded;

        /// <summary>
        /// Returns null whenever Axes throws, for example for a group or axis type the chart lacks,
        /// so callers test for null instead of catching.
        /// </summary>
        internal static Excel.Axis TryGetAxis(Excel.Chart ch, Excel.XlAxisType type,
                                          Excel.XlAxisGroup grp = Excel.XlAxisGroup.xlPrimary)
        {
            try { return (Excel.Axis)ch.Axes(type, grp); }
            catch { return null; }
        }

        /// <summary>
        /// Changes only the value axis of the given group. The axis stays in the chart with its
        /// labels, tick marks, gridlines and line turned off, so the plot keeps its scale.
        /// </summary>
        private static void HideAxisCompletely(Excel.Chart ch, Excel.XlAxisGroup grp)
        {
            var val = TryGetAxis(ch, Excel.XlAxisType.xlValue, grp);
            if (val == null) return;

            val.TickLabelPosition = Excel.XlTickLabelPosition.xlTickLabelPositionNone;
            val.MajorTickMark = Excel.XlTickMark.xlTickMarkNone;
            val.MinorTickMark = Excel.XlTickMark.xlTickMarkNone;
            val.HasMajorGridlines = false;
            val.HasMinorGridlines = false;
            val.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

            Marshal.ReleaseComObject(val);
        }

        private static void ForceAxisStartsAtZero(Excel.Chart ch, Excel.XlAxisGroup grp)
        {
            var val = TryGetAxis(ch, Excel.XlAxisType.xlValue, grp);
            if (val == null) return;

            // A logarithmic axis can't have zero as its minimum, so it is released and left
            // unchanged.
            if (val.ScaleType == Excel.XlScaleType.xlScaleLogarithmic)
            {
                Marshal.ReleaseComObject(val);
                return;
            }

            // Setting the minimum to 0 and turning auto off keeps Excel from choosing another
            // minimum when the data changes. CrossesAt 0 puts the category axis crossing at zero.
            val.MinimumScale = 0.0;
            val.MinimumScaleIsAuto = false;
            val.CrossesAt = 0.0;

            Marshal.ReleaseComObject(val);
        }

        /// <summary>
        /// Stretches the plot area over the chart area minus the legend, axis widths, the primary
        /// axis title and the category axis title, then moves the legend to the edge of the new
        /// plot. Axis titles are placed before the resize; the legend is moved after it.
        /// </summary>
        private static void ApplyMaxPlotArea(Excel.Chart ch)
        {
            Excel.Axis yAxis = null;
            Excel.Axis y2Axis = null;
            Excel.Axis categoryAxis = null;
            Excel.Legend legend = null;

            double yWidth = 0.0;
            double y2Width = 0.0;
            double yTitleWidth = 0.0;
            double titleHeight = 0.0;

            double top = 0.0;
            double left = 0.0;
            double height = 0.0;

            double legendLeft = 0.0;
            double legendTop = 0.0;
            bool hasLegend = false;

            try
            {
                if (ch.HasLegend)
                {
                    hasLegend = true;
                    legend = ch.Legend;

                    // legendTop and legendLeft are stored as negatives, so adding them later
                    // subtracts the legend's size. top and left move the plot origin past a legend
                    // at the top or left.
                    switch (legend.Position)
                    {
                        case Excel.XlLegendPosition.xlLegendPositionTop:
                            // legend sits above the plot
                            legendTop = -legend.Height;
                            top = legend.Height;
                            break;

                        case Excel.XlLegendPosition.xlLegendPositionRight:
                            // legend to the right of the plot
                            legendLeft = -legend.Width;
                            break;

                        case Excel.XlLegendPosition.xlLegendPositionLeft:
                            // legend to the left of the plot
                            legendLeft = -legend.Width;
                            left = legend.Width;
                            break;

                        default:
                            // legend sits below the plot
                            legendTop = -legend.Height;
                            break;
                    }
                }

                // primary y axis
                yAxis = TryGetAxis(ch, Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary);
                if (yAxis != null)
                {
                    yWidth = yAxis.Width;
                    if (yAxis.HasTitle)
                    {
                        yTitleWidth = yAxis.AxisTitle.Width;
                        // The primary axis title is moved to the left edge of the free space,
                        // which lies just past a left legend when there is one.
                        yAxis.AxisTitle.Left = (float)left;
                    }
                }

                // secondary y axis, title goes to the right of the plot
                y2Axis = TryGetAxis(ch, Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlSecondary);
                if (y2Axis != null)
                {
                    y2Width = y2Axis.Width;
                    if (y2Axis.HasTitle)
                    {
                        // The secondary title is placed using the plot width as it is before this
                        // pass resizes the plot.
                        y2Axis.AxisTitle.Left = (float)(yTitleWidth + ch.PlotArea.Width + left);
                    }
                }

                // height
                categoryAxis = TryGetAxis(ch, Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary);
                if (categoryAxis?.HasTitle == true)
                {
                    titleHeight = categoryAxis.AxisTitle.Height;
                }

                // Example: chart area 300 high, category title 20 high, bottom legend 40 high:
                // height = 300 - 20 + (-40) = 240, with top left at 0.
                height = ch.ChartArea.Height - titleHeight + legendTop;

                // apply
                ch.PlotArea.Height = (float)height;
                ch.PlotArea.Top = (float)top;

                // move left to include y title space
                ch.PlotArea.Left = (float)(yTitleWidth + left + 1.5); // for internal gap
                // Example: chart area 400 wide, primary axis 30, no secondary axis, right legend
                // 60: width = 400 - 30 - 0 - 60 - 1.5 = 308.5. Left is yTitleWidth plus any
                // left-legend width plus 1.5.
                ch.PlotArea.Width = (float)(ch.ChartArea.Width - yWidth - y2Width + legendLeft - 1.5); // for internal gap

                // fix legend gap
                if (hasLegend)
                {
                    // Legend edges are computed from the plot area read back after the resize. Top
                    // and left legends go to the chart edge, a right legend goes after the plot
                    // plus the primary title width, and a bottom legend goes below the plot and
                    // the category title.
                    switch (legend.Position)
                    {
                        case Excel.XlLegendPosition.xlLegendPositionTop:
                            legend.Top = 0;
                            break;
                        case Excel.XlLegendPosition.xlLegendPositionRight:
                            legend.Left = ch.PlotArea.Left + ch.PlotArea.Width + yTitleWidth;
                            break;
                        case Excel.XlLegendPosition.xlLegendPositionLeft:
                            legend.Left = 0;
                            break;
                        default:
                            legend.Top = ch.PlotArea.Top + ch.PlotArea.Height + titleHeight;
                            break;
                    }
                }
            }
            finally
            {
                // Releases the axes and legend fetched in this method; the chart that was passed
                // in is not released here.
                if (categoryAxis != null) Marshal.ReleaseComObject(categoryAxis);
                if (y2Axis != null) Marshal.ReleaseComObject(y2Axis);
                if (yAxis != null) Marshal.ReleaseComObject(yAxis);
                if (legend != null) Marshal.ReleaseComObject(legend);
            }
        }
    }
}
