using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace BrivaVio.Color
{
    using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
    public static class ColorUtility
    {
        // =========================================================
        // FREEZE LOGIC (checks HasTable/HasChart BEFORE FillFormat)
        // Only touches theme-based (scheme/mixed) colors; layout and
        // master placeholders other than title, subtitle, header,
        // footer, date and slide number are skipped.
        // =========================================================
        public static void ColorFreeze(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Without an active presentation there is nothing to read a selection from, so the
            // method stops before touching ActiveWindow.
            if (app == null || app.Presentations.Count == 0 || app.ActivePresentation == null)
            {
                MessageBox.Show(
                    "No active presentation found.",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            Presentation pres = app.ActivePresentation;
            Selection sel = app.ActiveWindow.Selection;

            List<Shape> shapesToProcess = new List<Shape>();
            List<Slide> processingSlides = new List<Slide>();

            try
            {
                // 1. Determine what to process (Selection or Entire Presentation)
                if (sel.Type == PpSelectionType.ppSelectionShapes && sel.ShapeRange != null && sel.ShapeRange.Count > 0)
                {
                    // Selected shapes take priority. On that path processingSlides stays empty, so
                    // no slide, layout or master backgrounds and no master or layout shapes are
                    // touched.
                    shapesToProcess.AddRange(sel.ShapeRange.Cast<Shape>());
                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides && sel.SlideRange != null && sel.SlideRange.Count > 0)
                {
                    // A slide selection limits the run to those slides. Only with no shape or
                    // slide selection, or a text cursor, does the whole presentation get
                    // processed.
                    processingSlides.AddRange(sel.SlideRange.Cast<Slide>());
                }
                else if (pres.Slides != null && pres.Slides.Count > 0)
                {
                    // No selection or only text edit cursor? Process entire presentation
                    processingSlides.AddRange(pres.Slides.Cast<Slide>());
                }
                else
                {
                    MessageBox.Show(
                        "No slides found in the presentation to process.",
                        "Freeze Colors",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // 2. Expand Scope to Background (Slide, Layout, Master) and Shapes
                List<Shape> masterShapes = new List<Shape>();

                foreach (Slide slide in processingSlides)
                {
                    // A. Process Slide Background
                    if (slide.Background != null && slide.Background.Fill != null)
                    {
                        if (slide.Background.Fill.Visible == MsoTriState.msoTrue)
                        {
                            FreezeFillFormat(slide.Background.Fill);
                        }
                    }

                    // B. Process Layout Background (when the slide does not follow the master background)
                    if (slide.FollowMasterBackground == MsoTriState.msoFalse)
                    {
                        if (slide.CustomLayout != null && slide.CustomLayout.Background != null && slide.CustomLayout.Background.Fill != null)
                        {
                            if (slide.CustomLayout.Background.Fill.Visible == MsoTriState.msoTrue)
                            {
                                FreezeFillFormat(slide.CustomLayout.Background.Fill);
                            }
                        }
                    }

                    // C. Process Master Background
                    if (slide.Design != null && slide.Design.SlideMaster != null && slide.Design.SlideMaster.Background != null && slide.Design.SlideMaster.Background.Fill != null)
                    {
                        if (slide.Design.SlideMaster.Background.Fill.Visible == MsoTriState.msoTrue)
                        {
                            FreezeFillFormat(slide.Design.SlideMaster.Background.Fill);
                        }
                    }

                    // D. Collect Shapes
                    if (slide.Shapes != null) masterShapes.AddRange(slide.Shapes.Cast<Shape>());
                    // Master and layout shapes are gathered so that theme colours inherited by the
                    // slide are frozen as well.
                    if (slide.Design != null && slide.Design.SlideMaster != null && slide.Design.SlideMaster.Shapes != null)
                        masterShapes.AddRange(slide.Design.SlideMaster.Shapes.Cast<Shape>());
                    if (slide.CustomLayout != null && slide.CustomLayout.Shapes != null)
                        masterShapes.AddRange(slide.CustomLayout.Shapes.Cast<Shape>());
                }

                // Clean up any duplicate shapes that came from linked layout/master connections 
                // to avoid huge processing loops or COM modification errors.
                shapesToProcess.AddRange(masterShapes);
                // Master and layout shapes are added once for every slide that uses them, so the
                // same shape can appear many times. The comparer keeps one copy of each. Its hash
                // uses only Id, while equality also needs the same Parent reference.
                foreach (Shape shape in shapesToProcess.Distinct(new ShapeEqualityComparer()).ToList())
                {
                    ProcessShape(shape);
                }

                MessageBox.Show(
                    "Attempted to freeze theme-based colors to explicit RGB (excluding tables, charts, and SmartArt).",
                    "Freeze Colors",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any COM failure outside the per-format catches ends the whole run here. Colours
                // frozen before the failure stay frozen.
                MessageBox.Show(
                    "An error occurred: " + ex.Message + "\n\n" + ex.StackTrace,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static void ProcessShape(Shape shape)
        {
            if (shape == null)
                return;

            // Skip placeholders on the layout/master, except title, subtitle,
            // header, footer, date and slide number placeholders.
            try
            {
                // PlaceholderFormat throws for a shape that is not a placeholder. The catch below
                // swallows that, and such shapes go on to be processed.
                var parent = shape.Parent;
                // Placeholders on a master or layout are skipped unless their type is in this
                // list. Shapes on the slide itself are never skipped here.
                if ((parent is Master || parent is CustomLayout) &&
                    shape.Type == MsoShapeType.msoPlaceholder &&
                    !new[] {
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderTitle,
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderSubtitle,
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderHeader,
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderFooter,
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderDate,
                        Microsoft.Office.Interop.PowerPoint.PpPlaceholderType.ppPlaceholderSlideNumber
                    }.Contains(shape.PlaceholderFormat.Type))
                {
                    return;
                }
            }
            catch
            {
                // Not a placeholder or unsupported property - ignore.
            }

            // Groups next
            if (shape.Type == MsoShapeType.msoGroup)
            {
                // Grouped shapes are handled one by one through recursion. The early return means
                // the group's own fill and line are never processed.
                foreach (Shape groupedShape in shape.GroupItems)
                {
                    ProcessShape(groupedShape);
                }
                return;
            }

            // A. Table
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                Microsoft.Office.Interop.PowerPoint.Table table = shape.Table;

                // Table rows and columns are 1-based, so both loops run from 1 up to and including
                // Count.
                for (int r = 1; r <= table.Rows.Count; r++)
                {
                    for (int c = 1; c <= table.Columns.Count; c++)
                    {
                        var cell = table.Cell(r, c);
                        if (cell?.Shape?.Fill != null && cell.Shape?.Fill != null)
                        {
                            FreezeFillFormat(cell.Shape.Fill);
                        }
                    }
                }
                return;
            }

            // B. Chart
            if (shape.HasChart == MsoTriState.msoTrue)
            {
                // The chart series are reached through dynamic late binding. Each Format access is
                // wrapped in its own try, so one series or point that fails does not stop the
                // others.
                dynamic series = shape.Chart.SeriesCollection();

                for (int i = 1; i <= series.Count; i++)
                {
                    var s = series.Item(i);

                    try
                    {
                        FreezeChartFill(s.Format.Fill);
                    }
                    catch { }

                    try
                    {
                        FreezeChartLine(s.Format.Line);
                    }
                    catch { }

                    // Points can carry their own formatting that overrides the series, so every
                    // point is frozen as well.
                    dynamic points = s.Points();
                    for (int j = 1; j <= points.Count; j++)
                    {
                        var p = points.Item(j);

                        try
                        {
                            FreezeChartFill(p.Format.Fill);
                        }
                        catch { }

                        try
                        {
                            FreezeChartLine(p.Format.Line);
                        }
                        catch { }
                    }
                }
                return;
            }

            // C. Shape fill/line
            if (shape.Fill != null)
            {
                // Line and text are still processed after the fill. Each Freeze helper swallows
                // its own COM errors, so one bad format does not stop the rest of the shape.
                FreezeFillFormat(shape.Fill);
            }

            if (shape.Line != null)
            {
                FreezeLineFormat(shape.Line);
            }

            // D. Text
            if (shape.HasTextFrame == MsoTriState.msoTrue)
            {
                if (shape.TextFrame != null && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    FreezeTextFrame(shape.TextFrame);
                }
            }
        }

        private static void FreezeChartFill(dynamic fill)
        {
            if (fill == null)
                return;

            try
            {
                // Unlike FreezeColor, this does not check the colour type. Every reachable chart
                // fill colour is written back as RGB, including ones that are already explicit.
                int color = fill.ForeColor.RGB;
                fill.ForeColor.RGB = color;
            }
            catch { }
        }

        private static void FreezeChartLine(dynamic line)
        {
            if (line == null)
                return;

            try
            {
                // Invisible chart lines are left as they are. A line whose Visible is mixed is
                // also skipped here.
                if ((int)line.Visible != (int)MsoTriState.msoTrue)
                    return;

                int color = line.ForeColor.RGB;
                line.ForeColor.RGB = color;
            }
            catch { }
        }

        private static void FreezeColor(Microsoft.Office.Interop.PowerPoint.ColorFormat cf)
        {
            if (cf == null) return;
            try
            {
                // Only scheme or mixed colours are rewritten. A colour that is already explicit
                // RGB is left alone, so running the command twice changes nothing more.
                if (cf.Type == MsoColorType.msoColorTypeScheme || cf.Type == MsoColorType.msoColorTypeMixed)
                {
                    // Reading the rendered RGB and writing the same value back turns a scheme
                    // colour into an explicit RGB colour. The shade on screen stays the same, but
                    // it no longer follows theme changes.
                    int currentRgb = cf.RGB;
                    cf.RGB = currentRgb;
                }
            }
            catch (Exception) { }
        }

        private static void FreezeColor(Microsoft.Office.Core.ColorFormat cf)
        {
            if (cf == null) return;
            try
            {
                // Same read-and-write-back as the PowerPoint ColorFormat overload. This one takes
                // the Office Core ColorFormat used by gradient stops.
                if (cf.Type == MsoColorType.msoColorTypeScheme || cf.Type == MsoColorType.msoColorTypeMixed)
                {
                    int currentRgb = cf.RGB;
                    cf.RGB = currentRgb;
                }
            }
            catch (Exception) { }
        }

        private static void FreezeFillFormat(Microsoft.Office.Interop.PowerPoint.FillFormat fill)
        {
            // Only msoFalse stops the fill being processed. A mixed Visible state still goes on to
            // the type switch.
            if (fill == null || fill.Visible == MsoTriState.msoFalse)
                return;

            try
            {
                switch (fill.Type)
                {
                    case MsoFillType.msoFillSolid:
                        {
                            // Transparency is read before the colour write and set again
                            // afterwards, so the frozen solid fill keeps the opacity it had.
                            float currentTransparency = fill.Transparency;
                            FreezeColor(fill.ForeColor);
                            fill.Transparency = currentTransparency;
                            break;
                        }

                    case MsoFillType.msoFillGradient:
                        if (fill.GradientStops != null)
                        {
                            foreach (Microsoft.Office.Core.GradientStop gs in fill.GradientStops)
                            {
                                // Each gradient stop keeps its own transparency through the colour
                                // write, the same way as for a solid fill.
                                float currentGSTransparency = gs.Transparency;
                                FreezeColor(gs.Color);
                                gs.Transparency = currentGSTransparency;
                            }
                        }
                        break;

                    case MsoFillType.msoFillPatterned:
                        // A patterned fill uses two colours, so both the foreground and the
                        // background colour are frozen.
                        FreezeColor(fill.ForeColor);
                        FreezeColor(fill.BackColor);
                        break;

                    case MsoFillType.msoFillMixed:
                    // Textured, picture, background and mixed fills have no single colour to pin,
                    // so they are left unchanged.
                    case MsoFillType.msoFillTextured:
                    case MsoFillType.msoFillBackground:
                    case MsoFillType.msoFillPicture:
                    default:
                        break;
                }
            }
            catch (Exception) { }
        }

        private static void FreezeLineFormat(Microsoft.Office.Interop.PowerPoint.LineFormat line)
        {
            if (line == null || line.Visible == MsoTriState.msoFalse)
                return;

            try
            {
                float currentTransparency = line.Transparency;
                FreezeColor(line.ForeColor);
                line.Transparency = currentTransparency;

                // BackColor is frozen only for line styles other than single or mixed. Its failure
                // is caught on its own, so the ForeColor change above is kept.
                if (line.Style != MsoLineStyle.msoLineSingle && line.Style != MsoLineStyle.msoLineStyleMixed)
                {
                    try { FreezeColor(line.BackColor); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        private static void FreezeTextFrame(Microsoft.Office.Interop.PowerPoint.TextFrame tf)
        {
            if (tf == null || tf.HasText == MsoTriState.msoFalse)
                return;

            try
            {
                // The whole-range colour is frozen first. If the text has several colours it may
                // read as mixed, so each run is then frozen separately below.
                if (tf.TextRange?.Font != null && tf.TextRange?.Font != null)
                    FreezeColor(tf.TextRange.Font.Color);

                if (tf.TextRange?.Runs(-1, -1) != null)
                {
                    // The run count is fetched again on every pass, and runs are 1-based.
                    for (int i = 1; i <= tf.TextRange.Runs(-1, -1).Count; i++)
                    {
                        Microsoft.Office.Interop.PowerPoint.TextRange run = tf.TextRange.Runs(i, -1);
                        if (run?.Font != null && run?.Font != null)
                            FreezeColor(run.Font.Color);
                    }
                }
            }
            catch (Exception) { }
        }

        private class ShapeEqualityComparer : IEqualityComparer<Microsoft.Office.Interop.PowerPoint.Shape>
        {
            public bool Equals(Microsoft.Office.Interop.PowerPoint.Shape x, Microsoft.Office.Interop.PowerPoint.Shape y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                try
                {
                    // Ids are only unique within one slide, layout or master, so the parent must match too;
                    // COM failures count as not equal
                    return x.Id == y.Id && ReferenceEquals(x.Parent, y.Parent);
                }
                catch
                {
                    return false;
                }
            }

            public int GetHashCode(Microsoft.Office.Interop.PowerPoint.Shape obj)
            {
                try
                {
                    // A shape whose Id cannot be read hashes to 0. That is harmless, because
                    // Equals reports such a shape as unequal to the others.
                    return (obj == null) ? 0 : obj.Id.GetHashCode();
                }
                catch
                {
                    return 0;
                }
            }
        }
    }
}
