/*
 * Bridges Excel ranges and Word tables through COM interop. CopyRangeWithTempResize temporarily
 * rescales a range's column widths and row heights so its total size matches a target, runs a
 * caller-supplied copy step, then puts the original sizes back. ApplyFormatting copies one Excel
 * cell's displayed text, font, fill, edge borders and alignment onto a Word table cell. The As*
 * helpers turn loosely typed COM values into bool, int or float with defaults. ParseNumberFormat
 * picks the section of a semicolon-separated number format that applies to the cell's value and
 * turns its underscore spacers into left and right padding in points.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace RenneDex.ExcelLinking
{
    public static class RangeLinkUtility
    {
        /// <summary>
        /// Widths are read from the first row's cells and heights from the first column's cells, so
        /// those cells stand for every column and row. The scale is a ratio of point sizes but is
        /// applied to ColumnWidth and RowHeight. For example, two columns of 50 points each with a
        /// target width of 150 give a width scale of 1.5, and each stored ColumnWidth is multiplied
        /// by 1.5.
        /// </summary>
        internal static void CopyRangeWithTempResize(Excel.Range range, float targetWidth, float targetHeight, Excel.Application xlApp, Action copyAction)
        {
            int index;
            // A null range returns before ScreenUpdating is touched, so there is nothing to
            // restore.
            if (range == null)
            {
                return;
            }
            // Saved so the finally block restores the caller's own setting rather than forcing
            // redraw back on.
            var original = xlApp.ScreenUpdating;
            var columnCount = range.Columns.Count;
            var rowCount = range.Rows.Count;
            // Original sizes are captured here before any change, and the finally block relies on
            // them to restore the range.
            var columnWidths = new double[columnCount];
            var rowHeights = new double[rowCount];
            try
            {
                // Redraw is switched off inside the try, so the finally block always turns it
                // back.
                xlApp.ScreenUpdating = false;
                float totalWidth = 0f;
                float totalHeight = 0f;

                int col;
                for (col = 1; col <= columnCount; col++)
                {
                    var cell = range.Cells[1, col] as Excel.Range;
                    columnWidths[col - 1] = Conversions.ToDouble(cell.ColumnWidth);
                    totalWidth += (float)Conversions.ToSingle(cell.Width);
                    // Each cell fetched through Cells is released at once, so COM references do
                    // not pile up across the loops.
                    Marshal.ReleaseComObject(cell);
                }

                for (var row = 1; row <= rowCount; row++)
                {
                    var cell = range.Cells[row, 1] as Excel.Range;
                    rowHeights[row - 1] = Conversions.ToDouble(cell.RowHeight);
                    totalHeight += (float)Conversions.ToSingle(cell.Height);
                    Marshal.ReleaseComObject(cell);
                }

                var widthScale = targetWidth / totalWidth;
                var heightScale = targetHeight / totalHeight;
                for (col = 1; col <= columnCount; col++)
                {
                    var cell = range.Cells[1, col] as Excel.Range;
                    cell.ColumnWidth = columnWidths[col - 1] * widthScale;
                    Marshal.ReleaseComObject(cell);
                }

                for (var row = 1; row <= rowCount; row++)
                {
                    var cell = range.Cells[row, 1] as Excel.Range;
                    cell.RowHeight = rowHeights[row - 1] * heightScale;
                    Marshal.ReleaseComObject(cell);
                }

                // The copy runs while the range is at its scaled size; if it throws, the finally
                // block still restores the sizes.
                copyAction();
            }
            finally
            {
                // Each restore has its own try, so one failing cell does not stop the remaining
                // columns, the rows or the ScreenUpdating reset.
                for (index = 1; index <= columnCount; index++)
                {
                    try
                    {
                        var cell = range.Cells[1, index] as Excel.Range;
                        cell.ColumnWidth = columnWidths[index - 1];
                        Marshal.ReleaseComObject(cell);
                    }
                    catch { }
                }

                for (index = 1; index <= rowCount; index++)
                {
                    try
                    {
                        var cell = range.Cells[index, 1] as Excel.Range;
                        cell.RowHeight = rowHeights[index - 1];
                        Marshal.ReleaseComObject(cell);
                    }
                    catch { }
                }

                xlApp.ScreenUpdating = original;
            }
        }

        /// <summary>
        /// Null reads as false and a boxed bool is returned as is. Any other value goes through
        /// Convert.ToInt32 and counts as true when nonzero.
        /// </summary>
        private static bool AsBool(object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value is bool)
            {
                var boolVal = (bool)value;
                return boolVal;
            }

            return Convert.ToInt32(value) != 0;
        }

        /// <summary>
        /// The fallback is used only for null; any other value goes to Convert.ToInt32, which
        /// throws if it cannot convert.
        /// </summary>
        private static int AsInt(object value, int @default = 0)
        {
            if (value != null)
                return Convert.ToInt32(value);

            return @default;
        }

        private static float AsFloat(object value, float @default = 0.0f)
        {
            if (value != null)
                return Convert.ToSingle(value);

            return @default;
        }

        /// <summary>
        /// Text comes from excelCell.Text, so the Word cell shows the string Excel displays rather
        /// than the raw value. Formatting then proceeds through font, shading, the four edge
        /// borders, and horizontal and vertical alignment.
        /// </summary>
        internal static void ApplyFormatting(Cell wordCell, Excel.Range excelCell)
        {
            var text = Conversions.ToString(excelCell.Text);
            if (text == null)
            {
                text = "";
            }
            wordCell.Range.Text = text;
            var range = wordCell.Range;
            var font = range.Font;
            var fontName = excelCell.Font.Name;
            if (fontName == null)
            {
                fontName = "Calibri";
            }
            font.Name = Conversions.ToString(fontName);
            font.Size = RangeLinkUtility.AsFloat(excelCell.Font.Size, 11f);
            // Word's Bold and Italic take integers here, with -1 for on and 0 for off.
            font.Bold = (RangeLinkUtility.AsBool(excelCell.Font.Bold) ? -1 : 0);
            font.Italic = (RangeLinkUtility.AsBool(excelCell.Font.Italic) ? -1 : 0);
            font.Color = (WdColor)RangeLinkUtility.AsInt(excelCell.Font.Color);
            // Only an underline value of 2 becomes a single underline. Every other value clears
            // it, including the -4142 default used for null.
            font.Underline = (RangeLinkUtility.AsInt(excelCell.Font.Underline, -4142) == 2)
                ? Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineSingle : Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone;
            // Shading is copied only when the pattern is -4142 or 1; for any other pattern the
            // Word cell's background is left as it was.
            var patternColor = RangeLinkUtility.AsInt(excelCell.Interior.Pattern, -4142);
            if (patternColor == -4142 || patternColor == 1)
            {
                wordCell.Shading.BackgroundPatternColor = (WdColor)RangeLinkUtility.AsInt(excelCell.Interior.Color, 16777215);
            }

            // Only the four outer edges are mapped, so diagonal and inside borders are not carried
            // over.
            var dictionary = new Dictionary<XlBordersIndex, WdBorderType>();

            dictionary.Add(XlBordersIndex.xlEdgeTop, WdBorderType.wdBorderTop);
            dictionary.Add(XlBordersIndex.xlEdgeBottom, WdBorderType.wdBorderBottom);
            dictionary.Add(XlBordersIndex.xlEdgeLeft, WdBorderType.wdBorderLeft);
            dictionary.Add(XlBordersIndex.xlEdgeRight, WdBorderType.wdBorderRight);

            foreach (var border in dictionary)
            {
                var excelBorder = excelCell.Borders[border.Key];

                var wordBorder = wordCell.Borders[border.Value];

                // A line style of -4142 hides the Word border, and so does a null style, since it
                // defaults to -4142. A style of -4115 becomes a small-gap dash, and every other
                // style becomes a single line.
                var excelLineStyle = RangeLinkUtility.AsInt(excelBorder.LineStyle, -4142);
                if (excelLineStyle != -4142)
                {
                    wordBorder.LineStyle = (excelLineStyle == -4115) ? WdLineStyle.wdLineStyleDashSmallGap : WdLineStyle.wdLineStyleSingle;
                    // Weight maps 2 to 0.5 pt, 1 to 0.25 pt, -4138 to 1.5 pt and anything else to
                    // 3 pt. A null weight defaults to 2 and so gives 0.5 pt.
                    var excelBorderWeight = RangeLinkUtility.AsInt(excelBorder.Weight, 2);
                    wordBorder.LineWidth =
                        (excelBorderWeight == 2) ? WdLineWidth.wdLineWidth050pt : ((excelBorderWeight == 1) ? WdLineWidth.wdLineWidth025pt : ((excelBorderWeight == -4138) ? WdLineWidth.wdLineWidth150pt : WdLineWidth.wdLineWidth300pt));
                    wordBorder.Color = (WdColor)RangeLinkUtility.AsInt(excelBorder.Color);
                    wordBorder.Visible = true;
                }
                else
                {
                    wordBorder.Visible = false;
                }
            }

            // -4108 centers and -4152 right-aligns. Other values reach the last branch, where
            // -4131 or a string value gives left alignment and anything else gives right
            // alignment. So a number with the null default of 1 is right-aligned, while text is
            // left-aligned.
            var hAlignment = RangeLinkUtility.AsInt(excelCell.HorizontalAlignment, 1);
            WdParagraphAlignment paragraphAlignment;
            if (hAlignment == -4108)
            {
                paragraphAlignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            }
            else if (hAlignment == -4152)
            {
                paragraphAlignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight;
            }
            else
            {
                paragraphAlignment = (hAlignment != -4131 && !(excelCell.Value2 is string)) ? Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight : Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }

            wordCell.Range.ParagraphFormat.Alignment = paragraphAlignment;

            // -4160 maps to top and -4107 to bottom. Everything else maps to center, including the
            // -4108 default for null.
            var vAlignment = RangeLinkUtility.AsInt(excelCell.VerticalAlignment, -4108);
            if (vAlignment == -4160)
            {
                wordCell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalTop;
            }
            else if (vAlignment == -4107)
            {
                wordCell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalBottom;
            }
            else
            {
                wordCell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter;
            }
        }

        /// <summary>
        /// The section is chosen by the cell's value. A negative double uses the second section and
        /// zero uses the third, when they exist; a string uses the fourth; everything else uses the
        /// first. For example, with format "0;(0);-" a value of 0 selects "-".
        /// </summary>
        private static RangeLinkUtility.NumberFormatInfo ParseNumberFormat(string numberFormat, Excel.Range excelCell)
        {
            RangeLinkUtility.NumberFormatInfo result = default(RangeLinkUtility.NumberFormatInfo);
            string text = excelCell.Text;
            if (text == null)
            {
                text = "";
            }
            result.FormattedText = text;
            result.HasImpliedSpaces = false;
            result.LeftPadding = 0f;
            result.RightPadding = 0f;
            string[] array = numberFormat.Split(new char[]
            {
                ';'
            });
            if (array.Length > 0)
            {
                string format = array[0];
                object value = excelCell.get_Value(Type.Missing);
                if (value is double)
                {
                    double number = (double)value;
                    if (number < 0.0 && array.Length > 1)
                    {
                        format = array[1];
                    }
                    else if (number == 0.0 && array.Length > 2)
                    {
                        format = array[2];
                    }
                }
                else if (value is string && array.Length > 3)
                {
                    format = array[3];
                }
                // The scan counts underscores and skips the character after each one. An
                // underscore counts as left when no '#' or '0' appears before it in the format,
                // otherwise as right. An underscore in the last position is not counted, though it
                // still sets HasImpliedSpaces.
                if (format.IndexOf('_') >= 0)
                {
                    result.HasImpliedSpaces = true;
                    int leftSpaces = 0;
                    int rightSpaces = 0;
                    bool beforeDigits = true;
                    int i = 0;
                    
                    while (i < format.Length)
                    {
                        if (format[i] == '_' && i + 1 < format.Length)
                        {
                            bool isLeading = beforeDigits && format.Substring(0, i).IndexOf('#') == -1 && format.Substring(0, i).IndexOf('0') == -1;
                            if (isLeading)
                            {
                                leftSpaces++;
                            }
                            else
                            {
                                rightSpaces++;
                            }
                            // Skips the character after the underscore so it is never examined as
                            // a digit placeholder.
                            i++;
                        }
                        else if (format[i] == '#' || format[i] == '0')
                        {
                            beforeDigits = false;
                        }
                        i++;
                    }

                    // Each counted underscore adds half the font size in points. For example,
                    // "_(#,##0_)" at size 11 gives one left and one right spacer, so 5.5 points of
                    // padding on each side.
                    float fontSize = RangeLinkUtility.AsFloat(excelCell.Font.Size, 11f);
                    result.LeftPadding = leftSpaces * (fontSize * 0.5f);
                    result.RightPadding = rightSpaces * (fontSize * 0.5f);
                }
            }
            return result;
        }

        /// <summary>
        /// Result of ParseNumberFormat: the displayed text plus padding in points. HasImpliedSpaces
        /// is set only when the chosen section contains an underscore.
        /// </summary>
        private struct NumberFormatInfo
        {
            public string FormattedText;
            public bool HasImpliedSpaces;
            public float LeftPadding;
            public float RightPadding;
        }
    }
}
