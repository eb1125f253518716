/*
 * Copies a selected Excel range onto the active PowerPoint slide, either as a pasted metafile
 * picture or as a new native table, and later rebuilds those shapes from their source workbooks.
 * Both import methods attach to a running Excel, read its selection, may take the first selected
 * PowerPoint shape as a placeholder for size and position, add a hidden workbook name that refers
 * to the range, and write six shape tags recording the link. UpdateRangeLinks walks every slide
 * and reads those tags back. It reopens each workbook through WorkbookCache, regenerates the
 * picture or a values-only table, copies the tags across and deletes the old shape. The picture
 * import uses CopyRangeWithTempResize when the placeholder size differs, and the table import
 * formats each cell through ApplyFormatting, which calls ParseNumberFormat and
 * MapExcelPatternToPowerPoint. The public methods release their main COM objects in finally blocks
 * and then force a garbage collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BrivaVio.ExcelLinking
{
    using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
    /// <summary>
    /// Handles importing Excel ranges into PowerPoint as pictures or tables, and refreshing them.
    /// </summary>
    public static class RangeLinkUtility
    {
        /// <summary>
        /// Turns a COM property value into a bool. Null gives false, a boxed bool is returned as
        /// is, and any other value counts as true when its integer conversion is non-zero, so both
        /// 1 and -1 give true.
        /// </summary>
        private static bool AsBool(object value)
        {
            if (value == null) return false;
            if (value is bool b) return b;
            return Convert.ToInt32(value) != 0;
        }
        /// <summary>
        /// Turns a COM property value into an int, using the caller's default only when the value
        /// is null. Any other value goes through Convert.ToInt32 unchanged.
        /// </summary>
        private static int AsInt(object value, int @default = 0)
        {
            return value == null ? @default : Convert.ToInt32(value);
        }
        /// <summary>
        /// Same null-to-default rule as AsInt, but for single-precision values such as font sizes.
        /// </summary>
        private static float AsFloat(object value, float @default = 0f)
        {
            return value == null ? @default : Convert.ToSingle(value);
        }

        /// <summary>
        /// Temporarily scales the range's column widths and row heights so its total size
        /// matches the target size, runs the copy action, then restores the original sizes.
        /// </summary>
        internal static void CopyRangeWithTempResize(
            Microsoft.Office.Interop.Excel.Range range,
            float targetWidth,
            float targetHeight,
            Microsoft.Office.Interop.Excel.Application xlApp,
            Action copyAction)
        {
            // A null range returns at once, and the copy action is then never run.
            if (range == null) return;
            bool oldScreenUpdating = xlApp.ScreenUpdating;
            // The counts and arrays are set up before the try block so the finally block can
            // restore sizes even when the scaling fails partway.
            int rangeCols = range.Columns.Count;
            int rangeRows = range.Rows.Count;
            var originalColWidths = new double[rangeCols];
            var originalRowHeights = new double[rangeRows];
            try
            {
                // Screen updating is off while columns and rows are resized, and the original
                // setting is put back in the finally block.
                xlApp.ScreenUpdating = false;

                float originalTotalWidthPts = 0, originalTotalHeightPts = 0;
                // Width is taken from the first-row cells and height from the first-column cells.
                // ColumnWidth and RowHeight are saved for the restore, and Width and Height, in
                // points, are summed to give the range's current size.
                for (int c = 1; c <= rangeCols; c++)
                {
                    Microsoft.Office.Interop.Excel.Range colCell = range.Cells[1, c];
                    originalColWidths[c - 1] = colCell.ColumnWidth;
                    originalTotalWidthPts += (float)colCell.Width;
                    Marshal.ReleaseComObject(colCell);
                }
                for (int r = 1; r <= rangeRows; r++)
                {
                    Microsoft.Office.Interop.Excel.Range rowCell = range.Cells[r, 1];
                    originalRowHeights[r - 1] = rowCell.RowHeight;
                    originalTotalHeightPts += (float)rowCell.Height;
                    Marshal.ReleaseComObject(rowCell);
                }

                // Each axis gets its own ratio. For a range 200 points wide and a target of 300,
                // the ratio is 1.5, and every saved ColumnWidth is multiplied by 1.5.
                float widthRatio = targetWidth / originalTotalWidthPts;
                float heightRatio = targetHeight / originalTotalHeightPts;

                // Setting ColumnWidth or RowHeight through a single cell resizes that whole sheet
                // column or row, so the rest of the sheet changes until the restore runs.
                for (int c = 1; c <= rangeCols; c++)
                {
                    Microsoft.Office.Interop.Excel.Range colCell = range.Cells[1, c];
                    colCell.ColumnWidth = originalColWidths[c - 1] * widthRatio;
                    Marshal.ReleaseComObject(colCell);
                }
                for (int r = 1; r <= rangeRows; r++)
                {
                    Microsoft.Office.Interop.Excel.Range rowCell = range.Cells[r, 1];
                    rowCell.RowHeight = originalRowHeights[r - 1] * heightRatio;
                    Marshal.ReleaseComObject(rowCell);
                }

                // The copy runs while the range has its scaled size, so the picture is rendered at
                // the target proportions rather than stretched afterwards.
                copyAction();
            }
            finally
            {
                // Each column and row is restored inside its own try block, so one failing cell
                // does not stop the other restores.
                for (int c = 1; c <= rangeCols; c++)
                { try { Microsoft.Office.Interop.Excel.Range colCell = range.Cells[1, c]; colCell.ColumnWidth = originalColWidths[c - 1]; Marshal.ReleaseComObject(colCell); } catch { } }
                for (int r = 1; r <= rangeRows; r++)
                { try { Microsoft.Office.Interop.Excel.Range rowCell = range.Cells[r, 1]; rowCell.RowHeight = originalRowHeights[r - 1]; Marshal.ReleaseComObject(rowCell); } catch { } }
                // The caller's ScreenUpdating value is put back last, after every size has been
                // restored.
                xlApp.ScreenUpdating = oldScreenUpdating;
            }
        }

        /// <summary>
        /// Imports an Excel range into PowerPoint as a linked picture.
        /// </summary>
        public static void ImportExcelRangeAsPicture(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // These COM references are declared outside the try block so the finally block can
            // release whichever of them were actually obtained.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            Microsoft.Office.Interop.Excel.Range selectedRange = null;
            Slide targetSlide = null;
            Microsoft.Office.Interop.PowerPoint.Shape selectionRect = null;
            Microsoft.Office.Interop.PowerPoint.Shape pastedShape = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange pastedShapeRange = null;

            try
            {
                try
                {
                    // Attaches only to an Excel instance that is already running; a COMException
                    // means none is running and the import stops with a message.
                    xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                    // ScreenUpdating is not saved here. The finally block sets it back to true
                    // whatever it was before.
                    xlApp.ScreenUpdating = false;
                }
                catch (COMException)
                {
                    MessageBox.Show("Excel is not running.", "Excel Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Casting with 'as' gives null when the Excel selection is not a cell range, for
                // example a chart or a drawing shape.
                selectedRange = xlApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selectedRange == null)
                {
                    MessageBox.Show("Please select a range in Excel.", "Excel Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    // Any missing window or view throws into the catch below, so every failure to
                    // find a slide ends in the same message.
                    if (ppApp.ActiveWindow?.View == null)
                        throw new InvalidOperationException();
                    // The slide shown in the view is used first. Failing that, the first slide of
                    // a slide selection is used, as when slides are selected in the thumbnail
                    // list.
                    targetSlide = ppApp.ActiveWindow.View.Slide as Slide
                                  ?? (ppApp.ActiveWindow.Selection?.Type == PpSelectionType.ppSelectionSlides
                                      && ppApp.ActiveWindow.Selection.SlideRange.Count > 0
                                      ? ppApp.ActiveWindow.Selection.SlideRange[1] as Slide
                                      : null);
                    if (targetSlide == null)
                        throw new InvalidOperationException();
                }
                catch
                {
                    MessageBox.Show("Please select a target slide in PowerPoint.", "PowerPoint Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Microsoft.Office.Interop.PowerPoint.Selection selection = ppApp.ActiveWindow.Selection;
                bool shapeSelected = false;
                float selectionRectWidth = 0, selectionRectHeight = 0, selectionRectLeft = 0, selectionRectTop = 0;

                // Only the first selected shape counts as the placeholder. Its bounds are copied
                // into locals now because the shape is deleted after the paste.
                if (selection.Type == PpSelectionType.ppSelectionShapes && selection.ShapeRange.Count > 0)
                {
                    selectionRect = selection.ShapeRange[1];
                    selectionRectWidth = selectionRect.Width;
                    selectionRectHeight = selectionRect.Height;
                    selectionRectLeft = selectionRect.Left;
                    selectionRectTop = selectionRect.Top;
                    shapeSelected = true;
                }

                // Hyphens are replaced because an Excel defined name may not contain them. The
                // same tag later ties the shape to the name.
                string uniqueTag = Guid.NewGuid().ToString().Replace("-", "_");

                string uniqueRangeName = "Pragmatics_Link_" + uniqueTag;
                Workbook targetWb = selectedRange.Worksheet.Parent as Workbook;
                // The name is added as hidden and refers to the selection, so later refreshes find
                // the range through this name.
                targetWb.Names.Add(uniqueRangeName, RefersTo: selectedRange, Visible: false);

                // Falls back to "Match Width" when the ribbon instance is missing or returns null.
                string sizeMode = BrivaVio.Ribbon1.Instance?.GetCurrentImportMatchType() ?? "Match Width";

                // Capture target cell dimensions
                float targetCellWidth = 0, targetCellHeight = 0;
                // Sums the point widths of the first row's cells and the point heights of the
                // first column's cells to get the range's on-screen size.
                for (int c = 1; c <= selectedRange.Columns.Count; c++)
                {
                    Microsoft.Office.Interop.Excel.Range excelCell = selectedRange.Cells[1, c];
                    targetCellWidth += (float)excelCell.Width;
                    Marshal.ReleaseComObject(excelCell);
                }
                for (int r = 1; r <= selectedRange.Rows.Count; r++)
                {
                    Microsoft.Office.Interop.Excel.Range excelCell = selectedRange.Cells[r, 1];
                    targetCellHeight += (float)excelCell.Height;
                    Marshal.ReleaseComObject(excelCell);
                }

                // For a range 200 by 100 points, the aspect ratio is 2.
                float aspectRatio = targetCellWidth / targetCellHeight;
                float finalWidth = targetCellWidth;
                float finalHeight = targetCellHeight;

                // Adjust final size based on options
                if (shapeSelected)
                {
                    // The size mode only matters when a placeholder exists. With rect 300 by 120
                    // and aspect 2, Match All gives 300 by 120, Match Height gives 240 by 120, and
                    // Match Width gives 300 by 150.
                    if (sizeMode == "Match All")
                    {
                        finalWidth = selectionRectWidth;
                        finalHeight = selectionRectHeight;
                    }
                    else if (sizeMode == "Match Height")
                    {
                        finalHeight = selectionRectHeight;
                        finalWidth = finalHeight * aspectRatio;
                    }
                    else // Match Width
                    {
                        finalWidth = selectionRectWidth;
                        finalHeight = finalWidth / aspectRatio;
                    }
                }

                // Page breaks, gridlines and the window view are saved so they can be hidden for
                // the screen capture and restored afterwards.
                bool oldDisplayPageBreaks = selectedRange.Worksheet.DisplayPageBreaks;
                bool oldDisplayGridlines = xlApp.ActiveWindow.DisplayGridlines;
                XlWindowView oldView = xlApp.ActiveWindow.View;

                try
                {
                    // CopyPicture with screen appearance captures the range as it is displayed, so
                    // page break lines, gridlines and page layout view would show up in the
                    // picture.
                    selectedRange.Worksheet.DisplayPageBreaks = false;
                    xlApp.ActiveWindow.DisplayGridlines = false;
                    xlApp.ActiveWindow.View = XlWindowView.xlNormalView;
                    // The clipboard is cleared before the copy so the later paste cannot pick up
                    // content that was already on it.
                    System.Windows.Forms.Clipboard.Clear();

                    // The copy is wrapped in an Action so it can run either directly or inside
                    // CopyRangeWithTempResize.
                    Action copyShot = () => selectedRange.CopyPicture(
                        XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture);

                    // A temporary resize is needed only when there is a placeholder and the final
                    // size differs from the range by more than half a point on either axis.
                    // Without a placeholder, the final size equals the range size.
                    bool needsTempResize = shapeSelected
                        && (Math.Abs(finalWidth - targetCellWidth) > 0.5f
                            || Math.Abs(finalHeight - targetCellHeight) > 0.5f);

                    if (needsTempResize)
                        CopyRangeWithTempResize(selectedRange, finalWidth, finalHeight, xlApp, copyShot);
                    else
                        copyShot();

                    // Waits on the clipboard before pasting, with the values 300 and 30 passed to
                    // the helper.
                    ClipboardHelper.WaitForClipboardReady(300, 30);
                }
                finally
                {
                    // The display settings are restored in the finally block, even when the copy
                    // throws.
                    selectedRange.Worksheet.DisplayPageBreaks = oldDisplayPageBreaks;
                    xlApp.ActiveWindow.DisplayGridlines = oldDisplayGridlines;
                    xlApp.ActiveWindow.View = oldView;
                }

                // Pastes as an enhanced metafile through the retry helper, with 3 given as the
                // attempt count.
                pastedShapeRange = ClipboardHelper.RetryPaste(() =>
                    targetSlide.Shapes.PasteSpecial(
                        PpPasteDataType.ppPasteEnhancedMetafile,
                        Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                // The paste returns a shape range, and its first item is treated as the new
                // picture.
                pastedShape = pastedShapeRange[1];
                // These six tags are the ones UpdateRangeLinks reads: the link ID, the workbook
                // full path, the sheet name, the hidden name, the import type and the size mode.
                pastedShape.Tags.Add("Pragmatics_LinkedRange_ID", uniqueTag);
                pastedShape.Tags.Add("Pragmatics_SourceWorkbookPath", targetWb.FullName);
                pastedShape.Tags.Add("Pragmatics_SourceWorksheet", selectedRange.Worksheet.Name);
                pastedShape.Tags.Add("Pragmatics_RangeName", uniqueRangeName);
                pastedShape.Tags.Add("Pragmatics_ImportType", "Picture");
                pastedShape.Tags.Add("Pragmatics_SizeMode", sizeMode);

                if (shapeSelected)
                {
                    // The pasted picture is sized again in PowerPoint. Match All unlocks the
                    // aspect ratio so both sides can be set, while the other modes lock it and set
                    // one side, which lets the other side follow.
                    if (sizeMode == "Match All")
                    {
                        pastedShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                        pastedShape.Width = selectionRectWidth;
                        pastedShape.Height = selectionRectHeight;
                    }
                    else if (sizeMode == "Match Height")
                    {
                        pastedShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        pastedShape.Height = selectionRectHeight;
                    }
                    else // Match Width
                    {
                        pastedShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        pastedShape.Width = selectionRectWidth;
                    }

                    // The picture takes the placeholder's saved position.
                    pastedShape.Left = selectionRectLeft;
                    pastedShape.Top = selectionRectTop;

                    // The placeholder is removed after the paste. The reference is set to null so
                    // the finally block does not release a deleted shape.
                    selectionRect.Delete();
                    selectionRect = null;
                }
                else
                {
                    // Without a placeholder, the pasted size is kept and only the aspect ratio is
                    // locked.
                    pastedShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                }

                pastedShape.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error importing range as picture: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // ScreenUpdating is switched back on before xlApp is released, and each reference
                // is released only if it was obtained.
                if (xlApp != null) xlApp.ScreenUpdating = true;
                if (pastedShapeRange != null) Marshal.ReleaseComObject(pastedShapeRange);
                if (pastedShape != null) Marshal.ReleaseComObject(pastedShape);
                if (selectionRect != null) Marshal.ReleaseComObject(selectionRect);
                if (selectedRange != null) Marshal.ReleaseComObject(selectedRange);
                if (targetSlide != null) Marshal.ReleaseComObject(targetSlide);
                if (xlApp != null) Marshal.ReleaseComObject(xlApp);
                // Forcing a collection and waiting for finalizers lets the runtime wrappers of COM
                // objects that were not released by hand let go of Excel and PowerPoint.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Imports an Excel range into PowerPoint as a native, editable table.
        /// </summary>
        public static void ImportExcelRangeAsTable(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // Same set-up as the picture import, with the table shape and its Table object held
            // for release in the finally block.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            Microsoft.Office.Interop.Excel.Range selectedRange = null;
            Slide targetSlide = null;
            Microsoft.Office.Interop.PowerPoint.Shape selectionRect = null;
            Microsoft.Office.Interop.PowerPoint.Shape tableContainer = null;
            Microsoft.Office.Interop.PowerPoint.Table pptTable = null;

            try
            {
                try
                {
                    // Only a running Excel is used; without one the import stops with a message.
                    xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                    xlApp.ScreenUpdating = false;
                }
                catch (COMException)
                {
                    MessageBox.Show("Excel is not running.", "Excel Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                selectedRange = xlApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selectedRange == null)
                {
                    MessageBox.Show("Please select a range in Excel.", "Excel Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    // Any failure to find a target slide, including an exception from the view,
                    // ends in the selection message in the catch block.
                    if (ppApp.ActiveWindow == null || ppApp.ActiveWindow.View == null)
                        throw new InvalidOperationException();
                    targetSlide = ppApp.ActiveWindow.View.Slide as Slide;
                    if (targetSlide == null)
                    {
                        // In normal view, the slide can be null — fall back to selection
                        Microsoft.Office.Interop.PowerPoint.Selection ppSel = ppApp.ActiveWindow.Selection;
                        // Falls back to the first slide in a slide selection when the view has no
                        // slide.
                        if (ppSel != null && ppSel.Type == PpSelectionType.ppSelectionSlides && ppSel.SlideRange.Count > 0)
                            targetSlide = ppSel.SlideRange[1];
                    }
                    if (targetSlide == null)
                        throw new InvalidOperationException();
                }
                catch
                {
                    MessageBox.Show("Please select a target slide in PowerPoint.", "PowerPoint Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The first selected shape becomes the placeholder, and its bounds are saved
                // before it is deleted at the end.
                Microsoft.Office.Interop.PowerPoint.Selection selection = ppApp.ActiveWindow.Selection;
                bool shapeSelected = false;
                float selectionRectWidth = 0, selectionRectHeight = 0, selectionRectLeft = 0, selectionRectTop = 0;

                if (selection.Type == PpSelectionType.ppSelectionShapes && selection.ShapeRange.Count > 0)
                {
                    selectionRect = selection.ShapeRange[1];
                    selectionRectWidth = selectionRect.Width;
                    selectionRectHeight = selectionRect.Height;
                    selectionRectLeft = selectionRect.Left;
                    selectionRectTop = selectionRect.Top;
                    shapeSelected = true;
                }

                // Falls back to "Match Width" when the ribbon gives no value.
                string sizeMode = BrivaVio.Ribbon1.Instance?.GetCurrentImportMatchType() ?? "Match Width";

                // The PowerPoint table gets exactly the same number of rows and columns as the
                // Excel selection.
                int rowCount = selectedRange.Rows.Count;
                int colCount = selectedRange.Columns.Count;
                float[] colWidths = new float[colCount];
                float[] rowHeights = new float[rowCount];

                // Per-column widths and per-row heights are kept, not only their totals, so the
                // table's columns and rows can be given the same proportions later.
                for (int c = 1; c <= colCount; c++) colWidths[c - 1] = (float)selectedRange.Cells[1, c].Width;
                for (int r = 1; r <= rowCount; r++) rowHeights[r - 1] = (float)selectedRange.Cells[r, 1].Height;

                float totalExcelWidth = colWidths.Sum();
                float totalExcelHeight = rowHeights.Sum();
                // For a range 200 by 100 points, the aspect ratio is 2.
                float aspectRatio = totalExcelWidth / totalExcelHeight;

                float tableWidth, tableHeight, tableLeft, tableTop;
                // The presentation is needed for the slide size when there is no placeholder.
                Presentation presentation = ppApp.ActivePresentation;

                if (shapeSelected)
                {
                    // With a placeholder 300 by 120 and aspect 2, Match All gives 300 by 120,
                    // Match Height gives 240 by 120, and the default Match Width gives 300 by 150.
                    // The table starts at the placeholder's top-left corner.
                    switch (sizeMode)
                    {
                        case "Match All":
                            tableWidth = selectionRectWidth;
                            tableHeight = selectionRectHeight;
                            break;
                        case "Match Height":
                            tableHeight = selectionRectHeight;
                            tableWidth = tableHeight * aspectRatio;
                            break;
                        default: // Match Width
                            tableWidth = selectionRectWidth;
                            tableHeight = tableWidth / aspectRatio;
                            break;
                    }
                    tableLeft = selectionRectLeft;
                    tableTop = selectionRectTop;
                }
                else
                {
                    // No shape selected: fit within 80% of the slide, centered
                    float slideWidth = presentation.PageSetup.SlideWidth;
                    float slideHeight = presentation.PageSetup.SlideHeight;
                    // The smaller of the two scale factors is used, so the table fits inside 80%
                    // of the slide on both axes. On a 960 by 540 slide with a range of 400 by 200,
                    // the factors are 1.92 and 2.16. That gives a table of 768 by 384, placed at
                    // left 96 and top 78.
                    float scale = Math.Min((slideWidth * 0.8f) / totalExcelWidth, (slideHeight * 0.8f) / totalExcelHeight);
                    tableWidth = totalExcelWidth * scale;
                    tableHeight = totalExcelHeight * scale;
                    tableLeft = (slideWidth - tableWidth) / 2;
                    tableTop = (slideHeight - tableHeight) / 2;
                }

                // The table is created with the computed bounds. Column widths and row heights are
                // set again after the cells are filled.
                tableContainer = targetSlide.Shapes.AddTable(rowCount, colCount, tableLeft, tableTop, tableWidth, tableHeight);
                pptTable = tableContainer.Table;
                // A built-in table style, named by this GUID, is applied before any per-cell
                // formatting, so the fills and borders set later in ApplyFormatting take
                // precedence.
                pptTable.ApplyStyle("{2D5ABB26-0587-4C30-8999-92F81FD0307C}", true);

                // The hidden workbook name and the link tags are made the same way as in the
                // picture import, with "Table" as the import type.
                string uniqueTag = Guid.NewGuid().ToString().Replace("-", "_");
                string uniqueRangeName = "Pragmatics_Link_" + uniqueTag;
                Workbook targetWb = selectedRange.Worksheet.Parent as Workbook;
                targetWb.Names.Add(uniqueRangeName, RefersTo: selectedRange, Visible: false);

                tableContainer.Tags.Add("Pragmatics_LinkedRange_ID", uniqueTag);
                tableContainer.Tags.Add("Pragmatics_SourceWorkbookPath", targetWb.FullName);
                tableContainer.Tags.Add("Pragmatics_SourceWorksheet", selectedRange.Worksheet.Name);
                tableContainer.Tags.Add("Pragmatics_RangeName", uniqueRangeName);
                tableContainer.Tags.Add("Pragmatics_ImportType", "Table");
                tableContainer.Tags.Add("Pragmatics_SizeMode", sizeMode);

                // Handle merges and formatting
                List<Tuple<int, int, int, int>> mergedRanges = new List<Tuple<int, int, int, int>>();
                // This first pass only collects merge blocks, as 1-based (startRow, startCol,
                // endRow, endCol) positions relative to the selection. No PowerPoint cells are
                // changed yet.
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        Microsoft.Office.Interop.Excel.Range cell = selectedRange.Cells[r, c];
                        if (cell.MergeCells)
                        {
                            Microsoft.Office.Interop.Excel.Range mergeArea = cell.MergeArea;
                            // Converts the merge area's sheet position into a position within the
                            // selection. With the selection at B2 and a merge area of C3:D4, the
                            // block is (2, 2, 3, 3).
                            int startRow = mergeArea.Row - selectedRange.Row + 1;
                            int startCol = mergeArea.Column - selectedRange.Column + 1;
                            int endRow = startRow + mergeArea.Rows.Count - 1;
                            int endCol = startCol + mergeArea.Columns.Count - 1;

                            // A multi-row merge is found again on each of its rows, so a block is
                            // added only if the same four bounds are not already listed.
                            if (!mergedRanges.Any(m => m.Item1 == startRow && m.Item2 == startCol && m.Item3 == endRow && m.Item4 == endCol))
                            {
                                mergedRanges.Add(Tuple.Create(startRow, startCol, endRow, endCol));
                            }
                            // Jumps to the last column of the merge, and the loop's increment then
                            // moves past it on this row.
                            c = endCol;
                            Marshal.ReleaseComObject(mergeArea);
                        }
                        else if (AsInt(cell.HorizontalAlignment) == (int)XlHAlign.xlHAlignCenterAcrossSelection)
                        {
                            int cStart = c;
                            // A run of adjacent cells in one row that use center-across-selection
                            // is treated as a merge. Columns 2 to 4 become (r, 2, r, 4), and
                            // scanning carries on at column 5.
                            while (c <= colCount && AsInt(selectedRange.Cells[r, c].HorizontalAlignment) == (int)XlHAlign.xlHAlignCenterAcrossSelection) { c++; }
                            int cEnd = c - 1;
                            if (cStart <= cEnd) mergedRanges.Add(Tuple.Create(r, cStart, r, cEnd));
                            c = cEnd;
                        }
                        Marshal.ReleaseComObject(cell);
                    }
                }

                // All merges are done in PowerPoint first, joining each block's top-left cell with
                // its bottom-right cell.
                foreach (var merge in mergedRanges)
                {
                    pptTable.Cell(merge.Item1, merge.Item2).Merge(pptTable.Cell(merge.Item3, merge.Item4));
                }

                // Each merged block takes its text and formatting from its top-left Excel cell
                // only.
                foreach (var merge in mergedRanges)
                {
                    Microsoft.Office.Interop.PowerPoint.Cell ppCell = pptTable.Cell(merge.Item1, merge.Item2);
                    Microsoft.Office.Interop.Excel.Range excelCell = selectedRange.Cells[merge.Item1, merge.Item2];
                    ppCell.Shape.TextFrame.TextRange.Text = (excelCell.Text as object)?.ToString() ?? "";
                    ApplyFormatting(ppCell, excelCell);
                    // ApplyFormatting has no case for center-across-selection, so the centering is
                    // set again here after it runs.
                    if (AsInt(excelCell.HorizontalAlignment) == (int)XlHAlign.xlHAlignCenterAcrossSelection)
                        ppCell.Shape.TextFrame.TextRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                    Marshal.ReleaseComObject(excelCell);
                }

                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        // A cell is skipped when it lies inside any merge block, because its block
                        // was already filled from the block's top-left cell.
                        bool isMerged = mergedRanges.Any(m => m.Item1 <= r && r <= m.Item3 && m.Item2 <= c && !(c > m.Item4));
                        if (!isMerged)
                        {
                            Microsoft.Office.Interop.PowerPoint.Cell ppCell = pptTable.Cell(r, c);
                            Microsoft.Office.Interop.Excel.Range excelCell = selectedRange.Cells[r, c];
                            ppCell.Shape.TextFrame.TextRange.Text = (excelCell.Text as object)?.ToString() ?? "";
                            ApplyFormatting(ppCell, excelCell);
                            Marshal.ReleaseComObject(excelCell);
                        }
                    }
                }

                // Each column gets its share of the table width. With Excel widths of 48 and 96
                // (total 144) and a table 300 wide, the columns become 100 and 200. Rows work the
                // same way with heights.
                for (int c = 1; c <= colCount; c++) pptTable.Columns[c].Width = (colWidths[c - 1] / totalExcelWidth) * tableWidth;
                for (int r = 1; r <= rowCount; r++) pptTable.Rows[r].Height = (rowHeights[r - 1] / totalExcelHeight) * tableHeight;

                // The placeholder is deleted only after the table is fully built, and set to null
                // so the finally block does not release it.
                if (selectionRect != null)
                {
                    selectionRect.Delete();
                    selectionRect = null;
                }

                tableContainer.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error importing range as table: " + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // ScreenUpdating is switched back on before Excel is released, and the other
                // references are released only when they were obtained.
                if (xlApp != null) { xlApp.ScreenUpdating = true; Marshal.ReleaseComObject(xlApp); }
                if (pptTable != null) Marshal.ReleaseComObject(pptTable);
                if (tableContainer != null) Marshal.ReleaseComObject(tableContainer);
                if (selectionRect != null) Marshal.ReleaseComObject(selectionRect);
                if (selectedRange != null) Marshal.ReleaseComObject(selectedRange);
                if (targetSlide != null) Marshal.ReleaseComObject(targetSlide);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Updates source-linked ranges in the active presentation.
        /// </summary>
        public static void UpdateRangeLinks(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            // presentation, xlApp and cache are declared outside the try block so the finally
            // block can clean them up on any exit.
            Microsoft.Office.Interop.Excel.Application xlApp = null;
            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
            // Records whether this method created the Excel instance, which decides later whether
            // Excel may be quit.
            bool startedXlApp = false;
            ExcelLinking.WorkbookCache cache = null;
            // Collects warnings and the updated and failed counts across all shapes, and shows
            // them in a single summary at the end.
            var warnings = new WarningCollector(50);

            try
            {
                // With no active presentation there is nothing to refresh, so the method stops
                // before touching Excel.
                if (ppApp?.ActivePresentation == null)
                {
                    MessageBox.Show("No active presentation found.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                presentation = ppApp.ActivePresentation;

                try
                {
                    // A running Excel is used when one exists. Otherwise a new instance is created
                    // from its COM class ID.
                    xlApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                }
                catch (COMException)
                {
                    try
                    {
                        Type xlAppType = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
                        xlApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(xlAppType);
                        startedXlApp = true;
                        // A started instance is made visible but minimized.
                        xlApp.Visible = true;
                        xlApp.WindowState = Microsoft.Office.Interop.Excel.XlWindowState.xlMinimized;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Could not start Excel: " + ex.Message, "Excel Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                if (xlApp == null)
                {
                    MessageBox.Show("Could not connect to or start Excel.", "Excel Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Screen updating and alerts are off for the whole refresh, and both are switched
                // back on in the finally block.
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;

                // One cache is shared by all shapes, so each source workbook is looked up through
                // the same object throughout the refresh.
                cache = new ExcelLinking.WorkbookCache(xlApp, true);

                // Each slide is processed on its own. An exception on one slide is recorded as a
                // warning and a failure, and the loop goes on to the next slide.
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in presentation.Slides)
                {
                    Microsoft.Office.Interop.PowerPoint.Shapes shapes = null;
                    try
                    {
                        try
                        {
                            // Moves the window to the slide before its shapes are handled, with a
                            // short pause after. If navigation fails, only a warning is added and
                            // the slide is still processed.
                            ppApp.ActiveWindow.View.GotoSlide(slide.SlideIndex);
                            System.Threading.Thread.Sleep(50);
                        }
                        catch (Exception slideNavEx)
                        {
                            warnings.AddWarning($"Could not activate slide {slide.SlideIndex}: {slideNavEx.Message}");
                        }

                        shapes = slide.Shapes;

                        // Runs backwards because each refreshed shape is added at the end and its
                        // old shape is deleted. Neither change alters the positions of shapes with
                        // lower indices that are still to be visited.
                        for (int i = shapes.Count; i >= 1; i--)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape shape = null;
                            try
                            {
                                shape = shapes[i];

                                // Shapes without a link ID tag are skipped; PowerPoint returns an
                                // empty string for a tag that is not set.
                                if ((string)shape.Tags["Pragmatics_LinkedRange_ID"] == "")
                                    continue;

                                string workbookPath = shape.Tags["Pragmatics_SourceWorkbookPath"];
                                string worksheetName = shape.Tags["Pragmatics_SourceWorksheet"];
                                string rangeName = shape.Tags["Pragmatics_RangeName"];
                                string importType = shape.Tags["Pragmatics_ImportType"];

                                // A link without a workbook path, sheet name or range name cannot
                                // be rebuilt and is skipped without a warning.
                                if (string.IsNullOrEmpty(workbookPath) || string.IsNullOrEmpty(worksheetName) || string.IsNullOrEmpty(rangeName))
                                    continue;

                                float left = shape.Left;
                                float top = shape.Top;
                                float width = shape.Width;
                                float height = shape.Height;

                            // The cache returns the workbook, whether it has just been opened, and
                            // the path it recorded. If that path differs from the stored tag,
                            // ignoring case, it is written to the new shape's path tag further
                            // down.
                            Microsoft.Office.Interop.Excel.Workbook wb = cache.GetOrOpen(workbookPath, out bool justOpened, out string recordedPath);

                            if (wb == null)
                            {
                                warnings.AddWarning($"Range link: Workbook not found: {System.IO.Path.GetFileName(workbookPath)}");
                                warnings.IncrementFailed();
                                continue;
                            }

                            // Check if path changed
                            bool pathChanged = !string.Equals(recordedPath, workbookPath, StringComparison.OrdinalIgnoreCase);

                            Microsoft.Office.Interop.Excel.Worksheet ws = null;
                            Microsoft.Office.Interop.Excel.Name nameObj = null;
                            Microsoft.Office.Interop.Excel.Range sourceRange = null;

                            try
                            {
                                // A missing sheet or an invalid name is counted as a failure. The
                                // continue still runs the finally block, which releases what was
                                // obtained.
                                ws = wb.Worksheets[worksheetName];
                                if (ws == null) { warnings.AddWarning($"Range link: Worksheet '{worksheetName}' not found"); warnings.IncrementFailed(); continue; }

                                // The range is found again through the hidden defined name made at
                                // import time, not through a stored address.
                                nameObj = wb.Names.Item(rangeName);
                                sourceRange = nameObj.RefersToRange;
                                if (sourceRange == null) { warnings.AddWarning($"Range link: Range '{rangeName}' is invalid"); warnings.IncrementFailed(); continue; }

                                Microsoft.Office.Interop.PowerPoint.Shape selRect = null;
                                Microsoft.Office.Interop.PowerPoint.ShapeRange pastedRange = null;

                                // The picture refresh copies the range at its current sheet size.
                                // There is no temporary resize and no clipboard clear here.
                                if (importType == "Picture")
                                {
                                    var oldDPB = ws.DisplayPageBreaks;
                                    var oldGrid = xlApp.ActiveWindow.DisplayGridlines;
                                    var oldView = xlApp.ActiveWindow.View;
                                    try
                                    {
                                        ws.DisplayPageBreaks = false;
                                        xlApp.ActiveWindow.DisplayGridlines = false;
                                        xlApp.ActiveWindow.View = XlWindowView.xlNormalView;

                                        // Gridlines, page breaks and page layout view are hidden
                                        // first, as in the import, so they do not appear in the
                                        // screen capture.
                                        sourceRange.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture);
                                        ClipboardHelper.WaitForClipboardReady(300, 30);

                                        // Pastes as an enhanced metafile onto the same slide, with
                                        // 3 given as the retry count, and takes the first pasted
                                        // shape as the replacement.
                                        pastedRange = ClipboardHelper.RetryPaste(() =>
                                            slide.Shapes.PasteSpecial(
                                                PpPasteDataType.ppPasteEnhancedMetafile,
                                                Microsoft.Office.Core.MsoTriState.msoFalse), 3);
                                        selRect = pastedRange[1];
                                    }
                                    finally
                                    {
                                        ws.DisplayPageBreaks = oldDPB;
                                        xlApp.ActiveWindow.DisplayGridlines = oldGrid;
                                        xlApp.ActiveWindow.View = oldView;
                                    }
                                }
                                else if (importType == "Table")
                                {
                                    // The refresh rebuilds a table from raw Value2 values only,
                                    // without the formatting, merges or style applied at first
                                    // import. A single-cell range returns a scalar rather than an
                                    // array, so it is put in a 1-based 1x1 array.
                                    object[,] arrayValues = ValleRel.Classes.AutoFill.To2D(sourceRange.Value2, 1, 1);
                                    int rowCount = arrayValues.GetLength(0);
                                    int colCount = arrayValues.GetLength(1);

                                    // The new table is placed at the old shape's left and top,
                                    // with -1 passed for its width and height.
                                    Microsoft.Office.Interop.PowerPoint.Shape tableContainer = slide.Shapes.AddTable(rowCount, colCount, left, top, -1, -1);
                                    Microsoft.Office.Interop.PowerPoint.Table pptTable = tableContainer.Table;

                                    // Each cell gets the Value2 text only, so formatted displays
                                    // such as currency or dates show their raw stored values, and
                                    // empty cells become an empty string.
                                    for (int r = 1; r <= rowCount; r++)
                                    {
                                        for (int c = 1; c <= colCount; c++)
                                        {
                                            string val = arrayValues[r, c]?.ToString() ?? "";
                                            Microsoft.Office.Interop.PowerPoint.TextRange tr = pptTable.Cell(r, c).Shape.TextFrame.TextRange;
                                            tr.Text = val;
                                            Marshal.ReleaseComObject(tr);
                                        }
                                    }
                                    Marshal.ReleaseComObject(pptTable);

                                    // The table shape goes into the same variable as a pasted
                                    // picture, so the tag copying and replacement below serve both
                                    // import types.
                                    selRect = tableContainer; // Reuse Shape variable
                                }

                                // Apply link context and size from source shape, then replace original
                                if (selRect != null)
                                {
                                    // Copy tags, updating the workbook path if it moved
                                    for (int t = 1; t <= shape.Tags.Count; t++)
                                    {
                                        // Every tag of the old shape is copied, including the link
                                        // ID, so the new shape is found again on the next refresh.
                                        var name = shape.Tags.Name(t);
                                        var value = shape.Tags.Value(t);

                                        // Only the workbook path tag is rewritten, and only when
                                        // the cache reported a different path.
                                        if (pathChanged && string.Equals(name, "Pragmatics_SourceWorkbookPath", StringComparison.OrdinalIgnoreCase))
                                        {
                                            selRect.Tags.Add(name, recordedPath);
                                        }
                                        else
                                        {
                                            selRect.Tags.Add(name, value);
                                        }
                                    }

                                    // Apply stored size mode
                                    SizeModeUtil.ApplyFromSource(shape, selRect);

                                    // Delete old shape and select the new one
                                    shape.Delete();
                                    // The old shape is deleted before this line. The reference is
                                    // cleared so the finally block does not release the deleted
                                    // shape.
                                    shape = null;

                                    selRect.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
                                    // Counted as updated only when a replacement shape exists. An
                                    // unknown import type leaves the old shape as it is and is not
                                    // counted either way.
                                    warnings.IncrementUpdated();
                                    Marshal.ReleaseComObject(selRect);
                                }

                                if (pastedRange != null)
                                    Marshal.ReleaseComObject(pastedRange);
                            }
                            catch (Exception rangeEx)
                            {
                                // A failure on one link is recorded and counted, and the loop
                                // moves on to the next shape.
                                warnings.AddWarning($"Failed to update range '{rangeName}': {rangeEx.Message}");
                                warnings.IncrementFailed();
                            }
                            finally
                            {
                                if (sourceRange != null) Marshal.ReleaseComObject(sourceRange);
                                if (nameObj != null) Marshal.ReleaseComObject(nameObj);
                                if (ws != null) Marshal.ReleaseComObject(ws);
                            }
                        }
                        finally
                        {
                            // Releases the shape reference for each index visited, unless it was
                            // deleted and cleared.
                            if (shape != null) Marshal.ReleaseComObject(shape);
                        }
                    }
                }
                catch (Exception slideEx)
                {
                    // Catches errors outside the per-shape handling, such as reading the slide's
                    // shapes, and counts them as one failure for the slide.
                    warnings.AddWarning($"Error processing slide {slide.SlideIndex}: {slideEx.Message}");
                    warnings.IncrementFailed();
                }
                finally
                {
                    if (shapes != null) Marshal.ReleaseComObject(shapes);
                    // Each slide object from the enumeration is released after use.
                    Marshal.ReleaseComObject(slide);
                }
            }

            // The summary is shown only when the loop finishes. An outer exception shows its own
            // message instead.
            warnings.ShowSummary("Range Links Update Complete");
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred during update: " + ex.Message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The cache is disposed before Excel's open workbook count is checked below.
                cache?.Dispose();
                if (xlApp != null)
                {
                    xlApp.ScreenUpdating = true;
                    xlApp.DisplayAlerts = true;
                    // Only quit Excel if we started it AND no user workbooks are open
                    if (startedXlApp && xlApp.Workbooks.Count == 0)
                        xlApp.Quit();
                    Marshal.ReleaseComObject(xlApp);
                }
                // Releases the presentation and forces a collection so unreleased COM wrappers let
                // go of both applications.
                if (presentation != null) Marshal.ReleaseComObject(presentation);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        #region Formatting Helpers

        /// <summary>
        /// Copies the Excel cell's text, font, underline, fill, borders, alignment and margins onto
        /// a PowerPoint table cell. The import calls it for each unmerged cell and for the top-left
        /// cell of each merged block.
        /// </summary>
        private static void ApplyFormatting(Microsoft.Office.Interop.PowerPoint.Cell ppCell, Microsoft.Office.Interop.Excel.Range excelCell)
        {
            // Text is the cell's displayed string, so number formats already applied in Excel
            // carry over as characters.
            string rawText = (excelCell.Text as object)?.ToString() ?? "";
            string numberFormat = (excelCell.NumberFormat as object)?.ToString() ?? "General";

            string formattedText = rawText;
            bool hasImpliedSpaces = false;
            float leftPadding = 0f;
            float rightPadding = 0f;

            // Only non-General formats are parsed, to find underscore padding. The text itself is
            // still the cell's Text value.
            if (numberFormat != "General")
            {
                var formatInfo = ParseNumberFormat(numberFormat, excelCell);
                formattedText = formatInfo.FormattedText;
                hasImpliedSpaces = formatInfo.HasImpliedSpaces;
                leftPadding = formatInfo.LeftPadding;
                rightPadding = formatInfo.RightPadding;
            }

            // Writes the text again, replacing what the caller set, so the cell ends up with the
            // parsed format's text.
            ppCell.Shape.TextFrame.TextRange.Text = formattedText;
            Microsoft.Office.Interop.PowerPoint.Font pptFont = ppCell.Shape.TextFrame.TextRange.Font;

            // Null font properties fall back to Calibri, size 11, not bold, not italic and black.
            pptFont.Name = (excelCell.Font.Name as object)?.ToString() ?? "Calibri";
            pptFont.Size = AsFloat(excelCell.Font.Size, 11f);
            pptFont.Bold = AsBool(excelCell.Font.Bold) ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
            pptFont.Italic = AsBool(excelCell.Font.Italic) ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
            // Excel's color integer is passed straight to PowerPoint's RGB, since both use the
            // same packed red, green and blue layout.
            pptFont.Color.RGB = AsInt(excelCell.Font.Color, 0);

            // Only single underline is shown as a text underline. Double and other styles, apart
            // from accounting, end up with none.
            int underline = AsInt(excelCell.Font.Underline, (int)XlUnderlineStyle.xlUnderlineStyleNone);
            switch (underline)
            {
                case (int)XlUnderlineStyle.xlUnderlineStyleSingle:
                    pptFont.Underline = Microsoft.Office.Core.MsoTriState.msoTrue;
                    break;
                // Single accounting underline is drawn as a 1-point solid bottom border in the
                // font color, not as a text underline.
                case (int)XlUnderlineStyle.xlUnderlineStyleSingleAccounting:
                    pptFont.Underline = Microsoft.Office.Core.MsoTriState.msoFalse;
                    Microsoft.Office.Interop.PowerPoint.LineFormat bottomBorder = ppCell.Borders[PpBorderType.ppBorderBottom];
                    bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    bottomBorder.Weight = 1f;
                    bottomBorder.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineSolid;
                    bottomBorder.ForeColor.RGB = AsInt(excelCell.Font.Color, 0);
                    break;
                default:
                    pptFont.Underline = Microsoft.Office.Core.MsoTriState.msoFalse;
                    break;
            }

            // No pattern or a solid pattern becomes a solid fill in the cell color, which falls
            // back to white when the color is null.
            int pattern = AsInt(excelCell.Interior.Pattern, (int)XlPattern.xlPatternNone);
            if (pattern == (int)XlPattern.xlPatternNone || pattern == (int)XlPattern.xlPatternSolid)
            {
                ppCell.Shape.Fill.ForeColor.RGB = AsInt(excelCell.Interior.Color, 0xFFFFFF);
                ppCell.Shape.Fill.Solid();
            }
            else
            {
                // Handle hatch fills - PowerPoint supports similar pattern fills
                MsoPatternType? msoPattern = MapExcelPatternToPowerPoint(pattern);
                // Patterns with a mapped PowerPoint type become a pattern fill. Any unmapped
                // pattern falls back to a solid fill in the cell color.
                if (msoPattern.HasValue)
                {
                    ppCell.Shape.Fill.Patterned(msoPattern.Value);
                    // Pattern color goes to ForeColor, the cell color to BackColor.
                    ppCell.Shape.Fill.ForeColor.RGB = AsInt(excelCell.Interior.PatternColor, 0);
                    ppCell.Shape.Fill.BackColor.RGB = AsInt(excelCell.Interior.Color, 0xFFFFFF);
                }
                else
                {
                    ppCell.Shape.Fill.ForeColor.RGB = AsInt(excelCell.Interior.Color, 0xFFFFFF);
                    ppCell.Shape.Fill.Solid();
                }
            }

            // Only the four outer edges are copied. Diagonal Excel borders are not mapped.
            var borders = new Dictionary<XlBordersIndex, PpBorderType>
            {
                { XlBordersIndex.xlEdgeTop, PpBorderType.ppBorderTop },
                { XlBordersIndex.xlEdgeBottom, PpBorderType.ppBorderBottom },
                { XlBordersIndex.xlEdgeLeft, PpBorderType.ppBorderLeft },
                { XlBordersIndex.xlEdgeRight, PpBorderType.ppBorderRight }
            };

            foreach (var border in borders)
            {
                Microsoft.Office.Interop.Excel.Border excelBorder = excelCell.Borders[border.Key];
                dynamic pptBorder = ppCell.Borders[border.Value];

                // A missing line style counts as none, which hides that PowerPoint border.
                int lineStyle = AsInt(excelBorder.LineStyle, (int)XlLineStyle.xlLineStyleNone);
                if (lineStyle != (int)XlLineStyle.xlLineStyleNone)
                {
                    pptBorder.DashStyle = lineStyle == (int)XlLineStyle.xlDash ? Microsoft.Office.Core.MsoLineDashStyle.msoLineDash : Microsoft.Office.Core.MsoLineDashStyle.msoLineSolid;

                    int excelWeight = AsInt(excelBorder.Weight, (int)XlBorderWeight.xlThin);
                    // Dashed lines stay dashed and every other style becomes solid. Thin maps to 1
                    // point, hairline to 0.5, medium to 2, and any other weight, such as thick, to
                    // 4.
                    pptBorder.Weight = excelWeight == (int)XlBorderWeight.xlThin ? 1f : (excelWeight == (int)XlBorderWeight.xlHairline ? 0.5f : (excelWeight == (int)XlBorderWeight.xlMedium ? 2f : 4f));
                    pptBorder.ForeColor.RGB = AsInt(excelBorder.Color, 0);
                    pptBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                }
                else
                {
                    pptBorder.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
            }

        // Explicit left, center and right carry over. General and every other setting, including
        // center-across-selection, follow the General rule of text to the left and everything else
        // to the right.
        int horizontalAlignment = AsInt(excelCell.HorizontalAlignment, (int)XlHAlign.xlHAlignGeneral);
            PpParagraphAlignment pptAlignment;
            if (horizontalAlignment == (int)Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter)
                pptAlignment = PpParagraphAlignment.ppAlignCenter;
            else if (horizontalAlignment == (int)Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight)
                pptAlignment = PpParagraphAlignment.ppAlignRight;
            else if (horizontalAlignment == (int)Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft)
                pptAlignment = PpParagraphAlignment.ppAlignLeft;
            else
                pptAlignment = excelCell.Value2 is string ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight;

            // When the caller has merged the cell for center-across-selection, it sets centering
            // again after this.
            ppCell.Shape.TextFrame.TextRange.ParagraphFormat.Alignment = pptAlignment;

            // Top and bottom carry over. Center, the null default, and justify or distributed all
            // become middle.
            int verticalAlignment = AsInt(excelCell.VerticalAlignment, (int)XlVAlign.xlVAlignCenter);
            MsoVerticalAnchor pptAnchor;
            if (verticalAlignment == (int)XlVAlign.xlVAlignTop)
                pptAnchor = MsoVerticalAnchor.msoAnchorTop;
            else if (verticalAlignment == (int)XlVAlign.xlVAlignBottom)
                pptAnchor = MsoVerticalAnchor.msoAnchorBottom;
            else
                pptAnchor = MsoVerticalAnchor.msoAnchorMiddle;

            ppCell.Shape.TextFrame.VerticalAnchor = pptAnchor;

            // Without underscore padding, each indent level adds 10 points of left margin, so
            // level 2 gives 20 points. With underscore padding, the computed left and right
            // paddings are used instead.
            int indentLevel = AsInt(excelCell.IndentLevel);
            // When implied spaces exist, use exact padding; otherwise apply standard cell indent padding
            ppCell.Shape.TextFrame.MarginLeft = hasImpliedSpaces ? leftPadding : (indentLevel > 0 ? indentLevel * 10 : 0);
            ppCell.Shape.TextFrame.MarginRight = hasImpliedSpaces ? rightPadding : 0;
            // Top and bottom margins are zeroed so the text sits tight in rows sized from the
            // Excel heights.
            ppCell.Shape.TextFrame.MarginTop = 0;
            ppCell.Shape.TextFrame.MarginBottom = 0;
        }

        /// <summary>
        /// Maps Excel pattern constants to PowerPoint MSO pattern types.
        /// </summary>
        private static System.Nullable<MsoPatternType> MapExcelPatternToPowerPoint(int excelPattern)
        {
            // Local constants give the Excel pattern values used by the switch below.
            const int xlPatternVertical = -4166;
            const int xlPatternUp = -4162;
            const int xlPatternHorizontal = -4128;
            const int xlPatternDown = -4121;
            const int xlPatternChecker = 9;
            const int xlPatternLightHorizontal = 11;
            const int xlPatternLightVertical = 12;
            const int xlPatternLightDown = 13;
            const int xlPatternLightUp = 14;
            const int xlPatternGrid = 15;
            const int xlPatternCrissCross = 16;

            // Each mapped Excel hatch pattern has one PowerPoint pattern type. Any pattern not
            // listed returns null, and the caller then uses a solid fill.
            switch (excelPattern)
            {
                case xlPatternDown:
                    return MsoPatternType.msoPatternDarkDownwardDiagonal;
                case xlPatternUp:
                    return MsoPatternType.msoPatternDarkUpwardDiagonal;
                case xlPatternVertical:
                    return MsoPatternType.msoPatternVertical;
                case xlPatternHorizontal:
                    return MsoPatternType.msoPatternHorizontal;
                case xlPatternLightDown:
                    return MsoPatternType.msoPatternLightDownwardDiagonal;
                case xlPatternLightUp:
                    return MsoPatternType.msoPatternLightUpwardDiagonal;
                case xlPatternLightHorizontal:
                    return MsoPatternType.msoPatternLightHorizontal;
                case xlPatternLightVertical:
                    return MsoPatternType.msoPatternLightVertical;
                case xlPatternGrid:
                    return MsoPatternType.msoPatternSmallGrid;
                case xlPatternChecker:
                    return MsoPatternType.msoPatternSmallCheckerBoard;
                case xlPatternCrissCross:
                    // Criss-cross is mapped to the dashed vertical pattern.
                    return MsoPatternType.msoPatternDashedVertical;
                default:
                    return null; // Use solid fill
            }
        }

        /// <summary>
        /// Parses Excel number format strings and converts them to PowerPoint-compatible format.
        /// </summary>
        private static NumberFormatInfo ParseNumberFormat(string numberFormat, Microsoft.Office.Interop.Excel.Range excelCell)
        {
            // The text starts as the cell's displayed Text and is never changed below. Only the
            // padding fields depend on the format.
            var result = new NumberFormatInfo
            {
                FormattedText = (excelCell.Text as object)?.ToString() ?? "",
                HasImpliedSpaces = false,
                LeftPadding = 0,
                RightPadding = 0
            };

            // Split by semicolon to get positive, negative, zero, text formats
            string[] formatSections = numberFormat.Split(';');
            if (formatSections.Length == 0)
                return result;

            // Use positive format by default
            string activeFormat = formatSections[0];

            // Apply appropriate format based on value
            if (excelCell.Value != null)
            {
                // Only double values choose the negative or zero section. A date cell returns a
                // DateTime from Value and so keeps the first section. A string uses the fourth
                // section only when four sections exist.
                object value = excelCell.Value;
                if (value is double doubleVal)
                {
                    // With the format "#,##0_);(#,##0)", -5 selects "(#,##0)", which has no
                    // underscore and so no padding, while 5 keeps "#,##0_)".
                    if (doubleVal < 0 && formatSections.Length > 1)
                        activeFormat = formatSections[1];
                    else if (doubleVal == 0 && formatSections.Length > 2)
                        activeFormat = formatSections[2];
                }
                else if (excelCell.Value is string && formatSections.Length > 3)
                {
                    activeFormat = formatSections[3];
                }
            }

            // Check for underscore (implied space for alignment)
            if (activeFormat.IndexOf('_') >= 0)
            {
                // Any underscore in the chosen section counts, even one at the very end that is
                // not itself counted as padding below.
                result.HasImpliedSpaces = true;
                int underscoreCountBefore = 0;
                int underscoreCountAfter = 0;
                bool beforeDecimal = true;

                // Scans the section once. Underscores seen before the first '#' or '0' pad the
                // left side, and the rest pad the right side.
                for (int i = 0; i < activeFormat.Length; i++)
                {
                    if (activeFormat[i] == '_' && i + 1 < activeFormat.Length)
                    {
                        // Underscores before any digit placeholder pad the left side, the rest the right side
                        string preceding = activeFormat.Substring(0, i);
                        // Both the flag and the preceding text are checked, so an underscore
                        // counts as left padding only if no '#' or '0' has come before it.
                        if (beforeDecimal && preceding.IndexOf('#') == -1 && preceding.IndexOf('0') == -1)
                        {
                            underscoreCountBefore++;
                        }
                        else
                        {
                            underscoreCountAfter++;
                        }

                        // Skips the character that follows the underscore, since it only sets the
                        // width of the gap and is not itself a placeholder.
                        i++; // Skip the character after underscore (the spacing character)
                    }
                    else if (activeFormat[i] == '#' || activeFormat[i] == '0')
                    {
                        // After the first digit placeholder, every later underscore counts toward
                        // the right padding.
                        beforeDecimal = false;
                    }
                }

                // Approximate padding based on font size (rough estimate)
                // In Excel, underscore adds the width of the character following it
                float fontSize = AsFloat(excelCell.Font.Size, 11f);
                // Each padded character is estimated at half the font size, which is 5.5 points
                // for 11-point text.
                float estimatedCharWidth = fontSize * 0.5f; // Rough estimate
                // For "_(#,##0_)" at 11 points, one underscore comes before the digits and one
                // after, so both the left and right padding are 5.5 points.
                result.LeftPadding = underscoreCountBefore * estimatedCharWidth;
                result.RightPadding = underscoreCountAfter * estimatedCharWidth;
            }

            return result;
        }

        /// <summary>
        /// Structure to hold parsed number format information.
        /// </summary>
        private struct NumberFormatInfo
        {
            /// <summary>
            /// The cell's displayed text, copied from Excel's Text property.
            /// </summary>
            public string FormattedText;
            /// <summary>
            /// True when the chosen format section contains an underscore. ApplyFormatting then
            /// uses the paddings below as margins instead of the indent.
            /// </summary>
            public bool HasImpliedSpaces;
            /// <summary>
            /// The estimated left padding in points, from underscores before the first digit
            /// placeholder.
            /// </summary>
            public float LeftPadding;
            /// <summary>
            /// The estimated right padding in points, from underscores after the first digit
            /// placeholder.
            /// </summary>
            public float RightPadding;
        }

        #endregion
    }
}
