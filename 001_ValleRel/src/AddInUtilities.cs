/*
 * Exposes the add-in's commands to Excel as one COM-visible object, reachable both by keyboard
 * shortcut and by ribbon button. A static table pairs Excel OnKey key strings with method names of
 * this class. RegisterShortcuts binds each key to the macro RunAddinMethod, passing the method
 * name as its argument, and UnregisterShortcuts gives each key back to Excel. Whether keys get
 * bound follows Licensing.IsActive, which is checked on every register call, and a static flag
 * stops a second binding pass. The same table feeds GetShortcutText for display hints, and
 * GetMethodNameForButtonId maps ribbon ids onto the same method names, so both routes end in the
 * one-line wrappers that forward to the feature classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValleRel.Classes;
using ValleRel.Classes.Charting;
using ValleRel.Settings;

using Application = Microsoft.Office.Interop.Excel.Application;
using XlCalculation = Microsoft.Office.Interop.Excel.XlCalculation;


namespace ValleRel
{
    /// <summary>
    /// ComVisible(true) together with an AutoDual class interface lets COM callers such as VBA or
    /// the ribbon bridge see the public instance members of this class through a dual interface.
    /// That is why each command is an instance wrapper method, even though the real work lives in
    /// static feature classes.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class AddInUtilities
    {
        /// <summary>
        /// Each entry is a key in Excel OnKey syntax paired with the name of a wrapper method in
        /// this class. In that syntax ^ is Ctrl, + is Shift, % is Alt, and braces escape special
        /// keys or brackets, so "^%+{LEFT}" means Ctrl+Alt+Shift+Left. Using nameof keeps the names
        /// in step with the methods when they are renamed. A method name must appear only once,
        /// because GetShortcutText builds a dictionary keyed on it, and ToDictionary throws on a
        /// duplicate key.
        /// </summary>
        public static (string OnKey, string ActionMethod)[] _shortcuts = new (string OnKey, string ActionMethod)[]
{
            ("^c",         nameof(AddInUtilities.RunCopyAndStore)),
            ("^+1",        nameof(AddInUtilities.RunNumberCycle)),
            ("^+3",        nameof(AddInUtilities.RunDateCycle)),
            ("^+4",        nameof(AddInUtilities.RunCurrencyCycle)),
            ("^+5",        nameof(AddInUtilities.RunPercentCycle)),
            ("^+8",        nameof(AddInUtilities.RunMultipleCycle)),
            ("^+9",        nameof(AddInUtilities.RunBinaryCycle)),
            ("^,",         nameof(AddInUtilities.RunPlusDecimals)),
            ("^.",         nameof(AddInUtilities.RunMinusDecimals)),
            ("^+,",        nameof(AddInUtilities.Magnitude_Plus)),
            ("^+.",        nameof(AddInUtilities.Magnitude_Minus)),
            ("^+{[}",      nameof(AddInUtilities.TracePrecedents)),
            ("^+{]}",      nameof(AddInUtilities.TraceDependents)),
            ("^+x",        nameof(AddInUtilities.SheetSelectorShow)),
            ("^;",         nameof(AddInUtilities.RunBBColorCycle)),
            ("^'",         nameof(AddInUtilities.RunModelColorCycle)),
            ("^+r",        nameof(AddInUtilities.FillRight)),
            ("^+d",        nameof(AddInUtilities.FillDown)),
            ("^+e",        nameof(AddInUtilities.ErrorWrapNA)),
            ("^+/",        nameof(AddInUtilities.FlipSign)),
            ("^%{[}",      nameof(AddInUtilities.DrillPrecedents)),
            ("^%+{[}",     nameof(AddInUtilities.RemoveAllTracePrecedentArrows)),
            ("^%{]}",      nameof(AddInUtilities.DrillDependents)),
            ("^%+{]}",     nameof(AddInUtilities.RemoveAllTraceDependentArrows)),
            ("^+w",       nameof(AddInUtilities.ErrorWrapZero)),
            ("^+l",       nameof(AddInUtilities.ConvertToLet)),
            ("^+f",       nameof(AddInUtilities.FormulaWrap)),
            ("^+s",       nameof(AddInUtilities.SolveFormula)),
            ("^+k",       nameof(AddInUtilities.AnchorCycle)),
            // Paste Tools
            ("^%v",       nameof(AddInUtilities.PasteExact)),
            ("^%d",       nameof(AddInUtilities.PasteDuplicate)),
            ("^%n",       nameof(AddInUtilities.PasteNumberFormat)),
            ("^%c",       nameof(AddInUtilities.PasteFillColor)),
            ("^%b",       nameof(AddInUtilities.PasteBorders)),
            ("^%w",       nameof(AddInUtilities.PasteCellWidths)),
            ("^%h",       nameof(AddInUtilities.PasteCellHeights)),
            // Font Colors
            ("^+;",       nameof(AddInUtilities.RunAutoColor)),
            // Color & Fill
            ("^%t",       nameof(AddInUtilities.RunTableFormattingCycle)),
            ("^%f",       nameof(AddInUtilities.RunFillCycle)),
            ("^%+t",      nameof(AddInUtilities.RunThemeColorCycle)),
            ("^%+c",      nameof(AddInUtilities.RunConvertTransparentToWhite)),
            // Other Formats
            ("^+u",       nameof(AddInUtilities.RunUnderlineCycle)),
            ("^+b",       nameof(AddInUtilities.RunBorderCycle)),
            ("^%+z",      nameof(AddInUtilities.RunFontSizeCycle)),
            ("^%+r",      nameof(AddInUtilities.RunRowHeightCycle)),
            ("^%+w",      nameof(AddInUtilities.RunColumnWidthCycle)),
            ("^%+n",      nameof(AddInUtilities.RunFootnoteCycle)),
            ("^%+x",      nameof(AddInUtilities.RunFootnoteRemove)),
            ("^%l",       nameof(AddInUtilities.RunListBullets)),
            ("^%a",       nameof(AddInUtilities.RunAccountingDots)),
            ("^%s",       nameof(AddInUtilities.RunSumLine)),
            ("^{[}",       nameof(AddInUtilities.RunIndentDecrease)),
            ("^{]}",       nameof(AddInUtilities.RunIndentIncrease)),
            // Cell Range Formatting
            ("^+m",       nameof(AddInUtilities.MergeToCenterAcrossSelection)),
            ("^+g",       nameof(AddInUtilities.HideToGroup)),
            ("^%+{LEFT}", nameof(AddInUtilities.ReverseColumns)),
            ("^%+{UP}",   nameof(AddInUtilities.ReverseRows)),
            ("^%+{DELETE}", nameof(AddInUtilities.DeleteBlankColumns)),
            ("^%{DELETE}", nameof(AddInUtilities.DeleteBlankRows)),
            ("^+h",       nameof(AddInUtilities.HardcodeSelection)),
            ("^%+g",      nameof(AddInUtilities.CalculateCAGR)),
            ("^%g",       nameof(AddInUtilities.InsertGuides)),
            ("^%p",       nameof(AddInUtilities.ResizeToPPT)),
            // Charting
            ("^%+1",      nameof(AddInUtilities.StackSort)),
            ("^%+2",      nameof(AddInUtilities.MaximizePlot)),
            ("^%+3",      nameof(AddInUtilities.CenterPie)),
            ("^%+0",      nameof(AddInUtilities.YMinZero)),
            ("^%+9",      nameof(AddInUtilities.HideYAxis)),
            ("^%k",       nameof(AddInUtilities.KeyboardControl)),
            ("^%r",       nameof(AddInUtilities.ResetLabels)),
            ("^%+d",      nameof(AddInUtilities.DuplicateToSheets)),
            ("^%+o",      nameof(AddInUtilities.OffsetChart)),
            ("^%+m",      nameof(AddInUtilities.AddMetricBubbles)),
            ("^%+k",      nameof(AddInUtilities.KeyPoints)),
            ("^%+u",      nameof(AddInUtilities.SuperScript)),
            ("^%+7",      nameof(AddInUtilities.InsertArrowCAGR)),
            ("^%+8",      nameof(AddInUtilities.InsertElbowCAGR)),
            ("^%+5",      nameof(AddInUtilities.AddStackedTotals)),
            ("^%+l",      nameof(AddInUtilities.AddStatLine)),
            ("^%+4",      nameof(AddInUtilities.ChartStackedWaterfall)),
            // Model Management
            ("^+{F12}",  nameof(AddInUtilities.VersionUp)),
            ("^+{F11}",  nameof(AddInUtilities.SaveAsPDF)),
            ("^+{F10}",  nameof(AddInUtilities.ExportSheet)),
            ("^%o",      nameof(AddInUtilities.ShowExplorer)),
            ("^%+{BACKSPACE}",  nameof(AddInUtilities.CopyPath)),
            ("^%+b",     nameof(AddInUtilities.HidePageBreaks)),
            ("^%+f",     nameof(AddInUtilities.DeepSearch)),
            ("^%+e",     nameof(AddInUtilities.CleanFile)),
            ("^%+v",     nameof(AddInUtilities.VisualCheck)),
            // Formatting / Charting
            ("^+j",       nameof(AddInUtilities.ApplyTableBrandFormat)),
            ("^+n",       nameof(AddInUtilities.ApplyChartBrandFormat)),

            // Settings Form
            ("^%+s",       nameof(AddInUtilities.ShowSettings)),

            // Library
            ("^+{F9}",       nameof(AddInUtilities.OpenLibrary)),
};

        /// <summary>
        /// This is a static switch shared by every instance, and it starts as true. It is read
        /// through the two members below, which both return this same field, so any code that
        /// changes it affects both at once.
        /// </summary>
        public static bool F1_IsActive = true;
        public bool IsF1Active => F1_IsActive;
        public bool GetF1Active() => F1_IsActive;

        /// <summary>
        /// Any exception thrown while reading Licensing.IsActive is swallowed and reported as not
        /// licensed, so COM callers never see a licensing failure, only false.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                try { return Licensing.IsActive; }
                catch { return false; }
            }
        }


        /// <summary>
        /// Records whether the OnKey bindings from _shortcuts are currently in place.
        /// RegisterShortcuts returns early while it is true, and only a full pass of
        /// UnregisterShortcuts sets it back to false. Because it is static, every instance of this
        /// class shares it.
        /// </summary>
        private static bool _shortcutsCurrentlyRegistered = false;

        // Cache for last-key -> OnKey string
        private static Dictionary<string, string> _shortcutLookup;


        /// <summary>
        /// Returns a human-friendly "hint" text for the given Ribbon method name,
        /// like "Ctrl + Shift + B" or "Ctrl + F12", or string.Empty if none.
        /// </summary>
        public static string GetShortcutText(string methodName)
        {
            // Build lookup on first use
            if (_shortcutLookup == null)
            {
                // The lookup is built lazily from _shortcuts and maps method name to key string,
                // the reverse of how the table is read during registration. RegisterShortcuts sets
                // it back to null, so the next call rebuilds it.
                _shortcutLookup = _shortcuts.ToDictionary(
                    s => s.ActionMethod,
                    s => s.OnKey);
            }

            // A method with no entry in _shortcuts, for example a ribbon-only command, yields an
            // empty string rather than null. Null for methodName itself is not guarded and would
            // make TryGetValue throw.
            if (!_shortcutLookup.TryGetValue(methodName, out var onKey))
                return string.Empty;

            // For example, "Magnitude_Plus" looks up "^+," and comes back as "Ctrl + Shift + ,".
            return FormatOnKeyForDisplay(onKey);
        }

        /// <summary>
        /// Converts an OnKey string like "^c", "+^F12", "%x" etc.
        /// into a friendly "Ctrl + C" / "Ctrl + Shift + F12" / "Alt + X".
        /// </summary>
        public static string FormatOnKeyForDisplay(string onKey)
        {
            // Null and empty input both return an empty string before any parsing takes place.
            if (string.IsNullOrEmpty(onKey))
                return "";

            // The modifiers are detected with Contains and stripped with Replace, so the output
            // always lists Ctrl, then Shift, then Alt, whatever order they have in the key string.
            // For example, "^%+{DELETE}" and "^+%{DELETE}" give the same display text.
            var parts = new List<string>();
            string main = onKey;

            // Modifiers
            if (main.Contains("^"))
            {
                parts.Add("Ctrl");
                main = main.Replace("^", "");
            }

            // The Ctrl marker is removed before this test runs, so at this point only the Shift
            // and Alt markers and the key itself remain. Replace takes out every "+" in the
            // string, not just the first one.
            if (main.Contains("+"))
            {
                parts.Add("Shift");
                main = main.Replace("+", "");
            }

            if (main.Contains("%"))
            {
                parts.Add("Alt");
                main = main.Replace("%", "");
            }

            // Normalize escaped braces / tokens to readable names
            main = main
                .Replace("{[}", "[")
                .Replace("{]}", "]")
                .Replace("{LEFT}", "Left")
                .Replace("{RIGHT}", "Right")
                .Replace("{UP}", "Up")
                .Replace("{DOWN}", "Down")
                .Replace("{DELETE}", "Del")
                .Replace("{BACKSPACE}", "Backspace")
                .Replace("{ENTER}", "Enter")
                .Replace("{TAB}", "Tab")
                .Replace("{F1}", "F1")
                .Replace("{F10}", "F10")
                .Replace("{F11}", "F11")
                .Replace("{F12}", "F12");

            // Wrapped group like {F10}, {ENTER}, etc.
            if (main.StartsWith("{") && main.EndsWith("}"))
            {
                // This branch is reached only for a braced token that the Replace chain did not
                // map. For example, "^+{F9}" is reduced to "{F9}" and then to "F9", which gives
                // "Ctrl + Shift + F9".
                parts.Add(main.Substring(1, main.Length - 2));
            }
            else
            {
                // Single char like c, v, +, -, [, ]
                parts.Add(main.ToUpperInvariant());
            }
            // The mapped tokens still go through ToUpperInvariant in the else branch. So
            // "^%{DELETE}" becomes "Del" and then "DEL", giving "Ctrl + Alt + DEL", and "^;" gives
            // "Ctrl + ;".
            return string.Join(" + ", parts);
        }


        /// <summary>
        /// Registers all OnKey shortcuts if a license is active,
        /// otherwise removes them.
        /// </summary>
        public void RefreshShortcutsBasedOnLicense()
        {
            // The license is read here with the same swallow-to-false rule as IsLicensed.
            // RegisterShortcuts checks it again on its own, and on the unlicensed path it only
            // unbinds when keys are registered. The direct UnregisterShortcuts call below, by
            // contrast, always walks the whole table.
            bool isLicensed;
            try { isLicensed = Licensing.IsActive; }
            catch { isLicensed = false; }

            if (isLicensed) RegisterShortcuts();
            else UnregisterShortcuts();
        }

        /// <summary>
        /// Only bind when licensed. No-op if already registered.
        /// </summary>
        public void RegisterShortcuts()
        {
            // Clear cache so next GetShortcutText call rebuilds it
            _shortcutLookup = null;

            // The cache has already been cleared at this point, so the display lookup is reset
            // even when this call goes on to return early.
            bool isLicensed;
            try { isLicensed = Licensing.IsActive; }
            catch { isLicensed = false; }
            // When the license has lapsed while keys are bound, they are removed here, so a
            // register call can also act as an unregister.
            if (!isLicensed)
            {
                if (_shortcutsCurrentlyRegistered)
                    UnregisterShortcuts();
                return;
            }

            // This guard makes repeated calls cheap and keeps OnKey from being reissued for every
            // key. It relies on the static flag matching Excel's real state.
            if (_shortcutsCurrentlyRegistered)
                return;

            // Excel's screen updating, calculation mode and events are saved here so they can be
            // restored in the finally block, even if a step in between throws.
            var app = Globals.ThisAddIn.Application;
            bool oldScreen = app.ScreenUpdating;
            XlCalculation? oldCalc = null;
            // Reading Calculation is wrapped in its own try. If the read fails, oldCalc stays null
            // and calculation is neither switched to manual nor restored later.
            try { oldCalc = app.Calculation; } catch { }
            bool oldEvents = app.EnableEvents;

            try
            {
                // Screen updating, automatic calculation and events are switched off for the
                // duration of the OnKey pass, and the finally block puts back the values captured
                // above.
                app.ScreenUpdating = false;
                if (oldCalc.HasValue) app.Calculation = XlCalculation.xlCalculationManual;
                app.EnableEvents = false;

                // Entries with a null or empty key are skipped, so a placeholder row in the table
                // never reaches OnKey.
                foreach (var shortcut in _shortcuts)
                {
                    // Skip any item with a null or empty key
                    if (string.IsNullOrEmpty(shortcut.OnKey))
                        continue;

                    try
                    {
                        // The procedure text sends Excel to the macro RunAddinMethod with the
                        // wrapper's name as a quoted argument. For example, "^+1" runs
                        // RunAddinMethod "RunNumberCycle". Each key has its own try, so one
                        // rejected key leaves the others bound.
                        app.OnKey(
                            shortcut.OnKey,
                            $"'RunAddinMethod \"{shortcut.ActionMethod}\"'");
                    }
                    catch {  }
                }
                 // The flag is set once the loop ends, even when some keys failed inside their
                 // individual catch blocks. A later register call will therefore not retry those
                 // keys.
                 _shortcutsCurrentlyRegistered = true;
            }
            finally
            {
                // Restoration runs on success and on failure alike. Calculation is only written
                // back when it was readable at the start.
                app.ScreenUpdating = oldScreen;
                if (oldCalc.HasValue) app.Calculation = oldCalc.Value;
                app.EnableEvents = oldEvents;
            }
        }

        public void UnregisterShortcuts()
        {
            // This follows the same save, suspend and restore pattern as RegisterShortcuts, but
            // there is no license check and no early return, so it always walks the whole table.
            var app = Globals.ThisAddIn.Application;
            bool oldScreen = app.ScreenUpdating;
            XlCalculation? oldCalc = null;
            try { oldCalc = app.Calculation; } catch { }
            bool oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                if (oldCalc.HasValue) app.Calculation = XlCalculation.xlCalculationManual;
                app.EnableEvents = false;

                foreach (var shortcut in _shortcuts)
                {
                    if (string.IsNullOrEmpty(shortcut.OnKey))
                        continue;

                    // Passing Type.Missing leaves out the OnKey procedure argument, which returns
                    // the key to Excel's normal behavior instead of binding it to an empty macro.
                    try { app.OnKey(shortcut.OnKey, Type.Missing); }
                    catch {  }
                }
                // The flag is cleared after the loop, even if some keys could not be released, so
                // the next RegisterShortcuts call binds the full table again.
                _shortcutsCurrentlyRegistered = false;
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                if (oldCalc.HasValue) app.Calculation = oldCalc.Value;
                app.EnableEvents = oldEvents;
            }
        }

        // --- Wrapper‐methods for each shortcut (COM-visible) ---

        public void RunNumberCycle() => NumberFormats.RunNumberCycle();
        /// <summary>
        /// Each wrapper below is a parameterless COM entry point that forwards straight to a static
        /// feature method. Its name is the string stored in _shortcuts and returned by
        /// GetMethodNameForButtonId, so renaming a wrapper changes the key table automatically but
        /// not any external caller that holds the old name.
        /// </summary>
        public void RunCurrencyCycle() => NumberFormats.RunCurrencyCycle();
        public void RunPercentCycle() => NumberFormats.RunPercentCycle();
        public void RunDateCycle() => NumberFormats.RunDateCycle();
        public void RunMultipleCycle() => NumberFormats.RunMultipleCycle();
        public void RunBinaryCycle() => NumberFormats.RunBinaryCycle();
        public void RunPlusDecimals() => NumberFormats.RunPlusDecimals();
        public void RunMinusDecimals() => NumberFormats.RunMinusDecimals();
        // Formula Tools
        public void ErrorWrapNA() => Classes.FormulaTools.ErrorWrapNA();
        /// <summary>
        /// These formula commands take no arguments and act on whatever the feature class reads for
        /// itself, such as the current selection.
        /// </summary>
        public void Magnitude_Plus() => Classes.FormulaTools.Magnitude_Plus();
        public void Magnitude_Minus() => Classes.FormulaTools.Magnitude_Minus();
        public void FlipSign() => Classes.FormulaTools.FlipSign();
        // Tracing
        public void TracePrecedents() => TracePrecedent.Run(Globals.ThisAddIn.Application);
        /// <summary>
        /// The tracing commands hand the live Excel Application from Globals.ThisAddIn to the
        /// feature class, rather than leaving it to look the application up itself.
        /// </summary>
        public void TraceDependents() => TraceDependent.Run(Globals.ThisAddIn.Application);
        // Fill & Misc
        public void FillRight() => ValleRel.Classes.AutoFill.FillRight();
        public void FillDown() => ValleRel.Classes.AutoFill.FillDown();
        public void RunCopyAndStore() => PasteTools.RunCopyAndStore();
        public void RunBBColorCycle() => FontColor.RunBBColorCycle();
        public void RunModelColorCycle() => FontColor.RunModelColorCycle();
        public void SheetSelectorShow() => SheetSelector.Show(Globals.ThisAddIn.Application);
        public void DrillPrecedents() => ValleRel.Classes.PrecedentArrows.DrillDownPrecedents();
        public void RemoveAllTracePrecedentArrows() => ValleRel.Classes.PrecedentArrows.RemoveAllTracerArrows();
        public void DrillDependents() => ValleRel.Classes.DependentArrows.DrillDownDependents();
        public void RemoveAllTraceDependentArrows() => ValleRel.Classes.DependentArrows.RemoveAllTracerArrows();
        public void ErrorWrapZero() => ValleRel.Classes.FormulaTools.ErrorWrapZero();
        public void ConvertToLet() => ValleRel.Classes.FormulaTools.ConvertToLet();
        public void FormulaWrap() => ValleRel.Classes.FormulaTools.FormulaWrap();
        public void SolveFormula() => ValleRel.Classes.FormulaTools.SolveFormula();
        public void AnchorCycle() => ValleRel.Classes.FormulaTools.AnchorCycle();

        // Paste Tools
        public void PasteExact() => PasteTools.PasteExact();
        public void PasteDuplicate() => PasteTools.PasteDuplicate();
        public void PasteNumberFormat() => PasteTools.PasteNumberFormat();
        public void PasteFillColor() => PasteTools.PasteFillColor();
        public void PasteBorders() => PasteTools.PasteBorders();
        /// <summary>
        /// The wrapper names are Pascal case, but these two targets are called with their
        /// lower-case names exactly as they stand in PasteTools.
        /// </summary>
        public void PasteCellWidths() => PasteTools.pasteCellWidths();
        public void PasteCellHeights() => PasteTools.pasteCellHeights();

        // For color
        public void RunAutoColor() => FontColor.RunAutoColor();
        public void RunTableFormattingCycle() => FillColors.RunTableFormattingCycle();
        public void RunFillCycle() => FillColors.RunFillCycle();
        public void RunThemeColorCycle() => FillColors.RunThemeColorCycle();
        public void RunConvertTransparentToWhite() => FillColors.RunConvertTransparentToWhite();

        // For "Other" formatting (underline, border, footnotes, bullets, sum line, indent)
        public void RunUnderlineCycle() => OtherFormatting.RunUnderlineCycle();
        public void RunBorderCycle() => OtherFormatting.RunBorderCycle();
        public void RunFontSizeCycle() => OtherFormatting.RunFontSizeCycle();
        public void RunRowHeightCycle() => OtherFormatting.RunRowHeightCycle();
        public void RunColumnWidthCycle() => OtherFormatting.RunColumnWidthCycle();
        public void RunFootnoteCycle() => OtherFormatting.RunFootnoteCycle();
        public void RunFootnoteRemove() => OtherFormatting.RunFootnoteRemove();
        public void RunListBullets() => OtherFormatting.RunListBullets();
        public void RunAccountingDots() => OtherFormatting.RunAccountingDots();
        public void RunSumLine() => OtherFormatting.RunSumLine();
        public void RunIndentDecrease() => OtherFormatting.RunIndentDecrease();
        public void RunIndentIncrease() => OtherFormatting.RunIndentIncrease();

        // CellRangeFormatting
        public void MergeToCenterAcrossSelection() => CellRangeFormatting.mergeToCenterAcrossSelection();
        public void HideToGroup() => CellRangeFormatting.hideToGroup();
        public void ReverseColumns() => CellRangeFormatting.ReverseColumns();
        public void ReverseRows() => CellRangeFormatting.ReverseRows();
        public void DeleteBlankColumns() => CellRangeFormatting.deleteBlankColumns();
        public void DeleteBlankRows() => CellRangeFormatting.deleteBlankRows();
        public void HardcodeSelection() => CellRangeFormatting.HardcodeFormulasInSelectionOrUsedRange();
        public void CalculateCAGR() => CellRangeFormatting.InsertCagrFormula();
        public void InsertGuides() => CellRangeFormatting.InsertGuide();
        public void ResizeToPPT() => CellRangeFormatting.ResizeToPowerPoint();

        // Charting: FormatTools
        public void StackSort() => FormatTools.StackSort();
        /// <summary>
        /// This is the only charting wrapper that passes an argument, and the value 2 is fixed
        /// here, not configurable by the caller.
        /// </summary>
        public void MaximizePlot() => FormatTools.MaxPlotArea(2);
        public void CenterPie() => FormatTools.CenterPlot();
        public void YMinZero() => FormatTools.ZeroYAxis();
        public void HideYAxis() => FormatTools.HideYAxis();

        // Charting: LabelTools
        public void KeyboardControl() => LabelTools.KeyboardControlChartLabels();
        public void ResetLabels() => LabelTools.ResetLabels();
        public void DuplicateToSheets() => ChartDuplicator.DuplicateSelectedChart();
        public void OffsetChart() => ChartOffsetDuplicator.DuplicateSelectedChartByOffset();
        public void AddMetricBubbles() => StatBubbles.InsertMetricsBubbles();
        public void KeyPoints() => LabelTools.LabelPoints();
        public void SuperScript() => LabelTools.SuperscriptFootnotes();

        // More Charting
        public void InsertArrowCAGR() => new CAGRArrow().insertArrowCAGR();
        /// <summary>
        /// A new CAGRArrow instance is created on every call, so no state from that class carries
        /// over between two presses.
        /// </summary>
        public void InsertElbowCAGR() => new CAGRArrow().insertElbowCAGR();
        public void AddStackedTotals() => ValleRel.Classes.Charting.StackedColumn.StackedTotal();
        public void AddStatLine() => StatLines.AddMedianLine();
        public void ChartStackedWaterfall() => WaterfallChartHelper.InsertStackedWaterfall();

        // Model Management
        public void VersionUp() => ValleRel.Classes.FileTools.VersionUp(Globals.ThisAddIn.Application);
        public void SaveAsPDF() => ValleRel.Classes.FileTools.SavePDF(Globals.ThisAddIn.Application);
        public void ExportSheet() => ValleRel.Classes.ExportSelectionTool.ExportSelection(Globals.ThisAddIn.Application);
        public void ShowExplorer() => ValleRel.Classes.FileTools.OpenContainingFolder();
        public void CopyPath() => ValleRel.Classes.FileTools.CopyFilePathToClipboard();
        public void HidePageBreaks() => ValleRel.Classes.FileTools.HidePageBreaks(Globals.ThisAddIn.Application);
        public void DeepSearch() => SuperFind.Show();
        public void CleanFile() => WorkbookCleaner.ComprehensiveClean();
        public void VisualCheck() => VisualCheckHelper.ToggleVisualCheck();

        // Formatting / Charting

        public void ApplyTableBrandFormat()
            => ValleRel.Classes.Tables.TableFormatter
                .ApplyToSelection(SettingsForm.CurrentSettings.TableFormat);


        /// <summary>
        /// The settings are read from SettingsForm.CurrentSettings each time the command runs, so
        /// brand formatting always uses whatever settings are current at that moment, not values
        /// captured when the add-in started.
        /// </summary>
        public void ApplyChartBrandFormat()
            => ValleRel.Classes.Brand.ChartFormat
                .ApplyBrandFormattingToSelection(SettingsForm.CurrentSettings.BrandCharts);

        // Settings
        public void ShowSettings() => ValleRel.Settings.SettingsForm.ShowSettingsDialog();
        /// <summary>
        /// The library command is also bound to Ctrl+Shift+F9 in _shortcuts. Its ribbon id,
        /// btnLibrary, resolves to this same method name below.
        /// </summary>
        public void OpenLibrary() => ValleRel.Library.ExcelLibraryUtility.OpenLibrary();

        // External trigger method
        public static string GetMethodNameForButtonId(string buttonId)
        {
            // Ribbon control ids are matched exactly, since a string switch compares by ordinal
            // and is case-sensitive. The ids mix prefixes and casing, such as "b_pasteExact" next
            // to "b_PasteNumberFormat", so each one must be copied exactly as the ribbon defines
            // it. Every result is a nameof, so it can be fed to GetShortcutText to get a hint for
            // the same command. For example, "b_BorderCycle" gives "RunBorderCycle", which
            // displays as "Ctrl + Shift + B".
            switch (buttonId)
            {
                // Tracing
                case "btnTracePrecedents":
                    return nameof(AddInUtilities.TracePrecedents);
                case "btnTraceDependents":
                    return nameof(AddInUtilities.TraceDependents);
                case "btnDrillPrecedents":
                    return nameof(AddInUtilities.DrillPrecedents);
                case "btnRemoveAllTracePrecedentArrows":
                    return nameof(AddInUtilities.RemoveAllTracePrecedentArrows);
                case "btnDrillDependents":
                    return nameof(AddInUtilities.DrillDependents);
                case "btnRemoveAllTraceDependentArrows":
                    return nameof(AddInUtilities.RemoveAllTraceDependentArrows);

                // Number Formats / Magnitude / FillRight / FillDown / FlipSign / Errors
                case "b_Magnitude_Plus":
                    return nameof(AddInUtilities.Magnitude_Plus);
                case "b_Magnitude_Minus":
                    return nameof(AddInUtilities.Magnitude_Minus);
                case "b_FlipSign":
                    return nameof(AddInUtilities.FlipSign);
                case "b_FillRight":
                    return nameof(AddInUtilities.FillRight);
                case "b_FillDown":
                    return nameof(AddInUtilities.FillDown);
                case "b_ErrorWrapNA":
                    return nameof(AddInUtilities.ErrorWrapNA);
                case "b_ErrorWrapZero":
                    return nameof(AddInUtilities.ErrorWrapZero);
                case "b_ConvertToLet":
                    return nameof(AddInUtilities.ConvertToLet);
                case "b_FormulaWrap":
                    return nameof(AddInUtilities.FormulaWrap);
                case "b_SolveFormula":
                    return nameof(AddInUtilities.SolveFormula);
                case "b_AnchorCycle":
                    return nameof(AddInUtilities.AnchorCycle);


                // Paste
                case "b_pasteExact":
                    return nameof(AddInUtilities.PasteExact);
                case "b_pasteDuplicate":
                    return nameof(AddInUtilities.PasteDuplicate);
                case "b_PasteNumberFormat":
                    return nameof(AddInUtilities.PasteNumberFormat);
                case "b_pasteFillColor":
                    return nameof(AddInUtilities.PasteFillColor);
                case "b_pasteBorders":
                    return nameof(AddInUtilities.PasteBorders);
                case "b_pasteCellWidths":
                    return nameof(AddInUtilities.PasteCellWidths);
                case "b_pasteCellHeights":
                    return nameof(AddInUtilities.PasteCellHeights);

                // Standard Formatting
                case "b_NumberCycle":
                    return nameof(AddInUtilities.RunNumberCycle);
                case "b_CurrencyCycle":
                    return nameof(AddInUtilities.RunCurrencyCycle);
                case "b_PercentCycle":
                    return nameof(AddInUtilities.RunPercentCycle);
                case "b_DateCycle":
                    return nameof(AddInUtilities.RunDateCycle);
                case "b_MultipleCycle":
                    return nameof(AddInUtilities.RunMultipleCycle);
                case "b_BinaryCycle":
                    return nameof(AddInUtilities.RunBinaryCycle);
                case "b_PlusDecimals":
                    return nameof(AddInUtilities.RunPlusDecimals);
                case "b_MinusDecimals":
                    return nameof(AddInUtilities.RunMinusDecimals);

                // font Colors
                case "b_BBColorCycle":
                    return nameof(AddInUtilities.RunBBColorCycle);
                case "b_ModelColorCycle":
                    return nameof(AddInUtilities.RunModelColorCycle);
                case "b_AutoColorSelection":
                    return nameof(AddInUtilities.RunAutoColor);

                // Color & Fill
                case "b_AutoTableColor":
                    return nameof(AddInUtilities.RunTableFormattingCycle);
                case "b_ModelFillColorCycle":
                    return nameof(AddInUtilities.RunFillCycle);
                case "b_FillThemeColorCycle":
                    return nameof(AddInUtilities.RunThemeColorCycle);
                case "b_TransparentToWhite":
                    return nameof(AddInUtilities.RunConvertTransparentToWhite);

                // Other Formats
                case "b_UnderlineCycle":
                    return nameof(AddInUtilities.RunUnderlineCycle);
                case "b_BorderCycle":
                    return nameof(AddInUtilities.RunBorderCycle);
                case "b_FontSizeCycle":
                    return nameof(AddInUtilities.RunFontSizeCycle);
                case "b_CellHeightCycle":
                    return nameof(AddInUtilities.RunRowHeightCycle);
                case "b_CellWidthCycle":
                    return nameof(AddInUtilities.RunColumnWidthCycle);
                case "b_FootnoteCycle":
                    return nameof(AddInUtilities.RunFootnoteCycle);
                case "b_RemoveFootnotes":
                    return nameof(AddInUtilities.RunFootnoteRemove);
                case "b_ListBullets":
                    return nameof(AddInUtilities.RunListBullets);
                case "b_AccountingDots":
                    return nameof(AddInUtilities.RunAccountingDots);
                case "b_SumLine":
                    return nameof(AddInUtilities.RunSumLine);
                case "b_LeftIndent":
                    return nameof(AddInUtilities.RunIndentDecrease);
                case "b_RightIndent":
                    return nameof(AddInUtilities.RunIndentIncrease);

                // Cell Range Formatting
                case "b_MergeToCenterAcrossSelection":
                    return nameof(AddInUtilities.MergeToCenterAcrossSelection);
                case "b_hideToGroup":
                    return nameof(AddInUtilities.HideToGroup);
                case "b_reverseColumns":
                    return nameof(AddInUtilities.ReverseColumns);
                case "b_reverseRows":
                    return nameof(AddInUtilities.ReverseRows);
                case "b_deleteBlankColumns":
                    return nameof(AddInUtilities.DeleteBlankColumns);
                case "b_deleteBlankRows":
                    return nameof(AddInUtilities.DeleteBlankRows);
                case "b_harcodeSelection":
                    return nameof(AddInUtilities.HardcodeSelection);
                case "b_calculateCAGR":
                    return nameof(AddInUtilities.CalculateCAGR);
                case "b_Guides":
                    return nameof(AddInUtilities.InsertGuides);
                case "b_ResizetoPPT":
                    return nameof(AddInUtilities.ResizeToPPT);

                // Charting: FormatTools
                case "b_StackSort":
                    return nameof(AddInUtilities.StackSort);
                case "b_MaximizePlot":
                    return nameof(AddInUtilities.MaximizePlot);
                case "b_CenterPie":
                    return nameof(AddInUtilities.CenterPie);
                case "b_YMinZero":
                    return nameof(AddInUtilities.YMinZero);
                case "b_HideYAxis":
                    return nameof(AddInUtilities.HideYAxis);

                // Charting: LabelTools
                case "b_KeyboardControl":
                    return nameof(AddInUtilities.KeyboardControl);
                case "b_ResetLabels":
                    return nameof(AddInUtilities.ResetLabels);
                case "b_DuplicateToSheets":
                    return nameof(AddInUtilities.DuplicateToSheets);
                case "b_OffsetChart":
                    return nameof(AddInUtilities.OffsetChart);
                case "b_AddMetricBubbles":
                    return nameof(AddInUtilities.AddMetricBubbles);
                case "b_KeyPoints":
                    return nameof(AddInUtilities.KeyPoints);
                case "b_SuperScript":
                    return nameof(AddInUtilities.SuperScript);

                // More Charting
                case "b_insertArrowCAGR":
                    return nameof(AddInUtilities.InsertArrowCAGR);
                case "b_insertElbowCAGR":
                    return nameof(AddInUtilities.InsertElbowCAGR);
                case "b_AddStackedTotals":
                    return nameof(AddInUtilities.AddStackedTotals);
                case "b_AddStatLine":
                    return nameof(AddInUtilities.AddStatLine);
                case "b_ChartStackedWaterfall":
                    return nameof(AddInUtilities.ChartStackedWaterfall);

                // Model Management
                case "btnVersionUp":
                    return nameof(AddInUtilities.VersionUp);
                case "btnSaveAsPDF":
                    return nameof(AddInUtilities.SaveAsPDF);
                case "btnExportSheet":
                    return nameof(AddInUtilities.ExportSheet);
                case "b_Show_Explorer":
                    return nameof(AddInUtilities.ShowExplorer);
                case "b_Copy_Path":
                    return nameof(AddInUtilities.CopyPath);
                case "b_hidePageBreaks":
                    return nameof(AddInUtilities.HidePageBreaks);
                case "btnDeepSearch":
                    return nameof(AddInUtilities.DeepSearch);
                case "btnCleanFile":
                    return nameof(AddInUtilities.CleanFile);
                case "btnVisualCheck":
                    return nameof(AddInUtilities.VisualCheck);

                // Formatting / Charting Additions
                case "btnTableBrandFormat":
                    return nameof(AddInUtilities.ApplyTableBrandFormat);

                case "btnChartBrandFormat":
                    return nameof(AddInUtilities.ApplyChartBrandFormat);

                // Settings Form
                case "btnSettings":
                    return nameof(AddInUtilities.ShowSettings);

                case "btnLibrary":
                    return nameof(AddInUtilities.OpenLibrary);
                case "btnSheetSelect":
                    return nameof(AddInUtilities.SheetSelectorShow);

                default:
                    // An unknown id returns null, not an empty string, so callers must check for
                    // null before they use the name or pass it to GetShortcutText, where a null
                    // key would throw.
                    return null;
            }
        }
    }
}
