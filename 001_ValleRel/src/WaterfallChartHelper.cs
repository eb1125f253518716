/*
 * Asks the user for two cells, one for the waterfall table and one for the chart, and passes both
 * to Build; cancelling either prompt ends the method without building anything.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel
{
    public static partial class WaterfallChartHelper
    {
        public static void InsertStackedWaterfall()
        {
            Excel.Application app = Globals.ThisAddIn.Application;

            // Type 8 makes InputBox return a Range; Cancel returns False instead, so the as-cast
            // gives null.
            Excel.Range topLeft = app.InputBox("Pick the top-left cell for the waterfall table:", Type: 8) as Excel.Range;
            if (topLeft == null) return;

            Excel.Range chartAnchor = app.InputBox("Pick the top-left cell for the chart:", Type: 8) as Excel.Range;
            if (chartAnchor == null) return;

            Build(topLeft, chartAnchor);
        }
    }
}
