/*
 * Changes cell fills in the active Excel selection from an add-in. Each cycle command reads the
 * fill of the selection's top-left cell and finds where it sits in a fixed list of states: a hex
 * palette, the theme accents, or the custom colors read from the workbook's theme XML. It then
 * applies the next state to the whole selection, and a final "no fill" state wraps back to the
 * first color. To get the custom colors, it saves a temporary copy of the workbook and opens it as
 * an OPC package. It finds the theme part through the workbook relationships and falls back to
 * well-known part names. Other commands switch conditional-format stripes between rows, columns
 * and none, start Format Painter, and give solid white to cells with no fill. Every public entry
 * point catches exceptions and shows them in a message box instead of letting them reach Excel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using XlCalc = Microsoft.Office.Interop.Excel.XlCalculation;

namespace ValleRel
{
    /// <summary>
    /// Stateless apart from the two read-only cycle tables. Every operation works on the live Excel
    /// objects reached through Globals.ThisAddIn.Application, so the current selection and sheet
    /// decide what is changed.
    /// </summary>
    internal static class FillColors
    {
        // Fill color cycle states
        private static readonly string[] FillCycleColors = new string[]
        {
            "#FFFFCC", // Background A (page 1)
            "#DCE6F1", // Background B (page 2)
            "#F1DCDC", // Background C (page 3)
            "#F2F2F2", // Table stripe / ground
            "#FFFFFF", // Preferred white
            null         // 6th state = no color (Pattern = xlNone)
        };

        // Theme Color Cycle states
        // 6 accents -> Text 1 -> none, then back to accent1
        private static readonly object[] ThemeColorCycle = new object[]
        {
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent1,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent2,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent3,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent4,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent5,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorAccent6,
            Microsoft.Office.Interop.Excel.XlThemeColor.xlThemeColorLight1,
            null, // 8th state = no theme / none (clear)
        };

        // ---------- PUBLIC ENTRY POINTS ----------

        // Quick Access: Fill Cycle (custom palette above)
        public static void RunFillCycle()
        {
            // The next fill is chosen by matching the first cell's OLE color against
            // FillCycleColors, so a color set by other means restarts the cycle at the first
            // entry.
            CycleFillColor();
        }

        // Portfolio: Fill Cycle (theme-based accent cycle)
        public static void RunThemeColorCycle()
        {
            // Works like the palette cycle but sets Interior.ThemeColor, so the fill follows the
            // workbook theme if the theme changes later.
            CycleThemeColor();
        }

        /// <summary>
        /// Cycles through the colors in the active workbook theme's custom color list. It needs a
        /// selection and a named workbook, and it reads the theme from a saved copy.
        /// </summary>
        public static void RunCustomColorCycle()
        {
            CycleCustomColorsFromXml();
        }

        // Quick Access: Banded Rows/Columns
        public static void RunTableFormattingCycle()
        {
            // Moves the selection through banded rows, then banded columns, then no stripes, using
            // expression-based conditional formats rather than direct fills.
            CycleTableFormatting();
        }
        // Quick Access Toolbar: Paint Brush (format painter)
        public static void RunFillPaintBrush()
        {
            // ExecuteMso runs the built-in ribbon command as if it were clicked. If the control is
            // disabled or unavailable, the call throws and the catch below reports it.
            try
            {
                var app = Globals.ThisAddIn.Application;
                // MSO control: FormatPainter (Format Painter)
                app.CommandBars.ExecuteMso("FormatPainter");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error launching paintbrush: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        // Quick Access Toolbar: Convert Transparent To White
        public static void RunConvertTransparentToWhite()
        {
            // The public wrapper and the method below behave the same; both are reachable from
            // outside the class.
            ConvertTransparentToWhite();
        }

        /// <summary>
        /// Gives a solid white fill to every cell that has no pattern or no color index. It works
        /// on the selection when more than one cell is selected, otherwise on the sheet's whole
        /// used range.
        /// </summary>
        public static void ConvertTransparentToWhite()
        {
            try
            {
                var app = Globals.ThisAddIn.Application;
                // A chart sheet or other non-worksheet fails the cast, and the method returns
                // without a message.
                var ws = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (ws == null)
                    return;

                var selection = app.Selection as Microsoft.Office.Interop.Excel.Range;
                var workingRange = selection != null && Convert.ToDouble(selection.CountLarge) > 1
                    ? selection
                    : ws.UsedRange;

                if (workingRange == null)
                    return;

                // The current application settings are captured before they are changed, so the
                // finally block can put back exactly what the user had, even if a cell write
                // throws halfway.
                bool screenUpdating = app.ScreenUpdating;
                bool enableEvents = app.EnableEvents;
                XlCalc calc = app.Calculation;

                try
                {

                // With redraw, events and recalculation off, each per-cell write below does not
                // repaint the screen, fire worksheet handlers or trigger a recalculation.
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = XlCalc.xlCalculationManual;

                // OLE colors are BGR integers. White is 0xFFFFFF in either byte order, so the
                // value equals the RGB one.
                int white = ColorTranslator.ToOle(Color.White); // 16777215

                // Walking Areas first covers multi-block selections (made with Ctrl+click); each
                // area's Cells enumerates only that rectangle.
                foreach (Microsoft.Office.Interop.Excel.Range area in workingRange.Areas)
                {
                    foreach (Microsoft.Office.Interop.Excel.Range cell in area.Cells)
                    {
                        var interior = cell.Interior;

                        bool isNoneFill = Convert.ToInt32(interior.Pattern) == (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;

                        object colorIdxObj = interior.ColorIndex;
                        // ColorIndex comes back boxed as object; both the int fast path and the
                        // general conversion produce the numeric index for comparison with
                        // xlColorIndexNone.
                        int colorIndex = colorIdxObj is int ? (int)colorIdxObj : Convert.ToInt32(colorIdxObj);
                        bool isNoneColor = colorIndex == (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone;

                        // Either signal counts as transparent. Cells that already have a pattern
                        // and a color index, including colored fills, are left alone.
                        if (isNoneFill || isNoneColor)
                        {
                            interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternSolid;
                            interior.Color = white;
                            // Tint is reset so a leftover tint or shade value cannot turn the new
                            // white into grey.
                            interior.TintAndShade = 0;
                        }
                    }
                }

                }
                finally
                {
                    // This runs on success and on failure, so Excel is never left with screen
                    // updating, events or automatic calculation switched off by this method.
                    app.ScreenUpdating = screenUpdating;
                    app.EnableEvents = enableEvents;
                    app.Calculation = calc;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error converting transparent fills: " + ex.Message,
                                "Fill Tools",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        // ---------- CORE IMPLEMENTATIONS ----------

        private static void CycleFillColor()
        {
            // Reads the state from the top-left cell only and writes the next state to every cell
            // in the selection. A mixed selection therefore becomes uniform after one click.
            try
            {
                Microsoft.Office.Interop.Excel.Range selection = Globals.ThisAddIn.Application.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show(
                        "Please select a cell or range.",
                        "Selection Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Interior is read dynamically so Pattern and Color come back as late-bound values
                // that are converted explicitly below.
                dynamic interior = selection.Cells[1, 1].Interior;
                dynamic pattern = interior.Pattern;

                int patternVal = Convert.ToInt32(pattern);
                bool isNoneState = patternVal == (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;

                // Determine current index by matching OLE color, stepping into the "none" state too
                int cycleIndex = isNoneState ? (FillCycleColors.Length - 1) : -1;
                if (!isNoneState)
                {
                    object colorObj = interior.Color;
                    // Excel returns Interior.Color as a double. Any other type is treated as 0
                    // (black), which is not in the palette, so the cycle restarts at the first
                    // color.
                    int currentOleColor = colorObj is double ? Convert.ToInt32((double)colorObj) : 0;

                    // The loop stops before the last entry because that entry is null and stands
                    // for the no-fill state reached through the Pattern check.
                    for (int i = 0; i < FillCycleColors.Length - 1; i++)
                    {
                        // Each hex entry is converted the same way as the applied color so the
                        // comparison uses the same BGR form. For example, #DCE6F1 becomes 0xF1E6DC
                        // = 15853276.
                        int ole = ColorTranslator.ToOle(ColorTranslator.FromHtml(FillCycleColors[i]));
                        if (ole == currentOleColor)
                        {
                            cycleIndex = i;
                            break;
                        }
                    }
                }

                // Worked cases with six states: an unmatched color gives -1 → 0 (#FFFFCC); #FFFFFF
                // at index 4 gives 5, the null no-fill state; no fill (5) gives 6 % 6 = 0, back to
                // the first color.
                int newIndex = (cycleIndex + 1) % FillCycleColors.Length;
                string hex = FillCycleColors[newIndex];

                // 6th state -> no fill: clear pattern/color
                if (hex == null)
                {
                    // Setting Pattern to none is enough to remove the fill; no color is written in
                    // this state.
                    selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;
                    return;
                }

                int newOle = ColorTranslator.ToOle(ColorTranslator.FromHtml(hex));

                // The pattern is made solid before the color is set so the new color is visible
                // even if the range had no fill before.
                selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternSolid;
                selection.Interior.Color = newOle;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error applying fill color: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same read-match-advance scheme as the palette cycle, but it matches and writes
        /// Interior.ThemeColor. A cell colored by RGB, or with a theme color outside the list such
        /// as Background 1, starts again at Accent 1.
        /// </summary>
        private static void CycleThemeColor()
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range selection = Globals.ThisAddIn.Application.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show(
                        "Please select a cell or range.",
                        "Selection Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Only the first cell decides the current state; the whole selection receives the
                // result.
                dynamic interior = selection.Cells[1, 1].Interior;
                dynamic pattern = interior.Pattern;

                int patternVal = Convert.ToInt32(pattern);
                bool isNoneState = patternVal == (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;

                int cycleIndex = -1;

                if (isNoneState)
                {
                    // Last state: no theme color
                    cycleIndex = ThemeColorCycle.Length - 1;
                }
                else
                {
                    // ThemeColor is read late-bound because it may not be an int or XlThemeColor
                    // when the fill is not theme-based. In that case the match below is skipped
                    // and cycleIndex stays -1.
                    dynamic currentTheme = interior.ThemeColor;

                    if (currentTheme is int || currentTheme is Microsoft.Office.Interop.Excel.XlThemeColor)
                    {
                        // The value is converted to the enum so it can be compared with the boxed
                        // XlThemeColor entries in ThemeColorCycle.
                        Microsoft.Office.Interop.Excel.XlThemeColor current = (Microsoft.Office.Interop.Excel.XlThemeColor)Convert.ToInt32(currentTheme);

                        // Match to existing theme-color states; if current is, e.g., Background 1, cycleIndex stays -1
                        for (int i = 0; i < ThemeColorCycle.Length - 1; i++)
                        {
                            // The list entries are boxed XlThemeColor values, so the unboxing cast
                            // matches their stored type exactly.
                            if ((Microsoft.Office.Interop.Excel.XlThemeColor)ThemeColorCycle[i] == current)
                            {
                                cycleIndex = i;
                                break;
                            }
                        }
                    }
                }

                // Next state: from nothing -> Accent 1, then Accent 2, ..., Accent 6, Text 1, None, back to Accent 1
                int newIndex = (cycleIndex + 1) % ThemeColorCycle.Length;
                // With eight states: Accent 6 (index 5) goes to 6, Text 1 (xlThemeColorLight1);
                // Text 1 goes to 7, the null state; the null state goes to (7 + 1) % 8 = 0, Accent
                // 1.
                object newTheme = ThemeColorCycle[newIndex]; // either a theme color or null (none state)

                if (newTheme == null)
                {
                    // No-theme "none" state: just clear any theme color and fill
                    selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;
                }
                else
                {
                    // The fill is made solid first so the theme color takes effect on cells that
                    // previously had no pattern.
                    selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternSolid;
                    selection.Interior.ThemeColor = newTheme;
                    // Tint is reset to zero so the accent shows at its base shade and not at a
                    // tint carried over from the earlier fill.
                    selection.Interior.TintAndShade = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error applying theme color: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Checks preconditions in order (a range selection, then a named workbook, then at least
        /// one usable custom color) and stops with an explanatory message at the first one that
        /// fails.
        /// </summary>
        private static void CycleCustomColorsFromXml()
        {
            try
            {
                var app = Globals.ThisAddIn.Application;

                // A non-range selection, such as a shape or chart, fails the cast and triggers the
                // prompt below.
                Microsoft.Office.Interop.Excel.Range selection = app.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show(
                        "Please select a cell or range.",
                        "Selection Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook;
                // The color list comes from a saved copy of the workbook, so a workbook that is
                // missing or has no name is rejected before any file work starts.
                if (wb == null || string.IsNullOrEmpty(wb.FullName))
                {
                    MessageBox.Show(
                        "Please save the workbook before using Custom Color Cycle.",
                        "Save Required",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Get workbook custom colors from XML
                int[] customOleColors;
                // The helper returns false on any read or parse failure. The null and length
                // checks are a second guard before the array is indexed.
                if (!TryGetWorkbookCustomColorOles(wb, out customOleColors) ||
                    customOleColors == null ||
                    customOleColors.Length == 0)
                {
                    MessageBox.Show(
                        "No custom colors found in this workbook.\nUse Custom Colors to add some first.",
                        "Custom Colors",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Cycle states: one per custom color + one "no fill" state
                int cycleLength = customOleColors.Length + 1;

                // As in the other cycles, only the top-left cell's fill is inspected.
                dynamic interior = selection.Cells[1, 1].Interior;
                dynamic pattern = interior.Pattern;

                int patternVal = Convert.ToInt32(pattern);
                bool isNoneState = patternVal == (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;

                int cycleIndex;
                if (isNoneState)
                {
                    // We just saw "no fill", so previous logical state is the last one
                    cycleIndex = cycleLength - 1;
                }
                else
                {
                    // Safely get current OLE color, handling Variant/double/int
                    object currentColorObj = interior.Color;
                    // The value is assigned on every branch below, whatever boxed numeric type
                    // Interior.Color returns.
                    int currentOle;

                    // Excel normally returns a double here. The int branch and the general
                    // conversion cover other boxed numeric types without throwing on a cast.
                    if (currentColorObj is double)
                    {
                        currentOle = Convert.ToInt32((double)currentColorObj);
                    }
                    else if (currentColorObj is int)
                    {
                        currentOle = (int)currentColorObj;
                    }
                    else
                    {
                        currentOle = Convert.ToInt32(currentColorObj);
                    }

                    // Starting at -1 means a color not in the list moves to index 0, the first
                    // custom color.
                    cycleIndex = -1;
                    for (int i = 0; i < customOleColors.Length; i++)
                    {
                        if (customOleColors[i] == currentOle)
                        {
                            cycleIndex = i;
                            break;
                        }
                    }
                }

                // Worked case with three custom colors: cycleLength is 4. The color at index 2
                // goes to 3, which equals the array length and so means no fill. No fill
                // (cycleIndex 3) goes to 4 % 4 = 0, the first color.
                int newIndex = (cycleIndex + 1) % cycleLength;

                // Special "no fill" state when wrapping
                if (newIndex == customOleColors.Length)
                {
                    selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternNone;
                    return;
                }

                // newIndex is below customOleColors.Length here because the no-fill case has
                // already returned.
                int newOle = customOleColors[newIndex];

                selection.Interior.Pattern = (int)Microsoft.Office.Interop.Excel.XlPattern.xlPatternSolid;
                selection.Interior.Color = newOle;
                // Tint is cleared so the custom color appears exactly as stored in the theme.
                selection.Interior.TintAndShade = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error applying custom color: " + ex.Message,
                    "Custom Colors",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the theme part of a saved copy of the workbook and returns the distinct custom
        /// colors as OLE integers in document order. It returns false without showing a message on
        /// any problem, including when there are no usable entries.
        /// </summary>
        private static bool TryGetWorkbookCustomColorOles(
            Microsoft.Office.Interop.Excel.Workbook wb,
            out int[] oleColors)
        {
            // The out parameter is set first so it is assigned on every path, including the early
            // false returns and the exception path.
            oleColors = null;
            string tmp = null;

            try
            {
                // 1) Save a temp copy of the workbook
                tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
                // SaveCopyAs writes the workbook's current contents, unsaved edits included, to
                // the temporary file. The open workbook keeps its own path and saved state.
                wb.SaveCopyAs(tmp);

                // The copy is opened read-only; it is only read and then deleted.
                using (var pkg = System.IO.Packaging.Package.Open(
                           tmp,
                           FileMode.Open,
                           FileAccess.Read))
                {
                    // 2) Find the theme part
                    var themePartUri = ResolveThemePartUri(pkg) ?? FallbackThemePartUri(pkg);
                    // Either resolver may produce a URI that does not exist in the package, so
                    // existence is checked before GetPart, which would otherwise throw.
                    if (themePartUri == null || !pkg.PartExists(themePartUri))
                        return false;

                    XDocument doc;
                    using (var str = pkg.GetPart(themePartUri)
                                        .GetStream(FileMode.Open, FileAccess.Read))
                    {
                        doc = XDocument.Load(str);
                    }

                    // Theme parts use the DrawingML main namespace, with a:theme as the root and
                    // a:custClrLst as a direct child.
                    XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    var themeEl = doc.Root;
                    if (themeEl == null || themeEl.Name != a + "theme")
                        return false;

                    var custClrLst = themeEl.Element(a + "custClrLst");
                    if (custClrLst == null)
                        return false;

                    // 3) Extract hex strings from <a:custClr> entries
                    var hexList = custClrLst
                        .Elements(a + "custClr")
                        .Select(c =>
                            (string)c.Element(a + "srgbClr")?.Attribute("val") ??
                            (string)c.Element(a + "sysClr")?.Attribute("lastClr"))
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Select(v =>
                        {
                            // Entries are normalized to six upper-case hex digits before Distinct.
                            // For example, "#ff00aa33" becomes "ff00aa33" (eight characters), then
                            // "00aa33", then "00AA33". srgbClr val is used first, and sysClr
                            // lastClr when srgbClr is missing.
                            var s = v.Trim().TrimStart('#');
                            if (s.Length > 6)
                                s = s.Substring(s.Length - 6);
                            return s.ToUpperInvariant();
                        })
                        .Distinct()
                        .ToList();

                    // An empty list, such as when every entry lacked both attributes, counts as no
                    // custom colors.
                    if (hexList.Count == 0)
                        return false;

                    // 4) Convert hex -> OLE via "#RRGGBB"
                    var oleList = new System.Collections.Generic.List<int>(hexList.Count);
                    // Each entry is converted on its own so one malformed hex value is skipped
                    // without losing the rest.
                    foreach (var h in hexList)
                    {
                        try
                        {
                            int ole = ColorTranslator.ToOle(
                                ColorTranslator.FromHtml("#" + h));
                            oleList.Add(ole);
                        }
                        catch
                        {
                            // ignore malformed entries
                        }
                    }

                    if (oleList.Count == 0)
                        return false;

                    oleColors = oleList.ToArray();
                    return true;
                }
            }
            catch
            {
                // Failures in saving the copy, opening the package or parsing XML all become
                // false. The caller then shows its "no custom colors" message.
                return false;
            }
            finally
            {
                // The using block has already disposed the package, releasing the file handle,
                // before this runs. The temporary copy is deleted on success, on early return and
                // after exceptions alike.
                try
                {
                    if (tmp != null && File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                    // ignore cleanup errors
                }
            }
        }
        /// <summary>
        /// Follows the workbook relationships to the theme part. For example, a Target of
        /// "theme/theme1.xml" resolved against /xl/workbook.xml gives /xl/theme/theme1.xml. It
        /// returns null if either part or the relationship is missing.
        /// </summary>
        private static Uri ResolveThemePartUri(System.IO.Packaging.Package pkg)
        {
            var rels = new Uri("/xl/_rels/workbook.xml.rels", UriKind.Relative);
            var wb   = new Uri("/xl/workbook.xml",          UriKind.Relative);

            // Both parts are needed: the relationships part gives the target, and the workbook
            // part is the base URI for resolving it.
            if (!pkg.PartExists(rels) || !pkg.PartExists(wb))
                return null;

            XDocument relsDoc;
            using (var s = pkg.GetPart(rels).GetStream())
                relsDoc = XDocument.Load(s);

            XNamespace r =
                "http://schemas.openxmlformats.org/package/2006/relationships";

            // Only the first relationship of the theme type is used; any later ones are ignored.
            string target = (string)relsDoc
                .Descendants(r + "Relationship")
                .FirstOrDefault(x =>
                    (string)x.Attribute("Type") ==
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme")
                ?.Attribute("Target");

            if (string.IsNullOrEmpty(target))
                return null;

            // ResolvePartUri handles relative targets, including ones with "../" segments, against
            // the source part's location.
            return System.IO.Packaging.PackUriHelper.ResolvePartUri(
                wb,
                new Uri(target, UriKind.Relative));
        }

        /// <summary>
        /// Used when the relationship lookup gives null. It tries two fixed names, then takes the
        /// first package part whose URI starts with /xl/theme/theme (ignoring case), or returns
        /// null if there is none.
        /// </summary>
        private static Uri FallbackThemePartUri(
            System.IO.Packaging.Package pkg)
        {
            var candidates = new[]
            {
                new Uri("/xl/theme/theme1.xml", UriKind.Relative),
                new Uri("/xl/theme/theme.xml",  UriKind.Relative)
            };

            foreach (var c in candidates)
                if (pkg.PartExists(c))
                    return c;

            // Package part order decides which theme part wins when several match the prefix.
            return pkg.GetParts()
                      .Select(p => p.Uri)
                      .FirstOrDefault(u =>
                          u.ToString().StartsWith(
                              "/xl/theme/theme",
                              StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Works out the current stripe state from the selection's existing conditional formats. A
        /// row stripe is replaced by a column stripe, a column stripe is cleared, and a range with
        /// neither gets a row stripe.
        /// </summary>
        private static void CycleTableFormatting()
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range selection = Globals.ThisAddIn.Application.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show(
                        "Please select a cell or range.",
                        "Selection Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Get the Format Conditions collection
                var fcs = selection.FormatConditions;

                Microsoft.Office.Interop.Excel.FormatCondition stripeCondition = null;
                // Entries that are not FormatCondition objects, such as data bars or color scales,
                // fail the cast and are skipped.
                foreach (object fcObj in fcs)
                {
                    var fc = fcObj as Microsoft.Office.Interop.Excel.FormatCondition;
                    if (fc != null && fc.Type == (int)Microsoft.Office.Interop.Excel.XlFormatConditionType.xlExpression)
                    {
                        // Recognition rests only on the formula prefix; the first expression
                        // condition that starts with a MOD(ROW()) or MOD(COLUMN()) test is taken
                        // as the stripe.
                        if (fc.Formula1.StartsWith("=MOD(ROW(),", StringComparison.OrdinalIgnoreCase) ||
                            fc.Formula1.StartsWith("=MOD(COLUMN(),", StringComparison.OrdinalIgnoreCase))
                        {
                            stripeCondition = fc;
                            break;
                        }
                    }
                }

                if (stripeCondition == null)
                {
                    // No stripe yet -> banded rows based on selection's top row parity
                    int rowMod = selection.Row % 2;
                    // The parity matches the selection's top row so that row is always shaded. For
                    // example, a selection starting at row 5 gives "=MOD(ROW(),2)=1", which shades
                    // rows 5, 7, 9 and so on.
                    string formula = string.Format("=MOD(ROW(),2)={0}", rowMod);

                    // Wipe any existing FCs
                    fcs.Delete();

                    // The Delete call above removes every conditional format on the selection, not
                    // only stripes. After this Add, the selection has exactly one condition. For
                    // xlExpression only Formula1 is needed; the other arguments are left as
                    // Missing.
                    dynamic newCondition = fcs.Add(
                        Microsoft.Office.Interop.Excel.XlFormatConditionType.xlExpression,
                        Type.Missing,
                        formula,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);

                    // ***** don't change interior.Pattern/Color on the Range itself *****
                    dynamic interior = newCondition.Interior;
                    // The shading is set on the condition's own Interior, so cells keep their
                    // direct fill underneath. #F2F2F2 is 0xF2F2F2 = 15921906 as an OLE color.
                    interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#F2F2F2"));
                }
                else if (stripeCondition.Type == (int)Microsoft.Office.Interop.Excel.XlFormatConditionType.xlExpression &&
                         stripeCondition.Formula1.StartsWith("=MOD(ROW(),", StringComparison.OrdinalIgnoreCase))
                {
                    // Currently banded rows -> switch to banded columns based on leftmost column of selection
                    int colMod = selection.Column % 2;
                    // The parity matches the leftmost selected column. For example, a selection
                    // starting at column C (3) gives "=MOD(COLUMN(),2)=1", which shades C, E, G
                    // and so on.
                    string formula = string.Format("=MOD(COLUMN(),2)={0}", colMod);

                    // Clearing first leaves the new column condition as the only one, so the next
                    // call finds it and moves to the no-stripe state.
                    fcs.Delete();

                    dynamic newCondition = fcs.Add(
                        Microsoft.Office.Interop.Excel.XlFormatConditionType.xlExpression,
                        Type.Missing,
                        formula,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);

                    // Again, just color the FormatCondition's Interior
                    dynamic interior = newCondition.Interior;
                    // Same grey as the row stripe, so switching direction changes only the banding
                    // axis and not the color.
                    interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#F2F2F2"));
                }
                else
                {
                    // Currently banded columns -> clear stripe conditions
                    fcs.Delete();
                }
            }
            catch (Exception ex)
            {
                // Failures from any step, including COM errors from FormatConditions, are shown to
                // the user rather than passed on.
                MessageBox.Show("Error applying table formatting: " + ex.Message,
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }
    }
}
