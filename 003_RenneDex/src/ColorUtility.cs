using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using Application = Microsoft.Office.Interop.Word.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using Font = Microsoft.Office.Interop.Word.Font;
using Shape = Microsoft.Office.Interop.Word.Shape;
using Table = Microsoft.Office.Interop.Word.Table;
using Window = Microsoft.Office.Interop.Word.Window;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
using MsoShapeType = Microsoft.Office.Core.MsoShapeType;
using MsoFillType = Microsoft.Office.Core.MsoFillType;
using MsoLineStyle = Microsoft.Office.Core.MsoLineStyle;
using MsoColorType = Microsoft.Office.Core.MsoColorType;


namespace RenneDex
{
    public static class ColorUtility
    {
        public static void ColorFreeze(Microsoft.Office.Interop.Word.Application app)
        {
            // With no document there is nothing to change, so the error is reported and the method
            // returns before any COM object is touched.
            if (app == null || app.Documents.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No active document found.", "Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
            Microsoft.Office.Interop.Word.Selection sel = app.Selection;

            // Targets are collected first and processed afterwards, so every object is known
            // before anything in the document is modified.
            var shapesToProcess = new List<Microsoft.Office.Interop.Word.Shape>();
            var chartsToProcess = new List<object>();

            try
            {
                // 1) shapes from selection (if any)
                if (sel != null && SafeHasShapeSelection(sel))
                {
                    try
                    {
                        // The same loop also takes groups; ProcessShape walks into them
                        // recursively.
                        foreach (Microsoft.Office.Interop.Word.Shape s in sel.ShapeRange)
                            shapesToProcess.Add(s);
                    }
                    catch { /* ignore */ }
                }
                else if (sel != null && SafeHasInlineShapes(sel)) // inline within selection
                {
                    try
                    {
                        foreach (Microsoft.Office.Interop.Word.InlineShape ils in sel.InlineShapes)
                        {
                            if (SafeHasChart(ils))
                            {
                                try { chartsToProcess.Add(ils.Chart); } catch { }
                            }
                        }
                    }
                    catch { /* ignore */ }
                }
                else
                {
                    // no specific selection - enumerate whole document (shapes, headers/footers, inline shapes)
                    shapesToProcess.AddRange(EnumerateAllShapes(doc));
                    // Only inline shapes that contain a chart are collected; other inline shapes
                    // such as pictures are not processed.
                    chartsToProcess.AddRange(EnumerateAllInlineCharts(doc));
                }

                // 2) process shapes (including groups)
                foreach (var shape in shapesToProcess)
                {
                    ProcessShape(shape);
                }

                // 3) process charts found as InlineShapes
                foreach (var chartObj in chartsToProcess)
                {
                    ProcessChart(chartObj);
                }

                // 4) Tables & Word Text: operate either on selection.Tables or doc.Tables
                if (sel != null && sel.Range?.Tables != null && sel.Range.Tables.Count > 0)
                {
                    FreezeTables(sel.Range.Tables);
                }
                else
                {
                    FreezeTables(doc.Tables);
                }

                // 5) If selection contains word text (not in tables), freeze its font colors
                if (sel != null && sel.Range?.Characters != null && sel.Range.Characters.Count > 0)
                {
                    FreezeWordRangeFontColors(sel.Range);
                }

                System.Windows.Forms.MessageBox.Show(
                    "Attempted to freeze theme-based colors to explicit RGB (shapes, charts, shape text, tables).",
                    "Freeze Colors",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors not caught by the helpers end the whole run; changes already written
                // before the error stay in the document.
                System.Windows.Forms.MessageBox.Show(
                    "An error occurred: " + ex.Message + "\n\n" + ex.StackTrace,
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // ----------------- selection/enumeration helpers -----------------

        private static bool SafeHasShapeSelection(Microsoft.Office.Interop.Word.Selection sel)
        {
            // Reading ShapeRange can throw for some kinds of selection, so any failure counts as
            // no shape selection.
            try { return sel.ShapeRange != null && sel.ShapeRange.Count > 0; } catch { return false; }
        }

        private static bool SafeHasInlineShapes(Microsoft.Office.Interop.Word.Selection sel)
        {
            try { return sel.InlineShapes != null && sel.InlineShapes.Count > 0; } catch { return false; }
        }

        private static bool SafeHasChart(Microsoft.Office.Interop.Word.InlineShape ils)
        {
            // Reading Chart throws on an inline shape that is not a chart, so an exception means
            // false.
            try { var c = ils.Chart; return c != null; } catch { return false; }
        }

        // Enumerate all shapes in the document: body shapes, header/footer shapes
        private static IEnumerable<Microsoft.Office.Interop.Word.Shape> EnumerateAllShapes(Microsoft.Office.Interop.Word.Document doc)
        {
            var list = new List<Microsoft.Office.Interop.Word.Shape>();

            // Document-level shapes (floating shapes)
            try
            {
                if (doc.Shapes != null && doc.Shapes.Count > 0)
                {
                    foreach (Microsoft.Office.Interop.Word.Shape s in doc.Shapes)
                        list.Add(s);
                }
            }
            catch { }

            // Sections/header/footer shapes
            try
            {
                foreach (Microsoft.Office.Interop.Word.Section section in doc.Sections)
                {
                    // Headers and Footers each return every header or footer type for the section,
                    // so the linked ones can yield the same shape more than once; writing a colour
                    // back again leaves it unchanged.
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter hf in section.Headers)
                    {
                        if (hf != null && hf.Shapes != null && hf.Shapes.Count > 0)
                        {
                            foreach (Microsoft.Office.Interop.Word.Shape s in hf.Shapes)
                                list.Add(s);
                        }
                    }
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter hf in section.Footers)
                    {
                        if (hf != null && hf.Shapes != null && hf.Shapes.Count > 0)
                        {
                            foreach (Microsoft.Office.Interop.Word.Shape s in hf.Shapes)
                                list.Add(s);
                        }
                    }
                }
            }
            catch { }

            return list;
        }

        // Enumerate inline shapes / charts in document and headers/footers
        private static IEnumerable<object> EnumerateAllInlineCharts(Microsoft.Office.Interop.Word.Document doc)
        {
            var list = new List<object>();
            try
            {
                // body inline shapes
                foreach (Microsoft.Office.Interop.Word.InlineShape ils in doc.InlineShapes)
                {
                    if (SafeHasChart(ils))
                    {
                        try { list.Add(ils.Chart); } catch { }
                    }
                }

                // Inline charts in headers and footers live in each HeaderFooter's Range, not in
                // doc.InlineShapes, so they are collected separately.
                foreach (Microsoft.Office.Interop.Word.Section section in doc.Sections)
                {
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter hf in section.Headers)
                    {
                        try
                        {
                            foreach (Microsoft.Office.Interop.Word.InlineShape ils in hf.Range.InlineShapes)
                            {
                                if (SafeHasChart(ils))
                                {
                                    try { list.Add(ils.Chart); } catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter hf in section.Footers)
                    {
                        try
                        {
                            foreach (Microsoft.Office.Interop.Word.InlineShape ils in hf.Range.InlineShapes)
                            {
                                if (SafeHasChart(ils))
                                {
                                    try { list.Add(ils.Chart); } catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return list;
        }

        // ----------------- Shape processing -----------------

        private static void ProcessShape(Microsoft.Office.Interop.Word.Shape shape)
        {
            if (shape == null) return;

            // If group -> iterate group items recursively
            try
            {
                // A group carries no colours of its own, so only its members are processed,
                // recursively for nested groups.
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    foreach (Microsoft.Office.Interop.Word.Shape gi in shape.GroupItems)
                        ProcessShape(gi);
                    return;
                }
            }
            catch { /* ignore */ }

            // chart embedded in shape
            try
            {
                // A shape that holds a chart is handled through its series and points only; its
                // own fill, line and text are not processed.
                if (shape.Chart != null)
                {
                    ProcessChart(shape.Chart);
                    return;
                }
            }
            catch { /* ignore */ }

            // Fill (solid / gradient / patterned)
            try
            {
                // Only visible fills and lines are fixed, so shapes with no fill or no outline
                // stay that way.
                if (shape.Fill != null && shape.Fill.Visible == MsoTriState.msoTrue)
                {
                    FreezeFillFormat(shape.Fill);
                }
            }
            catch { }

            // Line
            try
            {
                if (shape.Line != null && shape.Line.Visible == MsoTriState.msoTrue)
                {
                    FreezeLineFormat(shape.Line);
                }
            }
            catch { }

            // Text inside shape (TextFrame/TextRange)
            try
            {
                if (shape.TextFrame != null)
                    FreezeTextFrame(shape.TextFrame);
            }
            catch { }
        }

        // Chart processing (handles series fills, lines and points)
        private static void ProcessChart(object chartOrSeriesContainer)
        {
            // Charts come both from Shape.Chart and InlineShape.Chart, so the argument is
            // late-bound; any chart object exposing SeriesCollection(), Format and Points() works
            // here.
            dynamic chart = chartOrSeriesContainer;
            try
            {
                // Series fills
                dynamic seriesCollection = chart.SeriesCollection();
                int sc = seriesCollection.Count;
                // Office collections are 1-based: Item(1) through Item(Count) inclusive, so a
                // chart with 3 series visits i = 1, 2, 3.
                for (int i = 1; i <= sc; i++)
                {
                    dynamic s = seriesCollection.Item(i);
                    try
                    {
                        // Fill
                        try { FreezeChartFill(s.Format.Fill); } catch { }
                        // Line (for marker or series border)
                        try { FreezeChartLine(s.Format.Line); } catch { }
                        // Points (individual point formatting)
                        try
                        {
                            var points = s.Points();
                            int pc = points.Count;
                            for (int p = 1; p <= pc; p++)
                            {
                                var pt = points.Item(p);
                                try { FreezeChartFill(pt.Format.Fill); } catch { }
                                try { FreezeChartLine(pt.Format.Line); } catch { }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }
            catch
            {
                // ignore if chart property not available
            }
        }

        // Chart fill: re-apply the current foreground RGB
        private static void FreezeChartFill(dynamic fill)
        {
            if (fill == null) return;
            try
            {
                // Reading RGB resolves a theme colour to its concrete value under the current
                // theme; writing the same number back stores it as an explicit RGB, so a later
                // theme change no longer moves it.
                int rgb = fill.ForeColor.RGB;
                fill.ForeColor.RGB = rgb;
            }
            catch { }
        }

        // Chart line: re-apply the current foreground RGB when the line is visible
        private static void FreezeChartLine(dynamic line)
        {
            if (line == null) return;
            try
            {
                // A hidden line is left alone so that writing its colour cannot change how it
                // renders.
                if ((int)line.Visible != (int)MsoTriState.msoTrue) return;

                int rgb = line.ForeColor.RGB;
                line.ForeColor.RGB = rgb;
            }
            catch { }
        }

        // ----------------- Fill & Line freezing (Shape / FillFormat / LineFormat) -----------------

        // Freeze for Microsoft.Office.Core.ColorFormat (gradient stops, Office Core formats)
        private static void FreezeColor(Microsoft.Office.Core.ColorFormat cf)
        {
            if (cf == null) return;
            try
            {
                MsoColorType ct = cf.Type;
                // Only scheme and mixed colours are rewritten; a colour that is already RGB is
                // explicit, so rewriting it would change nothing.
                if (ct == MsoColorType.msoColorTypeScheme || ct == MsoColorType.msoColorTypeMixed)
                {
                    // Reading and writing back the same value turns a theme reference into a fixed
                    // number, e.g. a theme accent that currently renders as 0x4472C4 is stored as
                    // RGB 0x4472C4 from now on.
                    int rgb = cf.RGB; // reading materializes value at current concrete state
                    cf.RGB = rgb;     // set back concrete value (deterministic)
                }
                // if msoColorTypeRGB already explicit, nothing required
            }
            catch (Exception)
            {
                // ignore - fallback safe
            }

        }

        // Overload for Word ColorFormat if needed (rare)
        private static void FreezeColor(Microsoft.Office.Interop.Word.ColorFormat cf)
        {
            if (cf == null) return;
            try
            {
                // Unlike the Core overload, this one does not check the colour type and always
                // writes the value back, even when it is already RGB.
                int rgb = cf.RGB;
                cf.RGB = rgb;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void FreezeFillFormat(Microsoft.Office.Interop.Word.FillFormat fill)
        {
            if (fill == null || fill.Visible == MsoTriState.msoFalse) return;
            try
            {
                switch (fill.Type)
                {
                    case MsoFillType.msoFillSolid:
                        // Single color
                        {
                            // Transparency is saved before the colour write and restored after it,
                            // so the write cannot leave the fill with a different transparency.
                            float transparency = fill.Transparency;
                            FreezeColor(fill.ForeColor);
                            fill.Transparency = transparency;
                            break;
                        }

                    case MsoFillType.msoFillGradient:
                        // Touch each gradient stop color (Office Core GradientStop)
                        try
                        {
                            var stops = fill.GradientStops;
                            if (stops != null)
                            {
                                // Each stop keeps its own transparency, so it is captured and
                                // restored around that stop's colour write, the same way as for a
                                // solid fill.
                                foreach (Microsoft.Office.Core.GradientStop stop in stops)
                                {
                                    float t = stop.Transparency;
                                    FreezeColor(stop.Color);
                                    stop.Transparency = t;
                                }
                            }
                        }
                        catch { /* ignore */ }
                        break;

                    case MsoFillType.msoFillPatterned:
                        // Patterns draw with two colours, so both the foreground and the
                        // background are fixed.
                        FreezeColor(fill.ForeColor);
                        FreezeColor(fill.BackColor);
                        break;

                    // Textures, pictures and background fills carry no single theme colour that
                    // can be fixed, so they are left unchanged.
                    case MsoFillType.msoFillTextured:
                    case MsoFillType.msoFillBackground:
                    case MsoFillType.msoFillPicture:
                    default:
                        // field/mixed/textured — nothing actionable here
                        break;
                }
            }
            catch (Exception)
            {
                // swallow - don't crash
            }
        }

        /// <summary>
        /// Mirrors the Word FillFormat overload for Office Core fill objects; the gradient case is
        /// not wrapped in its own try, so a failure there is caught by the outer catch instead.
        /// </summary>
        private static void FreezeFillFormat(Microsoft.Office.Core.FillFormat fill)
        {
            if (fill == null || fill.Visible == MsoTriState.msoFalse) return;
            try
            {
                switch (fill.Type)
                {
                    case MsoFillType.msoFillSolid:
                        {
                            float transparency = fill.Transparency;
                            FreezeColor(fill.ForeColor);
                            fill.Transparency = transparency;
                            break;
                        }

                    case MsoFillType.msoFillGradient:
                        if (fill.GradientStops != null)
                        {
                            foreach (Microsoft.Office.Core.GradientStop stop in fill.GradientStops)
                            {
                                float t = stop.Transparency;
                                FreezeColor(stop.Color);
                                stop.Transparency = t;
                            }
                        }
                        break;

                    case MsoFillType.msoFillPatterned:
                        FreezeColor(fill.ForeColor);
                        FreezeColor(fill.BackColor);
                        break;

                    case MsoFillType.msoFillTextured:
                    case MsoFillType.msoFillBackground:
                    case MsoFillType.msoFillPicture:
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                // swallow
            }
        }

        // Freeze LineFormat color(s). Handle Style constants between Interop and Core.
        private static void FreezeLineFormat(Microsoft.Office.Interop.Word.LineFormat line)
        {
            if (line == null || line.Visible == MsoTriState.msoFalse) return;
            try
            {
                float transparency = line.Transparency;
                FreezeColor(line.ForeColor);
                line.Transparency = transparency;

                // BackColor is only fixed for line styles other than single and mixed; single
                // lines draw with ForeColor alone.
                if (line.Style != MsoLineStyle.msoLineSingle && line.Style != MsoLineStyle.msoLineStyleMixed)
                {
                    try { FreezeColor(line.BackColor); } catch (Exception) { /* ignore */ }
                }
            }
            catch (Exception)
            {
                // swallow
            }
        }

        // Overload for Microsoft.Office.Core.LineFormat
        private static void FreezeLineFormat(Microsoft.Office.Core.LineFormat line)
        {
            if (line == null || line.Visible == MsoTriState.msoFalse) return;
            try
            {
                float transparency = line.Transparency;
                FreezeColor(line.ForeColor);
                line.Transparency = transparency;

                if (line.Style != MsoLineStyle.msoLineSingle && line.Style != MsoLineStyle.msoLineStyleMixed)
                {
                    try { FreezeColor(line.BackColor); } catch (Exception) { /* ignore */ }
                }
            }
            catch (Exception)
            {
                // swallow
            }
        }

        // ----------------- TextFrame / Word text -----------------

        private static void FreezeTextFrame(Microsoft.Office.Interop.Word.TextFrame tf)
        {
            if (tf == null) return;
            try
            {
                bool hasText = false;
                // HasText comes back as an Office tri-state integer (msoTrue is -1), so any
                // non-zero value counts as text; if reading it fails, the frame is treated as
                // empty.
                try { hasText = Convert.ToInt32(tf.HasText) != 0; } catch { }
                if (!hasText) return;

                Microsoft.Office.Interop.Word.Range tr = tf.TextRange;
                if (tr == null) return;

                // Try per-word setting (most deterministic for effects)
                try
                {
                    // Colour is written back one word at a time, so each word keeps its own
                    // colour; writing to the whole range at once could collapse mixed colours into
                    // one value.
                    var words = tr.Words;
                    int wc = words.Count;
                    for (int i = 1; i <= wc; i++)
                    {
                        Microsoft.Office.Interop.Word.Range w = null;
                        try { w = words[i]; } catch { }
                        if (w != null)
                        {
                            // Reading and writing back Font.TextColor.RGB this way is the same
                            // read-then-write pattern used for shapes.
                            try { int col = w.Font.TextColor.RGB; w.Font.TextColor.RGB = col; } catch { }
                        }
                    }
                }
                catch
                {
                    // fallback: set entire range font color
                    try { var c = tr.Font.Color; tr.Font.Color = c; } catch { }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void FreezeTables(Microsoft.Office.Interop.Word.Tables tables)
        {
            if (tables == null || tables.Count == 0) return;
            try
            {
                foreach (Microsoft.Office.Interop.Word.Table t in tables)
                {
                    // Borders
                    try
                    {
                        foreach (Microsoft.Office.Interop.Word.Border b in t.Borders)
                        {
                            try
                            {
                                // Borders whose line style is None are skipped, so writing a
                                // colour cannot turn on a border that is not shown.
                                if (b.LineStyle != Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone)
                                {
                                    var bcol = b.Color;
                                    b.Color = bcol;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // Cells: shading & inner fonts
                    try
                    {
                        // Row and column counts give the full grid, but in tables with merged or
                        // irregular cells some (r, c) pairs do not exist; Cell throws for those,
                        // the cell stays null, and the pair is skipped.
                        int rowsCount = t.Rows.Count;
                        int colsCount = t.Columns.Count;
                        for (int r = 1; r <= rowsCount; r++)
                        {
                            for (int c = 1; c <= colsCount; c++)
                            {
                                Microsoft.Office.Interop.Word.Cell cell = null;
                                try { cell = t.Cell(r, c); } catch { }
                                if (cell != null)
                                {
                                    // Shading colors
                                    try
                                    {
                                        // Both shading colours are read before either is written,
                                        // so the first write cannot change what is read for the
                                        // second.
                                        var shading = cell.Shading;
                                        var bg = shading.BackgroundPatternColor;
                                        var fg = shading.ForegroundPatternColor;
                                        shading.BackgroundPatternColor = bg;
                                        shading.ForegroundPatternColor = fg;
                                    }
                                    catch { }

                                    // Fonts inside cell
                                    try
                                    {
                                        // Cell text is fixed here as well; when the selection also
                                        // covers the table, the same words are written again in
                                        // the later step, which leaves them unchanged.
                                        FreezeWordRangeFontColors(cell.Range);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        // Iterate words in a Word.Range and freeze font color by word where possible
        private static void FreezeWordRangeFontColors(Microsoft.Office.Interop.Word.Range rng)
        {
            if (rng == null) return;
            try
            {
                var words = rng.Words;
                int count = words.Count;
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Word.Range w = null;
                    try { w = words[i]; } catch { }
                    if (w != null)
                    {
                        try
                        {
                            int col = w.Font.TextColor.RGB;
                            w.Font.TextColor.RGB = col; // materialize explicit RGB
                        }
                        catch { /* ignore */ }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }
    }
}
