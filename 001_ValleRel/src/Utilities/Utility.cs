/*
 * Static helpers for measurement parsing, shape border and table checks, point and pixel
 * conversion, file-name checks and access to the Excel host. ConvertToPoints turns text with an
 * optional unit into points, and ParseDistance simply forwards to it. ParseRatio turns a fraction,
 * percentage or plain number into a factor. GetLineWeight consults the current settings and
 * IsTableShape to decide how much border to subtract. Most helpers swallow errors and return a
 * neutral 0, false, 1.0 or null instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ValleRel.Settings;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Narrows a double to float by a plain cast, so precision beyond about seven significant
        /// digits is lost.
        /// </summary>
        public static float F(double d) => (float)d;

        /// <summary>
        /// Line weight (points) to subtract from a shape's footprint when border
        /// compensation is on.
        /// </summary>
        public static double GetLineWeight(Excel.Shape? shp)
        {
            if (shp == null) return 0;
            try
            {
                // Checks run in order: an absent or hidden line, then the AlignToBorder setting
                // being off, then a table, OLE control or chart shape, and each of these yields 0.
                if (shp.Line == null
                    || shp.Line.Visible != Microsoft.Office.Core.MsoTriState.msoTrue)
                    return 0;
                if (!SettingsForm.CurrentSettings.AlignToBorder)
                    return 0;
                // OLE/chart/table borders are left untouched.
                if (IsTableShape(shp)) return 0;
                // Clamps a negative weight to 0, so a visible 1.5 pt line returns 1.5 and the
                // result is never below zero.
                return Math.Max(shp.Line.Weight, 0f);
            }
            catch (COMException)
            {
                // Shape no longer valid (e.g. user deleted it mid-operation).
                return 0;
            }
            catch (Exception)
            {
                // Any other failure also counts as no border, so this method never throws.
                return 0;
            }
        }

        /// <summary>
        /// True for Excel shapes representing a table, OLE control object, or chart.
        /// </summary>
        private static bool IsTableShape(Excel.Shape shp)
        {
            try
            {
                // Reading Type can itself fail on a stale shape; the catch below then reports
                // false.
                switch (shp.Type)
                {
                    case Microsoft.Office.Core.MsoShapeType.msoTable:
                    case Microsoft.Office.Core.MsoShapeType.msoOLEControlObject:
                    case Microsoft.Office.Core.MsoShapeType.msoChart:
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Check if a shape overlaps any ListObject (Excel Table) on its sheet.
        /// Fail-safe: returns false on any error.
        /// </summary>
        public static bool IsShapeOverTable(Excel.Shape shp)
        {
            try
            {
                var ws = shp.Parent as Excel.Worksheet;
                if (ws == null) return false;
                if (ws.ListObjects.Count == 0) return false;

                // Right and bottom edges come from size, so Left 10 and Width 40 give a right edge
                // of 50.
                float shpL = shp.Left, shpT = shp.Top;
                float shpR = shpL + shp.Width, shpB = shpT + shp.Height;

                foreach (Excel.ListObject lo in ws.ListObjects)
                {
                    Excel.Range loRng = lo.Range;
                    double loL = Convert.ToDouble(loRng.Left), loT = Convert.ToDouble(loRng.Top);
                    double loR = loL + Convert.ToDouble(loRng.Width), loB = loT + Convert.ToDouble(loRng.Height);

                    // AABB overlap test — non-zero area required (touching edges don't count).
                    if (shpL < loR && shpR > loL && shpT < loB && shpB > loT)
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Suffix maps to factor: a trailing quote or 'in' gives 72, 'cm' 28.3465, 'mm' 2.83465,
        /// and 'pt' or no suffix keeps the number; for example '2.5cm' gives 70.86625. Numbers
        /// parse with the invariant culture, so the decimal separator is a dot. Blank input, or a
        /// number that fails after a matched suffix, returns 0 with no fallback to other forms.
        /// </summary>
        public static double ConvertToPoints(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();

            if (s.EndsWith("\""))
            {
                if (double.TryParse(s.Substring(0, s.Length - 1),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                    return val * 72.0;
            }
            else if (s.EndsWith("in", StringComparison.OrdinalIgnoreCase))
            {
                // Suffix tests ignore case, so '3IN' gives 216; a bare 'cm' leaves an empty number
                // and returns 0.
                if (double.TryParse(s.Substring(0, s.Length - 2),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                    return val * 72.0;
            }
            else if (s.EndsWith("cm", StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(s.Substring(0, s.Length - 2),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                    return val * 28.3465;
            }
            else if (s.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(s.Substring(0, s.Length - 2),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                    return val * 2.83465;
            }
            else if (s.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(s.Substring(0, s.Length - 2),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var val))
                    return val;
            }
            else if (double.TryParse(s,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var raw))
                return raw;

            return 0;
        }

        public static double ParseDistance(string raw) => ConvertToPoints(raw);

        /// <summary>
        /// '3/4' gives 0.75, '50%' gives 0.5 and '1.2' gives 1.2. Blank input returns 1.0 silently;
        /// any other failure, including a zero denominator or two slashes, shows a warning and
        /// returns 1.0.
        /// </summary>
        public static double ParseRatio(string rStr)
        {
            if (string.IsNullOrWhiteSpace(rStr)) return 1.0;
            rStr = rStr.Trim();

            // Once a slash is present the plain-number branch is skipped, so '1/0' goes straight
            // to the warning.
            if (rStr.IndexOf('/') >= 0)
            {
                var parts = rStr.Split('/');
                if (parts.Length == 2
                    && double.TryParse(parts[0], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double num)
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double den)
                    && den != 0)
                    return num / den;
            }
            else if (rStr.EndsWith("%"))
            {
                if (double.TryParse(rStr.Substring(0, rStr.Length - 1),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double val))
                    return val / 100.0;
            }
            else if (double.TryParse(rStr,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double raw))
                return raw;

            System.Windows.Forms.MessageBox.Show(
                $"Could not parse ratio '{rStr}'. Assuming 100%.",
                "Parse Warning",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 1.0;
        }

        /// <summary>
        /// Rejects null, empty, and any name containing a character from
        /// Path.GetInvalidFileNameChars; a name of only spaces passes.
        /// </summary>
        public static bool IsValidFileName(string? name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var invalid = Path.GetInvalidFileNameChars();
            return name!.All(c => !invalid.Contains(c));
        }

        /// <summary>
        /// A point is 1/72 inch, so at the default 96 dpi 12 pt becomes 16 px, and PixelsToPoints
        /// maps 16 px back to 12 pt.
        /// </summary>
        public static double PointsToPixels(double points, double dpi = 96) => points * dpi / 72.0;
        public static double PixelsToPoints(double pixels, double dpi = 96) => pixels * 72.0 / dpi;

        /// <summary>
        /// Excel host application, or null when it is not available.
        /// </summary>
        public static Excel.Application? GetExcelApplication()
        {
            // Any exception while reaching the add-in's Application becomes null.
            try { return Globals.ThisAddIn.Application; }
            catch { return null; }
        }

        public static Excel.Worksheet? GetActiveWorksheet()
        {
            try
            {
                var app = GetExcelApplication();
                // The as cast gives null when the active sheet is not a Worksheet, for example a
                // chart sheet.
                return (app?.ActiveSheet as Excel.Worksheet);
            }
            catch { return null; }
        }
    }
}
