/*
 * Declares an internal class with no members, importing the Excel interop namespace.
 */
using Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes.Charting
{
    internal class DefaultChartStyles
    {
    }
}
