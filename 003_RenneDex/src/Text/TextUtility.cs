/*
 * Adds Word commands that work on the active document through COM interop: one rewrites numbers as
 * English words followed by the original digits in parentheses, and another searches shape
 * alternative text and walks the user through the hits. ConvertNumberToWords picks a path by
 * selection type. Both paths find numbers with the same regex, parse them with the invariant
 * culture after dropping commas, and pass them to NumberToWords, which rounds to two places and
 * recurses through ConvertWholeNumberToWords. AltFind gathers floating and inline shapes into one
 * list, sorts it by page and selects each hit behind a Yes/No prompt. Small helpers catch COM
 * errors and fall back to page 0 or an unnamed label, and AdjustRange shifts paragraph spacing by
 * a point delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using System.Windows.Forms;
using Microsoft.VisualBasic; // for Interaction.InputBox
using Application = Microsoft.Office.Interop.Word.Application;

namespace RenneDex.Text
{
    using Shape = Microsoft.Office.Interop.Word.Shape;
    public static class TextUtility
    {
        /// <summary>
        /// Entry point for the number command; both helpers rethrow, so any error from either one
        /// ends up in the single error box here instead of reaching Word.
        /// </summary>
        public static void ConvertNumberToWords(Application app)
        {
            Selection sel = null;

            try
            {
                sel = app.ActiveWindow?.Selection;
                // With no window or no selection there is nothing to convert, so the command exits
                // quietly.
                if (sel == null) return;

                // A normal selection with text converts every number inside it, and an insertion
                // point converts only the number touching the cursor; any other selection type,
                // such as a selected shape, falls through and does nothing.
                if (sel.Type == WdSelectionType.wdSelectionNormal && sel.Range.Text.Length > 0)
                {
                    ConvertNumbersInRange(sel.Range);
                }
                else if (sel.Type == WdSelectionType.wdSelectionIP)
                {
                    ConvertNumberAtCursor(sel);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error converting numbers: " + ex.Message,
                    "Convert Number to Words", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Simple regex-based conversion of every number in the range
        private static void ConvertNumbersInRange(Range range)
        {
            if (range == null) return;

            try
            {
                // Get the text from the range
                string text = range.Text;
                if (string.IsNullOrEmpty(text)) return;

                // Regular expression to find numbers (integers, decimals, with commas)
                // This matches: 123, 1,234, 123.45, 1,234.56
                var regex = new Regex(@"\b(\d{1,3}(,\d{3})*(\.\d+)?|\d+(\.\d+)?)\b");
                // Each match Index is an offset into this string, and it is added to range.Start
                // below to get the document position.
                var matches = regex.Matches(text);

                if (matches.Count == 0)
                {
                    MessageBox.Show("No numbers found in selection.", "Convert Number to Words");
                    return;
                }

                // Process matches in reverse order to maintain correct positions
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    // Each replacement is longer than its digits, for example "12" becomes "twelve
                    // (12)", so walking from the last match keeps the offsets of earlier matches
                    // valid.
                    var match = matches[i];
                    string numberText = match.Value;

                    // Parse the number
                    if (double.TryParse(numberText.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    {
                        // Convert the number to words
                        string wordsText = NumberToWords(number) + " (" + numberText + ")";

                        // Get the range of the number in the document
                        // Create a new range that covers just the number
                        Range numberRange = range.Duplicate;
                        // Duplicate gives a separate range, so narrowing it leaves the caller's
                        // range alone; for example, a range starting at 100 with "1,234" at Index
                        // 4 and Length 5 covers 104 to 109.
                        numberRange.SetRange(range.Start + match.Index, range.Start + match.Index + match.Length);

                        // Replace with the words version
                        numberRange.Text = wordsText;
                    }
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged so that ConvertNumberToWords shows the message.
                throw;
            }
        }

        // Converts the single number at the cursor
        private static void ConvertNumberAtCursor(Selection sel)
        {
            try
            {
                // Captured before any range moves; any matching number must touch this position.
                int cursorPos = sel.Start;

                // Build an expanded search window around the cursor
                const int window = 50;
                Range renumberRange = sel.Range;
                Range work = renumberRange.Duplicate;

                // Move expected character-aware window (use Variant negative counts)
                object unit = WdUnits.wdCharacter;
                // Widens the copy by up to 50 characters on each side, so a number next to the
                // cursor is fully inside the searched text.
                object count = -window;
                work.MoveStart(ref unit, ref count);
                count = window;
                work.MoveEnd(ref unit, ref count);

                string text = work.Text;
                if (string.IsNullOrEmpty(text)) return;

                // Cursor offset inside the window text; for example, a cursor at 200 with the
                // window starting at 150 gives 50.
                int relativePos = cursorPos - work.Start;

                var regex = new Regex(@"\b(\d{1,3}(,\d{3})*(\.\d+)?|\d+(\.\d+)?)\b");
                foreach (Match m in regex.Matches(text))
                {
                    int start = m.Index;
                    int end = m.Index + m.Length;
                    // The end test is inclusive, so a cursor just after the last digit still
                    // counts; a match at 48 with length 4 accepts relativePos 48 through 52. The
                    // first qualifying match is the one converted.
                    if (relativePos >= start && relativePos <= end)
                    {
                        string numStr = m.Value;
                        if (double.TryParse(numStr.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                        {
                            // Create a range covering the found number in the doc
                            Range numberRange = renumberRange.Duplicate;
                            // Window offsets are turned back into document positions by adding
                            // work.Start.
                            numberRange.SetRange(work.Start + start, work.Start + end);

                            // Select it so user sees what will be replaced
                            numberRange.Select();

                            string replacement = NumberToWords(number) + " (" + numStr + ")";
                            numberRange.Text = replacement;
                            // Only one number is converted per call.
                            return;
                        }
                    }
                }

                // Reached when no match contains the cursor or the touching match failed to parse.
                MessageBox.Show("Cursor is not positioned at a number.", "Convert Number to Words");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Converts a number to its English words representation
        /// </summary>
        private static string NumberToWords(double number)
        {
            // Handle whole numbers and decimals
            try
            {
                // Check if it is a decimal
                if (number != Math.Floor(number))
                {
                    // For decimals, format as "123.45" and convert
                    string decimalString = number.ToString("F2", CultureInfo.InvariantCulture);
                    // Non-integers are rounded to two places first: 12.5 becomes "12.50", giving
                    // whole part 12 and fraction 50, so the result is "twelve and 50/100"; 2.999
                    // rounds to "3.00" and yields "three and 0/100".
                    var parts = decimalString.Split('.');
                    long wholePart = long.Parse(parts[0].Replace(",", ""));
                    int decimalPart = int.Parse(parts[1]);

                    string wholeWords = ConvertWholeNumberToWords(wholePart);
                    string decimalWords = ConvertWholeNumberToWords(decimalPart);

                    // Only the whole part is spelled out; the two-digit fraction is written as
                    // digits over 100.
                    return $"{wholeWords} and {decimalPart}/100";
                }
                else
                {
                    // Whole number
                    return ConvertWholeNumberToWords((long)number);
                }
            }
            catch
            {
                // Any exception from parsing or from the word conversion falls back to the
                // number's default string form.
                return number.ToString();
            }
        }

        /// <summary>
        /// Converts whole number to words (simplified version)
        /// </summary>
        private static string ConvertWholeNumberToWords(long number)
        {
            // Zero needs its own case because ones[0] is empty, and the recursive calls below pass
            // only remainders greater than zero.
            if (number == 0) return "zero";
            if (number < 0) return "negative " + ConvertWholeNumberToWords(Math.Abs(number));

            // ones is indexed directly for 0 to 19, tens by the tens digit, and thousands by a
            // scale i that stands for 1000 to the power i.
            string[] ones = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
                             "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
            string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
            string[] thousands = { "", "thousand", "million", "billion", "trillion" };

            if (number < 20)
                return ones[number];

            if (number < 100)
            {
                int tensDigit = (int)(number / 10);
                int onesDigit = (int)(number % 10);
                // For example, 47 gives tens[4] "forty" plus "-seven", while 40 gives just
                // "forty".
                return tens[tensDigit] + (onesDigit > 0 ? "-" + ones[onesDigit] : "");
            }

            if (number < 1000)
            {
                int hundredsDigit = (int)(number / 100);
                int remainder = (int)(number % 100);
                // For example, 305 gives "three hundred" and recurses on 5, giving "three hundred
                // five" with no "and" between.
                string result = ones[hundredsDigit] + " hundred";
                if (remainder > 0)
                    result += " " + ConvertWholeNumberToWords(remainder);
                return result;
            }

            // Handle thousands, millions, etc.
            for (int i = thousands.Length - 1; i >= 0; i--)
            {
                // Scales are tried from trillion (1000^4) down; 1,234,567 gives quotient 1 and
                // remainder 234,567 at the million level, so the result is "one million two
                // hundred thirty-four thousand five hundred sixty-seven". Quotients of 1000 or
                // more at the trillion level recurse again, as in "one thousand trillion".
                long divisor = (long)Math.Pow(1000, i);
                if (number >= divisor)
                {
                    long quotient = number / divisor;
                    long remainder = number % divisor;

                    string result = ConvertWholeNumberToWords(quotient) + " " + thousands[i];
                    if (remainder > 0)
                        result += " " + ConvertWholeNumberToWords(remainder);
                    return result.Trim();
                }
            }

            return number.ToString();
        }

        public static void AltFind(Application app)
        {
            string needle = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter text to find in Alternative Text:", "Alt-Find", "", -1, -1);
            // Blank input, or a cancelled box, which returns an empty string, ends the command.
            if (string.IsNullOrWhiteSpace(needle)) return;

            var doc = app?.ActiveDocument;
            if (doc == null) return;

            // Each hit holds either a floating Shape or an InlineShape, with the other left null,
            // plus its page, or 0 when the page could not be read.
            var found = new List<(Shape shape, InlineShape inlineShape, int page)>();

            // --- Collect matches (case-insensitive) ---
            try
            {
                // A shape that throws is skipped so it does not stop the scan, and a failure of
                // the enumeration itself still lets the inline shapes be searched.
                foreach (Shape shp in doc.Shapes)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(shp.AlternativeText) &&
                            shp.AlternativeText.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            int page = 0;
                            // A floating shape's page is read from the end of its anchor range.
                            try { page = Convert.ToInt32(shp.Anchor.get_Information(WdInformation.wdActiveEndPageNumber)); }
                            catch { /* ignore */ }

                            found.Add((shape: shp, inlineShape: null, page: page));
                        }
                    }
                    catch (Exception)
                    {
                        // skip this shape silently
                    }
                }
            }
            catch (Exception)
            {
                // ignore enumeration errors and continue to inline shapes
            }

            try
            {
                foreach (InlineShape ishp in doc.InlineShapes)
                {
                    try
                    {
                        string alt = string.Empty;
                        // Reading alt text is wrapped on its own, so an inline shape that refuses
                        // to return it is treated as having none.
                        try { alt = ishp.AlternativeText; } catch { }
                        if (!string.IsNullOrEmpty(alt) && alt.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            int page = 0;
                            try { page = Convert.ToInt32(ishp.Range.get_Information(WdInformation.wdActiveEndPageNumber)); }
                            catch { /* ignore */ }

                            found.Add((shape: null, ishp, page: page));
                        }
                    }
                    catch (Exception)
                    {
                        // skip inline shape
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }

            if (found.Count == 0)
            {
                MessageBox.Show("No instances found.", "Alt-Find");
                return;
            }

            // Order by page if known, unknown pages last
            found = found.OrderBy(h => h.page == 0 ? int.MaxValue : h.page).ToList();

            // Iterate sequentially: select each match and ask whether to continue.
            for (int i = 0; i < found.Count; i++)
            {
                // Hits arrive sorted by page. Because OrderBy is stable, hits on the same page
                // keep collection order with floating shapes ahead of inline shapes, and unknown
                // pages, mapped to int.MaxValue, come last.
                var item = found[i];

                try
                {
                    if (item.shape != null)
                    {
                        // Select the shape so the selection marks are visible in Word
                        var shape = item.shape;
                        object optTrue = Microsoft.Office.Core.MsoTriState.msoTrue;
                        // msoTrue is passed by reference as the Replace argument, so the shape
                        // replaces the current selection instead of being added to it.
                        shape.Select(ref optTrue); // highlights/selects the shape

                        // A page of 0 from collection is retried once here; if it still fails, the
                        // prompt shows page 0.
                        int page = (item.page != 0) ? item.page : TryGetPageFromRange(item.shape.Anchor);
                        var dr = MessageBox.Show(
                            $"Found on page {page}.\nShape Name: {SafeName(item.shape)}\n\nContinue to next instance?",
                            "Alt-Find",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                        // No ends the walk, and Yes moves on to the next hit.
                        if (dr == DialogResult.No) break;
                    }
                    else if (item.inlineShape != null)
                    {
                        // Select the inline shape's range
                        item.inlineShape.Range.Select();

                        int page = (item.page != 0) ? item.page : TryGetPageFromRange(item.inlineShape.Range);
                        var dr = MessageBox.Show(
                            $"Found on page {page}.\nInline Shape Type: {item.inlineShape.Type}\n\nContinue to next instance?",
                            "Alt-Find",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                        if (dr == DialogResult.No) break;
                    }
                }
                catch (Exception ex)
                {
                    // An error on any hit shows this message and then stops the whole walk.
                    MessageBox.Show("Error processing find result: " + ex.Message,
                        "Alt-Find Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns 0 on any failure, which the collection code also uses to mean an unknown page.
        /// </summary>
        private static int TryGetPageFromRange(Range r)
        {
            try
            {
                return Convert.ToInt32(r.get_Information(WdInformation.wdActiveEndPageNumber));
            }
            catch { return 0; }
        }

        private static string SafeName(Shape s)
        {
            // Covers both a null shape or name and a COM exception thrown while reading Name.
            try { return s?.Name ?? "(unnamed)"; }
            catch { return "(unnamed)"; }
        }

        /// <summary>
        /// Shifts SpaceBefore and SpaceAfter of the range's paragraphs by deltaPts and clamps each
        /// at zero; SpaceBefore 6 with a delta of -10 becomes 0, not -4.
        /// </summary>
        private static void AdjustRange(Range rng, float deltaPts)
        {
            if (rng == null) return;
            ParagraphFormat pf = null;
            try
            {
                pf = rng.ParagraphFormat;
                // Adjust SpaceBefore (points)
                float newBefore = (float)pf.SpaceBefore + deltaPts;
                pf.SpaceBefore = newBefore > 0f ? newBefore : 0f;

                // Adjust SpaceAfter (points)
                float newAfter = (float)pf.SpaceAfter + deltaPts;
                pf.SpaceAfter = newAfter > 0f ? newAfter : 0f;
            }
            catch (Exception)
            {
                // Ignore range formatting errors silently
            }
            finally
            {
                // The ParagraphFormat wrapper is released in finally, whether or not the update
                // succeeded, so the COM reference is dropped without waiting for garbage
                // collection.
                if (pf != null && System.Runtime.InteropServices.Marshal.IsComObject(pf))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pf);
            }
        }
    }
}
