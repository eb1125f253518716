/*
 * Copies a source PowerPoint shape's position onto a target shape, then copies its width, its
 * height or both. Which dimensions are copied comes from a size-mode tag on the source, or from
 * the source's aspect-ratio lock when the tag is empty. Other helpers report whether a shape is
 * tagged "Match All" and whether a shape or an Excel chart object differs from a given size by
 * more than half a point.
 */
using System;
using System.Text.Json;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BrivaVio.ExcelLinking
{
    internal static class SizeModeUtil
    {
        public static void ApplyFromSource(PowerPoint.Shape source, PowerPoint.Shape target)
        {
            if (source == null || target == null)
                return;

            float srcLeft = source.Left;
            float srcTop = source.Top;
            float srcWidth = source.Width;
            float srcHeight = source.Height;
            Microsoft.Office.Core.MsoTriState srcLock = source.LockAspectRatio;
            string mode = source.Tags["Pragmatics_SizeMode"];

            target.Left = srcLeft;
            target.Top = srcTop;

            // An untagged source with an unlocked aspect ratio gets "Match All"; a locked or mixed
            // lock gets "Match Width".
            if (string.IsNullOrEmpty(mode))
                mode = srcLock == Microsoft.Office.Core.MsoTriState.msoFalse ? "Match All" : "Match Width";

            float currentW = target.Width;
            float currentH = target.Height;
            // A dimension is written only when it is off by at least 0.5, so a width of 100.3
            // against 100 is left alone.
            bool needsW = Math.Abs(currentW - srcWidth) >= 0.5f;
            bool needsH = Math.Abs(currentH - srcHeight) >= 0.5f;

            switch (mode)
            {
                case "Match All":
                    target.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                    if (needsW) target.Width = srcWidth;
                    if (needsH) target.Height = srcHeight;
                    break;
                case "Match Height":
                    // With the lock on, setting the height lets PowerPoint scale the width in
                    // proportion.
                    target.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                    if (needsH) target.Height = srcHeight;
                    break;
                // Any other tag value, compared exactly, sets the width only.
                default:
                    target.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                    if (needsW) target.Width = srcWidth;
                    break;
            }
        }

        public static bool IsMatchAll(PowerPoint.Shape source)
        {
            if (source == null)
                return false;
            return string.Equals(source.Tags["Pragmatics_SizeMode"], "Match All", StringComparison.OrdinalIgnoreCase);
        }

        public static bool NeedsResize(PowerPoint.Shape shape, float targetWidth, float targetHeight)
        {
            if (shape == null) return false;
            // The test here is strictly greater than 0.5, so 100.5 against 100 returns false.
            return Math.Abs(shape.Width - targetWidth) > 0.5f || Math.Abs(shape.Height - targetHeight) > 0.5f;
        }

        public static bool NeedsResize(Microsoft.Office.Interop.Excel.ChartObject chartObj, float targetWidth, float targetHeight)
        {
            if (chartObj == null) return false;
            return Math.Abs(chartObj.Width - targetWidth) > 0.5 || Math.Abs(chartObj.Height - targetHeight) > 0.5;
        }
    }
}
