/*
 * Imports the chart selected in a running Excel into the current PowerPoint slide in one of three
 * forms, and later rebuilds linked slide shapes from their source workbooks. Each import writes
 * string tags onto the new shape: a link ID, the workbook path, the sheet name, the chart name,
 * the import type and the size mode. UpdateLinks reads those same tags back to find the source
 * chart, re-imports it by the matching route, copies every tag onto the replacement and deletes
 * the old shape. All four public paths share CopyOrExportWithTempResize, which sizes the Excel
 * chart object to the slide shape only while copying or exporting under "Match All". COM
 * references are released explicitly in finally blocks, followed by a forced garbage collection.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Forms;

namespace BrivaVio.ExcelLinking
{
    using File = System.IO.File;
    /// <summary>
    /// Utility class for Excel chart import/link logic in PowerPoint add-in.
    /// </summary>
    public static class ChartLinkUtility
    {
        // ----------------------------------------------------------------------------
        // CopyOrExportWithTempResize
        //
        // Temporarily resizes the given chart to newWidth x newHeight in points,
        // performs the provided action (copy or export), then restores dimensions.
        // Hides Excel UI updates (ScreenUpdating) during the operation.
        // ----------------------------------------------------------------------------
        private static void CopyOrExportWithTempResize(
            ChartObject chartObj,
            float newWidth,
            float newHeight,
            Microsoft.Office.Interop.Excel.Application xlApp,
            Action copyOrExportAction)
        {
            // These values are captured before the try so the finally block can restore the
            // screen-updating flag and the chart object's size even if the action throws.
            bool oldScreenUpdating = xlApp.ScreenUpdating;
            // Excel chart object sizes are doubles in points, so the original size is kept as
            // double and written back exactly.
            double oldWidth = chartObj.Width;
            double oldHeight = chartObj.Height;

            try
            {
                // Disable screen updating to avoid flicker
                xlApp.ScreenUpdating = false;

                // Resize chart to PowerPoint shape dimensions temporarily
                chartObj.Width = newWidth;
                // Both Excel and PowerPoint measure in points, so a copy or export taken at this
                // size comes out at the slide shape's dimensions rather than the chart's own size.
                chartObj.Height = newHeight;

                // Runs while the chart is at the temporary size; if it throws, the finally still
                // restores the size and the exception then reaches the caller.
                copyOrExportAction();
            }
            finally
            {
                // Restore original chart size
                chartObj.Width = oldWidth;
                // The size is restored before screen updating is turned back on, so the temporary
                // size is never drawn.
                chartObj.Height = oldHeight;

                // Restore Excel screen updating state
                xlApp.ScreenUpdating = oldScreenUpdating;
            }
        }

        // ----------------------------------------------------------------------------
        // LINK / UPDATE REFRESH
        // ----------------------------------------------------------------------------
        public static void UpdateLinks(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // Refreshes linked charts in the active presentation. For each slide, shapes with a
            // non-empty link-ID tag are re-imported from the workbook, sheet and chart named in
            // their tags, using the stored import type. Per-shape problems become warnings and
            // failure counts, and the loop continues. One summary is shown at the end.
            Microsoft.Office.Interop.PowerPoint.Presentation pres = null;
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            bool isNewExcel = false;
            WorkbookCache cache = null;
            // Gathers per-shape warnings plus updated and failed counts; ShowSummary reports them
            // once after all slides are processed.
            var warnings = new WarningCollector(50);

            try
            {
                // This null-conditional check catches both a null ppApp and a missing
                // presentation. The early return still runs the finally block, where every
                // reference is still null.
                if (ppApp?.ActivePresentation == null)
                {
                    MessageBox.Show("No active PowerPoint presentation found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                pres = ppApp.ActivePresentation;

                // Attach to Excel or open new
                try
                {
                    // Attaches to an Excel instance that is already running. GetActiveObject
                    // throws COMException when none is registered, which leads to the branch that
                    // starts a new instance.
                    xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                }
                catch (COMException)
                {
                    Type xlType = Type.GetTypeFromProgID("Excel.Application");
                    xlApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(xlType);
                    // This flag records that Excel was started here; the finally block uses it to
                    // decide whether to quit Excel.
                    isNewExcel = true;
                    // The new instance is made visible but minimized, so opened workbooks do not
                    // cover PowerPoint.
                    xlApp.Visible = true;
                    xlApp.WindowState = XlWindowState.xlMinimized;
                }

                // Screen updating and alerts stay off for the whole refresh; the finally block
                // sets both back to true.
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;

                // Initialize workbook cache
                cache = new WorkbookCache(xlApp, true);

                // Iterate slides
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in pres.Slides)
                {
                    try
                    {
                        // Moves the PowerPoint view to the slide being processed, then pauses 50
                        // ms before its shapes are touched. A failure here only adds a warning;
                        // the slide is still processed.
                        ppApp.ActiveWindow.View.GotoSlide(slide.SlideIndex);
                        System.Threading.Thread.Sleep(50);
                    }
                    catch (Exception ex)
                    {
                        warnings.AddWarning($"Could not activate slide {slide.SlideIndex}: {ex.Message}");
                    }

                    // Walks from the highest index down. Deleting shape i and appending its
                    // replacement only moves shapes above i, so indices 1..i-1 that are still to
                    // be visited stay valid, and the new shape is not revisited.
                    for (int i = slide.Shapes.Count; i >= 1; i--)
                    {
                        Microsoft.Office.Interop.PowerPoint.Shape origShape = null;

                        try
                        {
                            origShape = slide.Shapes[i];
                            // A tag that is not set reads as an empty string, so shapes without a
                            // link ID are skipped without any warning.
                            if (origShape.Tags["Pragmatics_LinkedChart_ID"] == "")
                                continue;

                            // Retrieve shape tags
                            string origWorkbookPath = origShape.Tags["Pragmatics_SourceWorkbookPath"];
                            string origWorksheetName = origShape.Tags["Pragmatics_SourceWorksheet"];
                            string origChartName = origShape.Tags["Pragmatics_SourceChart"];
                            string importType = origShape.Tags["Pragmatics_ImportType"];
                            string sizeMode = origShape.Tags["Pragmatics_SizeMode"];

                            // Shapes with incomplete source tags are skipped silently and are not
                            // counted as failures.
                            if (string.IsNullOrEmpty(origWorkbookPath) || string.IsNullOrEmpty(origWorksheetName) || string.IsNullOrEmpty(origChartName))
                                continue;
                            // An empty import type defaults to "Picture", the metafile route
                            // below.
                            if (string.IsNullOrEmpty(importType))
                                importType = "Picture";

                            // The old shape's geometry is read before it is deleted. Width and
                            // height are the "Match All" target, and left and top place an SVG
                            // re-import.
                            float oldWidth = origShape.Width;
                            float oldHeight = origShape.Height;
                            float oldLeft = origShape.Left;
                            float oldTop = origShape.Top;

                            // Open or get workbook
                            Microsoft.Office.Interop.Excel.Workbook wb = cache.GetOrOpen(origWorkbookPath, out bool alreadyOpen, out string actualPath);
                            // A null workbook from the cache is reported using only the file name
                            // of the tagged path, and is counted as a failure.
                            if (wb == null)
                            {
                                warnings.AddWarning("Workbook not found: " + Path.GetFileName(origWorkbookPath));
                                warnings.IncrementFailed();
                                continue;
                            }

                            ChartObject embChartObj = null;
                            Microsoft.Office.Interop.Excel.Chart chartToUse = null;

                            try
                            {
                                // Find worksheet or chart
                                object sheetOrChart = wb.Sheets[origWorksheetName];
                                // A sheet name can resolve to either a worksheet, whose charts are
                                // embedded, or a chart sheet. The type tests below choose the
                                // lookup.
                                if (sheetOrChart is Microsoft.Office.Interop.Excel.Worksheet ws)
                                {
                                    // Embedded chart case
                                    foreach (ChartObject cObj in ws.ChartObjects())
                                    {
                                        // Embedded charts are matched by ChartObject name. Objects
                                        // that do not match are released at once; the match is
                                        // kept in embChartObj and released in the finally block
                                        // below.
                                        if (cObj.Name == origChartName)
                                        {
                                            embChartObj = cObj;
                                            chartToUse = cObj.Chart;
                                            break;
                                        }
                                        Marshal.ReleaseComObject(cObj);
                                    }
                                    // The worksheet is released once the search ends; the chart
                                    // object and chart taken from it remain held.
                                    Marshal.ReleaseComObject(ws);

                                    // A continue inside this try still runs the finally block
                                    // below, so held chart references are released on every skip.
                                    if (chartToUse == null)
                                    {
                                        warnings.AddWarning($"Chart '{origChartName}' not found on '{origWorksheetName}'");
                                        warnings.IncrementFailed();
                                        continue;
                                    }
                                }
                                else if (sheetOrChart is Microsoft.Office.Interop.Excel.Chart ch)
                                {
                                    // The import methods tag a chart sheet with its own name as
                                    // both sheet and chart, so these two names must agree for a
                                    // chart sheet link.
                                    if (ch.Name != origChartName)
                                    {
                                        warnings.AddWarning($"Chart sheet mismatch: '{ch.Name}' != '{origChartName}'");
                                        warnings.IncrementFailed();
                                        Marshal.ReleaseComObject(ch);
                                        continue;
                                    }
                                    chartToUse = ch;
                                }
                                else
                                {
                                    warnings.AddWarning($"'{origWorksheetName}' is neither sheet nor chart");
                                    warnings.IncrementFailed();
                                    // The indexer returned something that is neither type; it is
                                    // released before skipping, if it is a non-null reference.
                                    if (sheetOrChart != null)
                                        Marshal.ReleaseComObject(sheetOrChart);
                                    continue;
                                }

                                // Copy/Paste chart into slide
                                Microsoft.Office.Interop.PowerPoint.ShapeRange arr = null;
                                Microsoft.Office.Interop.PowerPoint.Shape pasteShape = null;

                                try
                                {
                                    // These three strings match exactly the import-type tags
                                    // written by ImportExcelChartAsPicture,
                                    // ImportExcelChartAsVector and ImportExcelChartAsNative.
                                    if (importType == "Picture")
                                    {
                                        // Copy picture as metafile + paste
                                        Action copyAction = () => chartToUse.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture, XlPictureAppearance.xlPrinter);

                                        // A temporary resize needs three things: the size mode
                                        // compared case-insensitively to "Match All", an embedded
                                        // chart (a chart sheet has no ChartObject to resize), and
                                        // a positive answer from NeedsResize.
                                        if (string.Equals(sizeMode, "Match All", StringComparison.OrdinalIgnoreCase) &&
                                            embChartObj != null && SizeModeUtil.NeedsResize(embChartObj, oldWidth, oldHeight))
                                        {
                                            // The old slide shape's width and height become the
                                            // chart's temporary size for the copy.
                                            CopyOrExportWithTempResize(embChartObj, oldWidth, oldHeight, xlApp, copyAction);
                                        }
                                        else
                                        {
                                            copyAction();
                                        }

                                        // Wait before pasting to allow clipboard to be ready
                                        ClipboardHelper.WaitForClipboardReady(300, 30);

                                        // The picture is pasted as an enhanced metafile, so the
                                        // result is a picture shape, the same as from
                                        // ImportExcelChartAsPicture.
                                        arr = ClipboardHelper.RetryPaste(() => slide.Shapes.PasteSpecial(
                                            Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteEnhancedMetafile,
                                            Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                                        // ShapeRange indexing is 1-based, so this is the first
                                        // pasted shape.
                                        pasteShape = arr[1];
                                    }
                                    else if (importType == "SVG")
                                    {
                                        // The ".svg" suffix is added to the temporary file name to
                                        // form the path given to Export and AddPicture.
                                        string tmpSvg = Path.GetTempFileName() + ".svg";
                                        try
                                        {
                                            Action exportAction = () => chartToUse.Export(tmpSvg, "SVG");

                                            if (string.Equals(sizeMode, "Match All", StringComparison.OrdinalIgnoreCase) &&
                                                embChartObj != null && SizeModeUtil.NeedsResize(embChartObj, oldWidth, oldHeight))
                                            {
                                                CopyOrExportWithTempResize(embChartObj, oldWidth, oldHeight, xlApp, exportAction);
                                            }
                                            else
                                            {
                                                exportAction();
                                            }

                                            // The SVG is embedded rather than linked (LinkToFile
                                            // false, SaveWithDocument true) at the old position. A
                                            // width and height of -1 keep the picture's native
                                            // size.
                                            pasteShape = slide.Shapes.AddPicture(tmpSvg, MsoTriState.msoFalse, MsoTriState.msoTrue, oldLeft, oldTop, -1f, -1f);
                                        }
                                        finally
                                        {
                                            // Because the picture is saved with the document, its
                                            // file can be removed right away, whether or not the
                                            // export and insert succeeded.
                                            if (File.Exists(tmpSvg))
                                                File.Delete(tmpSvg);
                                        }
                                    }
                                    else if (importType == "Chart")
                                    {
                                        // An embedded chart is copied as a whole ChartObject; a
                                        // chart sheet has none, so its chart area is copied
                                        // instead.
                                        Action copyAction = () =>
                                        {
                                            if (embChartObj != null)
                                                embChartObj.Copy();
                                            else
                                                chartToUse.ChartArea.Copy();
                                        };

                                        if (string.Equals(sizeMode, "Match All", StringComparison.OrdinalIgnoreCase) &&
                                            embChartObj != null && SizeModeUtil.NeedsResize(embChartObj, oldWidth, oldHeight))
                                        {
                                            CopyOrExportWithTempResize(embChartObj, oldWidth, oldHeight, xlApp, copyAction);
                                        }
                                        else
                                        {
                                            copyAction();
                                        }

                                        // Wait before pasting to allow clipboard to be ready
                                        ClipboardHelper.WaitForClipboardReady(300, 30);

                                        try
                                        {
                                            // A plain paste is tried first. If it does not yield a
                                            // chart shape, that shape is deleted and the clipboard
                                            // is pasted again as an OLE object.
                                            arr = ClipboardHelper.RetryPaste(() => slide.Shapes.Paste(), 3);
                                            pasteShape = arr[1];
                                            // If chart paste produced a picture instead of chart, retry as OLE
                                            if (pasteShape.Type != MsoShapeType.msoChart)
                                            {
                                                pasteShape.Delete();
                                                arr = ClipboardHelper.RetryPaste(() => slide.Shapes.PasteSpecial(
                                                    Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteOLEObject,
                                                    Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                                                pasteShape = arr[1];
                                            }
                                        }
                                        catch
                                        {
                                            // On any paste failure, the current pasted range is
                                            // deleted before rethrowing, so the outer catch
                                            // records the error.
                                            if (arr != null)
                                                arr.Delete();
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        // A tag value outside the three known types is counted as
                                        // a failure, and the old shape is left in place.
                                        warnings.AddWarning($"Unsupported import type '{importType}'");
                                        warnings.IncrementFailed();
                                        continue;
                                    }

                                    if (pasteShape == null)
                                    {
                                        warnings.AddWarning("Paste produced no shape");
                                        warnings.IncrementFailed();
                                        continue;
                                    }

                                    // The workbook counts as renamed when the cache resolved the
                                    // tagged path to a different actual path. For example, a tag
                                    // of C:\a\x.xlsx that resolves to D:\b\x.xlsx gives the new
                                    // shape a path tag of D:\b\x.xlsx.
                                    bool renamed = actualPath != origWorkbookPath;
                                    // Tags are 1-based. Every tag, including the link ID, is
                                    // carried over, so the replacement keeps the same link
                                    // identity for the next refresh.
                                    for (int t = 1; t <= origShape.Tags.Count; t++)
                                    {
                                        string tagName = origShape.Tags.Name(t);
                                        string tagValue = origShape.Tags.Value(t);
                                        if (renamed && string.Equals(tagName, "Pragmatics_SourceWorkbookPath", StringComparison.OrdinalIgnoreCase))
                                        {
                                            pasteShape.Tags.Add(tagName, actualPath);
                                        }
                                        else
                                        {
                                            pasteShape.Tags.Add(tagName, tagValue);
                                        }
                                    }
                                    // This runs while origShape still exists, because it is given
                                    // both the old shape and the new one.
                                    SizeModeUtil.ApplyFromSource(origShape, pasteShape);

                                    string shapeName = origShape.Name;
                                    // The old shape is deleted only after the new one has all its
                                    // tags. Setting origShape to null makes the outer finally skip
                                    // releasing it.
                                    origShape.Delete();
                                    origShape = null;

                                    pasteShape.Select(MsoTriState.msoTrue);
                                    // A shape counts as updated only once its replacement is fully
                                    // in place.
                                    warnings.IncrementUpdated();
                                }
                                finally
                                {
                                    // Only the local references are released here; the pasted
                                    // shape itself stays on the slide.
                                    if (pasteShape != null) Marshal.ReleaseComObject(pasteShape);
                                    if (arr != null) Marshal.ReleaseComObject(arr);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception while handling one shape becomes a warning and a
                                // failure, and the loop moves on to the next shape.
                                warnings.AddWarning($"Chart refresh error: {ex.Message}");
                                warnings.IncrementFailed();
                            }
                            finally
                            {
                                // IsComObject guards the release, so only a runtime-callable
                                // wrapper is passed to ReleaseComObject.
                                if (chartToUse != null && Marshal.IsComObject(chartToUse))
                                    Marshal.ReleaseComObject(chartToUse);
                                if (embChartObj != null)
                                    Marshal.ReleaseComObject(embChartObj);
                            }
                        }
                        finally
                        {
                            // Still set only when the shape was not replaced, whether it was
                            // skipped or failed.
                            if (origShape != null)
                                Marshal.ReleaseComObject(origShape);
                        }
                    }

                    // Each slide's reference is released as soon as its shapes are done.
                    Marshal.ReleaseComObject(slide);
                }

                // Shown only when the whole loop completes; an outer exception shows the error box
                // below instead.
                warnings.ShowSummary("Chart Links Update Complete");
            }
            catch (Exception ex)
            {
                // Errors outside the per-shape handling, such as failing to start Excel, end the
                // whole refresh with one message.
                MessageBox.Show("Update error: " + ex.Message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Properly dispose workbook cache before cleanup
                cache?.Dispose();

                // Only quit Excel if WE started it
                if (isNewExcel && xlApp != null && xlApp.Workbooks.Count == 0 && xlApp != null)
                    xlApp.Quit();

                // Screen updating and alerts are set back to true no matter what they were before
                // the run.
                if (xlApp != null)
                {
                    xlApp.ScreenUpdating = true;
                    xlApp.DisplayAlerts = true;
                    Marshal.ReleaseComObject(xlApp);
                }

                if (pres != null)
                    Marshal.ReleaseComObject(pres);

                // Forces collection and waits for finalizers, so that leftover wrappers drop their
                // COM references before the method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        // ----------------------------------------------------------------------------
        // IMPORT CHART METHODS
        // ----------------------------------------------------------------------------
        public static void ImportExcelChartAsNative(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // Copies the chart selected in an already-running Excel onto the current slide as a
            // native chart, tags it for UpdateLinks, and, if a slide shape was selected, takes
            // over its position and size and deletes it. If no Excel is running, GetActiveObject
            // throws, and the general catch below reports it.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            object selection = null;
            ChartObject selChartObj = null;
            Microsoft.Office.Interop.Excel.Chart activeChart = null;

            Microsoft.Office.Interop.PowerPoint.Slide tgtSlide = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange selShapeRange = null;
            Microsoft.Office.Interop.PowerPoint.Shape origShape = null;
            Microsoft.Office.Interop.PowerPoint.Shape importedShape = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange newRange = null;

            float width0 = 0f, height0 = 0f, left0 = 0f, top0 = 0f;
            bool haveInitial = false;

            try
            {
                // Get Excel app
                xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                // Nothing selected in Excel stops the import with a prompt, before any COM
                // references are taken.
                if (xlApp.Selection == null)
                {
                    MessageBox.Show("Select a chart in Excel first.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                selection = xlApp.Selection;
                // A selected ChartObject gives both the container and its chart. Otherwise an
                // active chart is used, and its Parent is a ChartObject only for an embedded
                // chart; for a chart sheet selChartObj stays null.
                if (selection is ChartObject cObj)
                {
                    selChartObj = cObj;
                    activeChart = cObj.Chart;
                }
                else if (xlApp.ActiveChart != null)
                {
                    activeChart = xlApp.ActiveChart;
                    if (activeChart.Parent is ChartObject parentCO)
                        selChartObj = parentCO;
                }
                else
                {
                    MessageBox.Show("Selection is not a chart.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Target slide and shape selection
                tgtSlide = (Microsoft.Office.Interop.PowerPoint.Slide)(ppApp.ActiveWindow.View.Slide ?? ppApp.ActiveWindow.Selection.SlideRange[1]);

                // When shapes are selected in PowerPoint, the first one becomes the shape to
                // replace, and its geometry is recorded for the sizing switch below.
                Microsoft.Office.Interop.PowerPoint.Selection curSel = ppApp.ActiveWindow.Selection;
                if (curSel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes && curSel.ShapeRange.Count > 0)
                {
                    selShapeRange = curSel.ShapeRange;
                    origShape = selShapeRange[1];
                    width0 = origShape.Width;
                    height0 = origShape.Height;
                    left0 = origShape.Left;
                    top0 = origShape.Top;
                    haveInitial = true;
                }

                // The size mode comes from the ribbon, with "Match Width" used when there is no
                // ribbon instance or the call returns null.
                string matchType = BrivaVio.Ribbon1.Instance?.GetCurrentImportMatchType() ?? "Match Width";

                // An embedded chart is copied through its ChartObject; a chart sheet, which has
                // none, is copied through its chart area.
                Action copyAction = () =>
                {
                    if (selChartObj != null)
                        selChartObj.Copy();
                    else
                        activeChart.ChartArea.Copy();
                };

                // A temporary resize needs a "Match All" mode, a selected slide shape to match, an
                // embedded chart and a positive answer from NeedsResize.
                if (matchType == "Match All" && haveInitial && selChartObj != null && SizeModeUtil.NeedsResize(selChartObj, width0, height0))
                {
                    CopyOrExportWithTempResize(selChartObj, width0, height0, xlApp, copyAction);
                }
                else
                {
                    copyAction();
                }

                // Wait before pasting to allow clipboard to be ready
                ClipboardHelper.WaitForClipboardReady(300, 30);

                try
                {
                    // A plain paste comes first. If it yields something other than a chart, that
                    // shape is deleted and an OLE-object paste is tried.
                    newRange = ClipboardHelper.RetryPaste(() => tgtSlide.Shapes.Paste(), 3);
                    importedShape = newRange[1];
                    if (importedShape.Type != MsoShapeType.msoChart)
                    {
                        importedShape.Delete();
                        newRange = ClipboardHelper.RetryPaste(() => tgtSlide.Shapes.PasteSpecial(
                            Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteOLEObject,
                            Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                        importedShape = newRange[1];
                    }
                }
                catch (COMException ex)
                {
                    // Only COM failures from pasting are reported here; any other exception goes
                    // to the general catch.
                    MessageBox.Show("Paste failed: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                MsoShapeType pastedType = importedShape.Type;
                // The OLE fallback can still give a non-chart, so the type is checked again and
                // such a shape is removed.
                if (pastedType != MsoShapeType.msoChart)
                {
                    importedShape.Delete();
                    MessageBox.Show($"Unexpected pasted type: {pastedType}", "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // A fresh GUID per import gives the non-empty link ID that UpdateLinks looks for.
                string linkId = Guid.NewGuid().ToString();
                importedShape.Tags.Add("Pragmatics_LinkedChart_ID", linkId);
                // FullName is the workbook's full path; UpdateLinks later passes it to its
                // workbook cache.
                importedShape.Tags.Add("Pragmatics_SourceWorkbookPath", activeChart.Application.ActiveWorkbook.FullName);

                string sourceSheetName, sourceChartName;
                // An embedded chart is tagged with its worksheet name and ChartObject name. A
                // chart sheet is tagged with its own name in both places, which the chart sheet
                // check in UpdateLinks relies on.
                if (selChartObj != null)
                {
                    sourceSheetName = ((Microsoft.Office.Interop.Excel.Worksheet)selChartObj.Parent).Name;
                    sourceChartName = selChartObj.Name;
                }
                else
                {
                    sourceSheetName = activeChart.Name;
                    sourceChartName = activeChart.Name;
                }
                importedShape.Tags.Add("Pragmatics_SourceWorksheet", sourceSheetName);
                importedShape.Tags.Add("Pragmatics_SourceChart", sourceChartName);
                // "Chart" selects the native paste route when UpdateLinks refreshes this shape.
                importedShape.Tags.Add("Pragmatics_ImportType", "Chart");
                importedShape.Tags.Add("Pragmatics_SizeMode", matchType);

                // Example: with a 300x200 shape selected and a 480x288 paste, "Match All" gives
                // 300x200 with the aspect ratio unlocked. "Match Height" gives height 200 and
                // width 333.3, and any other mode gives width 300 and height 180.
                if (haveInitial)
                {
                    switch (matchType)
                    {
                        case "Match All":
                            importedShape.LockAspectRatio = MsoTriState.msoFalse;
                            importedShape.Width = width0;
                            importedShape.Height = height0;
                            break;
                        case "Match Height":
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Height = height0;
                            break;
                        default:
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Width = width0;
                            break;
                    }
                    // The original shape is deleted only when one was selected. Without a
                    // selection, the chart stays where Paste put it, at its pasted size.
                    importedShape.Left = left0;
                    importedShape.Top = top0;
                    origShape.Delete();
                }

                importedShape.Select(MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import error: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Only local wrappers are released; the imported chart stays on the slide.
                if (importedShape != null) Marshal.ReleaseComObject(importedShape);
                if (newRange != null) Marshal.ReleaseComObject(newRange);
                if (origShape != null) Marshal.ReleaseComObject(origShape);
                if (selShapeRange != null) Marshal.ReleaseComObject(selShapeRange);
                if (tgtSlide != null) Marshal.ReleaseComObject(tgtSlide);

                if (activeChart != null) Marshal.ReleaseComObject(activeChart);
                if (selChartObj != null) Marshal.ReleaseComObject(selChartObj);

                // Selection is typed as object, so it is released only when it is actually a COM
                // wrapper.
                if (selection != null && Marshal.IsComObject(selection))
                    Marshal.ReleaseComObject(selection);
                if (xlApp != null) Marshal.ReleaseComObject(xlApp);

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public static void ImportExcelChartAsPicture(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // Follows the same selection, sizing, tagging and replacement steps as
            // ImportExcelChartAsNative, but copies the chart as a picture and pastes it as an
            // enhanced metafile. No check is made on the pasted shape's type.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            object selection = null;
            ChartObject selChartObj = null;
            Microsoft.Office.Interop.Excel.Chart activeChart = null;

            Microsoft.Office.Interop.PowerPoint.Slide tgtSlide = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange selShapeRange = null;
            Microsoft.Office.Interop.PowerPoint.Shape origShape = null;
            Microsoft.Office.Interop.PowerPoint.Shape importedShape = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange newRange = null;

            float width0 = 0f, height0 = 0f, left0 = 0f, top0 = 0f;
            bool haveInitial = false;

            try
            {
                xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                if (xlApp.Selection == null)
                {
                    MessageBox.Show("Select a chart in Excel first.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                selection = xlApp.Selection;
                if (selection is ChartObject cObj)
                {
                    selChartObj = cObj;
                    activeChart = cObj.Chart;
                }
                else if (xlApp.ActiveChart != null)
                {
                    activeChart = xlApp.ActiveChart;
                    if (activeChart.Parent is ChartObject parentCO)
                        selChartObj = parentCO;
                }
                else
                {
                    MessageBox.Show("Selection is not a chart.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                tgtSlide = (Microsoft.Office.Interop.PowerPoint.Slide)(ppApp.ActiveWindow.View.Slide ?? ppApp.ActiveWindow.Selection.SlideRange[1]);

                Microsoft.Office.Interop.PowerPoint.Selection curSel = ppApp.ActiveWindow.Selection;
                if (curSel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes && curSel.ShapeRange.Count > 0)
                {
                    selShapeRange = curSel.ShapeRange;
                    origShape = selShapeRange[1];
                    width0 = origShape.Width;
                    height0 = origShape.Height;
                    left0 = origShape.Left;
                    top0 = origShape.Top;
                    haveInitial = true;
                }

                string matchType = BrivaVio.Ribbon1.Instance?.GetCurrentImportMatchType() ?? "Match Width";

                // The picture is always copied from the Chart, even for an embedded chart; the
                // xlPicture format puts a metafile on the clipboard for the metafile paste below.
                Action copyAction = () =>
                    activeChart.CopyPicture(
                        XlPictureAppearance.xlScreen,
                        XlCopyPictureFormat.xlPicture,
                        XlPictureAppearance.xlPrinter);

                if (matchType == "Match All" && haveInitial && selChartObj != null && SizeModeUtil.NeedsResize(selChartObj, width0, height0))
                {
                    CopyOrExportWithTempResize(selChartObj, width0, height0, xlApp, copyAction);
                }
                else
                {
                    copyAction();
                }

                // Wait before pasting to allow clipboard to be ready
                ClipboardHelper.WaitForClipboardReady(300, 30);

                // Unlike the native route, there is no fallback paste; a failure here goes to the
                // general catch.
                newRange = ClipboardHelper.RetryPaste(() => tgtSlide.Shapes.PasteSpecial(
                    Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteEnhancedMetafile,
                    Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                importedShape = newRange[1];

                string linkId = Guid.NewGuid().ToString();
                importedShape.Tags.Add("Pragmatics_LinkedChart_ID", linkId);
                importedShape.Tags.Add("Pragmatics_SourceWorkbookPath", activeChart.Application.ActiveWorkbook.FullName);

                string sourceSheetName, sourceChartName;
                if (selChartObj != null)
                {
                    sourceSheetName = ((Microsoft.Office.Interop.Excel.Worksheet)selChartObj.Parent).Name;
                    sourceChartName = selChartObj.Name;
                }
                else
                {
                    sourceSheetName = activeChart.Name;
                    sourceChartName = activeChart.Name;
                }
                importedShape.Tags.Add("Pragmatics_SourceWorksheet", sourceSheetName);
                importedShape.Tags.Add("Pragmatics_SourceChart", sourceChartName);
                // "Picture" makes UpdateLinks refresh this shape with a metafile copy and paste.
                importedShape.Tags.Add("Pragmatics_ImportType", "Picture");
                importedShape.Tags.Add("Pragmatics_SizeMode", matchType);

                // The sizing rules are the same as for the native import: "Match All" unlocks the
                // aspect ratio and sets both sides, "Match Height" sets the height, and any other
                // mode sets the width.
                if (haveInitial)
                {
                    switch (matchType)
                    {
                        case "Match All":
                            importedShape.LockAspectRatio = MsoTriState.msoFalse;
                            importedShape.Width = width0;
                            importedShape.Height = height0;
                            break;
                        case "Match Height":
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Height = height0;
                            break;
                        default:
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Width = width0;
                            break;
                    }
                    importedShape.Left = left0;
                    importedShape.Top = top0;
                    origShape.Delete();
                }

                importedShape.Select(MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import error: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (importedShape != null) Marshal.ReleaseComObject(importedShape);
                if (newRange != null) Marshal.ReleaseComObject(newRange);
                if (origShape != null) Marshal.ReleaseComObject(origShape);
                if (selShapeRange != null) Marshal.ReleaseComObject(selShapeRange);
                if (tgtSlide != null) Marshal.ReleaseComObject(tgtSlide);

                if (activeChart != null) Marshal.ReleaseComObject(activeChart);
                if (selChartObj != null) Marshal.ReleaseComObject(selChartObj);
                if (selection != null && Marshal.IsComObject(selection))
                    Marshal.ReleaseComObject(selection);
                if (xlApp != null) Marshal.ReleaseComObject(xlApp);

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public static void ImportExcelChartAsVector(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // Follows the same selection, sizing, tagging and replacement steps, but exports the
            // chart to a temporary SVG file and inserts that file as an embedded picture.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            object selection = null;
            ChartObject selChartObj = null;
            Microsoft.Office.Interop.Excel.Chart activeChart = null;

            Microsoft.Office.Interop.PowerPoint.Slide tgtSlide = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange selShapeRange = null;
            Microsoft.Office.Interop.PowerPoint.Shape origShape = null;
            Microsoft.Office.Interop.PowerPoint.Shape importedShape = null;

            float width0 = 0f, height0 = 0f, left0 = 0f, top0 = 0f;
            bool haveInitial = false;
            // Declared outside the try so the finally block can delete the file even when the
            // export or insert throws.
            string tmpSvg = null;

            try
            {
                xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                if (xlApp.Selection == null)
                {
                    MessageBox.Show("Select a chart in Excel first.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                selection = xlApp.Selection;
                if (selection is ChartObject cObj)
                {
                    selChartObj = cObj;
                    activeChart = cObj.Chart;
                }
                else if (xlApp.ActiveChart != null)
                {
                    activeChart = xlApp.ActiveChart;
                    if (activeChart.Parent is ChartObject parentCO)
                        selChartObj = parentCO;
                }
                else
                {
                    MessageBox.Show("Selection is not a chart.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                tgtSlide = (Microsoft.Office.Interop.PowerPoint.Slide)(ppApp.ActiveWindow.View.Slide ?? ppApp.ActiveWindow.Selection.SlideRange[1]);

                Microsoft.Office.Interop.PowerPoint.Selection curSel = ppApp.ActiveWindow.Selection;
                if (curSel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes && curSel.ShapeRange.Count > 0)
                {
                    selShapeRange = curSel.ShapeRange;
                    origShape = selShapeRange[1];
                    width0 = origShape.Width;
                    height0 = origShape.Height;
                    left0 = origShape.Left;
                    top0 = origShape.Top;
                    haveInitial = true;
                }

                string matchType = BrivaVio.Ribbon1.Instance?.GetCurrentImportMatchType() ?? "Match Width";

                // The temporary name with ".svg" added is the export target, so Export receives a
                // path ending in .svg.
                tmpSvg = Path.GetTempFileName() + ".svg";

                // The export comes from the Chart, so under "Match All" the temporary ChartObject
                // size decides the SVG's dimensions.
                Action exportAction = () => activeChart.Export(tmpSvg, "SVG");

                if (matchType == "Match All" && haveInitial && selChartObj != null && SizeModeUtil.NeedsResize(selChartObj, width0, height0))
                {
                    CopyOrExportWithTempResize(selChartObj, width0, height0, xlApp, exportAction);
                }
                else
                {
                    exportAction();
                }

                // Without a selected slide shape, the picture is placed 10 points from the slide's
                // top-left corner.
                float leftOfPaste = haveInitial ? left0 : 10f;
                float topOfPaste = haveInitial ? top0 : 10f;

                // The picture is embedded at its native size (-1, -1); it is resized by the switch
                // below only when a shape was selected.
                importedShape = tgtSlide.Shapes.AddPicture(tmpSvg, MsoTriState.msoFalse, MsoTriState.msoTrue, leftOfPaste, topOfPaste, -1f, -1f);

                string linkId = Guid.NewGuid().ToString();
                importedShape.Tags.Add("Pragmatics_LinkedChart_ID", linkId);
                importedShape.Tags.Add("Pragmatics_SourceWorkbookPath", activeChart.Application.ActiveWorkbook.FullName);

                string sourceSheetName, sourceChartName;
                if (selChartObj != null)
                {
                    sourceSheetName = ((Microsoft.Office.Interop.Excel.Worksheet)selChartObj.Parent).Name;
                    sourceChartName = selChartObj.Name;
                }
                else
                {
                    sourceSheetName = activeChart.Name;
                    sourceChartName = activeChart.Name;
                }
                importedShape.Tags.Add("Pragmatics_SourceWorksheet", sourceSheetName);
                importedShape.Tags.Add("Pragmatics_SourceChart", sourceChartName);
                // "SVG" makes UpdateLinks refresh this shape by exporting and inserting again.
                importedShape.Tags.Add("Pragmatics_ImportType", "SVG");
                importedShape.Tags.Add("Pragmatics_SizeMode", matchType);

                if (haveInitial)
                {
                    switch (matchType)
                    {
                        case "Match All":
                            importedShape.LockAspectRatio = MsoTriState.msoFalse;
                            importedShape.Width = width0;
                            importedShape.Height = height0;
                            break;
                        case "Match Height":
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Height = height0;
                            break;
                        default:
                            importedShape.LockAspectRatio = MsoTriState.msoTrue;
                            importedShape.Width = width0;
                            break;
                    }
                    importedShape.Left = left0;
                    importedShape.Top = top0;
                    origShape.Delete();
                }

                importedShape.Select(MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("SVG import error: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (importedShape != null) Marshal.ReleaseComObject(importedShape);
                if (origShape != null) Marshal.ReleaseComObject(origShape);
                if (selShapeRange != null) Marshal.ReleaseComObject(selShapeRange);
                if (tgtSlide != null) Marshal.ReleaseComObject(tgtSlide);

                if (activeChart != null) Marshal.ReleaseComObject(activeChart);
                if (selChartObj != null) Marshal.ReleaseComObject(selChartObj);
                if (selection != null && Marshal.IsComObject(selection))
                    Marshal.ReleaseComObject(selection);
                if (xlApp != null) Marshal.ReleaseComObject(xlApp);

                // Deletion errors are swallowed, so cleaning up the temporary file cannot raise a
                // new exception from the finally block.
                if (tmpSvg != null && File.Exists(tmpSvg))
                {
                    try { File.Delete(tmpSvg); } catch { }
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
