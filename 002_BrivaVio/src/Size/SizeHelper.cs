/*
 * Resizes and repositions the PowerPoint shapes in a ShapeRange by their visible extent rather
 * than their raw Width and Height. GetVisualBoundingBox computes the axis-aligned box a shape
 * covers on the slide, accounting for rotation and optionally for half the outline on each side.
 * SetVisualSize is its inverse: it solves for the unrotated Width and Height that produce a
 * requested box, then keeps the shape's center in place. The public commands measure shapes with
 * the first helper and change them with the second. In the multi-shape commands, the last shape in
 * the range is the reference and is never itself changed.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace BrivaVio.Size
{
    public static class SizeHelper
    {

        /// <summary>
        /// Charts and tables report 0, as do shapes whose outline is not visible, so their stroke
        /// never widens a measured box.
        /// </summary>
        private static float GetShapeLineWeight(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape.Type != Microsoft.Office.Core.MsoShapeType.msoChart && shape.Type != Microsoft.Office.Core.MsoShapeType.msoTable && shape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                return shape.Line.Weight;
            }
            return 0f;
        }

        /// <summary>
        /// With includeLineWeight, half the stroke is added on every side, because an outline is
        /// drawn centered on the edge. For example, a 100×50 unrotated shape at (10,20) with a 4pt
        /// line spans X 8–112 and Y 18–72.
        /// </summary>
        private static VisualBounds GetVisualBoundingBox(Microsoft.Office.Interop.PowerPoint.Shape shape, bool includeLineWeight = false)
        {
            float lineWeight = includeLineWeight ? GetShapeLineWeight(shape) / 2f : 0;
            // This fast path skips the trigonometry, so rotation exactly 0 gives the raw
            // rectangle.
            if (shape.Rotation == 0f)
            {
                return new VisualBounds
                {
                    MinX = shape.Left - lineWeight,
                    MinY = shape.Top - lineWeight,
                    MaxX = shape.Left + shape.Width + lineWeight,
                    MaxY = shape.Top + shape.Height + lineWeight
                };
            }
            float width = shape.Width;
            float height = shape.Height;
            // The sign of the angle does not change the extents of the resulting box, because the
            // rectangle is symmetric about its center.
            double radians = -shape.Rotation * Math.PI / 180.0;
            double cosTheta = Math.Cos(radians);
            double sinTheta = Math.Sin(radians);
            // PowerPoint stores Left and Top for the unrotated frame and rotates about its center,
            // so the center is the same with or without rotation.
            float centerX = shape.Left + width / 2f;
            float centerY = shape.Top + height / 2f;
            (float X, float Y)[] relativeCorners = new[]
            {
            (-width / 2, -height / 2),
            (width / 2, -height / 2),
            (width / 2, height / 2),
            (-width / 2, height / 2)
        };
            // The extremes start at opposite ends of the float range so the first rotated corner
            // sets all four of them.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            // Each corner is rotated about the origin and shifted back by the center. For 100×50
            // at 30° (cos≈0.866, sin=0.5), the box is about 100·0.866+50·0.5≈111.6 wide and
            // 100·0.5+50·0.866≈93.3 high.
            foreach (var corner in relativeCorners)
            {
                float rotatedX = (float)(corner.X * cosTheta - corner.Y * sinTheta) + centerX;
                float rotatedY = (float)(corner.X * sinTheta + corner.Y * cosTheta) + centerY;
                minX = Math.Min(minX, rotatedX);
                minY = Math.Min(minY, rotatedY);
                maxX = Math.Max(maxX, rotatedX);
                maxY = Math.Max(maxY, rotatedY);
            }
            // The stroke margin is applied to the rotated box itself, not to the shape's frame.
            return new VisualBounds
            {
                MinX = minX - lineWeight,
                MinY = minY - lineWeight,
                MaxX = maxX + lineWeight,
                MaxY = maxY + lineWeight
            };
        }

        /// <summary>
        /// Targets are the visual box size without stroke. The center is captured first because
        /// changing Width and Height alone moves the shape relative to its Left and Top.
        /// </summary>
        private static void SetVisualSize(Microsoft.Office.Interop.PowerPoint.Shape shp, float targetGeometricVisualWidth, float targetGeometricVisualHeight)
        {
            float originalVisualCenterX = shp.Left + shp.Width / 2f;
            float originalVisualCenterY = shp.Top + shp.Height / 2f;
            if (shp.Rotation == 0f)
            {
                // Non-positive targets fall back to 1pt in the unrotated case, while the rotated
                // branch leaves that dimension unchanged instead.
                shp.Width = targetGeometricVisualWidth > 0 ? targetGeometricVisualWidth : 1f;
                shp.Height = targetGeometricVisualHeight > 0 ? targetGeometricVisualHeight : 1f;
            }
            else
            {
                double radians = -shp.Rotation * Math.PI / 180.0;
                double absCos = Math.Abs(Math.Cos(radians));
                double absSin = Math.Abs(Math.Sin(radians));
                // This inverts W = w·c + h·s and H = w·s + h·c. With the 30° example, det =
                // 0.75−0.25 = 0.5 and w = (111.6·0.866 − 93.3·0.5)/0.5 ≈ 100, recovering the
                // original width.
                double det = (absCos * absCos) - (absSin * absSin);
                // At 45°, 135° and similar angles cos² equals sin², the system has no unique
                // solution, and the shape is left untouched.
                if (Math.Abs(det) < 1e-6)
                {
                    return;
                }
                float newWidth = (float)((targetGeometricVisualWidth * absCos - targetGeometricVisualHeight * absSin) / det);
                float newHeight = (float)((targetGeometricVisualHeight * absCos - targetGeometricVisualWidth * absSin) / det);
                // A negative solution means no rectangle at this angle fits the requested box, so
                // that dimension keeps its old value.
                if (newWidth > 0) shp.Width = newWidth;
                if (newHeight > 0) shp.Height = newHeight;
            }
            // Restoring Left and Top from the saved center keeps the visual center fixed, because
            // rotation is about the frame center.
            shp.Left = originalVisualCenterX - shp.Width / 2f;
            shp.Top = originalVisualCenterY - shp.Height / 2f;
        }

        /// <summary>
        /// Prompts for which dimension to scale and by what factor, then scales every shape in the
        /// range about its middle.
        /// </summary>
        public static void RatioResize(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // 1. Create a single input box for resize method with validation
            string methodInput = Microsoft.VisualBasic.Interaction.InputBox("Choose resize method:\n1 – Width only\n2 – Height only\n3 – Both width & height", "Ratio Resize", "3");

            // A cancelled InputBox returns an empty string, which fails to parse and falls back
            // here like any other invalid entry.
            if (!int.TryParse(methodInput, out int method) || method < 1 || method > 3)
            {
                method = 3; // Default to Both if invalid or cancelled
            }

            // 2. Create a single input box for ratio with validation
            string ratioInput = Microsoft.VisualBasic.Interaction.InputBox("Enter resize ratio (e.g. 0.75 for 75 %):", "Ratio Resize", "0.75");

            // The invariant culture is tried first so "0.75" works everywhere; the current culture
            // is tried next so a local form such as "0,75" also parses. Zero and negative ratios
            // are rejected.
            if (!(double.TryParse(ratioInput, NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio) || double.TryParse(ratioInput, out ratio)) || ratio <= 0)
            {
                ratio = 1.0; // Default to 100% if invalid or cancelled
            }

            // 3. Apply resize to all selected shapes using absolute ratios
            for (int i = 1; i <= sr.Count; i++)
            {
                // ShapeRange indexing is 1-based, which is why the loop runs from 1 to Count
                // inclusive.
                var shape = sr[i];

                // Width
                if (method == 1 || method == 3)
                    shape.ScaleWidth((float)ratio, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);

                // Height
                if (method == 2 || method == 3)
                    shape.ScaleHeight((float)ratio, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
            }
        }

        private enum ExtendDirection { Left, Right, Top, Bottom }

        /// <summary>
        /// Moves one side of the shape out to targetCoordinate while the opposite side stays where
        /// it was, measuring both sides with the stroke included. It only grows a shape: if that
        /// side already reaches or passes the target, nothing changes.
        /// </summary>
        private static void ExtendShapeTo(Microsoft.Office.Interop.PowerPoint.Shape shape, ExtendDirection direction, float targetCoordinate)
        {
            VisualBounds originalLineWeightBounds = GetVisualBoundingBox(shape, includeLineWeight: true);
            VisualBounds originalNoLineWeightBounds = GetVisualBoundingBox(shape, includeLineWeight: false);
            // The full line weight is subtracted below because the stroke-inclusive box is wider
            // than the geometry by half the stroke on each of two sides.
            float lineWeight = GetShapeLineWeight(shape);
            float newGeometricVisualWidth = originalNoLineWeightBounds.VisualWidth;
            float newGeometricVisualHeight = originalNoLineWeightBounds.VisualHeight;
            float anchorXForCenter = 0;
            float anchorYForCenter = 0;
            switch (direction)
            {
                case ExtendDirection.Left:
                    if (originalLineWeightBounds.MinX <= targetCoordinate) return;
                    newGeometricVisualWidth = originalLineWeightBounds.MaxX - targetCoordinate - lineWeight;
                    // The anchor is the edge that must not move, paired with the center on the
                    // other axis; it is recorded before resizing.
                    anchorXForCenter = originalLineWeightBounds.MaxX;
                    anchorYForCenter = originalLineWeightBounds.CenterY;
                    break;
                case ExtendDirection.Right:
                    if (originalLineWeightBounds.MaxX >= targetCoordinate) return;
                    newGeometricVisualWidth = targetCoordinate - originalLineWeightBounds.MinX - lineWeight;
                    anchorXForCenter = originalLineWeightBounds.MinX;
                    anchorYForCenter = originalLineWeightBounds.CenterY;
                    break;
                case ExtendDirection.Top:
                    if (originalLineWeightBounds.MinY <= targetCoordinate) return;
                    newGeometricVisualHeight = originalLineWeightBounds.MaxY - targetCoordinate - lineWeight;
                    anchorXForCenter = originalLineWeightBounds.CenterX;
                    anchorYForCenter = originalLineWeightBounds.MaxY;
                    break;
                case ExtendDirection.Bottom:
                    if (originalLineWeightBounds.MaxY >= targetCoordinate) return;
                    newGeometricVisualHeight = targetCoordinate - originalLineWeightBounds.MinY - lineWeight;
                    anchorXForCenter = originalLineWeightBounds.CenterX;
                    anchorYForCenter = originalLineWeightBounds.MinY;
                    break;
            }
            // This also catches a shape whose stroke is wider than the span to the target.
            if (newGeometricVisualWidth <= 0 || newGeometricVisualHeight <= 0) return;
            // SetVisualSize keeps the center, so after this call both edges have moved; the second
            // switch measures how far the fixed edge drifted.
            SetVisualSize(shape, newGeometricVisualWidth, newGeometricVisualHeight);
            VisualBounds currentLineWeightBounds = GetVisualBoundingBox(shape, includeLineWeight: true);
            float currentAnchorXForCenter = 0;
            float currentAnchorYForCenter = 0;
            switch (direction)
            {
                case ExtendDirection.Left:
                    currentAnchorXForCenter = currentLineWeightBounds.MaxX;
                    currentAnchorYForCenter = currentLineWeightBounds.CenterY;
                    break;
                case ExtendDirection.Right:
                    currentAnchorXForCenter = currentLineWeightBounds.MinX;
                    currentAnchorYForCenter = currentLineWeightBounds.CenterY;
                    break;
                case ExtendDirection.Top:
                    currentAnchorXForCenter = currentLineWeightBounds.CenterX;
                    currentAnchorYForCenter = currentLineWeightBounds.MaxY;
                    break;
                case ExtendDirection.Bottom:
                    currentAnchorXForCenter = currentLineWeightBounds.CenterX;
                    currentAnchorYForCenter = currentLineWeightBounds.MinY;
                    break;
            }
            // Shifting by the anchor's drift puts the fixed edge back where it was. The resize
            // already moved the far edge, so the shift carries it onto the target.
            shape.Left += (anchorXForCenter - currentAnchorXForCenter);
            shape.Top += (anchorYForCenter - currentAnchorYForCenter);
        }

        public static void ExtendLeft(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            // With several shapes, the last one's stroke-inclusive left edge is the target and
            // that shape is skipped by the loop; a single shape extends to the slide's left edge
            // at 0.
            float targetX = sr.Count > 1 ? GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true).MinX : 0f;
            for (int i = 1; i <= sr.Count - (sr.Count > 1 ? 1 : 0); i++)
            {
                ExtendShapeTo(sr[i], ExtendDirection.Left, targetX);
            }
        }

        public static void ExtendRight(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            // A lone shape extends to the slide width, read through the shape's parent chain to
            // the presentation's PageSetup.
            float targetX = sr.Count > 1 ? GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true).MaxX : sr[1].Parent.Parent.PageSetup.SlideWidth;
            for (int i = 1; i <= sr.Count - (sr.Count > 1 ? 1 : 0); i++)
            {
                ExtendShapeTo(sr[i], ExtendDirection.Right, targetX);
            }
        }

        public static void ExtendTop(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            // The vertical counterpart of ExtendLeft: the target is the last shape's top edge, or
            // 0 for a single shape.
            float targetY = sr.Count > 1 ? GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true).MinY : 0f;
            for (int i = 1; i <= sr.Count - (sr.Count > 1 ? 1 : 0); i++)
            {
                ExtendShapeTo(sr[i], ExtendDirection.Top, targetY);
            }
        }

        public static void ExtendBottom(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;
            // The target is the last shape's bottom edge, or the slide height when only one shape
            // is selected.
            float targetY = sr.Count > 1 ? GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true).MaxY : sr[1].Parent.Parent.PageSetup.SlideHeight;
            for (int i = 1; i <= sr.Count - (sr.Count > 1 ? 1 : 0); i++)
            {
                ExtendShapeTo(sr[i], ExtendDirection.Bottom, targetY);
            }
        }

        /// <summary>
        /// One shape is stretched to the slide width minus a margin on each side. Several shapes
        /// are instead laid side by side across the last shape's width, each at its own height.
        /// </summary>
        public static void FitToHorizontal(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // ── Single-shape horizontal centering ──
            if (sr.Count == 1)
            {
                Microsoft.Office.Interop.PowerPoint.Shape shp = sr[1];

                // 1. Prompt for horizontal margin
                if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox("Enter horizontal margin (pts):", "Fit Horizontally", "10"), out double margin))
                {
                    margin = 10;
                }

                // 2. Calculate target geometric width
                float newWidth = shp.Parent.Parent.PageSetup.SlideWidth - (float)(2 * margin);
                if (newWidth <= 0) return;

                // 3. Get line weight (if shape has a visible outline) so we can compensate
                float lineWeight = GetShapeLineWeight(shp);

                // 4. The geometric width must subtract stroke width
                float newGeometricWidth = newWidth - lineWeight;

                // 5. Resize keeping height constant
                SetVisualSize(shp, newGeometricWidth, GetVisualBoundingBox(shp, false).VisualHeight);

                // 6. Calculate offset of visual bounding box from its top-left
                var bounds = GetVisualBoundingBox(shp, includeLineWeight: true);

                // 7. Position so that visual box starts at left margin
                shp.Left += (float)margin - bounds.MinX;
                return;
            }

            // ── Multiple shapes: distribute side by side across the last shape's width ──
            VisualBounds selectionBounds = GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true);
            if (!double.TryParse(Interaction.InputBox("Enter horizontal gap (pts):", "Fit Horizontally", "10"), out double gap))
            {
                gap = 10;
            }
            int numShapes = sr.Count - 1;
            if (numShapes <= 0) return;
            // For example, a 300pt span, 3 shapes and a 10pt gap leave 280pt, so each shape gets
            // about 93.3pt and they start at MinX, MinX+103.3 and MinX+206.7.
            float totalGap = (float)((numShapes - 1) * gap);
            float newWidthNoLine = selectionBounds.VisualWidth - totalGap;
            if (newWidthNoLine <= 0)
            {
                MessageBox.Show("Not enough space.", "Fit Error");
                return;
            }
            float shapeWidthNoLine = newWidthNoLine / numShapes;
            float startX = selectionBounds.MinX;
            for (int i = 1; i <= numShapes; i++)
            {
                var shp = sr[i];
                float lineWeight = GetShapeLineWeight(shp);
                // Each shape subtracts its own line weight, so shapes with different strokes still
                // end up equally wide on screen.
                float newGeometricWidth = shapeWidthNoLine - lineWeight;
                SetVisualSize(shp, newGeometricWidth, GetVisualBoundingBox(shp, false).VisualHeight);
                var bounds = GetVisualBoundingBox(shp, includeLineWeight: true);
                // The shape is moved so its stroke-inclusive left edge lands on the running start
                // position, whatever its rotation.
                shp.Left += (startX - bounds.MinX);
                startX += shapeWidthNoLine + (float)gap;
            }
        }

        /// <summary>
        /// The vertical mirror of FitToHorizontal: a single shape fills the slide height minus
        /// margins, and several shapes are stacked within the last shape's height.
        /// </summary>
        public static void FitToVertical(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count == 0) return;

            // ── Single-shape vertical centering ──
            if (sr.Count == 1)
            {
                Microsoft.Office.Interop.PowerPoint.Shape shp = sr[1];

                // 1. Prompt for vertical margin
                if (!double.TryParse(Microsoft.VisualBasic.Interaction.InputBox("Enter vertical margin (pts):", "Fit Vertically", "10"), out double margin))
                {
                    margin = 10;
                }

                // 2. Calculate target geometric height
                float newHeight = shp.Parent.Parent.PageSetup.SlideHeight - (float)(2 * margin);
                if (newHeight <= 0) return;

                // 3. Get line weight (if shape has a visible outline) so we can compensate
                float lineWeight = GetShapeLineWeight(shp);

                // 4. The geometric height must subtract stroke width
                float newGeometricHeight = newHeight - lineWeight;

                // 5. Resize keeping width constant
                SetVisualSize(shp, GetVisualBoundingBox(shp, false).VisualWidth, newGeometricHeight);

                // 6. Calculate offset of visual bounding box from its top-left
                var bounds = GetVisualBoundingBox(shp, includeLineWeight: true);

                // 7. Position so that visual box starts at top margin
                shp.Top += (float)margin - bounds.MinY;
                return;
            }

            // ── Multiple shapes: distribute top → bottom ──
            VisualBounds selectionBounds = GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true);
            if (!double.TryParse(Interaction.InputBox("Enter vertical gap (pts):", "Fit Vertically", "10"), out double gap))
            {
                gap = 10;
            }
            int numShapes = sr.Count - 1;
            if (numShapes <= 0) return;
            float totalGap = (float)((numShapes - 1) * gap);
            // The gaps between consecutive shapes are taken out of the reference height first, and
            // the rest is split evenly.
            float newHeightNoLine = selectionBounds.VisualHeight - totalGap;
            if (newHeightNoLine <= 0)
            {
                MessageBox.Show("Not enough space.", "Fit Error");
                return;
            }
            float shapeHeightNoLine = newHeightNoLine / numShapes;
            float startY = selectionBounds.MinY;
            for (int i = 1; i <= numShapes; i++)
            {
                var shp = sr[i];
                float lineWeight = GetShapeLineWeight(shp);
                float newGeometricHeight = shapeHeightNoLine - lineWeight;
                SetVisualSize(shp, GetVisualBoundingBox(shp, false).VisualWidth, newGeometricHeight);
                var bounds = GetVisualBoundingBox(shp, includeLineWeight: true);
                // Each shape's stroke-inclusive top is moved to the running start position, which
                // then advances by one slot plus the gap.
                shp.Top += (startY - bounds.MinY);
                startY += shapeHeightNoLine + (float)gap;
            }
        }

        /// <summary>
        /// Every shape except the last takes the last one's stroke-inclusive visual width, minus
        /// its own stroke, and keeps its height and center.
        /// </summary>
        public static void SameWidth(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count < 2) return;
            var targetBounds = GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true);
            float targetWidth = targetBounds.VisualWidth;
            for (int i = 1; i < sr.Count; i++)
            {
                var shp = sr[i];
                float lineWeight = GetShapeLineWeight(shp);
                float newGeometricWidth = targetWidth - lineWeight;
                // A shape whose stroke is at least as wide as the target is skipped.
                if (newGeometricWidth > 0)
                {
                    SetVisualSize(shp, newGeometricWidth, GetVisualBoundingBox(shp, false).VisualHeight);
                }
            }
        }

        /// <summary>
        /// Matches heights to the last shape the same way SameWidth matches widths, keeping each
        /// shape's visual width and center.
        /// </summary>
        public static void SameHeight(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count < 2) return;
            var targetBounds = GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true);
            float targetHeight = targetBounds.VisualHeight;
            for (int i = 1; i < sr.Count; i++)
            {
                var shp = sr[i];
                float lineWeight = GetShapeLineWeight(shp);
                float newGeometricHeight = targetHeight - lineWeight;
                if (newGeometricHeight > 0)
                {
                    SetVisualSize(shp, GetVisualBoundingBox(shp, false).VisualWidth, newGeometricHeight);
                }
            }
        }

        /// <summary>
        /// The same line weight is subtracted from both dimensions, and a shape is resized only
        /// when both results are positive. Rotated shapes at angles where SetVisualSize cannot
        /// solve are left unchanged.
        /// </summary>
        public static void SameSize(Microsoft.Office.Interop.PowerPoint.ShapeRange sr)
        {
            if (sr == null || sr.Count < 2) return;
            var targetBounds = GetVisualBoundingBox(sr[sr.Count], includeLineWeight: true);
            float targetWidth = targetBounds.VisualWidth;
            float targetHeight = targetBounds.VisualHeight;
            for (int i = 1; i < sr.Count; i++)
            {
                var shp = sr[i];
                float lineWeight = GetShapeLineWeight(shp);
                float newGeometricWidth = targetWidth - lineWeight;
                float newGeometricHeight = targetHeight - lineWeight;
                if (newGeometricWidth > 0 && newGeometricHeight > 0)
                {
                    SetVisualSize(shp, newGeometricWidth, newGeometricHeight);
                }
            }
        }

        /// <summary>
        /// An axis-aligned box in slide points, built by GetVisualBoundingBox and read back through
        /// its derived width, height and centers.
        /// </summary>
        private struct VisualBounds
        {
            public float MinX, MinY, MaxX, MaxY;
            public float CenterX => (MinX + (MaxX - MinX) / 2f);
            public float CenterY => (MinY + (MaxY - MinY) / 2f);
            public float VisualWidth => MaxX - MinX;
            public float VisualHeight => MaxY - MinY;
        }
    }
}
