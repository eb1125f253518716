/*
 * Copies formulas and formats from one recorded block of cells to the current selection in Excel.
 * RunCopyAndStore runs Excel's own Copy and records the selected block's workbook, sheet, top-left
 * corner and size in static fields. Each paste method later finds the live source again through
 * TryGetStoredSourceRange. PasteExact and PasteDuplicate load the source formulas on their first
 * use after a copy and write them at the selection's top-left cell, either as literal A1 text or
 * as R1C1 text with in-block references re-aimed, then copy formats. The number-format, fill,
 * border, width and height pastes instead repeat the source pattern over every area of the
 * selection, with screen updating, automatic calculation and events off until a finally block
 * restores them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel
{
    internal static class PasteTools
    {
        // ---------------------------
        // Stored source snapshot
        // ---------------------------
        private static string[,] _storedFormulas;       // A1
        /// <summary>
        /// Holds the same cells as R1C1 text. Like the A1 array above, it is a zero-based [row,
        /// column] array sized _storedRows by _storedCols, and it stays null from each copy until
        /// the first formula paste.
        /// </summary>
        private static string[,] _storedFormulasR1C1;   // R1C1
        /// <summary>
        /// True for a source cell whose A1 formula contains '!' or refers to a cell outside the
        /// source block. PasteDuplicate rewrites only these cells after its R1C1 write.
        /// </summary>
        private static bool[,] _storedHasExternalRef;
        /// <summary>
        /// Source block size in cells. A size of zero or less, or an empty sheet name, means no
        /// copy has been recorded, and every paste then refuses to run.
        /// </summary>
        private static int _storedRows;
        private static int _storedCols;
        /// <summary>
        /// One-based sheet row and column of the source's top-left cell. They are used to rebuild
        /// the source range and to decide which references fall inside the block.
        /// </summary>
        private static int _storedStartRow;
        private static int _storedStartCol;
        /// <summary>
        /// Names are kept rather than COM objects, so the source is looked up again by name at
        /// paste time. Renaming or closing the workbook or sheet changes what that lookup finds.
        /// </summary>
        private static string _storedSheetName;
        private static string _storedWorkbookName;

        /// <summary>
        /// Matches either the FormulaTools.Quoted pattern or a cell reference with an optional '$'
        /// before the letters and before the digits. The code reads group 1 as the column letters
        /// and group 2 as the row digits, and it leaves alone any match without group 1. Example:
        /// $AB$12 gives group 1 AB and group 2 12.
        /// </summary>
        private static readonly Regex A1RefRegex =
            new Regex(Classes.FormulaTools.Quoted + @"|\$?([A-Za-z]+)\$?(\d+)", RegexOptions.Compiled);

        // ---------------------------
        // COPY function
        // ---------------------------
        public static void RunCopyAndStore()
        {
            // Excel's own Copy runs before any check, so the normal clipboard receives the
            // selection even when the add-in then declines to record it.
            var app = Globals.ThisAddIn.Application;

            // Native Excel Copy
            app.CommandBars.ExecuteMso("Copy");

            // A selection that is not a range leaves the previously recorded source untouched,
            // because every field assignment comes after this return.
            var range = app.Selection as Excel.Range;
            if (range == null)
                return;

            // Disallow copying entire columns / entire rows
            var entireRow = range.EntireRow;
            var entireCol = range.EntireColumn;

            // A whole-row or whole-column selection has the same address as its EntireRow or
            // EntireColumn, so selecting row 3 gives $3:$3 on both sides. Such selections,
            // including the whole sheet, are refused and the earlier record is kept.
            if (range.Address == entireRow.Address ||
                range.Address == entireCol.Address)
            {
                return;
            }

            // Remember where the source lives; formulas are loaded on first paste
            _storedRows = range.Rows.Count;
            _storedCols = range.Columns.Count;
            // Only location and size are recorded here. Formulas are read from the live source on
            // the first paste, so edits made to the source between copy and first paste are what
            // gets pasted.
            _storedStartRow = range.Row;
            _storedStartCol = range.Column;
            _storedSheetName = range.Worksheet.Name;
            // Worksheet.Parent is the owning workbook. Its Name, not a full path, is what
            // TryGetStoredSourceRange matches later.
            _storedWorkbookName = ((Excel.Workbook)range.Worksheet.Parent).Name;

            // Dropping the arrays forces EnsureSnapshotLoaded to reload formulas for this new
            // source instead of reusing those of the previous copy.
            _storedFormulas = null;
            _storedFormulasR1C1 = null;
            _storedHasExternalRef = null;
        }

        // Core snapshot loader — grab formulas, not values
        private static void BulkLoadSnapshotFromRange(Excel.Range rng)
        {

            // Size is re-read from the bound range. Every range TryGetStoredSourceRange returns
            // already has the recorded row and column counts, so these values stay the same.
            _storedRows = rng.Rows.Count;
            _storedCols = rng.Columns.Count;

            // Get formulas once per treatment (bulk)
            object rawA1 = rng.Formula;
            // Reading Formula and FormulaR1C1 of the whole range costs one COM call each instead
            // of one per cell. For a single cell Excel returns a scalar rather than an array,
            // which ToString2D handles.
            object rawR1C1 = rng.FormulaR1C1;

            _storedFormulas = ToString2D(rawA1, _storedRows, _storedCols);
            _storedFormulasR1C1 = ToString2D(rawR1C1, _storedRows, _storedCols);
            
            // The mask needs the A1 text and the stored top-left corner. With source B2:C3, only
            // rows 2–3 and columns 2–3 count as inside.
            _storedHasExternalRef = BuildExternalMask(
            _storedFormulas,
            _storedStartRow,
            _storedStartCol,
            _storedRows,
            _storedCols);
        }

        /// <summary>
        /// Returns true only when a copy has been recorded and all three arrays are present,
        /// loading them from the live source if needed. False means nothing was copied or the
        /// source can no longer be found.
        /// </summary>
        private static bool EnsureSnapshotLoaded(Excel.Application app)
        {

            // If snapshot exists in memory already, fine.
            if (_storedRows <= 0 || _storedCols <= 0 || string.IsNullOrEmpty(_storedSheetName))
                return false;

            // Arrays already loaded since the last copy are reused, so repeated pastes of one copy
            // read the source formulas only once.
            if (_storedFormulas != null && _storedFormulasR1C1 != null && _storedHasExternalRef != null)
                return true;

            // Try to locate the source worksheet + range
            Excel.Range src = TryGetStoredSourceRange(app);
            if (src == null)
                return false;

            // Perform the bulk load of the source formulas
            BulkLoadSnapshotFromRange(src);
            // A successful load always leaves _storedFormulas non-null, so this reports whether
            // the load ran.
            return _storedFormulas != null;
        }

        // ---------------------------
        // PASTE EXACT
        // ---------------------------
        public static void PasteExact()
        {
            var app = Globals.ThisAddIn.Application;
            // A selection that is not a range, such as a shape, becomes null here and gets the
            // message below.
            var dst = app.Selection as Excel.Range;

            if (dst == null)
            {
                MessageBox.Show("Please select a destination cell first.",
                    "PasteExact", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            
            // This is the step that first reads the source formulas after a copy; both formula
            // pastes depend on it before touching _storedFormulas.
            if (!EnsureSnapshotLoaded(app))
            {
                MessageBox.Show("Nothing stored or source range unavailable. Copy a range first.",
                    "PasteExact", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            
            var topLeft = dst.Cells[1, 1] as Excel.Range;
            // Only the selection's top-left cell matters. A 3-row, 2-column source pasted with D5
            // selected always targets D5:E6, even when a larger range is selected.
            var target = topLeft.Resize[_storedRows, _storedCols];

            // The prompt appears only when the target already holds a constant or formula. Cells
            // with only formatting do not count, and their formats are replaced without asking.
            if (RangeHasAnyData(target))
            {
                var result = MessageBox.Show("Do you want to overwrite any existing data?",
                    "PasteExact", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                    return;
            }

            // Performance settings
            var oldScreen = app.ScreenUpdating;
            // The current settings are captured before the try, so the finally block puts back
            // exactly what the user had even when a COM call throws.
            var oldCalc = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents = false;

                // 1. Write formulas (A1)
                var a1Array = new object[_storedRows, _storedCols];
                // Null entries become empty strings so the whole block can be written in one
                // assignment. A1 text is written literally: source B2 holding =A1, pasted with D5
                // selected, still reads =A1 in D5.
                for (int r = 0; r < _storedRows; r++)
                {
                    for (int c = 0; c < _storedCols; c++)
                        a1Array[r, c] = _storedFormulas[r, c] ?? "";
                }
                target.Formula = a1Array;                       

                // 2. Copy formats from source if still available
                var src = TryGetStoredSourceRange(app);
                CopyFormatsFromSourceToDestination(app, src, target);
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation = oldCalc;
                app.EnableEvents = oldEvents;
            }
        }

        // ---------------------------
        // PASTE DUPLICATE (R1C1-based shifting)
        // ---------------------------
        public static void PasteDuplicate()
        {
            var app = Globals.ThisAddIn.Application;
            var dst = app.Selection as Excel.Range;

            if (dst == null)
            {
                MessageBox.Show("Please select a destination cell first.",
                    "Smart Exact", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            
            if (!EnsureSnapshotLoaded(app))
            {
                MessageBox.Show("Nothing stored or source range unavailable. Copy a range first.",
                    "Smart Exact", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            var topLeft = dst.Cells[1, 1] as Excel.Range;
            // As in PasteExact, the target starts at the selection's top-left cell and takes the
            // source's size.
            var target = topLeft.Resize[_storedRows, _storedCols];

            // The product is taken as long so a large block cannot overflow int. Example: 200 rows
            // by 150 columns is 30,000 cells, over the limit, so the user is asked, with No as the
            // default button.
            long cellCount = (long)_storedRows * _storedCols;
            if (cellCount > 25000)
            {
                var resExact = MessageBox.Show(
                    "Large ranges may take a while to execute.\r\nAre you sure you want to proceed?",
                    "Smart Exact – Large Range",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (resExact != DialogResult.Yes)
                    return;
            }

            if (RangeHasAnyData(target))
            {
                var result = MessageBox.Show("Overwrite existing data?",
                    "Smart Exact", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                    return;
            }

            var oldScreen = app.ScreenUpdating;
            var oldCalc = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents = false;

                // 1) Paste R1C1, which automatically shifts internal refs
                var r1c1Array = new object[_storedRows, _storedCols];
                for (int r = 0; r < _storedRows; r++)
                    for (int c = 0; c < _storedCols; c++)
                        r1c1Array[r, c] = _storedFormulasR1C1[r, c] ?? "";

                // R1C1 text stores offsets from the cell itself, so relative references move with
                // the block. Source B2 holding =A1 is stored as =R[-1]C[-1], and written to D5 it
                // becomes =C4; absolute parts keep their row or column.
                target.FormulaR1C1 = r1c1Array;

                // 2) Re-apply external formulas in A1 to avoid relative shifting of external refs
                for (int r = 1; r <= _storedRows; r++)
                {
                    for (int c = 1; c <= _storedCols; c++)
                    {
                        // Only flagged cells are rewritten, one cell at a time. Unflagged cells
                        // keep the result of the R1C1 write.
                        if (_storedHasExternalRef[r - 1, c - 1])
                        {
                            var cell = target.Cells[r, c] as Excel.Range;
                            string f = _storedFormulas[r - 1, c - 1] ?? "";
                            // Each reference match goes through PastedRef with the full formula
                            // text, so it can check whether a sheet name precedes it; other
                            // matches are kept. Example: source B2:C3 pasted at E10, C3 holding
                            // =B2+Z99 becomes =E10+Z99, where the R1C1 write alone gives
                            // =E10+AC107.
                            cell.Formula = A1RefRegex.Replace(f, m => m.Groups[1].Success ? PastedRef(f, m, target) : m.Value);
                        }
                    }
                }

                // 3) Formats from source range if still present
                var src = TryGetStoredSourceRange(app);
                // Formats are copied last, after all formula writes, from the source range found
                // again at this point.
                CopyFormatsFromSourceToDestination(app, src, target);
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation = oldCalc;
                app.EnableEvents = oldEvents;
            }
        }

        // ---------------------------
        // Helpers
        // ---------------------------

        private static int LetterToNumber(string letters)
        {
            // Reads column letters as bijective base 26, ignoring case. A is 1, Z is 26, AA is
            // 1×26+1 = 27 and AC is 1×26+3 = 29; an empty string gives 0.
            int result = 0;
            string up = letters.ToUpper();
            for (int i = 0; i < up.Length; i++)
            {
                char ch = up[i];
                result = result * 26 + (ch - 'A' + 1);
            }
            return result;
        }

        /// <summary>
        /// Turns the value of Range.Formula or FormulaR1C1 into a zero-based string array. A
        /// multi-cell range yields Excel's one-based object[,], copied cell by cell with nulls as
        /// empty strings. Any other value, such as a single cell's scalar, is written into every
        /// slot, so a 1×1 range gets its one formula.
        /// </summary>
        private static string[,] ToString2D(object raw, int rows, int cols)
        {
            var arr = new string[rows, cols];
            var raw2 = raw as object[,];
            if (raw2 != null)
            {
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                        arr[r - 1, c - 1] = raw2[r, c]?.ToString() ?? "";
            }
            else
            {
                var s = raw?.ToString() ?? "";
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        arr[r, c] = s;
            }
            return arr;
        }

        /// <summary>
        /// One reference of a stored A1 formula as pasted at target: inside the source block (and not
        /// after a sheet name) its relative parts move with the block, as the R1C1 paste moves them;
        /// any other reference keeps its A1 text.
        /// </summary>
        private static string PastedRef(string f, Match m, Excel.Range target)
        {
            // Group 2 holds the row digits and group 1 the column letters, so $B$2 gives row 2,
            // column 2.
            int row = int.Parse(m.Groups[2].Value), column = LetterToNumber(m.Groups[1].Value);
            // A reference right after '!' belongs to a named sheet and is kept as it is. The block
            // test uses the stored corner and size with an exclusive end: for source B2:C3, rows
            // 2–3 and columns 2–3 are inside and are moved.
            if ((m.Index > 0 && f[m.Index - 1] == '!') || row < _storedStartRow || row >= _storedStartRow + _storedRows
                || column < _storedStartCol || column >= _storedStartCol + _storedCols)
                return m.Value;
            // A '$' after the first character marks the row absolute (B$2, $B$2), and a leading
            // '$' marks the column absolute. For source B2:C3 pasted at E10, $B2 keeps column B
            // and moves row 2 to row 10, giving $B10.
            bool absRow = m.Value.LastIndexOf('$') > 0, absCol = m.Value.StartsWith("$");
            var moved = (Excel.Range)target.Worksheet.Cells[absRow ? row : row - _storedStartRow + target.Row,
                                                          absCol ? column : column - _storedStartCol + target.Column];
            // Address[rowAbsolute, columnAbsolute] restores the '$' markers the reference had and
            // adds no sheet name.
            return moved.Address[absRow, absCol];
        }

        /// <summary>
        /// Flags each source cell whose A1 formula points outside the block. Any '!' flags the cell
        /// at once without examining its references. Otherwise each letters-and-digits match is
        /// tested against the inclusive bounds, and the first one outside sets the flag. Empty
        /// strings are never flagged.
        /// </summary>
        private static bool[,] BuildExternalMask(string[,] a1, int startRow, int startCol, int rows, int cols)
        {
            var result = new bool[rows, cols];

            // Bounds are inclusive: start B2 with 2 rows and 2 columns gives r2 = 3 and c2 = 3.
            int r1 = startRow, r2 = startRow + rows - 1;
            int c1 = startCol, c2 = startCol + cols - 1;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    string f = a1[r, c];
                    if (string.IsNullOrEmpty(f))
                    {
                        result[r, c] = false;
                        continue;
                    }

                    bool isExternal = false;

                    if (f.IndexOf('!') >= 0)
                    {
                        isExternal = true;
                    }
                    else
                    {
                        // Uses the same regex as PastedRef, so the mask and the rewrite agree on
                        // what counts as a reference.
                        var matches = A1RefRegex.Matches(f);
                        foreach (Match m in matches)
                        {
                            if (!m.Groups[1].Success) continue;   // a quoted text
                            int column = LetterToNumber(m.Groups[1].Value);
                            int row = int.Parse(m.Groups[2].Value);

                            // In block B2:C3, =B3*2 stays unflagged, while =B3+D1 is flagged
                            // because D1 is in row 1 and column 4.
                            if (row < r1 || row > r2 || column < c1 || column > c2)
                            {
                                isExternal = true;
                                break;
                            }
                        }
                    }

                    result[r, c] = isExternal;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Applies the source number formats to every area of the current selection, repeating the
        /// source pattern when the formats differ. It needs only the recorded location, so it runs
        /// without loading formulas and reads the source cell by cell at paste time.
        /// </summary>
        public static void PasteNumberFormat()
        {
            var app = Globals.ThisAddIn.Application;

            // 0) Make sure destination is valid and we have a stored source to adapt to
            if (!EnsureReadyForPaste("Paste Number Format"))
                return;

            // The selection is read again after the check. src is null when none of
            // TryGetStoredSourceRange's steps finds the source.
            var dst = app.Selection as Excel.Range;
            // Re-find the live source range from the stored sheet + address
            var src = TryGetStoredSourceRange(app);

            if (dst == null || src == null)
            {
                ShowSelectionError();
                return;
            }

            // Performance settings (no recalculation, no events)
            var oldScreen = app.ScreenUpdating;
            var oldCalc   = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation    = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents   = false;

                // 1) Snapshot the source number formats into a 2D array
                string[,] srcFormats = new string[_storedRows, _storedCols];

                // For "is everything uniform" detection
                string firstFormat = null;
                // allSame turns false at the first format that differs ordinally from the first
                // cell's. firstFormat is set from the first cell and is never null afterwards,
                // since every stored string is non-null.
                bool allSame = true;

                for (int r = 1; r <= _storedRows; r++)
                {

                    for (int c = 1; c <= _storedCols; c++)
                    {

                        // Use the Range indexer & get NumberFormat as object
                        object rawFmt = ((Excel.Range)src.Cells[r, c]).NumberFormat;

                        // Handle possible null / boxed array edge cases robustly
                        string fmtStr;
                        if (rawFmt == null)
                        {
                            fmtStr = string.Empty;   // “General”
                        }
                        else
                        {
                            fmtStr = rawFmt.ToString();   // In practice this is a simple string
                        }

                        srcFormats[r - 1, c - 1] = fmtStr;

                        if (firstFormat == null)
                        {
                            firstFormat = fmtStr;
                        }
                        else if (!string.Equals(firstFormat, fmtStr, StringComparison.Ordinal))
                        {
                            allSame = false;
                        }
                    }
                }
                
                // 2) Apply formats into destination area (using Areas to ignore merged-cell weirdness)
                foreach (Excel.Range area in dst.Areas)
                {
                    // Each area of a multi-area selection is filled on its own, and each starts
                    // again at the source's top-left cell.
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;

                    // When every source cell shares one format, a single assignment covers the
                    // whole area, whatever its size.
                    if (allSame)
                    {
                        // Nice & fast: one assignment per area
                        area.NumberFormat = firstFormat;
                    }
                    else
                    {
                        for (int r = 1; r <= rows; r++)
                        {
                            // Modulo wraps destination rows onto source rows so the pattern
                            // repeats. With 2 source rows, destination rows 1 to 5 read source
                            // rows 1, 2, 1, 2, 1; columns wrap the same way.
                            int srcRow = ((r - 1) % _storedRows) + 1;

                            for (int c = 1; c <= cols; c++)
                            {
                                int srcCol = ((c - 1) % _storedCols) + 1;

                                var destCell = (Excel.Range)area.Cells[r, c];
                                destCell.NumberFormat = srcFormats[srcRow - 1, srcCol - 1];
                            }
                        }
                    }
                }
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation    = oldCalc;
                app.EnableEvents   = oldEvents;
            }
        }

        /// <summary>
        /// Applies source fills to every area of the selection in one of three ways. If no source
        /// cell is filled, the area's pattern is cleared. If every source cell shares one colour,
        /// that colour is set in one assignment. Otherwise each cell is mapped with the same
        /// wrapping as PasteNumberFormat.
        /// </summary>
        public static void PasteFillColor()
        {
            var app = Globals.ThisAddIn.Application;

            if (!EnsureReadyForPaste("Paste Fill Color"))
                return;

            var dst = app.Selection as Excel.Range;
            var src = TryGetStoredSourceRange(app);

            if (dst == null || src == null)
            {
                ShowSelectionError();
                return;
            }

            var oldScreen = app.ScreenUpdating;
            var oldCalc   = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation    = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents   = false;

                bool[,] srcNoFill  = new bool[_storedRows, _storedCols];
                object[,] srcColor = new object[_storedRows, _storedCols];

                // Any unfilled source cell sets allSame to false, so the single-colour path needs
                // every source cell filled with one colour. For an unfilled cell the colour slot
                // stays null and srcNoFill records it.
                bool allNone = true;
                bool allSame = true;
                object firstColor = null;

                // 1) Snapshot source interior
                for (int r = 1; r <= _storedRows; r++)
                {
                    for (int c = 1; c <= _storedCols; c++)
                    {
                        var cell      = (Excel.Range)src.Cells[r, c];
                        var interior  = (Excel.Interior)cell.Interior;

                        int pattern   = (int)interior.Pattern;
                        // Fill is decided by Pattern, so an unfilled cell's Color is never read or
                        // copied.
                        bool isNone   = (pattern == (int)Excel.XlPattern.xlPatternNone);

                        srcNoFill[r - 1, c - 1] = isNone;

                        if (isNone)
                        {
                            srcColor[r - 1, c - 1] = null;
                            allSame = false;
                        }
                        else
                        {
                            object col = interior.Color;
                            srcColor[r - 1, c - 1] = col;

                            allNone = false;

                            // firstColor comes from the first filled cell, and later colours are
                            // compared with Equals on the boxed values Excel returns.
                            if (firstColor == null)
                                firstColor = col;
                            else if (!col.Equals(firstColor))
                                allSame = false;
                        }
                    }
                }

                // 2) Apply into destination
                foreach (Excel.Range area in dst.Areas)
                {
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;

                    if (allNone)
                    {
                        // Entire source has no fill → make destination no fill as well
                        area.Interior.Pattern = (int)Excel.XlPattern.xlPatternNone;
                        continue;
                    }

                    // firstColor is non-null whenever allSame is still true, because that requires
                    // every source cell to be filled.
                    if (allSame && firstColor != null)
                    {
                        // Single color fill - fast path
                        area.Interior.Color = firstColor;
                        continue;
                    }

                    // Slow path: per-cell mapping
                    for (int r = 1; r <= rows; r++)
                    {
                        int srcRow = ((r - 1) % _storedRows) + 1;

                        for (int c = 1; c <= cols; c++)
                        {
                            int srcCol = ((c - 1) % _storedCols) + 1;

                            Excel.Range cell = (Excel.Range)area.Cells[r, c];
                            var interior     = (Excel.Interior)cell.Interior;

                            // An unfilled source cell clears the destination pattern instead of
                            // setting a colour.
                            if (srcNoFill[srcRow - 1, srcCol - 1])
                            {
                                interior.Pattern = (int)Excel.XlPattern.xlPatternNone;
                            }
                            else
                            {
                                interior.Color = srcColor[srcRow - 1, srcCol - 1];
                            }
                        }
                    }
                }
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation    = oldCalc;
                app.EnableEvents   = oldEvents;
            }
        }

        /// <summary>
        /// Captures border settings for every source cell, then restores them onto each cell of
        /// every selection area. Source rows and columns wrap by modulo, as in the other repeating
        /// pastes. Every destination cell is written one at a time, with no single-assignment path.
        /// </summary>
        public static void PasteBorders()
        {
            var app = Globals.ThisAddIn.Application;

            if (!EnsureReadyForPaste("Paste Borders"))
                return;

            var dst = app.Selection as Excel.Range;
            var src = TryGetStoredSourceRange(app);

            if (dst == null || src == null)
            {
                ShowSelectionError();
                return;
            }

            var oldScreen = app.ScreenUpdating;
            var oldCalc   = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation    = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents   = false;

                // All snapshots are taken before any destination cell changes. A destination that
                // overlaps the source therefore still receives the source's original borders.
                var srcBorders = new BorderSnapshot[_storedRows, _storedCols];

                // Snapshot all borders first
                for (int r = 1; r <= _storedRows; r++)
                {
                    for (int c = 1; c <= _storedCols; c++)
                    {
                        var cell = (Excel.Range)src.Cells[r, c];
                        srcBorders[r - 1, c - 1] = CaptureBorders(cell);
                    }
                }

                // For destination, we want “repeat pattern” behavior,
                // and we have to loop per-cell (borders can't be 2D-arrayed).
                foreach (Excel.Range area in dst.Areas)
                {
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;

                    for (int r = 1; r <= rows; r++)
                    {
                        int srcRow = ((r - 1) % _storedRows) + 1;

                        for (int c = 1; c <= cols; c++)
                        {
                            int srcCol = ((c - 1) % _storedCols) + 1;

                            var destCell = (Excel.Range)area.Cells[r, c];
                            var snap     = srcBorders[srcRow - 1, srcCol - 1];

                            RestoreBorders(destCell, snap);
                        }
                    }
                }
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation    = oldCalc;
                app.EnableEvents   = oldEvents;
            }
        }

        // Helper to capture per-edge borders for a single cell
        private sealed class BorderSnapshot
        {
            /// <summary>
            /// Each array holds twelve values, indexed by border index minus one.
            /// </summary>
            public object[] LineStyles { get; }
            public object[] Weights    { get; }
            public object[] Colors     { get; }

            /// <summary>
            /// ToArray runs each delegate immediately for indices 1 to 12. The values are read
            /// during construction, so the snapshot no longer depends on the source cell
            /// afterwards.
            /// </summary>
            public BorderSnapshot(Func<int, object> ls,
                                  Func<int, object> wt,
                                  Func<int, object> cl)
            {
                LineStyles = Enumerable.Range(1, 12).Select(ls).ToArray();
                Weights    = Enumerable.Range(1, 12).Select(wt).ToArray();
                Colors     = Enumerable.Range(1, 12).Select(cl).ToArray();
            }
        }

        /// <summary>
        /// Supplies delegates that read LineStyle, Weight and Color from the cell's Borders item
        /// for a given index, boxed as Excel returns them.
        /// </summary>
        private static BorderSnapshot CaptureBorders(Excel.Range cell)
        {
            // All three delegates capture bs. BorderSnapshot calls them at once, so they run while
            // this cell's Borders object is in use.
            var bs = cell.Borders;

            return new BorderSnapshot(
                i => bs[(Excel.XlBordersIndex)i].LineStyle,
                i => bs[(Excel.XlBordersIndex)i].Weight,
                i => bs[(Excel.XlBordersIndex)i].Color
            );
        }

        /// <summary>
        /// Writes a snapshot back one border index at a time. A null captured line style leaves
        /// that index untouched. Weight and colour are written only when the line style is not
        /// xlLineStyleNone, so a cleared line gets only its style.
        /// </summary>
        private static void RestoreBorders(Excel.Range cell, BorderSnapshot snap)
        {
            var bs = cell.Borders;

            // xlDiagonalDown = 5
            // xlDiagonalUp   = 6
            // xlEdgeLeft     = 7
            // xlEdgeTop      = 8
            // xlEdgeBottom   = 9
            // xlEdgeRight    = 10
            // xlInsideVertical   = 11
            // xlInsideHorizontal = 12

            for (int i = 1; i <= 12; i++)
            {
                // Each index has its own try block, so an exception on one index is swallowed and
                // the remaining indices are still written.
                try
                {
                    var idx = (Excel.XlBordersIndex)i;
                    var b   = bs[idx];

                    if (snap.LineStyles[i - 1] != null)
                    {
                        b.LineStyle = snap.LineStyles[i - 1];

                        // The cast unboxes the stored line style to XlLineStyle for comparison
                        // with xlLineStyleNone.
                        if (snap.LineStyles[i - 1] != null &&
                            (Excel.XlLineStyle)snap.LineStyles[i - 1] != Excel.XlLineStyle.xlLineStyleNone)
                        {
                            if (snap.Weights[i - 1] != null)
                                b.Weight = snap.Weights[i - 1];

                            if (snap.Colors[i - 1] != null)
                                b.Color = snap.Colors[i - 1];
                        }
                    }
                }
                catch
                {
                    // Some edges may not exist (e.g., single cell) – ignore and continue
                }
            }
        }

        /// <summary>
        /// Copies source column widths onto the columns of each selection area. If all source
        /// widths agree within 0.0001, one width is set for the whole area; otherwise the widths
        /// repeat across source columns. Setting a width changes the whole sheet column, not only
        /// the selected cells.
        /// </summary>
        public static void pasteCellWidths()
        {
            var app = Globals.ThisAddIn.Application;

            if (!EnsureReadyForPaste("Paste Column Widths"))
                return;

            var dst = app.Selection as Excel.Range;
            var src = TryGetStoredSourceRange(app);

            if (dst == null || src == null)
            {
                ShowSelectionError();
                return;
            }

            var oldScreen = app.ScreenUpdating;
            var oldCalc   = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation    = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents   = false;

                // Widths are read through src.Columns[c], one per source column; the source's row
                // count plays no part here.
                double[] srcWidths = new double[_storedCols];

                bool allSame = true;
                double firstWidth = 0.0;

                // 1) Snapshot source column widths
                for (int c = 1; c <= _storedCols; c++)
                {
                    double w = (double)((Excel.Range)src.Columns[c]).ColumnWidth;
                    srcWidths[c - 1] = w;

                    // The first column sets the reference width, and any later width more than
                    // 0.0001 away clears allSame. So 8.43 and 8.43001 still count as equal.
                    if (c == 1)
                    {
                        firstWidth = w;
                    }
                    else if (Math.Abs(firstWidth - w) > 0.0001)
                    {
                        allSame = false;
                    }
                }

                // 2) Apply to destination
                foreach (Excel.Range area in dst.Areas)
                {
                    int cols = area.Columns.Count;

                    if (allSame)
                    {
                        // Very common case: copied selection had all same widths
                        area.Columns.ColumnWidth = firstWidth;
                        continue;
                    }

                    for (int c = 1; c <= cols; c++)
                    {
                        // Example: source widths 10 and 20 applied to a 5-column area give 10, 20,
                        // 10, 20, 10.
                        int srcCol = ((c - 1) % _storedCols) + 1;

                        var col = (Excel.Range)area.Columns[c];
                        col.ColumnWidth = srcWidths[srcCol - 1];
                    }
                }
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation    = oldCalc;
                app.EnableEvents   = oldEvents;
            }
        }
        /// <summary>
        /// Works like pasteCellWidths for rows. Heights come from src.Rows, are set in one
        /// assignment per area when they agree within 0.0001, and otherwise repeat by source row.
        /// </summary>
        public static void pasteCellHeights()
        {
            var app = Globals.ThisAddIn.Application;

            if (!EnsureReadyForPaste("Paste Row Heights"))
                return;

            var dst = app.Selection as Excel.Range;
            var src = TryGetStoredSourceRange(app);

            if (dst == null || src == null)
            {
                ShowSelectionError();
                return;
            }

            var oldScreen = app.ScreenUpdating;
            var oldCalc   = app.Calculation;
            var oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation    = Excel.XlCalculation.xlCalculationManual;
                app.EnableEvents   = false;

                double[] srcHeights = new double[_storedRows];

                bool allSame = true;
                double firstHeight = 0.0;

                // 1) Snapshot source row heights
                for (int r = 1; r <= _storedRows; r++)
                {
                    double h = (double)((Excel.Range)src.Rows[r]).RowHeight;
                    srcHeights[r - 1] = h;

                    if (r == 1)
                    {
                        firstHeight = h;
                    }
                    else if (Math.Abs(firstHeight - h) > 0.0001)
                    {
                        allSame = false;
                    }
                }

                // 2) Apply to destination
                foreach (Excel.Range area in dst.Areas)
                {
                    int rows = area.Rows.Count;

                    if (allSame)
                    {
                        area.Rows.RowHeight = firstHeight;
                        continue;
                    }

                    for (int r = 1; r <= rows; r++)
                    {
                        // With 3 source rows, destination rows 1 to 7 take the heights of source
                        // rows 1, 2, 3, 1, 2, 3, 1.
                        int srcRow = ((r - 1) % _storedRows) + 1;

                        var row = (Excel.Range)area.Rows[r];
                        row.RowHeight = srcHeights[srcRow - 1];
                    }
                }
            }
            finally
            {
                app.ScreenUpdating = oldScreen;
                app.Calculation    = oldCalc;
                app.EnableEvents   = oldEvents;
            }
        }
        
        // -------------------------
        // Shared helpers
        // -------------------------
        private static void ShowSelectionError()
        {
            MessageBox.Show(
                "Please select a destination cell or range first.",
                "PasteTools",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);
        }

        private static void ShowCopyError()
        {
            MessageBox.Show(
                "Nothing is on the clipboard. Copy a range first.",
                "PasteTools",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Reports whether rng holds any constant or formula. SpecialCells throws when no cells of
        /// the requested type exist, so a normal return means a hit and a caught exception means
        /// none. The formula check runs only when no constants were found; blank or merely
        /// formatted cells give false.
        /// </summary>
        private static bool RangeHasAnyData(Excel.Range rng)
        {
            try
            {
                rng.SpecialCells(Excel.XlCellType.xlCellTypeConstants);
                return true;
            }
            catch
            {
                // no constants
            }

            try
            {
                rng.SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
                return true;
            }
            catch
            {
                // no formulas
            }

            return false;
        }

        /// <summary>
        /// Checks only that the selection is a range and that a source was recorded, showing a
        /// message titled with the caller's name otherwise. It neither loads formulas nor confirms
        /// the source still exists; callers check that through TryGetStoredSourceRange.
        /// </summary>
        private static bool EnsureReadyForPaste(string title)
        {
            var app = Globals.ThisAddIn.Application;

            // 1) Must have a destination selection
            if (!(app.Selection is Excel.Range))
            {
                MessageBox.Show(
                    "Please select a destination cell or range first.",
                    title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }
            
            // 2) Must have a stored snapshot (this implies PasteTools "clipboard" is ready)
            if (_storedRows <= 0 || _storedCols <= 0 || string.IsNullOrEmpty(_storedSheetName))
            {
                MessageBox.Show(
                    "Nothing is stored. Use the Copy button that snapshots the source first.",
                    title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the recorded block again in up to three steps. First it looks for the sheet in the
        /// workbook whose name matches, ignoring case; next in the first open workbook with a sheet
        /// of that name; last it takes the active window's selection if its size matches. With a
        /// sheet found, the block is rebuilt from the stored corner and size; otherwise the result
        /// is null.
        /// </summary>
        private static Excel.Range TryGetStoredSourceRange(Excel.Application app)
        {
            Excel.Worksheet sheet = null;

            // 1) Prefer the stored workbook + sheet
            if (!string.IsNullOrEmpty(_storedWorkbookName))
            {
                try
                {
                    // Looking up a sheet name that does not exist throws. The catch turns that
                    // into a null sheet, so the next step runs.
                    var wb = app.Workbooks
                                .Cast<Excel.Workbook>()
                                .FirstOrDefault(w =>
                                    string.Equals(w.Name, _storedWorkbookName, StringComparison.OrdinalIgnoreCase));

                    if (wb != null)
                        sheet = (Excel.Worksheet)wb.Worksheets[_storedSheetName];
                }
                catch
                {
                    // ignore and fall through to other strategies
                }
            }

            // 2) If that fails, try any workbook that has the sheet name
            if (sheet == null)
            {
                // Open workbooks are tried in Workbooks order, and the first one that has the
                // sheet name is used, which can be a different workbook from the one copied.
                foreach (Excel.Workbook wb in app.Workbooks)
                {
                    try
                    {
                        sheet = (Excel.Worksheet)wb.Worksheets[_storedSheetName];
                        if (sheet != null)
                            break;
                    }
                    catch
                    {
                        // workbook has no such sheet – just keep looking
                    }
                }
            }

            // 3) If we still don't have a sheet, fall back to the current selection
            if (sheet == null)
            {
                // Use ActiveWindow.RangeSelection if dimensions match
                try
                {
                    // This step returns whatever range is selected in the active window when its
                    // row and column counts match the record, regardless of where it sits.
                    var sel = app.ActiveWindow?.RangeSelection;
                    if (sel != null &&
                        sel.Rows.Count   == _storedRows &&
                        sel.Columns.Count == _storedCols)
                    {
                        return sel;
                    }
                }
                catch { /* ignore */ }

                return null;
                
            }

            // 4) We DO have a sheet → re-bind the stored range from the authoritative workbook
            var top = sheet.Cells[_storedStartRow, _storedStartCol] as Excel.Range;
            // Example: a record with start C4, 3 rows and 2 columns rebuilds C4:D6 on the found
            // sheet.
            return top.Resize[_storedRows, _storedCols];
        }

        /// <summary>
        /// Copies formats from src onto dst, normally by putting src on the clipboard and pasting
        /// formats only. If either call throws, it copies a set of properties cell by cell instead.
        /// A null src or dst makes it do nothing. src.Copy replaces whatever RunCopyAndStore left
        /// on the clipboard.
        /// </summary>
        private static void CopyFormatsFromSourceToDestination(
            Excel.Application app,
            Excel.Range src,
            Excel.Range dst)
        {
            if (src == null || dst == null)
                return;

            // Try the fast path first: native PasteSpecial with xlPasteFormats.
            try
            {
                src.Copy(Type.Missing);

                // Arguments: paste formats only, no arithmetic operation, skip blanks false,
                // transpose false.
                dst.PasteSpecial(
                    Excel.XlPasteType.xlPasteFormats,
                    Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                    false,
                    false
                );
                // The finally block below still runs after this return, so copy mode is ended on
                // both the normal and the fallback path.
                return; // success → nothing more to do
            }
            catch
            {
                // Fallback in case something goes wrong
                ManualFormatCopySameSize(src, dst);
            }
            finally
            {
                // Clear Excel's clipboard marquee
                try
                {
                    // Setting CutCopyMode to 0 (False) ends copy mode and removes the moving
                    // outline around src. A failure here is ignored.
                    app.CutCopyMode = (Excel.XlCutCopyMode)0;
                }
                catch { /* ignore */ }
            }
        }
        
        // Manually copy "format-ish" properties from src to dst, same size only.
        private static void ManualFormatCopySameSize(Excel.Range src, Excel.Range dst)
        {
            // Size is taken from src, and dst is indexed with the same one-based positions. The
            // paste methods pass a target built with src's row and column counts.
            int rows = src.Rows.Count;
            int cols = src.Columns.Count;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    Excel.Range s = (Excel.Range)src.Cells[r, c];
                    Excel.Range d = (Excel.Range)dst.Cells[r, c];

                    // 1) Number format
                    d.NumberFormat = s.NumberFormat;

                    // 2) Alignment
                    d.HorizontalAlignment = s.HorizontalAlignment;
                    d.VerticalAlignment   = s.VerticalAlignment;
                    d.WrapText            = s.WrapText;
                    d.Orientation         = s.Orientation;
                    d.IndentLevel         = s.IndentLevel;

                    // 3) Font
                    Excel.Font srcFont = (Excel.Font)s.Font;
                    Excel.Font dstFont = (Excel.Font)d.Font;

                    dstFont.Name      = srcFont.Name;
                    dstFont.Size      = srcFont.Size;
                    dstFont.Bold      = srcFont.Bold;
                    dstFont.Italic    = srcFont.Italic;
                    dstFont.Underline = srcFont.Underline;
                    // Only name, size, bold, italic, underline and colour are copied; other font
                    // properties keep the destination's values.
                    dstFont.Color     = srcFont.Color;

                    // 4) Interior (fill)
                    var srcInt = (Excel.Interior)s.Interior;
                    var dstInt = (Excel.Interior)d.Interior;

                    // Pattern is copied for every cell, so an unfilled source cell clears the
                    // destination's fill pattern.
                    dstInt.Pattern = srcInt.Pattern;

                    int pattern      = (int)srcInt.Pattern;
                    // Only a source cell with a fill pattern has its colour copied.
                    bool hasPattern = (pattern != (int)Excel.XlPattern.xlPatternNone);

                    if (hasPattern)
                    {
                        dstInt.Color = srcInt.Color;
                    }

                    // 5) Borders
                    BorderSnapshot bs = CaptureBorders(s);
                    // Borders go through the same snapshot and restore as PasteBorders, including
                    // its per-index error handling.
                    RestoreBorders(d, bs);
                }
            }
        }

        /// <summary>
        /// Holds a range's sheet and inclusive corners, computed once so Contains needs no further
        /// reads of the original range.
        /// </summary>
        private readonly struct RangeBounds
        {
            private readonly Excel.Worksheet sheet;
            private readonly int r1, c1, r2, c2; // inclusive

            public RangeBounds(Excel.Range rng)
            {
                sheet = (Excel.Worksheet)rng.Worksheet;

                // Use direct Row/Column properties instead of EntireRow/EntireColumn
                r1 = rng.Row;
                c1 = rng.Column;

                // Example: B2:C3 gives r1 = 2, c1 = 2, r2 = 3, c2 = 3.
                r2 = r1 + rng.Rows.Count - 1;
                c2 = c1 + rng.Columns.Count - 1;
            }

            /// <summary>
            /// Resolves an A1 address on the stored sheet and tests its top-left cell against the
            /// corners. For B2:C3, C3 is inside and D3, in column 4, is not. A multi-cell address
            /// is judged by its top-left cell alone.
            /// </summary>
            public bool Contains(string absA1)
            {
                Excel.Range target = sheet.Range[absA1];
                int row = target.Row;
                int col = target.Column;
                return row >= r1 && row <= r2 && col >= c1 && col <= c2;
            }
        }

        private static class ReferenceParser
        {
            /// <summary>
            /// Fourteen split characters: arithmetic operators, brackets, comma, colon, space,
            /// comparison signs and the ampersand.
            /// </summary>
            private static readonly char[] Delims = { '+', '-', '*', '/', '^', '(', ')', ',', ':', ' ', '<', '>', '=', '&' };

            /// <summary>
            /// Each delimiter becomes its own token, and the text between delimiters becomes
            /// another, with no empty tokens. Example: =A1+B2 gives =, A1, +, B2. Quotes get no
            /// special handling, so a space inside quoted text splits it. formula must not be null;
            /// an empty string gives an empty array.
            /// </summary>
            public static string[] SplitIntoTokens(string formula)
            {
                var tokens = new System.Collections.Generic.List<string>();
                int start = 0;
                for (int i = 0; i < formula.Length; i++)
                {
                    // Delims.Contains is LINQ's linear search over the fourteen characters.
                    if (Delims.Contains(formula[i]))
                    {
                        if (i > start)
                            tokens.Add(formula.Substring(start, i - start));
                        tokens.Add(formula[i].ToString());
                        start = i + 1;
                    }
                }
                // Text after the last delimiter is added here, because the loop adds a pending
                // token only when it reaches a delimiter.
                if (start < formula.Length)
                    tokens.Add(formula.Substring(start));
                return tokens.ToArray();
            }
        }
    }
}
