using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes
{
    internal static class FormulaTools
    {
        // ---------- Public API ----------
        public static void Magnitude_Plus() =>
            ApplyToSelection(s => AdjustPowerOfTen(s, +3));

        public static void Magnitude_Minus() =>
            ApplyToSelection(s => AdjustPowerOfTen(s, -3));

        public static void FlipSign() =>
            ApplyToSelection(ToggleTopLevelNegation);

        public static void ErrorWrapNA() =>
            ApplyToSelection(s => WrapInIfError(s, "\"NA\""));

        public static void ErrorWrapZero() =>
            ApplyToSelection(s => WrapInIfError(s, "0"));

        public static void ConvertToLet() =>
            ApplyToSelection(ConvertFormulaToLet);

        public static void SolveFormula() =>
            ApplyToSelection(ResolveCommonFunctions);

        public static void AnchorCycle() =>
            ApplyToSelection(CycleAnchors);

        public static void FormulaWrap()
        {
            using (var dlg = new FormulaWrapDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                string begin = dlg.BeginText ?? "";
                string end = dlg.EndText ?? "";

                // Two blank strings would leave every formula unchanged.
                if (begin.Length == 0 && end.Length == 0)
                {
                    MessageBox.Show(
                        "Both beginning and ending strings are blank.",
                        "Formula Wrap",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                ApplyToSelection(f => WrapFormulaBody(f, begin, end));
            }
        }

        // Wraps the formula body with begin/end, skipping if already wrapped.
        // Input/output are in "=…" form.
        private static string WrapFormulaBody(string fullFormula, string begin, string end)
        {
            if (!fullFormula.StartsWith("=")) return fullFormula;

            string body = fullFormula.Substring(1);

            // Detect existing wrap: if body starts with 'begin' and ends with 'end',
            // assume it's already wrapped and do nothing.
            if (body.StartsWith(begin, StringComparison.Ordinal) &&
                body.EndsWith(end, StringComparison.Ordinal))
            {
                return fullFormula;
            }

            // For begin "ROUND(" and end ",2)", "=A1*B1" becomes "=ROUND(A1*B1,2)".
            return "=" + begin + body + end;
        }



        // ---------- Infrastructure ----------
        private static void ApplyToSelection(Func<string, string> transformer)
        {
            if (!(Globals.ThisAddIn.Application.Selection is Excel.Range selection))
            {
                MessageBox.Show("Select at least one cell first.");
                return;
            }

            foreach (Excel.Range cell in selection.Cells)
            {
                string f = cell.Formula?.ToString() ?? string.Empty;
                // Empty cells and text constants hold nothing to work on and are skipped.
                if (!f.StartsWith("=") && (f.Length == 0 || cell.Value2 is string)) continue;
                // Constants get a leading "=" so every transformer sees "=…" form; the number 5
                // becomes "=5" and is written back only if a transformer changes it.
                if (!f.StartsWith("=")) f = "=" + f;

                // Every action's result passes through the tail folding, so tails left by one
                // action merge with those added by another, e.g. "=A1*-1" plus a +3 scale gives
                // "=A1*10^3*-1".
                string newF = transformer(f);
                // Fold top-level "*10^e" / "*-1" tails into one trailing form
                newF = NormalizeTopLevelMultipliers(newF);


                // Unchanged cells are not written, so their formulas and undo state stay as they
                // were.
                if (!newF.Equals(f, StringComparison.Ordinal))
                    cell.Formula = newF;
            }
        }

        // A quoted text or sheet name, matched first so that no reference is taken from inside it.
        internal const string Quoted = @"""[^""]*""|'[^']*'";

        private static bool IsQuoted(Match m) => m.Value[0] == '"' || m.Value[0] == '\'';

        // ---------- Formula-to-LET ----------
        private static string ConvertFormulaToLet(string formula)
        {
            string raw = formula.StartsWith("=") ? formula.Substring(1) : formula;

            // 1) Count how many times every sub-term appears   (ranges + funcs)
            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // 1-a  A1 references / ranges, whole ones only, as step 3 replaces them
            foreach (Match m in Regex.Matches(raw,
                      Quoted + @"|(?<![\w.$!])\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?(?![\w(])",
                      RegexOptions.IgnoreCase))
                if (!IsQuoted(m))
                    freq[m.Value] = freq.TryGetValue(m.Value, out int c) ? c + 1 : 1;

            // 1-b  Function calls e.g. SUMIFS(…), MIN(…), CHOOSE(…)
            //      For each closing ")", take its matching "(" and
            //      walk backward over the letters that precede it.
            //      That's the function's own name.
            var stack = new Stack<int>();
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];

                if (ch == '(') stack.Push(i);
                else if (ch == ')' && stack.Count > 0)
                {
                    // Pairing each ")" with the latest unmatched "(" yields every call, nested
                    // ones included, with its full argument text.
                    int open = stack.Pop(), close = i;

                    // skip back over the name that sits right before the (
                    int k = open;
                    while (k > 0 && char.IsLetter(raw[k - 1])) k--;   // walk over letters only

                    // The substring starts at the first letter of the name, so "SUM(A1:A3)" is
                    // counted with its arguments as one token.
                    string call = raw.Substring(k, close - k + 1);
                    if (Regex.IsMatch(call, @"^[A-Z][A-Z0-9_]*\(",
                                      RegexOptions.IgnoreCase))
                        freq[call] = freq.TryGetValue(call, out int c) ? c + 1 : 1;
                }
            }


            // Keep only real repeats, biggest tokens first
            List<string> shared = freq
                 .Where(kv => kv.Value > 1)
                 .OrderByDescending(kv => kv.Key.Length)   // longer = more specific
                 .Select(kv => kv.Key)
                 .ToList();


            if (shared.Count == 0)                 // nothing to localise
                return "=" + raw;

            // 2) Give each a single‑letter variable
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            char next = 'a';
            foreach (var tok in shared)
            {
                // "c" and "r" are no valid names (in R1C1 they mean the current column and row), so at
                // most 24 shared tokens get a variable, a to z without them; the rest stay inline.
                if (next == 'c' || next == 'r') next++;
                if (next > 'z') break;
                map[tok] = next.ToString();
                next++;
            }

            // 3) Replace them in the body
            string body = raw;
            // Replacing longest first turns a whole call into its letter before any shorter token
            // inside it is replaced.
            // Only whole references are replaced: A1 is not touched inside A10, $A1, Sheet2!A1 or a
            // quoted text or sheet name.
            foreach (var kv in map.Keys.OrderByDescending(s => s.Length))
                body = Regex.Replace(body, Quoted + @"|(?<![\w.$!])" + Regex.Escape(kv) + @"(?![\w(])",
                                     m => IsQuoted(m) ? m.Value : map[kv]);

            // 4) Build the LET wrapper
            var sb = new StringBuilder("=LET(");
            // Each definition keeps its original text. For "=SUM(A1:A3)+SUM(A1:A3)" the call and
            // "A1:A3" each occur twice, and the final body is "a+a".
            foreach (var kv in map)
                sb.Append(kv.Value).Append(',').Append(kv.Key).Append(',');

            sb.Append(body).Append(')');
            return sb.ToString();
        }

        private static string ResolveCommonFunctions(string formula)
        {
            Excel.Application xlApp = Globals.ThisAddIn.Application;

            // ---- tolerate “=+FUNC(…)” ---------------------------------------
            if (formula.StartsWith("=+"))
                formula = "=" + formula.Substring(2);

            string body = formula.Substring(1).TrimStart();
            var m = Regex.Match(body, @"^([A-Z][A-Z0-9_]*)\s*\(", RegexOptions.IgnoreCase);
            if (!m.Success) return formula;                       // not a function

            string fn = m.Groups[1].Value.ToUpperInvariant();

            switch (fn)
            {
                // ------------------------------------------ 1) Range returners
                case "XLOOKUP":
                case "VLOOKUP":
                case "HLOOKUP":
                case "INDEX":
                    {
                        // The formula is evaluated by Excel; a lookup returning a single cell is
                        // replaced by that cell's relative address, e.g. "=B7" ("=Data!B7" on another sheet).
                        object res = xlApp.Evaluate(formula);
                        if (res is Excel.Range r && r.Count == 1)
                            return "=" + AddressFrom(r, false);

                        // A multi-cell range gives an absolute address, and a value gives a
                        // literal; anything else keeps the formula.
                        return ToFormulaLiteral(res) ?? formula;      // non‑range fallback
                    }

                // ----------------------------------------------- 2) MIN / MAX
                case "MIN":
                case "MAX":
                    {
                        string inside = body.Substring(fn.Length).Trim();
                        // Only the first argument of MIN or MAX is used as the search range.
                        int comma = FindTopLevelComma(inside);
                        string rng = comma < 0 ? inside.Trim('(', ')') : inside.Substring(1, comma - 1);

                        try
                        {
                            Excel.Range r = (Excel.Range)xlApp.Evaluate(rng);
                            double val = (double)xlApp.Evaluate($"{fn}({rng})");

                            // The first cell, by rows, whose shown value equals the result becomes
                            // the reference; if none matches the formula stays.
                            Excel.Range hit = r.Find(
                                What: val,
                                After: Type.Missing,
                                LookIn: Excel.XlFindLookIn.xlValues,
                                LookAt: Excel.XlLookAt.xlWhole,
                                SearchOrder: Excel.XlSearchOrder.xlByRows,
                                SearchDirection: Excel.XlSearchDirection.xlNext);

                            return hit != null
                                ? "=" + AddressFrom(hit, false)
                                : formula;
                        }
                        catch { return formula; }
                    }

                // ---------------------------------------- 3) SUMIFS / SUMIF
                case "SUMIF":
                case "SUMIFS":
                    {
                        try
                        {
                            List<string> parts = SplitTopLevel(body.Substring(fn.Length));
                            // With fewer than three arguments the formula is kept, so SUMIF with
                            // two arguments is never rewritten.
                            if (parts.Count < 3) return formula;   // (range, criteria, sum_range) required

                            // SUMIFS takes its sum range first, then pairs of criteria range and criteria.
                            bool ifs = fn == "SUMIFS";
                            Excel.Range critRng = (Excel.Range)xlApp.Evaluate(parts[ifs ? 1 : 0]);
                            string critCond = parts[ifs ? 2 : 1];

                            Excel.Range sumRng = parts.Count >= 3
                                ? (Excel.Range)xlApp.Evaluate(parts[ifs ? 0 : 2])
                                : critRng;

                            // Build explicit list of cells that match
                            var matches = new List<string>();
                            // Range indexes are 1-based, and only positions present in both ranges
                            // are compared.
                            for (int i = 1; i <= Math.Min(critRng.Count, sumRng.Count); i++)
                            {
                                // Excel tests the cell as SUMIF does, counting it against the criteria:
                                // "=COUNTIFS([Book1]Sheet1!A1,">3")" gives 1 where A1 holds 5. SUMIFS adds
                                // the cell at the same position of each further criteria range. A test that
                                // gives an error value, not a count, keeps the formula.
                                string rowMatch = "=COUNTIFS(" + critRng[i].Address[false, false, Excel.XlReferenceStyle.xlA1, true] + "," + critCond;
                                for (int k = 3; ifs && k + 1 < parts.Count; k += 2)
                                    rowMatch += "," + ((Excel.Range)xlApp.Evaluate(parts[k]))[i].Address[false, false, Excel.XlReferenceStyle.xlA1, true] + "," + parts[k + 1];
                                rowMatch += ")";
                                object count = xlApp.Evaluate(rowMatch);
                                if (!(count is double)) return formula;

                                if ((double)count > 0)
                                    matches.Add(AddressFrom((Excel.Range)sumRng[i], false));
                            }

                            // With no matching cells the result is the constant "=0".
                            return matches.Count > 0
                                ? "=SUM(" + string.Join(",", matches) + ")"
                                : "=0";
                        }
                        catch { return formula; }
                    }

                // ------------------------------------------- 4) Everything else
                case "CHOOSE":
                case "OFFSET":
                case "INDIRECT":
                case "TRANSPOSE":
                    // These are evaluated to their result, which replaces the formula as an
                    // address or literal.
                    return ToFormulaLiteral(xlApp.Evaluate(formula)) ?? formula;

                default:
                    return formula;
            }
        }


        // ---------- Helpers ----------
        // The address that names a range in a formula on the active sheet, where the selection is: "B7" there,
        // "Data!B7" on another sheet, "[Book2]Data!B7" in another book.
        private static string AddressFrom(Excel.Range rng, bool absolute)
        {
            Excel.Worksheet here = (Excel.Worksheet)rng.Application.ActiveSheet;
            string book = ((Excel.Workbook)here.Parent).Name;
            if (rng.Worksheet.Name == here.Name && ((Excel.Workbook)rng.Worksheet.Parent).Name == book)
                return rng.Address[absolute, absolute];
            return rng.Address[absolute, absolute, Excel.XlReferenceStyle.xlA1, true].Replace("[" + book + "]", "");
        }

        private static string ToFormulaLiteral(object result)
        {
            switch (result)
            {
                case Excel.Range rng:
                    // Addresses here are absolute; single-cell lookups above use relative ones.
                    return "=" + AddressFrom(rng, true);   // absolute address, e.g. $A$1:$B$1

                // An Excel error value arrives as an int (CVErr code) and is no number: it keeps the formula.
                case double d:
                case float f:
                case long l:
                case decimal dec:
                    // Invariant culture keeps "." as the decimal separator whatever the user's
                    // locale.
                    return "=" + Convert.ToString(result, CultureInfo.InvariantCulture);

                case string s:
                    // Inner quotes are doubled so the text stays one string literal: a"b becomes
                    // "a""b".
                    return "=\"" + s.Replace("\"", "\"\"") + "\"";

                case bool b:
                    return "=" + (b ? "TRUE" : "FALSE");

                default:
                    return null;   // null meaning “could not convert”
            }
        }

        private static List<string> SplitTopLevel(string argListWithParens)
        {
            // strips outermost “(“…“)” (caller already removed function name)
            var list = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            // Only a pair that encloses the whole list is stripped: "(A1:A3,1)*SUM(B1:B2)" keeps its
            // parentheses and yields one part, so a call with more after it is not taken for its arguments.
            string content = StripOneRedundantOuterParens(argListWithParens);

            foreach (char c in content)
            {
                // Commas inside nested parentheses do not split, so "(A1:A3,MAX(B1,B2))" yields
                // two parts.
                if (c == ',' && depth == 0)
                {
                    list.Add(current.ToString().Trim()); current.Clear();
                }
                else
                {
                    if (c == '(') depth++;
                    if (c == ')') depth--;
                    current.Append(c);
                }
            }
            if (current.Length > 0) list.Add(current.ToString().Trim());
            return list;
        }

        // Commas inside nested calls and quoted text, as in "A1&", "&B1,0", are skipped.
        private static int FindTopLevelComma(string s)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) return i;
            }
            return -1; // not found
        }

        private static string CycleAnchors(string formula)
        {
            // Letter case of the column is kept as written. Only whole references change: none
            // inside a name (Sheet2, LOG10) or a quoted text or sheet name.
            return Regex.Replace(formula,
                Quoted + @"|(?<![\w.$])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![\w(.])",
                m =>
                {
                    if (IsQuoted(m)) return m.Value;
                    bool absC = m.Groups[1].Value != "";
                    string col = m.Groups[2].Value;
                    bool absR = m.Groups[3].Value != "";
                    string row = m.Groups[4].Value;

                    // Each call moves one step: A1 to $A$1 to A$1 to $A1 and back to A1.
                    switch ((absC ? 2 : 0) + (absR ? 1 : 0))
                    {
                        case 0: return "$" + col + "$" + row;   // A1  → $A$1
                        case 3: return col + "$" + row;   // $A$1 → A$1
                        case 1: return "$" + col + row;   // A$1 → $A1
                        default: return col + row;   // $A1 → A1
                    }
                },
                RegexOptions.IgnoreCase);
        }


        // ---------- Magnitude (×/÷ 10^3) ----------
        public static string AdjustPowerOfTen(string formula, int delta)
        {
            // Validate
            if (string.IsNullOrEmpty(formula) || formula[0] != '=')
                return formula;

            // Work on body (no '=')
            string body = formula.Substring(1);
            body = NormalizeTopLevel(body);

            if (delta == 0)
                return "=" + body;

            // Only the first top-level "*10^e" is adjusted, so "=A1*10^3" with +3 becomes
            // "=A1*10^6", and with -3 the tail is removed and the result is "=A1". One in a term of a
            // top-level sum scales that term only, so "=A1+B1*10^3" is scaled as a whole below.
            if (!HasTopLevelPlusMinusOrConcatOrCompare(body) &&
                TryFindTopLevelPower(body, out int starIdx, out int caretIdx, out int expStart, out int expEnd, out int exponent))
            {
                // Existing "*10^e" at top level: modify or remove it.
                int newExp = exponent + delta;

                if (newExp == 0)
                {
                    // Replace entirely with "=" + everything before "*10^e"
                    string leftover = starIdx > 0 ? body.Substring(0, starIdx) : string.Empty;
                    // Text after the exponent is kept, so "A1*10^3*-1" at exponent 0 leaves
                    // "A1*-1" rather than dropping the sign tail.
                    string tail = expEnd < body.Length ? body.Substring(expEnd) : string.Empty;
                    // normalize in case of "(...)*10^..." which can leave parentheses content fine as-is
                    string newBody = NormalizeTopLevel(leftover + tail);
                    return "=" + newBody;
                }

                // Otherwise replace only the exponent digits
                var sb = new StringBuilder(body);
                // The whole exponent text, including any sign, is replaced, so "X*10^-3" with +6
                // becomes "X*10^3".
                sb.Remove(expStart, expEnd - expStart).Insert(expStart, newExp.ToString());
                return "=" + sb.ToString();
            }

            // No existing "*10^e" at top level. Always append consistently.
            // If the multiply tail is appended, ensure left has no unary plus and unnecessary outer parens removed.
            string baseNorm = NormalizeTopLevel(body); // remove unary-plus and outer parens if safe
            // A top-level sum, concatenation or comparison is wrapped so the multiplier scales the
            // whole result: "=A1+B1" with +3 gives "=(A1+B1)*10^3".
            string wrapped = NeedsParensForTopLevelMultiply(baseNorm) ? "(" + baseNorm + ")" : baseNorm;
            // A tail exists only for a nonzero exponent, so here the exponent always equals delta.
            return "=" + wrapped + "*10^" + delta.ToString(); // trailing suffix only
        }

        // Toggle top-level sign:
        // Always keep multiply tail forms:
        //   flip => ... + "*-1"   (never "-(...)")
        public static string ToggleTopLevelNegation(string formula)
        {
            if (string.IsNullOrEmpty(formula) || formula[0] != '=')
                return formula;

            string body = NormalizeTopLevel(formula.Substring(1));

            // If already has "*-1" at top level, remove it (and try to clean parens); in a term of a
            // top-level sum it negates that term only, so "=A1+B1*-1" is negated as a whole below.
            int depth = 0;
            // The loop stops three characters before the end because a match needs "*", "-" and
            // "1" to follow one another.
            for (int i = 0; i <= body.Length - 3; i++)
            {
                char c = body[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == '*' && depth == 0 && body[i + 1] == '-' && body[i + 2] == '1'
                         && (i + 3 == body.Length || (!char.IsDigit(body[i + 3]) && body[i + 3] != '.'))
                         && !HasTopLevelPlusMinusOrConcatOrCompare(body))
                {
                    string removed = body.Remove(i, 3);
                    return "=" + NormalizeTopLevel(removed);
                }
            }

            // Add the multiply tail. No leading unary plus.
            string left = HasTopLevelPlusMinusOrConcatOrCompare(body) ? "(" + body + ")" : body;
            return "=" + left + "*-1";
        }


        // Finds the first top-level "*10^e" (with optional spaces and optional + or - sign on exponent),
        // e.g. "X*10^-6", "X * 10 ^ 3", "X*10^+6".
        private static bool TryFindTopLevelPower(
            string text,
            out int starIdx,
            out int caretIdx,
            out int expStart,
            out int expEnd,
            out int exponent)
        {
            int depth = 0;
            starIdx = caretIdx = expStart = expEnd = -1;
            exponent = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '(') { depth++; continue; }
                if (ch == ')') { depth--; continue; }
                if (depth != 0) continue;

                if (ch != '*') continue;

                // Look ahead: optional spaces, then "1", "0", then optional spaces, then "^", optional spaces, [-+]?digits
                int j = i + 1;
                while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                // The factor must be exactly "10"; "*100^3" and "*1^3" are not matched.
                if (j + 1 >= text.Length || text[j] != '1' || text[j + 1] != '0') continue;

                j += 2;
                while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                if (j >= text.Length || text[j] != '^') continue;

                caretIdx = j;
                j++;
                while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                int s = j;
                if (j < text.Length && (text[j] == '+' || text[j] == '-')) j++;
                int digStart = j;
                while (j < text.Length && char.IsDigit(text[j])) j++;

                if (j > digStart)
                {
                    int eEnd = j;
                    string expText = text.Substring(s, eEnd - s);
                    // An exponent too large for int fails to parse and the search goes on.
                    if (int.TryParse(expText, out int val))
                    {
                        starIdx = i;
                        expStart = s;
                        expEnd = eEnd;
                        exponent = val;
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool NeedsParensForTopLevelMultiply(string text)
        {
            // If there's a top-level + or - or & or comparison, wrapping helps keep math semantics when multiplying.
            // Otherwise we can multiply directly without parentheses.
            return HasTopLevelPlusMinusOrConcatOrCompare(text);
        }

        private static bool HasTopLevelPlusMinusOrConcatOrCompare(string text)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '(') { depth++; continue; }
                if (ch == ')') { depth--; continue; }
                if (depth != 0) continue;

                if (ch == '+' || ch == '-')
                {
                    // unary sign shouldn't count
                    int k = i - 1;
                    while (k >= 0 && char.IsWhiteSpace(text[k])) k--;
                    // A sign after an operator, comma, "(" or at the start is unary and does not
                    // count.
                    if (!(k < 0 || "=+*/^&,(<>".IndexOf(text[k]) >= 0))
                    {
                        // Exponent sign is part of number (1E-3), not a real add/sub; a name that
                        // ends in E, as in "Price-Cost", is no number.
                        if (k >= 0 && (text[k] == 'E' || text[k] == 'e')
                            && Regex.IsMatch(text.Substring(0, k), @"(?<![\w.$])[\d.]+$")) continue;
                        return true;
                    }
                    continue;
                }

                // "<=", ">=" and "<>" are caught by their first character.
                if (ch == '&' || ch == '<' || ch == '>')
                    return true;

                // >= or <= are covered by the '<' or '>' char
            }
            return false;
        }

        // Trims whitespace, a leading unary plus and redundant outer parentheses
        private static string NormalizeTopLevel(string body)
        {
            // 1) Trim outer whitespace
            body = TrimOuterWhitespace(body);

            // 2) Remove leading unary plus:  "+(A1+B2)" -> "(A1+B2)" ; "+A1" -> "A1"
            body = StripUnaryPlus(body);

            // 3) Remove redundant outer parentheses:  "(((A1+B2)))" -> "A1+B2"
            body = StripAllRedundantOuterParens(body);

            return body;
        }

        private static string TrimOuterWhitespace(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int start = 0, end = s.Length - 1;
            while (start <= end && char.IsWhiteSpace(s[start])) start++;
            while (end >= start && char.IsWhiteSpace(s[end])) end--;
            // The original string is returned when there is nothing to trim.
            return (start == 0 && end == s.Length - 1) ? s : s.Substring(start, end - start + 1);
        }

        private static string StripUnaryPlus(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            // Only one leading "+" is removed.
            if (i < s.Length && s[i] == '+')
                return s.Remove(i, 1);
            return s;
        }

        private static string StripAllRedundantOuterParens(string s)
        {
            string prev;
            do
            {
                prev = s;
                s = StripOneRedundantOuterParens(s);
            } while (s.Length < prev.Length);
            return s;
        }

        private static string StripOneRedundantOuterParens(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = TrimOuterWhitespace(s);
            if (s.Length < 2 || s[0] != '(' || s[s.Length - 1] != ')') return s;

            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;

                // If depth returns to 0 before the very end, the outer pair doesn't wrap whole expr
                if (i < s.Length - 1 && depth == 0) return s;
            }

            // Safe to strip exactly one outer pair
            return s.Substring(1, s.Length - 2);
        }


        // ---------- Top-level f(...) wrappers ----------
        private static string WrapInIfError(string formula, string alt)
        {
            // Already wrapped, the IFERROR call being the whole formula: toggle back to the original
            // formula. "=IFERROR(A1,0)*2" goes on after the call and is wrapped like any other.
            if (formula.StartsWith("=IFERROR(", StringComparison.OrdinalIgnoreCase)
                && StripOneRedundantOuterParens(formula.Substring(8)) != formula.Substring(8))
                return UnwrapIfError(formula);

            return "=IFERROR(" + formula.Substring(1) + "," + alt + ")";
        }

        private static string UnwrapIfError(string formula)
        {
            // Nine is the length of "=IFERROR(".
            string inner = formula.Substring(9);          // after "=IFERROR("
            // Only the first top-level comma ends the wrapped formula.
            int commaIdx = FindTopLevelComma(inner);
            if (commaIdx == -1) return formula;           // malformed – leave untouched

            // The fallback argument is dropped, which makes the two error wraps toggle.
            string original = inner.Substring(0, commaIdx);
            return "=" + original;
        }

        // Folds trailing "*10^e" / "*-1" tails into one canonical tail.
        // Examples:
        //   (X*10^e)*-1              -> =X*10^e*-1
        //   X*-1*10^e                -> =X*10^e*-1
        //   (A+B)*-1*10^-6           -> =(A+B)*10^-6*-1
        private static string NormalizeTopLevelMultipliers(string fullFormula)
        {
            if (!fullFormula.StartsWith("=")) return fullFormula;

            string body = fullFormula.Substring(1);
            int negOnes = 0;
            int exp10Sum = 0;

            // Strip repeated top-level tails *-1 and *10^e (exponent can be + or - or none)
            // Always prefer stripping the top-level (rightmost) ones.
            while (true)
            {
                // Tails are peeled from the right: "=A1*10^3*10^3" folds to exponent 6 and gives
                // "=A1*10^6".
                if (!FindLastTopLevelStar(body, out int starIdx)) break;
                // After a top-level sum a tail multiplies the last term only: "A1+B1*-1" has none.
                if (HasTopLevelPlusMinusOrConcatOrCompare(body.Substring(0, starIdx))) break;

                string after = body.Substring(starIdx + 1).Trim();
                if (after == "-1")
                {
                    // Only the parity of "*-1" tails matters; two of them cancel and no sign tail
                    // is written.
                    negOnes ^= 1; // toggle enough for folding (final sign handled at end)
                    body = body.Substring(0, starIdx);
                    continue;
                }
                else if (after.StartsWith("10^") && int.TryParse(after.Substring(3), out int e))
                {
                    exp10Sum += e;
                    body = body.Substring(0, starIdx);
                    continue;
                }

                break; // nothing more folds at top-level
            }

            // Remove redundant outer parens
            string baseBody = TrimOuterParens(body);

            // Parenthesize only if needed for sane math stacking: a tail follows and the body has a top-level + or -
            if ((exp10Sum != 0 || negOnes == 1) && ContainsTopLevelAddSub(baseBody))
                baseBody = "(" + baseBody + ")";

            // Rebuild tails in canonical order: 10^ first, then -1 (consistent appearance)
            var sb = new StringBuilder("=" + baseBody);
            // Exponents that sum to zero drop the tail: "*10^3*10^-3" vanishes.
            if (exp10Sum != 0) sb.Append("*10^").Append(exp10Sum);
            if (negOnes == 1) sb.Append("*-1");

            return sb.ToString();
        }

        // Find last top-level '*' (not inside parentheses)
        private static bool FindLastTopLevelStar(string text, out int idx)
        {
            // The scan runs backwards, so ")" raises the depth and "(" lowers it.
            int depth = 0;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == ')') depth++;
                else if (c == '(') depth--;
                else if (c == '*' && depth == 0)
                {
                    idx = i;
                    return true;
                }
            }
            idx = -1;
            return false;
        }

        // Keep stripping redundant outer parens until none remain
        private static string TrimOuterParens(string s)
        {
            // The loop repeats until no wrapping pair is left.
            while (s.StartsWith("(") && s.EndsWith(")"))
            {
                int depth = 0; bool strippable = true;
                for (int i = 0; i < s.Length - 1; i++)
                {
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')')
                    {
                        depth--;
                        // Stripping stops when the first "(" closes before the last character, as
                        // in "(A)*(B)".
                        if (depth == 0 && i != s.Length - 2) { strippable = false; break; }
                    }
                }
                if (!strippable) break;
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }

        // Detect top-level '+' or '-' anywhere (including unary signs)
        private static bool ContainsTopLevelAddSub(string text)
        {
            int depth = 0;
            foreach (var ch in text)
            {
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (depth == 0 && (ch == '+' || ch == '-')) return true;
            }
            return false;
        }
    }
}
