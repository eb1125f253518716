using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes
{
    internal static class AutoFill
    {
        public static void FillRight() { SmartFill(horizontal: true); }
        public static void FillDown() { SmartFill(horizontal: false); }

        private static void SmartFill(bool horizontal)
        {
            var app = Globals.ThisAddIn.Application;
            var sel = app.Selection as Range;
            if (sel == null) { MessageBox.Show("Select a source block first."); return; }

            // These settings are captured before any change so the finally block can put back
            // whatever the user had, even if the fill throws.
            bool oldUpdating = app.ScreenUpdating;
            var oldCalc = app.Calculation;
            bool oldEvents = app.EnableEvents;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation = XlCalculation.xlCalculationManual;
                app.EnableEvents = false;

                // The precedent pass always runs first; the heuristic is only consulted when it
                // returns 0, whether from no formula, no usable reference or an anchored axis.
                var ws = (Worksheet)sel.Worksheet;

                // 1) PRECEDENT-DRIVEN: run *before* anything else
                int fillCount = horizontal
                    ? TryGetPrecedentDrivenExtentRight(ws, sel)
                    : TryGetPrecedentDrivenExtentDown(ws, sel);

                if (fillCount <= 0)
                {
                    // 2) SMART FILL heuristic
                    fillCount = horizontal ? GetSmartFillCountRight(ws, sel) : GetSmartFillCountDown(ws, sel);
                }

                // A zero count leaves the sheet untouched, and the finally block still restores
                // the application settings.
                if (fillCount <= 0) return;

                Range dest = horizontal
                    ? sel.Resize[sel.Rows.Count, sel.Columns.Count + fillCount]
                    : sel.Resize[sel.Rows.Count + fillCount, sel.Columns.Count];

                // xlFillCopy repeats the selected block, so relative references shift by the
                // normal Excel rules while anchored parts stay fixed.
                sel.AutoFill(dest, XlAutoFillType.xlFillCopy);
            }
            finally
            {
                app.ScreenUpdating = oldUpdating;
                app.Calculation = oldCalc;
                app.EnableEvents = oldEvents;
            }
        }

        // ===== PRECEDENT-DRIVEN: derive exact extent from the formula's precedent =====

        private static readonly Regex A1Ref = new Regex(
            @"(?<sheet>'[^']+'!|\[[^\]]+\][^!]+!|[\w.]+!)?\s*(\$?)([A-Za-z]{1,3})(\$?)(\d+)",
            RegexOptions.Compiled);

        private static int TryGetPrecedentDrivenExtentRight(
    Worksheet ws,
    Range sel
)
        {
            // First cell of the selection is the source block:
            Range src = (Range)sel.Cells[1, 1];

            string formula = SafeGetFormula(src);
            if (string.IsNullOrEmpty(formula) || formula[0] != '=') return 0;

            // 1) If the source cell references EXACTLY one cell (direct), derive extent
            int r, c;
            if (TryGetFirstSingleCellPrecedent(src, out r, out c))
            {
                // If it's absolute/anchored with the column locked like Sheet!$N$52,
                // expansion should be driven by the precedent neighborhood, not the source.
                if (IsColumnAnchored(formula, r, c))
                    return 0; // fall through to the heuristic

                // Extent to the right of the precedent:
                int extent = ContiguousRunRight(ws, r, c);
                // Subtract the columns already selected (anchored behind us) so growth is only the new part:
                int fill = extent - sel.Columns.Count;
                return fill > 0 ? fill : 0;
            }

            // 2) No clear direct single-cell ref (e.g., SUM($N$52:$V$52)):
            //    Use the FIRST explicit A1-style ref in the formula to derive a run.
            bool colAbs, rowAbs; int aR, aC;
            if (TryParseFirstA1Reference(formula, out colAbs, out rowAbs, out aR, out aC))
            {
                // If the column of the first reference is absolute, don't expand horizontally.
                if (colAbs == true) return 0;

                Worksheet refWs = RefSheet(ws, formula);
                if (refWs == null) return 0;
                int extent = ContiguousRunRight(refWs, aR, aC) - sel.Columns.Count;
                return extent > 0 ? extent : 0;
            }

            return 0;
        }

        private static int TryGetPrecedentDrivenExtentDown(
            Worksheet ws,
            Range sel
        )
        {
            Range src = (Range)sel.Cells[1, 1];
            string formula = SafeGetFormula(src);
            if (string.IsNullOrEmpty(formula) || formula[0] != '=') return 0;

            // 1) Direct, single-cell precedent
            int r, c;
            if (TryGetFirstSingleCellPrecedent(src, out r, out c))
            {
                // If the precedent is anchored (row locked), don't do downward expansion
                if (IsRowAnchored(formula, r, c)) return 0;

                int extent = ContiguousRunDown(ws, r, c);
                int fill = extent - sel.Rows.Count;
                return fill > 0 ? fill : 0;
            }

            // 2) Explicit A1 range(s) inside the formula
            bool colAbs, rowAbs; int aR, aC;
            if (TryParseFirstA1Reference(formula, out colAbs, out rowAbs, out aR, out aC))
            {
                // If the row is absolute, the source is "fixed" along that axis:
                if (rowAbs == true) return 0;  // e.g. Y$35 → row is fixed; no downward expansion

                Worksheet refWs = RefSheet(ws, formula);
                if (refWs == null) return 0;
                int extent = ContiguousRunDown(refWs, aR, aC) - sel.Rows.Count;
                return extent > 0 ? extent : 0;
            }

            return 0;
        }


        private static bool IsRowAnchored(string f, int refR, int refC)
        {
            bool cA, rA; int r, c;
            return TryParseFirstA1Reference(f, out cA, out rA, out r, out c)
                   && r == refR && c == refC
                   && rA == true;
        }

        private static bool TryParseFirstA1Reference(string formula, out bool colAbs, out bool rowAbs, out int row, out int col)
        {
            colAbs = rowAbs = false; row = col = 0;
            if (string.IsNullOrEmpty(formula)) return false;

            // The optional prefix takes a quoted sheet name, a bracketed book name followed by a
            // sheet, or an unquoted sheet name; it is captured in the sheet group.
            Match m = A1Ref.Match(formula);
            if (!m.Success) return false;

            colAbs = m.Groups[1].Value == "$";
            string colLetters = m.Groups[2].Value;
            rowAbs = m.Groups[3].Value == "$";
            row = int.Parse(m.Groups[4].Value);
            col = ColToNum(colLetters);
            // A match with row 0 is rejected. A long digit run overflows int.Parse and throws,
            // since nothing here catches it.
            return col > 0 && row > 0;
        }

        private static bool IsColumnAnchored(string formula, int refRow, int refCol)
        {
            bool cA, rA; int r, c;
            return TryParseFirstA1Reference(formula, out cA, out rA, out r, out c)
                   && r == refRow && c == refCol
                   && cA == true; // column is absolute → treat as anchored
        }

        private static Worksheet RefSheet(Worksheet ws, string formula)
        {
            Match m = A1Ref.Match(formula);
            string p = m.Success ? m.Groups["sheet"].Value : "";
            if (p.Length == 0) return ws;
            p = p.Substring(0, p.Length - 1).Trim('\'');
            int b = p.IndexOf(']');
            try
            {
                if (b < 0) return (Worksheet)((Workbook)ws.Parent).Worksheets[p];
                int a = p.LastIndexOf('[', b);
                return (Worksheet)ws.Application.Workbooks[p.Substring(a + 1, b - a - 1)].Worksheets[p.Substring(b + 1)];
            }
            catch { return null; }
        }

        private static int ColToNum(string letters)
        {
            int sum = 0;
            for (int i = 0; i < letters.Length; i++)
                sum = sum * 26 + (char.ToUpperInvariant(letters[i]) - 'A' + 1);
            return sum;
        }
        
        private static int ContiguousRunRight(Worksheet ws, int row, int startCol)
        {
            // The scan never starts before the precedent itself, so an empty sheet still reads one
            // cell; the count stops at the first empty cell, so a precedent that is itself empty
            // gives 0.
            int last = Math.Max(startCol, LastUsedColumn(ws));
            int count = 0;

            const int chunk = 1024;
            for (int a = startCol; a <= last; a += chunk)
            {
                int w = Math.Min(chunk, last - a + 1);
                bool[,] mask = ReadNonEmptyMask(ws, row, a, 1, w);

                for (int j = 0; j < w; j++)
                {
                    if (mask[0, j]) count++;
                    else return count;
                }
            }
            return count;
        }

        private static int ContiguousRunDown(Worksheet ws, int startRow, int col)
        {
            int last = Math.Max(startRow, LastUsedRow(ws));
            int count = 0;

            const int chunk = 4096;
            for (int a = startRow; a <= last; a += chunk)
            {
                int h = Math.Min(chunk, last - a + 1);
                bool[,] mask = ReadNonEmptyMask(ws, a, col, h, 1);

                for (int i = 0; i < h; i++)
                {
                    if (mask[i, 0]) count++;
                    else return count;
                }
            }
            return count;
        }

        // Read non-empty mask for a rectangular window (1-based rows/cols)
        private static bool[,] ReadNonEmptyMask(Worksheet ws, int r1, int c1, int nRows, int nCols)
        {
            Range r = null;
            try
            {
                r = ws.Range[
                        ws.Cells[r1, c1],
                        ws.Cells[r1 + nRows - 1, c1 + nCols - 1]
                    ];

                // Value2 is a bare scalar when the window is one cell, so it is wrapped to keep
                // the 1-based indexing below uniform.
                object[,] vals = To2D(r.Value2, nRows, nCols);
                var mask = new bool[nRows, nCols];

                for (int a = 0; a < nRows; a++)
                {
                    for (int j = 0; j < nCols; j++)
                    {
                        object v = vals[a + 1, j + 1];
                        if (v == null) mask[a, j] = false;
                        else if (v is string s) mask[a, j] = !string.IsNullOrWhiteSpace(s);
                        else mask[a, j] = true; // numbers/dates/bools/errors count as non-empty
                    }
                }
                return mask;
            }
            finally { ReleaseCom(r); }
        }

        // ---------------- helpers ----------------

        private static int LastUsedRow(Worksheet ws)
        {
            Range f = null;
            try
            {
                // Searching backwards from A1 wraps to the last cell in row order; with formulas
                // as the look-in, cells whose formula yields "" still count as used.
                f = ws.Cells.Find(
                    What: "*",
                    After: ws.Cells[1, 1],
                    LookIn: XlFindLookIn.xlFormulas,
                    LookAt: XlLookAt.xlPart,
                    SearchOrder: XlSearchOrder.xlByRows,
                    SearchDirection: XlSearchDirection.xlPrevious,
                    MatchCase: false,
                    MatchByte: false,
                    SearchFormat: false
                );
                // An empty sheet reports row 1 instead of 0, so callers' window arithmetic stays
                // positive.
                return f != null ? f.Row : 1;
            }
            finally { ReleaseCom(f); }
        }

        private static int LastUsedColumn(Worksheet ws)
        {
            Range f = null;
            try
            {
                f = ws.Cells.Find(
                    What: "*",
                    After: ws.Cells[1, 1],
                    LookIn: XlFindLookIn.xlFormulas,
                    LookAt: XlLookAt.xlPart,
                    SearchOrder: XlSearchOrder.xlByColumns,
                    SearchDirection: XlSearchDirection.xlPrevious,
                    MatchCase: false,
                    MatchByte: false,
                    SearchFormat: false
                );
                return f != null ? f.Column : 1;
            }
            finally { ReleaseCom(f); }
        }

        // --- formula helpers ---
        private static string SafeGetFormula(Range cell)
        {
            // Formula is an object; a multi-cell or mixed result is not a string and yields null
            // here, which callers treat as no formula.
            try { return cell.Formula as string; } catch { return null; }
        }

        // first direct, single-cell precedent of 'cell'
        private static bool TryGetFirstSingleCellPrecedent(
            Range cell,
            out int row,
            out int col
        )
        {
            row = col = 0;
            Range dp = null;
            try
            {
                dp = cell.DirectPrecedents;
                if (dp == null) return false;

                // If Excel reports a single cell area, use it
                if (dp.Areas.Count == 1 && dp.Cells.Count == 1)
                {
                    row = dp.Row;
                    col = dp.Column;
                    return true;
                }

                // Otherwise iterate areas and take the first single cell
                foreach (Range area in dp.Areas)
                {
                    if (area.Cells.Count == 1)
                    {
                        row = area.Row;
                        col = area.Column;
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
            finally { ReleaseCom(dp); }
        }

        // ---------------- logic ----------------

        private static int DetermineBestCount(List<int> candidates)
        {
            if (candidates == null || candidates.Count == 0) return 0;

            // Tally votes (ignore zeros/negatives)
            var votes = new Dictionary<int, int>();
            for (int i = 0; i < candidates.Count; i++)
            {
                int v = candidates[i];
                if (v <= 0) continue;
                int cur; votes[v] = votes.TryGetValue(v, out cur) ? cur + 1 : 1;
            }
            if (votes.Count == 0) return 0;

            // Pick by (votes desc, value asc)
            int bestV = 0, bestVotes = -1;
            foreach (var kv in votes)
            {
                // Equal vote counts keep the smaller value, so ties lean toward filling less.
                // Dictionary order does not matter because of this rule.
                if (kv.Value > bestVotes || (kv.Value == bestVotes && kv.Key < bestV))
                {
                    bestV = kv.Key; bestVotes = kv.Value;
                }
            }

            // Tie-breaker: if all votes are 1 and we have at least 3 candidates,
            // use the median (robust for column-wise discovery).
            if (bestVotes == 1 && candidates.Count >= 3)
            {
                candidates.Sort();
                // For an even count this takes the upper middle item, e.g. index 2 of four.
                return candidates[candidates.Count / 2];
            }

            return bestV;
        }

        // Predict how far right to extend by scanning wide mask chunks:
        // - Per-row trailing run inside the band around the selection
        // - First fully-empty column to the right ends discovery
        private static int GetSmartFillCountRight(Worksheet ws, Range sel)
        {
            const int lookAhead = 3;
            int startCol = sel.Column + sel.Columns.Count;               // 1-based
            int lastUsedCol = Math.Max(startCol, LastUsedColumn(ws));

            int bandTop = Math.Max(1, sel.Row - lookAhead);
            // The band runs from three rows above to three rows below the selection, clipped to
            // row 1 and the last used row.
            int bandBottom = Math.Min(LastUsedRow(ws), sel.Row + sel.Rows.Count + (lookAhead - 1));
            int rows = Math.Max(0, bandBottom - bandTop + 1);
            // A selection past the last used row makes the band empty, and the heuristic returns
            // 0.
            if (rows == 0 || lastUsedCol < startCol) return 0;

            var fillCounts = new int[rows];
            var stillContiguous = new bool[rows];
            for (int i = 0; i < rows; i++) stillContiguous[i] = true;

            int aliveRows = rows;
            int firstFullyEmptyDeltaAbs = -1;   // absolute delta from startCol

            const int chunk = 1024;             // wide window per read
            for (int a = startCol; a <= lastUsedCol; a += chunk)
            {
                int w = Math.Min(chunk, lastUsedCol - a + 1);
                bool[,] mask = ReadNonEmptyMask(ws, bandTop, a, rows, w);

                for (int j = 0; j < w; j++)
                {
                    bool colHasAny = false;

                    for (int i = 0; i < rows; i++)
                    {
                        bool nonEmpty = mask[i, j];

                        if (stillContiguous[i])
                        {
                            // A row stops contributing to its count at its first gap; later values
                            // still keep the column from being fully empty.
                            if (nonEmpty) { fillCounts[i]++; colHasAny = true; }
                            else { stillContiguous[i] = false; aliveRows--; }
                        }
                        else if (nonEmpty)
                        {
                            colHasAny = true; // row continues somewhere
                        }
                    }

                    if (!colHasAny && firstFullyEmptyDeltaAbs < 0) // absolute delta (1-based)
                    {
                        // Delta is zero-based from startCol: if columns K..N are filled and O is
                        // the first empty column, with startCol at K, the delta is 4, which
                        // matches the fill width that reaches N.
                        firstFullyEmptyDeltaAbs = a + j - startCol;  // e.g., 4 if K..N contiguous then empty at O
                        // Discovery stops at the first column with no value in any band row, even
                        // if rows are still contiguous.
                        break;
                    }

                    if (aliveRows == 0) break;
                }

                // The inner break only leaves the column loop, so the chunk loop needs the same
                // test to stop reading.
                if (firstFullyEmptyDeltaAbs >= 0 || aliveRows == 0) break;
            }

            var candidates = new List<int>(rows + 1);
            for (int i = 0; i < rows; i++)
                if (fillCounts[i] > 0) candidates.Add(fillCounts[i]);

            if (firstFullyEmptyDeltaAbs >= 0)
                candidates.Add(firstFullyEmptyDeltaAbs); // add delta directly

            return DetermineBestCount(candidates);
        }

        private static int GetSmartFillCountDown(Worksheet ws, Range sel)
        {
            // IMPORTANT: here we scan *down* columns
            int startRow = sel.Row + sel.Rows.Count;                 // first row below selection (1-based)
            int lastUsedRow = Math.Max(startRow, LastUsedRow(ws));   // used down to last row

            // Band of neighboring columns around the selection
            int bandLeft = Math.Max(1, sel.Column - 3);
            // Band is three columns left and three right of the selection, the same width as the
            // row band in Right mode.
            int bandRight = Math.Min(LastUsedColumn(ws), sel.Column + sel.Columns.Count + 2);
            int cols = Math.Max(0, bandRight - bandLeft + 1);
            if (cols == 0 || lastUsedRow < startRow) return 0;

            var fillCounts = new int[cols];
            var stillContiguous = new bool[cols];
            for (int j = 0; j < cols; j++) stillContiguous[j] = true;

            int aliveCols = cols;
            int firstFullyEmptyDeltaAbs = -1; // absolute delta from startRow

            const int chunk = 4096;  // tall windows for down-scan
            for (int r1 = startRow; r1 <= lastUsedRow; r1 += chunk)
            {
                int h = Math.Min(chunk, lastUsedRow - r1 + 1);
                bool[,] mask = ReadNonEmptyMask(ws, r1, bandLeft, h, cols);

                for (int i = 0; i < h; i++)
                {
                    bool rowHasAny = false;

                    for (int j = 0; j < cols; j++)
                    {
                        bool nonEmpty = mask[i, j];

                        if (stillContiguous[j])
                        {
                            if (nonEmpty) { fillCounts[j]++; rowHasAny = true; }
                            else { stillContiguous[j] = false; aliveCols--; }
                        }
                        else if (nonEmpty)
                        {
                            rowHasAny = true; // column continues somewhere
                        }
                    }

                    if (!rowHasAny && firstFullyEmptyDeltaAbs < 0)
                    {
                        // Zero-based from startRow, matching the per-column counts, so the two
                        // kinds of candidate can agree and vote together.
                        firstFullyEmptyDeltaAbs = r1 + i - startRow; // absolute delta (1-based-ish)
                        break;
                    }

                    if (aliveCols == 0) break;
                }

                if (firstFullyEmptyDeltaAbs >= 0 || aliveCols == 0) break;
            }

            // Candidates: per-column lengths, plus the data-based first empty row
            var candidates = new List<int>(cols + 1);
            for (int j = 0; j < cols; j++)
                if (fillCounts[j] > 0) candidates.Add(fillCounts[j]);
            if (firstFullyEmptyDeltaAbs >= 0) candidates.Add(firstFullyEmptyDeltaAbs);

            // Reuse the same picker as Right-mode
            return DetermineBestCount(candidates);
        }

        // Normalizes Excel 2D COM results (single values become a 1-based 1x1 array)
        internal static object[,] To2D(object value2, int rows, int cols)
        {
            if (value2 is object[,] arr2) return arr2;
            // Built with lower bounds of 1 to match the arrays Excel returns, so callers can use
            // [1, 1] either way.
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
            arr[1, 1] = value2;
            return arr;
        }

        private static void ReleaseCom(object comObj)
        {
            if (comObj != null && Marshal.IsComObject(comObj))
            {
                // Release errors are swallowed so cleanup in finally never replaces the original
                // exception.
                try { Marshal.ReleaseComObject(comObj); } catch { /* ignore */ }
            }
        }
    }
}
