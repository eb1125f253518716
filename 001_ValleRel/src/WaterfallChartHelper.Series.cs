using System;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ValleRel
{
    public static partial class WaterfallChartHelper
    {
        private static Excel.Range GetColumnData(string name, ref ChartContext context)
        {
            // DataBodyRange excludes the header row.
            return context.lo.ListColumns[name].DataBodyRange;
        }

        // Adds one stacked-column series; hides its fill and line when `hide` is true.
        private static void AddSeries(string name, Excel.Range values, [Optional, DefaultParameterValue(false)] bool hide, ref ChartContext context)
        {
            dynamic seriesCollection = context.ch.SeriesCollection();
            dynamic series = seriesCollection.NewSeries();
            series.Name = name;
            series.Values = values;        // the Y data for this one bar
            series.XValues = context.xCats;      // use the same cats as the other bars
            series.ChartType = Excel.XlChartType.xlColumnStacked;

            if (hide)
            {
                // A hidden series still takes up its stacked height, so it lifts the visible bar
                // above it without being drawn.
                series.Format.Fill.Visible = Office.MsoTriState.msoFalse;
                series.Format.Line.Visible = Office.MsoTriState.msoFalse;
            }

            // Releases the series proxy now so it does not hold a reference to the chart's COM
            // objects.
            Marshal.ReleaseComObject(series);
        }

        private struct ChartContext
        {
            public Excel.ListObject lo;
            public Excel.Chart ch;
            public Excel.Range xCats;
        }
    }
}
