using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using System.Runtime.CompilerServices;
using System.Linq;

namespace ValleRel
{
    /// <summary>
    /// All members are static, and only the three progress fields keep state between calls.
    /// </summary>
    public static class CellRangeFormatting
    {

        /// <summary>
        /// Windows virtual-key code of the Esc key, polled with GetAsyncKeyState during reversals
        /// so that holding Esc stops the swap loop.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;
        /// <summary>
        /// Overlay window shown during ReverseColumns and ReverseRows; HideProgressIndicator sets
        /// it back to null when a reversal ends.
        /// </summary>
        private static Form _progressForm = null;
        /// <summary>
        /// Number of swaps the current reversal will perform, read by the overlay's Paint handler.
        /// </summary>
        private static int _progressTotal = 0;
        /// <summary>
        /// One-based index of the swap being performed, written by the reversal loops just before
        /// each repaint; 0 until the first swap starts.
        /// </summary>
        private static int _progressCurrent = 0;

        /// <summary>
        /// Win32 call whose returned short has its high bit (0x8000) set while the key is down at
        /// the moment of the call, so the loops can test Esc without handling keyboard events.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Attaches to an already running PowerPoint through the running object table and never
        /// starts one. When none is registered, GetActiveObject throws COMException, which becomes
        /// an error box and a null result that callers check.
        /// </summary>
        private static PowerPoint.Application GetPPTApplication()
        {
            try
            {
                return Marshal.GetActiveObject("PowerPoint.Application") as PowerPoint.Application;
            }
            catch (COMException)
            {
                MessageBox.Show("PowerPoint is not running.", "CellRangeFormatting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Draws an unfilled, red-outlined rectangle on the active Excel sheet at the active cell's
        /// top-left corner, sized like the first shape selected in PowerPoint and with that shape's
        /// outline weight. Both applications measure in points, so width, height and weight carry
        /// over without conversion; with several shapes selected, only ShapeRange[1] is used.
        /// </summary>
        public static void InsertGuide()
        {
            PowerPoint.Application pptApp = GetPPTApplication();
            if (pptApp == null)
                return;

            // Any selection other than shapes, such as text inside a shape or slides, is rejected
            // before ShapeRange is read.
            PowerPoint.Selection selection = pptApp.ActiveWindow.Selection;
            if(selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                MessageBox.Show("Please select a shape in PowerPoint.", "PPTGuide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PowerPoint.Shape pptShape = selection.ShapeRange[1];

            float width = pptShape.Width;
            float height = pptShape.Height;

            float borderWeight = pptShape.Line.Weight;

            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            // ActiveSheet can be a chart sheet, in which case the cast yields null and the command
            // ends silently.
            Microsoft.Office.Interop.Excel.Worksheet worksheet = excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            if (worksheet == null)
                return;

            // The rectangle's corner comes from the active cell even when a larger range is
            // selected.
            Microsoft.Office.Interop.Excel.Range activeCell = excelApp.ActiveCell;
            float left = (float)activeCell.Left;
            float top = (float)activeCell.Top;

            Microsoft.Office.Interop.Excel.Shape newShape = worksheet.Shapes.AddShape(
                MsoAutoShapeType.msoShapeRectangle, left, top, width, height);

            // With no fill, the cells underneath stay visible and the rectangle works as an
            // outline guide; red is converted to the OLE colour integer that the RGB property
            // takes.
            newShape.Fill.Visible = MsoTriState.msoFalse;
            newShape.Line.Visible = MsoTriState.msoTrue;
            newShape.Line.Weight = borderWeight;
            newShape.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
        }

        /// <summary>
        /// Scales the widths of the selected columns and the heights of the selected rows so the
        /// selection's overall size matches the first selected PowerPoint shape, then adjusts the
        /// first column alone so the total width lands on the target. Example: a 200×100 pt range
        /// and a 300×150 pt shape give scaleX 1.5 and scaleY 1.5.
        /// </summary>
        public static void ResizeToPowerPoint()
        {
            PowerPoint.Application pptApp = GetPPTApplication();
            if (pptApp == null)
                return;

            PowerPoint.Selection selection = pptApp.ActiveWindow.Selection;
            if (selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
            {
                MessageBox.Show("Please select a shape in PowerPoint.", "ResizeToPowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PowerPoint.Shape pptShape = selection.ShapeRange[1];
            double targetWidth = pptShape.Width;   // points
            double targetHeight = pptShape.Height; // points

            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            // The cast yields null when something other than cells, such as a shape or chart, is
            // selected in Excel.
            Microsoft.Office.Interop.Excel.Range sel = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (sel == null)
            {
                MessageBox.Show("Please select a range of cells in Excel.", "ResizeToPowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Safer: derive current size from range bounds
            dynamic dsel = sel;
            // A Range's Width and Height are its total extent in points, the same unit as the
            // PowerPoint shape, so the ratios below compare like with like.
            double currentWidth = (double)dsel.Width;
            double currentHeight = (double)dsel.Height;

            // A zero extent, for example when all selected columns or rows are hidden, would make
            // the scale factors infinite, so the command stops here.
            if (currentWidth <= 0 || currentHeight <= 0)
            {
                MessageBox.Show("Could not determine current range size.", "ResizeToPowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Each axis gets its own factor, so the range can change its aspect ratio to match the
            // shape.
            double scaleX = targetWidth / currentWidth;
            double scaleY = targetHeight / currentHeight;

            // Anchor column is the first column of the selection
            dynamic anchorCol = dsel.Columns[1];

            // Points per column-width unit of the anchor column, measured before anything changes
            double anchorOrigWidth = anchorCol.ColumnWidth;
            // ColumnWidth is in character-width units while Width is in points, so their ratio is
            // the points per unit for this column; for example, 48 pt over 8.43 units gives about
            // 5.69. When the anchor reports a width of 0, 1.0 is used instead to avoid dividing by
            // zero.
            double denom = (anchorOrigWidth > 0.0) ? (double)anchorCol.Width / anchorOrigWidth : 1.0;

            // Scale every column first
            foreach (Microsoft.Office.Interop.Excel.Range col in sel.Columns)
            {
                // Each column is multiplied by the same factor, keeping the proportions between
                // columns; the width Excel stores can differ slightly from the product, which is
                // why the total may miss the target. A column that refuses the new width keeps its
                // old one.
                try { col.ColumnWidth = col.ColumnWidth * scaleX; }
                catch { /* skip merged/protected columns */ }
            }
            // Rows can be scaled independently
            foreach (Microsoft.Office.Interop.Excel.Range row in sel.Rows)
            {
                // RowHeight is already in points, so rows are scaled once and get no later
                // correction step.
                try { row.RowHeight = row.RowHeight * scaleY; }
                catch { /* skip merged rows, etc. */ }
            }

            // Now fit the anchor column exactly, absorbing rounding error
            double currentSelWidth = (double)dsel.Width;        // width after scaling
            // Example: a 300 pt target with 296 pt reached after scaling leaves 4 pt; divided by a
            // denom of 5.69, that adds about 0.70 units to the anchor column. A negative remainder
            // narrows the column instead.
            double Wneeded = targetWidth - currentSelWidth;     // extra width required
            double fineTune = (denom > 0) ? (Wneeded / denom) : 0.0;

            // Only the anchor column is corrected; if Excel rejects the new width, the catch
            // leaves the scaled total from the loop above.
            try { anchorCol.ColumnWidth = anchorCol.ColumnWidth + fineTune; }
            catch { /* ignore if something odd, though we guard the anchor */ }

        }

        /// <summary>
        /// Replaces each single-row merged block touched by the selection with unmerged cells that
        /// keep the top-left value and show it centred with Center Across Selection; merges
        /// spanning more than one row stay as they are. Example: B2:D2 merged and holding "Total"
        /// becomes B2 holding "Total", with B2:D2 aligned center across selection.
        /// </summary>
        public static void mergeToCenterAcrossSelection()
        {
            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Range range = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (range == null)
            { 
                return; 
            }

            // Once a block is unmerged, its remaining cells report MergeCells false, so each block
            // is handled once even though the loop visits all of its cells.
            foreach (Microsoft.Office.Interop.Excel.Range cell in range.Cells)
            {

                if (cell.MergeCells)
                {
                    Microsoft.Office.Interop.Excel.Range mergeArea = cell.MergeArea;

                    if (mergeArea.Rows.Count == 1)
                    {
                        // A merged block holds its value only in the top-left cell, so that value
                        // is saved before unmerging.
                        object val2 = mergeArea.Cells[1, 1].Value2;

                        mergeArea.UnMerge();

                        dynamic left = mergeArea.Cells[1, 1];
                        dynamic right = mergeArea.Cells[1, mergeArea.Columns.Count];
                        dynamic container = excelApp.Range[left, right];
                        // container spans the same cells as mergeArea; clearing it empties every
                        // former member cell before the saved value goes back into the first one.
                        container.ClearContents();

                        mergeArea.Cells[1, 1].Value2 = val2;
                        // The alignment is set on the whole former block, because Center Across
                        // Selection centres the first cell's text across the following empty cells
                        // that share the setting, which is why they were cleared.
                        mergeArea.HorizontalAlignment = XlHAlign.xlHAlignCenterAcrossSelection;
                        mergeArea.VerticalAlignment = XlVAlign.xlVAlignCenter;
                    }
                }

            }
        }

        /// <summary>
        /// Turns each run of consecutive hidden rows, and then each run of hidden columns, inside
        /// the used range into an unhidden outline group that can be collapsed with the outline
        /// buttons. Example: with rows 5 to 7 hidden and row 8 visible, rows 5:7 are unhidden and
        /// grouped. Exceptions are shown in a message box.
        /// </summary>
        public static void hideToGroup()
        {
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;

            try
            {
                excelApp = Globals.ThisAddIn.Application;
                if (excelApp == null) return;

                worksheet = excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (worksheet == null)
                {
                    MessageBox.Show("No active worksheet found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Set only after the sheet check; the finally block sets it to true, not to
                // whatever it was before.
                excelApp.ScreenUpdating = false;
                usedRange = worksheet.UsedRange;

                // Returning here still passes through the finally block, which restores screen
                // updating and releases the sheet objects.
                if (usedRange == null || usedRange.Rows.Count == 0 || usedRange.Columns.Count == 0)
                {
                    return;
                }
                                
                // --- Grouping Rows ---
                int firstRow = usedRange.Row;
                // UsedRange may start below row 1, so the last row is its first row plus its
                // height minus one; a used range starting at row 3 with 10 rows ends at row 12.
                int lastRow = firstRow + usedRange.Rows.Count - 1;
                // First row of the hidden run being tracked; 0 means no run is open, which works
                // because sheet rows are numbered from 1.
                int currentRow_RowLoop = 0;
                
                for (int r_row = firstRow; r_row <= lastRow; r_row++)
                {
                    Microsoft.Office.Interop.Excel.Range rowRef_RowLoop = null;
                    try
                    {
                        rowRef_RowLoop = worksheet.Rows[r_row] as Microsoft.Office.Interop.Excel.Range;
                        bool isHidden = false;
                        // Hidden is read as an object and counts only when it is the bool true;
                        // any other value is treated as visible.
                        var hiddenStatus_RowLoop = rowRef_RowLoop.Hidden;
                        if (hiddenStatus_RowLoop is bool && (bool)hiddenStatus_RowLoop) { isHidden = true; }

                        if (isHidden)
                        {
                            // Only the first hidden row of a run is recorded; later hidden rows
                            // simply extend the run.
                            if (currentRow_RowLoop == 0) { currentRow_RowLoop = r_row; }
                        }
                        else // Current row is visible
                        {
                            if (currentRow_RowLoop != 0) // If we were tracking a group
                            {
                                Microsoft.Office.Interop.Excel.Range rangeToGroup_RowLoop = null;
                                Microsoft.Office.Interop.Excel.Range rngStartRow_RowLoop = null;
                                Microsoft.Office.Interop.Excel.Range rngEndRow_RowLoop = null;
                                try
                                {
                                    // Start of group is currentRow_RowLoop, end of group is r_row - 1
                                    rngStartRow_RowLoop = (Microsoft.Office.Interop.Excel.Range)worksheet.Rows[currentRow_RowLoop];
                                    // The run ends at the row just before the first visible row.
                                    rngEndRow_RowLoop = (Microsoft.Office.Interop.Excel.Range)worksheet.Rows[r_row - 1];
                                                                        
                                    // First, unhide the rows in the range
                                    rangeToGroup_RowLoop = worksheet.Range[rngStartRow_RowLoop, rngEndRow_RowLoop];
                                    // Unhiding before grouping leaves the new group expanded with
                                    // its rows visible.
                                    rangeToGroup_RowLoop.Hidden = false;
                                    
                                    // Then group the rows
                                    rangeToGroup_RowLoop.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                }
                                finally
                                {
                                    // The temporary Range wrappers are released as soon as each
                                    // group is done, because a large sheet can produce many of
                                    // them.
                                    if (rangeToGroup_RowLoop != null) Marshal.ReleaseComObject(rangeToGroup_RowLoop);
                                    if (rngStartRow_RowLoop != null) Marshal.ReleaseComObject(rngStartRow_RowLoop);
                                    if (rngEndRow_RowLoop != null) Marshal.ReleaseComObject(rngEndRow_RowLoop);
                                }
                                currentRow_RowLoop = 0; // Reset for next potential group
                            }
                        }
                    }
                    finally
                    {
                        // The row wrapper is released on every pass, including when grouping
                        // throws, before the exception reaches the outer catch.
                        if (rowRef_RowLoop != null) Marshal.ReleaseComObject(rowRef_RowLoop);
                    }
                } // End row loop

                // Handle any trailing hidden block of rows at the very end of the used range
                if (currentRow_RowLoop != 0)
                {
                    Microsoft.Office.Interop.Excel.Range rngStartRow_Final = null, rngEndRow_Final = null, rngTempRows_Final = null;
                    try
                    {
                        // A run still open after the loop reaches the bottom of the used range, so
                        // it ends at lastRow rather than at a visible row.
                        rngStartRow_Final = (Microsoft.Office.Interop.Excel.Range)worksheet.Rows[currentRow_RowLoop];
                        rngEndRow_Final = (Microsoft.Office.Interop.Excel.Range)worksheet.Rows[lastRow];
                        
                        // First, unhide the rows in the range
                        rngTempRows_Final = worksheet.Range[rngStartRow_Final, rngEndRow_Final];
                        rngTempRows_Final.Hidden = false;
                        
                        // Then group the rows
                        rngTempRows_Final.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    finally
                    {
                        if (rngTempRows_Final != null) Marshal.ReleaseComObject(rngTempRows_Final);
                        if (rngStartRow_Final != null) Marshal.ReleaseComObject(rngStartRow_Final);
                        if (rngEndRow_Final != null) Marshal.ReleaseComObject(rngEndRow_Final);
                    }
                } // --- End Grouping Rows ---

                // --- Grouping Columns ---
                int firstCol = usedRange.Column;
                // Columns use the same scheme as rows, with 0 again meaning that no run is open.
                int lastCol = firstCol + usedRange.Columns.Count - 1;
                int currentCol_ColLoop = 0;

                for (int c = firstCol; c <= lastCol; c++)
                {
                    Microsoft.Office.Interop.Excel.Range colRef_ColLoop = null;
                    try
                    {
                        colRef_ColLoop = worksheet.Columns[c] as Microsoft.Office.Interop.Excel.Range;
                        bool isHidden = false;
                        var hiddenStatus_ColLoop = colRef_ColLoop.Hidden;
                        if (hiddenStatus_ColLoop is bool && (bool)hiddenStatus_ColLoop) { isHidden = true; }

                        if (isHidden)
                        {
                            if (currentCol_ColLoop == 0) { currentCol_ColLoop = c; }
                        }
                        else // Current column is visible
                        {
                            if (currentCol_ColLoop != 0) // If we were tracking a group
                            {
                                Microsoft.Office.Interop.Excel.Range rangeToGroup_ColLoop = null;
                                Microsoft.Office.Interop.Excel.Range rngStartCol_Inside = null;
                                Microsoft.Office.Interop.Excel.Range rngEndCol_Inside = null;
                                try
                                {
                                    rngStartCol_Inside = (Microsoft.Office.Interop.Excel.Range)worksheet.Columns[currentCol_ColLoop];
                                    // The run ends at the column before the visible one; hidden
                                    // C:E with F visible groups columns 3 to 5.
                                    rngEndCol_Inside = (Microsoft.Office.Interop.Excel.Range)worksheet.Columns[c - 1];
                                                                        
                                    // First, unhide the columns in the range
                                    rangeToGroup_ColLoop = worksheet.Range[rngStartCol_Inside, rngEndCol_Inside];
                                    rangeToGroup_ColLoop.Hidden = false;
                                    
                                    // Then group the columns
                                    rangeToGroup_ColLoop.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                }
                                finally
                                {
                                    if (rangeToGroup_ColLoop != null) Marshal.ReleaseComObject(rangeToGroup_ColLoop);
                                    if (rngStartCol_Inside != null) Marshal.ReleaseComObject(rngStartCol_Inside);
                                    if (rngEndCol_Inside != null) Marshal.ReleaseComObject(rngEndCol_Inside);
                                }
                                currentCol_ColLoop = 0; // Reset for next potential group
                            }
                        }
                    }
                    finally
                    {
                        if (colRef_ColLoop != null) Marshal.ReleaseComObject(colRef_ColLoop);
                    }
                } // End column loop

                // Handle any trailing hidden block of columns
                if (currentCol_ColLoop != 0)
                {
                    Microsoft.Office.Interop.Excel.Range rngStartCol_Final = null, rngEndCol_Final = null, rngTempCols_Final = null;
                    try
                    {
                        rngStartCol_Final = (Microsoft.Office.Interop.Excel.Range)worksheet.Columns[currentCol_ColLoop];
                        // A trailing run of hidden columns ends at lastCol, the right edge of the
                        // used range.
                        rngEndCol_Final = (Microsoft.Office.Interop.Excel.Range)worksheet.Columns[lastCol];
                        
                        // First, unhide the columns in the range
                        rngTempCols_Final = worksheet.Range[rngStartCol_Final, rngEndCol_Final];
                        rngTempCols_Final.Hidden = false;
                        
                        // Then group the columns
                        rngTempCols_Final.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    finally
                    {
                        if (rngTempCols_Final != null) Marshal.ReleaseComObject(rngTempCols_Final);
                        if (rngStartCol_Final != null) Marshal.ReleaseComObject(rngStartCol_Final);
                        if (rngEndCol_Final != null) Marshal.ReleaseComObject(rngEndCol_Final);
                    }
                } // --- END of Grouping Columns ---
            }
            catch (Exception ex)
            {
                // Errors from either pass land here, and groups created before the failure stay in
                // place.
                MessageBox.Show("Error in hideToGroup: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (excelApp != null) excelApp.ScreenUpdating = true;
                // Only usedRange and worksheet are released here; the Application object belongs
                // to the add-in and is left alone.
                if (usedRange != null) Marshal.ReleaseComObject(usedRange);
                if (worksheet != null) Marshal.ReleaseComObject(worksheet);
            }
        }
        
        /// <summary>
        /// Deletes every column of the selection's part inside the used range (or of the used
        /// range when a single cell is selected) that holds nothing in that area. Columns go from
        /// right to left so the indexes still to visit don't move.
        /// </summary>
        public static void deleteBlankColumns()
        {
            DeleteBlankLines(columns: true);
        }

        /// <summary>Row version of deleteBlankColumns, bottom to top.</summary>
        public static void deleteBlankRows()
        {
            DeleteBlankLines(columns: false);
        }

        /// <summary>
        /// Shared body of deleteBlankColumns and deleteBlankRows; the flag decides whether columns
        /// or rows are counted, indexed and deleted, and which message titles are used.
        /// </summary>
        private static void DeleteBlankLines(bool columns)
        {
            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Range selection = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (selection == null)
            {
                MessageBox.Show("Please make a range selection first.", columns ? "DeleteBlankColumns" : "DeleteBlankRows", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With more than one cell selected, the work is limited to the part of the selection
            // that overlaps the used range; Intersect gives null when they do not overlap, and the
            // method then stops. A single selected cell widens the scope to the whole used range.
            Microsoft.Office.Interop.Excel.Range area = selection.Count > 1 ? excelApp.Intersect(selection, selection.Worksheet.UsedRange) : selection.Worksheet.UsedRange;
            if (area == null) return;
            // The previous setting is restored in finally rather than forced to true.
            bool originalScreenUpdating = excelApp.ScreenUpdating;
            try
            {
                excelApp.ScreenUpdating = false;
                // Lines are indexed relative to area, so index 1 is the first column or row of
                // area, not of the sheet.
                int count = columns ? area.Columns.Count : area.Rows.Count;
                // Going from the last line down to 1 means each deletion only shifts lines that
                // were already checked. Example: with 5 columns where 2 and 4 are blank, 4 is
                // deleted first, then 2, and indexes 1 and 3 still point at the same columns.
                for (int i = count; i >= 1; i--)
                {
                    Microsoft.Office.Interop.Excel.Range line = columns ? area.Columns[i] : area.Rows[i];
                    // COUNTA counts non-empty cells, and only the part of the line inside area is
                    // checked, while the delete removes the entire sheet column or row.
                    if (excelApp.WorksheetFunction.CountA(line) == 0)
                        (columns ? line.EntireColumn : line.EntireRow).Delete();
                }
            }
            catch (Exception ex)
            {
                // An error stops the loop, and lines already deleted stay deleted.
                MessageBox.Show("Error deleting blank " + (columns ? "columns: " : "rows: ") + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                excelApp.ScreenUpdating = originalScreenUpdating;
            }
        }

        /// <summary>
        /// Reverses the order of the selected columns in place. It swaps outer pairs working toward
        /// the middle through a temporary column at the sheet's last column index, shows a progress
        /// overlay and stops if Esc is held. Example: 5 columns starting at column 3 give 2 swaps,
        /// 3↔7 and 4↔6, and column 5 stays. Whole sheet columns move, including cells outside the
        /// selected rows.
        /// </summary>
        public static void ReverseColumns()
        {
            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            bool abortReversal = false;
            // Captured before any change so the finally block can put it back.
            bool originalScreenUpdating = excelApp.ScreenUpdating;

            Microsoft.Office.Interop.Excel.Range selection = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (selection == null)
            {
                MessageBox.Show("Please make a range selection first.", "ReverseColumns", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Microsoft.Office.Interop.Excel.Worksheet worksheet = selection.Worksheet;
            int baseColumn = selection.Column;
            int totalColumns = selection.Columns.Count;

            // A single column has nothing to swap; returning before ShowProgressIndicator means no
            // overlay is opened.
            if (totalColumns < 2) return;

            // Integer division leaves the middle column of an odd count where it is.
            int swapLoops = totalColumns / 2;

            ShowProgressIndicator(swapLoops); 

            // Columns.Count is the sheet's total number of columns, so the temporary column is the
            // sheet's very last column.
            int tempColumnIndex_Max = worksheet.Columns.Count;

            try
            {
                // Screen updating is switched off inside try so that the finally block always
                // restores it.
                excelApp.ScreenUpdating = false;
                // --- Insert Temp Column ---
                ((Microsoft.Office.Interop.Excel.Range)worksheet.Columns[tempColumnIndex_Max]).Insert(
                    Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight);

                // --- Perform Swaps ---
                for (int i = 0; i < swapLoops; i++)
                {
                    // DoEvents pumps the message queue so the overlay repaints and Excel stays
                    // responsive between swaps; the counter is set before the repaint, so the
                    // overlay shows the swap about to run.
                    _progressCurrent = i + 1; UpdateProgressIndicator(); System.Windows.Forms.Application.DoEvents();
                    // Esc is checked once per swap, so it has to be held down at that moment;
                    // aborting keeps the swaps already done, which leaves a partly reversed block.
                    if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0) { abortReversal = true; break; }

                    int colA = baseColumn + i;
                    // colA moves right from the left edge while colB moves left from the right
                    // edge; with 4 columns starting at column 2, i = 0 gives 2 and 5.
                    int colB = baseColumn + totalColumns - 1 - i;

                    // Standard 3-step swap
                    worksheet.Columns[colA].Cut(worksheet.Columns[tempColumnIndex_Max]);
                    // Cut with a destination moves the column, formats included, and empties the
                    // source, so the three moves exchange colA and colB by way of the temporary
                    // column.
                    worksheet.Columns[colB].Cut(worksheet.Columns[colA]);
                    worksheet.Columns[tempColumnIndex_Max].Cut(worksheet.Columns[colB]);
                }
            }
            finally
            {
                // The temporary column is removed even after an abort or an error; a failed delete
                // is ignored so the state restore below still runs.
                try
                {
                    // --- Delete Temp Column ---
                    // No need to clear contents if Cut/Delete works properly
                    ((Microsoft.Office.Interop.Excel.Range)worksheet.Columns[tempColumnIndex_Max]).Delete();
                }
                catch { /* Ignore delete error */ }
                excelApp.ScreenUpdating = originalScreenUpdating;
                // The overlay closes before the abort message appears.
                HideProgressIndicator();

            }

            if (abortReversal) MessageBox.Show("Operation aborted by user.", "ReverseColumns", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Row version of ReverseColumns, with the same pairing, a temporary row at the sheet's
        /// last row, the progress overlay and Esc handling. Example: rows 10 to 13 give 2 swaps,
        /// 10↔13 and 11↔12.
        /// </summary>
        public static void ReverseRows()
        {
            Microsoft.Office.Interop.Excel.Application excelApp = Globals.ThisAddIn.Application;
            bool abortReversal = false;
            bool originalScreenUpdating = excelApp.ScreenUpdating;

            Microsoft.Office.Interop.Excel.Range selection = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (selection == null)
            {
                MessageBox.Show("Please make a range selection first.", "ReverseRows", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Microsoft.Office.Interop.Excel.Worksheet worksheet = selection.Worksheet;
            int baseRow = selection.Row;
            int totalRows = selection.Rows.Count;

            if (totalRows < 2) return;

            int swapLoops = totalRows / 2;

            ShowProgressIndicator(swapLoops);

            // Rows.Count is the sheet's total number of rows, so the temporary row is the sheet's
            // last row.
            int tempRowIndex_Max = worksheet.Rows.Count;

            try
            {
                excelApp.ScreenUpdating = false;
                // --- Insert Temp Row ---
                ((Microsoft.Office.Interop.Excel.Range)worksheet.Rows[tempRowIndex_Max]).Insert(
                    Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown);

                // --- Perform Swaps ---
                for (int i = 0; i < swapLoops; i++)
                {
                    _progressCurrent =  i + 1; UpdateProgressIndicator(); System.Windows.Forms.Application.DoEvents(); 
                    if ((GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0) { abortReversal = true; break; }

                    int rowA = baseRow + i;
                    // rowB mirrors rowA around the middle of the block, so each pair is swapped
                    // once.
                    int rowB = baseRow + totalRows - 1 - i;

                    // Standard 3-step swap
                    worksheet.Rows[rowA].Cut(worksheet.Rows[tempRowIndex_Max]);
                    worksheet.Rows[rowB].Cut(worksheet.Rows[rowA]);
                    // After this move the temporary row is empty again and ready for the next
                    // pair.
                    worksheet.Rows[tempRowIndex_Max].Cut(worksheet.Rows[rowB]);
                }
            }
            finally
            {
                try
                {
                    // --- Delete Temp Row ---
                    ((Microsoft.Office.Interop.Excel.Range)worksheet.Rows[tempRowIndex_Max]).Delete();
                }
                catch { /* Ignore delete error */ }
                excelApp.ScreenUpdating = originalScreenUpdating;
                HideProgressIndicator();
            }

            if (abortReversal) MessageBox.Show("Operation aborted by user.", "ReverseRows", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }




        /// <summary>
        /// Creates and shows the borderless, semi-transparent, topmost overlay and resets the
        /// shared counters. It must run before UpdateProgressIndicator and is paired with
        /// HideProgressIndicator; each call creates a new form and stores it in _progressForm.
        /// </summary>
        private static void ShowProgressIndicator(int total)
        {
            _progressTotal = total; _progressCurrent = 0;
            _progressForm = new System.Windows.Forms.Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Size = new System.Drawing.Size(350, 100), BackColor = Color.Black, Opacity = 0.7, TopMost = true, ShowInTaskbar = false };
            // The Paint handler reads the static counters each time it runs, so changing
            // _progressCurrent and invalidating the form is enough to show the new count; the
            // brush and font are created and disposed on every paint.
            _progressForm.Paint += (sender, e) => { string progressText = $"Processing: {_progressCurrent} / {_progressTotal}  (Hold Esc key to abort)"; using (var brush = new SolidBrush(Color.White)) { using (var font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold)) { e.Graphics.DrawString(progressText, font, brush, new PointF(10, 35)); } } };
            // The position uses the primary screen's full bounds, placing the 350×100 form 20
            // pixels from the bottom-right corner; on a 1920×1080 screen it sits at (1550, 960).
            var workingArea = Screen.PrimaryScreen.Bounds;
            _progressForm.Location = new System.Drawing.Point(workingArea.Width - _progressForm.Width - 20, workingArea.Height - _progressForm.Height - 20);
            _progressForm.Show();
            // Refresh paints the form immediately, before the caller starts working.
            _progressForm.Refresh();
        }

        /// <summary>
        /// Asks for a repaint and pumps messages so it happens right away; does nothing when no
        /// overlay is showing or it has been disposed.
        /// </summary>
        private static void UpdateProgressIndicator()
        {
            if (_progressForm != null && !_progressForm.IsDisposed)
            {
                _progressForm.Invalidate(); System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// Closes and disposes the overlay and clears the field, so a second call does nothing.
        /// </summary>
        private static void HideProgressIndicator()
        {
            if (_progressForm != null) 
            { 
                _progressForm.Close(); _progressForm.Dispose(); _progressForm = null; 
            }
        }

        /// <summary>
        /// Writes a compound annual growth rate formula for the selected series into a cell the
        /// user picks, formatted as a percentage. The selection is checked and the formula built
        /// before anything else, so the prompt appears only for supported shapes, and only then is
        /// an output cell suggested and asked for.
        /// </summary>
        public static void InsertCagrFormula()
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;

            Range selection = app.Selection as Range;
            if (selection == null)
            {
                MessageBox.Show("Please select a range first.", "CAGR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string cagrFormula;
            string summary;

            if (!TryBuildCagrFormulaFromSelection(selection, out cagrFormula, out summary))
            {
                MessageBox.Show("Selection must be:\n• 1 row × N (N≥3) or N × 1 (N≥3), OR\n• 2 rows × N (N≥3) or N × 2 (N≥3) with first row/col as dates/years, OR\n• Two disconnected single rows with the same length (N≥3), first is dates/years, second is values.",
                                "CAGR – Invalid Selection",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Default target based on shape
            string suggestedAddr = GetSuggestedOutputTarget(selection);

            // InputBox defaults to the current selection; we override the default address to our suggested one.
            object userChoice;
            // InputBox with Type 8 returns a Range for a picked cell or the bool false on Cancel;
            // an exception is treated as no answer.
            try
            {
                userChoice = app.InputBox("Select an output cell for the CAGR result:", "CAGR",
                    suggestedAddr, Type: 8); // 8 = Range
            }
            catch
            {
                userChoice = null;
            }

            // Handle false (user cancel)
            if (userChoice is bool)
            {
                // A true bool is not a Range, so it falls through to the single-cell check below
                // and ends with a message.
                bool picked = (bool)userChoice;
                if (!picked) return;
            }

            Range target = userChoice as Range;
            // A pick of several cells is refused, because the formula produces a single value.
            if (target == null || target.Cells.Count != 1)
            {
                MessageBox.Show("Please pick a single output cell.", "CAGR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The formula uses absolute addresses of the source cells, so its result on this sheet
            // does not depend on where the output cell lies.
            target.Formula = cagrFormula;
            // A result of 0.1 displays as 10.00%.
            try { target.NumberFormat = "0.00%"; } catch { /* ignore cosmetic failures */ }

            // The summary names the cells used as labels and values.
            if (!string.IsNullOrEmpty(summary))
                app.StatusBar = "CAGR inserted → " + summary;
        }

        /// <summary>
        /// Chooses the default address for the prompt: the cell just past the end of the values, to
        /// the right for row shapes and below for column shapes. At the sheet edge it falls back to
        /// the other direction and then to the last value cell. A failure, or a shape that no
        /// branch handles, gives the active cell's address or $A$1.
        /// </summary>
        private static string GetSuggestedOutputTarget(Range sel)
        {
            try
            {
                Worksheet ws = sel.Worksheet;
                // Builds an absolute A1 address such as $F$3 for a row and column on the
                // selection's sheet.
                Func<int, int, string> Addr = (ct, dl) =>
                {
                    Range cell = ws.Cells[ct, dl] as Range;
                    return cell.get_Address(true, true);
                };

                // Sheet limits used to check that the cell one past the data exists.
                int maxR = ws.Rows.Count;
                int maxC = ws.Columns.Count;

                // --- Special case: two disconnected single-row ranges ---
                if (sel.Areas.Count == 2)
                {
                    Range a1 = sel.Areas[1];
                    Range a2 = sel.Areas[2];

                    // Same test as the two-area case in TryBuildCagrFormulaFromSelection, so the
                    // suggestion lines up with the values row the formula uses.
                    if (a1.Rows.Count == 1 && a2.Rows.Count == 1 &&
                        a1.Columns.Count == a2.Columns.Count && a2.Columns.Count >= 3)
                    {
                        // Anchor on the LAST area (values), to the right of its end.
                        int r = a2.Row;
                        int lastC = a2.Column + a2.Columns.Count - 1;
                        // Values in C5:G5 end at column 7, so $H$5 is suggested.
                        int targetC = lastC + 1;

                        if (targetC <= maxC) return Addr(r, targetC);

                        // Fallback: one row down at same column as values' end.
                        int targetR = r + 1;
                        if (targetR <= maxR) return Addr(targetR, lastC);

                        // Final fallback: the last cell of the values block.
                        return Addr(r, lastC);
                    }
                }

                int rCount = sel.Rows.Count;
                int cCount = sel.Columns.Count;
                int aRow = sel.Row;
                int aCol = sel.Column;

                // Single row long
                if (rCount == 1 && cCount >= 3)
                {
                    int r = aRow;
                    int lastC = aCol + cCount - 1;
                    int targetC = lastC + 1;

                    if (targetC <= maxC) return Addr(r, targetC);

                    int targetR = r + 1;
                    if (targetR <= maxR) return Addr(targetR, lastC);

                    return Addr(r, lastC);
                }

                // Single column long
                if (cCount == 1 && rCount >= 3)
                {
                    int c = aCol;
                    int lastR = aRow + rCount - 1;
                    // Values in B2:B6 give the suggestion $B$7, just below them.
                    int targetR = lastR + 1;

                    if (targetR <= maxR) return Addr(targetR, c);

                    int targetC = c + 1;
                    if (targetC <= maxC) return Addr(lastR, targetC);

                    return Addr(lastR, c);
                }

                // Two rows × N (header + values)
                if (rCount == 2 && cCount >= 3)
                {
                    // The second row holds the values, so the suggestion sits just right of its
                    // end, in the values row rather than the header row.
                    int valuesRow = aRow + 1;
                    int lastC = aCol + cCount - 1;
                    int targetC = lastC + 1;

                    if (targetC <= maxC) return Addr(valuesRow, targetC);

                    int targetR = valuesRow + 1;
                    if (targetR <= maxR) return Addr(targetR, lastC);

                    return Addr(valuesRow, lastC);
                }

                // N × 2 (first column header, second column values)
                if (cCount == 2 && rCount >= 3)
                {
                    // In the N × 2 shape the values are in the second column, and the suggestion
                    // goes under its last value.
                    int valuesCol = aCol + 1;
                    int lastR = aRow + rCount - 1;
                    int targetR = lastR + 1;

                    if (targetR <= maxR) return Addr(targetR, valuesCol);

                    int targetC = valuesCol + 1;
                    if (targetC <= maxC) return Addr(lastR, targetC);

                    return Addr(lastR, valuesCol);
                }
            }
            catch { /* fall through to active cell below */ }

            // last resort
            return Globals.ThisAddIn.Application.ActiveCell?.get_Address(true, true) ?? "$A$1";
        }

        /// <summary>
        /// Returns true with an IFERROR-wrapped formula (End/Start)^(1/periods)-1 for the four
        /// supported shapes, or false with both outputs null. Example: start 100, end 121 and 2
        /// periods give 1.21^0.5-1 = 0.10; if the formula errors in Excel, for instance by dividing
        /// by zero, the cell shows an empty string.
        /// </summary>
        private static bool TryBuildCagrFormulaFromSelection(Range sel, out string formula, out string summary)
        {
            formula = null;
            summary = null;

            // --- Special case: two disconnected single-row areas with same length ---
            if (sel.Areas.Count == 2)
            {
                // Areas keep their selection order, so the row selected first serves as labels and
                // the second as values.
                Range a1 = sel.Areas[1];
                Range a2 = sel.Areas[2];

                // same count, single row each, length >= 3
                if (a1.Rows.Count == 1 && a2.Rows.Count == 1 &&
                    a1.Columns.Count == a2.Columns.Count && a1.Columns.Count >= 3)
                {
                    // first area -> labels (dates/years), second area -> values
                    string firstCell = a1.Cells[1, 1].Address[true, true];
                    string lastCell = a1.Cells[1, a1.Columns.Count].Address[true, true];
                    string valFirst = a2.Cells[1, 1].Address[true, true];
                    string valLast = a2.Cells[1, a2.Columns.Count].Address[true, true];

                    bool looksLikeDates = LooksLikeDates(a1);

                    // For dates, periods is the YEARFRAC between the first and last label, a
                    // fraction of years; otherwise the labels are treated as numbers such as years
                    // and subtracted, so 2023 minus 2019 gives 4.
                    string periods = looksLikeDates ? string.Format("YEARFRAC({0},{1})", firstCell, lastCell)
                                                    : string.Format("({0}-{1})", lastCell, firstCell);

                    // (End/Start)^(1/Periods) - 1
                    formula = string.Format(
                        "=IFERROR(({0}/{1})^(1/{2})-1,\"\")",
                        valLast, valFirst, periods
                    );

                    // Relative addresses keep the status-bar summary short.
                    summary = "labels: " + a1.Address[false, false] + ", values: " + a2.Address[false, false];
                    return true;
                }

                // Otherwise, not supported
                return false;
            }

            // --- Existing cases (continuous selection) ---
            int rows = sel.Rows.Count;
            int cols = sel.Columns.Count;

            // Without label cells, periods is COUNTA over the whole selection minus one: 5 filled
            // cells give 4 periods, and empty cells lower the count.
            if ((rows == 1 && cols >= 3) || (cols == 1 && rows >= 3))
            {
                // The start value is the first cell in either orientation; the end value is the
                // last cell across a row or down a column.
                Range anchor = (rows == 1) ? sel.Cells[1, 1] : sel.Cells[1, 1];
                Range other = (rows == 1) ? sel.Cells[1, cols] : sel.Cells[rows, 1];

                string anchorAddr = anchor.Address[true, true];
                string otherAddr = other.Address[true, true];
                string allAddr = sel.Address[true, true];
                string count = string.Format("(COUNTA({0})-1)", allAddr);

                formula = string.Format("=IFERROR(({0}/{1})^(1/{2})-1,\"\")", otherAddr, anchorAddr, count);
                summary = "values: " + sel.Address[false, false] + " (periods via COUNTA-1)";
                return true;
            }
            else if (rows == 2 && cols >= 3)
            {
                // Row 1 of the selection is read as labels and row 2 as values, and only the first
                // and last cell of each go into the formula.
                Range headers = sel.Rows[1];
                Range values = sel.Rows[2];

                string firstCell = headers.Cells[1, 1].Address[true, true];
                string lastCell = headers.Cells[1, headers.Columns.Count].Address[true, true];
                string valFirst = values.Cells[1, 1].Address[true, true];
                string valLast = values.Cells[1, values.Columns.Count].Address[true, true];

                bool looksLikeDates = LooksLikeDates(headers);
                string periods = looksLikeDates ?
                    string.Format("YEARFRAC({0},{1})", firstCell, lastCell) :
                    string.Format("({0}-{1})", lastCell, firstCell);

                formula = string.Format("=IFERROR(({0}/{1})^(1/{2})-1,\"\")", valLast, valFirst, periods);
                summary = string.Format("labels: {0}, values: {1}",
                            headers.Address[false, false], values.Address[false, false]);
                return true;
            }
            else if (cols == 2 && rows >= 3)
            {
                // Same as the two-row case turned on its side: column 1 holds labels, column 2
                // holds values, and the end values come from the last row.
                Range headers = sel.Columns[1];
                Range values = sel.Columns[2];

                string firstCell = headers.Cells[1, 1].Address[true, true];
                string lastCell = headers.Cells[headers.Rows.Count, 1].Address[true, true];
                string valFirst = values.Cells[1, 1].Address[true, true];
                string valLast = values.Cells[values.Rows.Count, 1].Address[true, true];

                bool looksLikeDates = LooksLikeDates(headers);
                string periods = looksLikeDates ?
                    string.Format("YEARFRAC({0},{1})", firstCell, lastCell) :
                    string.Format("({0}-{1})", lastCell, firstCell);

                formula = string.Format("=IFERROR(({0}/{1})^(1/{2})-1,\"\")", valLast, valFirst, periods);
                summary = string.Format("labels: {0}, values: {1}",
                            headers.Address[false, false], values.Address[false, false]);
                return true;
            }

            return false;
        }
        // Heuristic: treat cells as dates if many have date formats or look like Excel date serials; whole years (1900–3000) count as plain numbers.
        private static bool LooksLikeDates(Range labelRange)
        {
            try
            {
                // total counts every cell, including skipped ones, so the threshold below depends
                // on the size of the range.
                int total = 0;
                int looksDate = 0;

                foreach (Range c in labelRange.Cells)
                {
                    total++;

                    object val = c.Value2;
                    string nf = "";
                    // A value that is not a string, or a read that throws, leaves the format
                    // empty.
                    try { nf = (c.NumberFormat as string) ?? ""; } catch { }

                    // Any format containing y or d in either case, such as dd/mm/yyyy or mmm-yy,
                    // counts as a date format; General and 0.00 do not.
                    bool dateFormat =
                        nf.IndexOf("y", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nf.IndexOf("d", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (nf.IndexOf("m", StringComparison.OrdinalIgnoreCase) >= 0 && nf.IndexOf("yy", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (dateFormat)
                    {
                        looksDate++;
                        continue;
                    }

                    if (val is double)
                    {
                        // Numbers are checked only when the format shows no date sign. A whole
                        // number from 1900 to 2999 is taken as a year and not counted, while any
                        // other number above 59 counts as a date serial, so 45000 counts but 2021
                        // and 12.5 do not.
                        double x = (double)val;

                        // Year-like numbers (e.g., 1990–2035) are plain years, not date serials
                        if (x >= 1900 && x < 3000 && Math.Abs(x - Math.Round(x)) < 1e-7)
                        {
                            continue;
                        }

                        // Excel serial dates (very rough check)
                        if (x > 59) { looksDate++; continue; } // any reasonable serial date
                    }
                }

                // At least half of the cells, rounded down and never fewer than one, must look
                // like dates, so 2 of 5 is enough and so is 1 of 3; an empty range returns false.
                return total > 0 && looksDate >= Math.Max(1, total / 2);
            }
            catch { return false; }
        }

        /// <summary>
        /// Drops this process's references to a COM wrapper at once with FinalReleaseComObject,
        /// after which the object must not be used. Null and non-COM values are skipped, and errors
        /// during release are swallowed.
        /// </summary>
        private static void Release(object com)
        {
            if (com != null && Marshal.IsComObject(com))
            {
                try { Marshal.FinalReleaseComObject(com); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Replaces formulas with their values in the selection, or in the used range when the
        /// selection is a single cell or not a range. It first writes each array formula's whole
        /// block back over itself, then does the same for every formula area. Screen updating,
        /// events, alerts, calculation mode and page-break display are switched off or to manual
        /// for the run and restored in finally, including on returns inside the try.
        /// </summary>
        public static void HardcodeFormulasInSelectionOrUsedRange()
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            Worksheet ws = app.ActiveSheet as Worksheet;
            if (ws == null) return;

            Range scope = null;
            Range target = null;

            bool oldScreen = app.ScreenUpdating;
            bool oldEvents = app.EnableEvents;
            bool oldAlerts = app.DisplayAlerts;
            XlCalculation oldCalc = app.Calculation;
            bool oldPageBreak = false;

            try
            {
                // 1) Determine scope: selection (if presently a range) else UsedRange
                Range sel = app.Selection as Range;

                // Ignore a single cell selection — treat it like "no selection"
                if (sel == null || (sel.Cells != null && Convert.ToInt64(sel.Cells.CountLarge) == 1))
                    scope = ws.UsedRange;
                else
                    scope = sel;

                // Returning here still runs finally, which writes back the saved settings even
                // though none have changed yet.
                if (scope == null || Convert.ToInt64(scope.Cells.CountLarge) == 0) return;

                // 2) Freeze app state during operation
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                // With events off, worksheet change handlers do not fire on every write; with
                // alerts off, Excel's confirmation dialogs are suppressed.
                app.DisplayAlerts = false;

                // Avoid Page Break View weirdness
                try
                {
                    oldPageBreak = ws.DisplayPageBreaks;
                    // If this fails, the error is ignored and oldPageBreak stays false, which
                    // finally then writes back.
                    ws.DisplayPageBreaks = false;
                }
                catch { /* ignore */ }

                // Manual calc to avoid repeated recalcs while we read values
                app.Calculation = XlCalculation.xlCalculationManual;

                // 3) Constrain the scope to UsedRange to avoid whole-column blowups
                Range used = null;
                // If UsedRange cannot be read, used stays null and the scope is not clipped.
                try { used = ws.UsedRange; } catch { }

                Range adj = scope;
                if (used != null)
                {
                    // With no overlap Intersect returns null, and the unclipped scope is used.
                    Range inter = app.Intersect(scope, used);
                    if (inter != null)
                    {
                        Release(adj);
                        adj = inter;
                    }
                }

                // 4) Use SpecialCells to target actual formula cells only
                //    23 = xlNumbers | xlTextValues | xlLogical | xlErrors
                try
                {
                    // SpecialCells with xlCellTypeFormulas returns only the cells that hold
                    // formulas and throws when there are none, which ends the command through
                    // finally.
                    target = adj.SpecialCells(XlCellType.xlCellTypeFormulas, 23);
                }
                catch
                {
                    // No formulas in the range — nothing to hardcode
                    return;
                }

                if (target == null) return;

                // 5) First restore any array formulas by touching their CurrentArray
                //    Each array is touched only once.
                var touchedArrays = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Excel refuses writes to part of an array formula, so each array block is written
                // back whole before the per-area pass. The external address, which includes
                // workbook and sheet, is the key that stops one block from being written twice
                // when several of its cells are visited.
                foreach (Range area in target.Areas)
                {
                    foreach (Range cell in area.Cells)
                    {
                        try
                        {
                            // Guard HasArray in case the property cannot be read
                            bool hasArray = false;
                            try { hasArray = cell.HasArray; } catch { /* older Excel may not support */ }

                            if (hasArray)
                            {
                                Range arr = null;
                                try
                                {
                                    arr = cell.CurrentArray; // the whole array range
                                    string key = arr.get_Address(true, true, XlReferenceStyle.xlA1, true, true); // external address as key
                                    if (touchedArrays.Add(key))
                                    {
                                        // Writing back the same array anchors it cleanly
                                        object v = arr.Value2;
                                        // Writing the block's own values over it replaces the
                                        // array formula with constants in a single step.
                                        arr.Value2 = v;
                                    }
                                }
                                finally { Release(arr); }
                            }
                        }
                        finally { Release(cell); }
                    }
                    // Each area wrapper is released once its cells are done; step 6 enumerates
                    // Areas again.
                    Release(area);
                }

                // 6) Now convert ALL formula cells to constants in bulk
                foreach (Range area in target.Areas)
                {
                    try
                    {
                        // For a multi-cell area Value2 is a two-dimensional array, and for one
                        // cell a single value; writing it back stores constants where the formulas
                        // were.
                        object v = area.Value2;  // bulk read (Excel computes here)
                        area.Value2 = v;         // bulk write (constants only)
                    }
                    finally { Release(area); }
                }

                // Status bar hint
                app.StatusBar = "Hardcode complete: formulas converted to values.";
            }
            catch (Exception ex)
            {
                // Areas converted before the error keep their values.
                MessageBox.Show("Hardcode failed: " + ex.Message, "Hardcode Formulas",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 7) Restore application state
                try { app.ScreenUpdating = oldScreen; } catch { }
                try { app.EnableEvents = oldEvents; } catch { }
                try { app.DisplayAlerts = oldAlerts; } catch { }
                try { app.Calculation = oldCalc; } catch { }
                // Page-break display is restored on whichever sheet is active at this point.
                try { var ws2 = app.ActiveSheet as Worksheet; if (ws2 != null) ws2.DisplayPageBreaks = oldPageBreak; } catch { }

                Release(target);
                Release(scope);
                // Setting StatusBar to false hands the status bar back to Excel's own messages.
                app.StatusBar = false;
            }
        }


    }
}
