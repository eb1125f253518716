using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

/// <summary>The PowerPoint side of the host example: load a presentation, start the add-in, press, print.</summary>
internal static class PowerPointHost
{
    public static int Run(string file, string select, List<string> controls, bool behindLicence)
    {
        var app = new PowerPoint.Application();
        string excelSelect = null;
        var pres = LoadPresentation(app, file, ref select, ref excelSelect);
        var addIn = new BrivaVio.ThisAddIn(app);
        var ribbon = Program.LoadRibbon(addIn, "Microsoft.PowerPoint.Presentation");
        Program.Start(addIn, () => addIn.LicenseCheck, behindLicence);
        Console.WriteLine("Started the PowerPoint add-in; licensed: " + Licensing.IsActive);
        RunMessageLoop();
        if (select != null) Select(app, pres, select);
        if (_excel != null && excelSelect != null) ExcelHost.Select(_excel, excelSelect);

        foreach (string control in controls)
        {
            // Between the clicks the user may select on the slide ("select:SPEC") or work in Excel
            // ("excel:LINE", a line of the Excel input format: a cell, "select ...", "saveas PATH").
            if (control.StartsWith("select:")) { Select(app, pres, control.Substring(7)); continue; }
            if (control.StartsWith("excel:")) { ExcelStep(control.Substring(6)); continue; }
            Program.Press(ribbon, control, behindLicence);
            RunMessageLoop();
        }
        PrintPresentation(app, pres);
        if (_excel != null) PrintExcel(_excel.Application);
        addIn.RaiseShutdown();
        return 0;
    }

    /// <summary>PowerPoint's message loop, for a second: what the add-in posts to it runs here as it would in
    /// PowerPoint (the update prompt after the startup check, an icon or logo search's insert after its window closes).</summary>
    private static void RunMessageLoop()
    {
        for (var until = DateTime.Now.AddSeconds(1); DateTime.Now < until; System.Threading.Thread.Sleep(20))
            System.Windows.Forms.Application.DoEvents();
    }

    // name="text with spaces", "text" in quotes, or a word
    private static readonly Regex Token = new Regex("\\w+=\"(?:[^\"]|\"\")*\"|\"(?:[^\"]|\"\")*\"|\\S+");

    /// <summary>Lines "slide [tag:NAME=VALUE ...]", "shape rect|oval LEFT TOP WIDTH HEIGHT ["text"]
    /// [name=NAME] [fill=#RRGGBB] [rot=DEGREES] [alt="TEXT"] [tag:NAME=VALUE ...]", "picture FILE LEFT TOP
    /// [WIDTH HEIGHT] [options]", "chart xlColumnClustered LEFT TOP WIDTH HEIGHT [nolegend] [series=#RRGGBB,...]
    /// [options]", "customcolor NAME RRGGBB", "saveas PATH", "select SLIDE[:SHAPE,SHAPE...]" (or "select text
    /// SLIDE:SHAPE START LENGTH", "select slides 1,3"), "excel FILE" (a stand-in Excel beside PowerPoint with the workbook of an
    /// Excel input file) and "excelselect SPEC" (Excel's selection, as in the Excel input's "select");
    /// '#' starts a comment. A shape before any "slide" line goes on a first slide.</summary>
    private static PowerPoint.Presentation LoadPresentation(PowerPoint.Application app, string path, ref string select, ref string excelSelect)
    {
        var pres = app.Presentations.Add();
        PowerPoint.Slide slide = null;
        var customColours = new List<(string name, string hex)>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var words = Token.Matches(line).Cast<Match>().Select(m => m.Value).ToList();
            switch (words[0])
            {
                case "select":
                    select = select ?? string.Join(" ", words.Skip(1));
                    break;
                case "excel":
                    // a stand-in Excel beside PowerPoint, with the workbook of an Excel input file (its "select" line is the selection)
                    string xlSelect = null;
                    _excel = ExcelHost.LoadWorkbook(new Excel.Application(), Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), words[1]), ref xlSelect);
                    excelSelect = excelSelect ?? xlSelect;
                    break;
                case "excelselect":
                    excelSelect = string.Join(" ", words.Skip(1));
                    break;
                case "slide":
                    slide = pres.Slides.AddSlide(pres.Slides.Count + 1, null);
                    foreach (string w in words.Skip(1)) Tag(slide.Tags, w);
                    break;
                case "shape":
                case "picture":
                case "chart":
                    if (slide == null) slide = pres.Slides.AddSlide(1, null);
                    const int at = 2;   // after the kind, the file or the chart type
                    float[] box = words.Skip(at).TakeWhile(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).Take(4)
                                       .Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    PowerPoint.Shape shape =
                        words[0] == "picture" ? slide.Shapes.AddPicture(words[1], MsoTriState.msoFalse, MsoTriState.msoTrue, box[0], box[1], box.Length > 2 ? box[2] : -1, box.Length > 3 ? box[3] : -1)
                      : words[0] == "chart" ? slide.Shapes.AddChart2(-1, (PowerPoint.XlChartType)Enum.Parse(typeof(PowerPoint.XlChartType), words[1]), box[0], box[1], box[2], box[3])
                      : slide.Shapes.AddShape(words[1] == "oval" ? MsoAutoShapeType.msoShapeOval : MsoAutoShapeType.msoShapeRectangle, box[0], box[1], box[2], box[3]);
                    foreach (string w in words.Skip(at + box.Length))
                    {
                        if (w.StartsWith("\"")) shape.TextFrame.TextRange.Text = Unquote(w);
                        else if (w.StartsWith("name=")) shape.Name = w.Substring(5);
                        else if (w.StartsWith("fill=#")) shape.Fill.ForeColor.RGB = Ole(w.Substring(6));
                        else if (w.StartsWith("rot=")) shape.Rotation = float.Parse(w.Substring(4), CultureInfo.InvariantCulture);
                        else if (w.StartsWith("alt=")) shape.AlternativeText = Unquote(w.Substring(4));
                        else if (w == "nolegend") shape.Chart.HasLegend = false;
                        else if (w.StartsWith("series=")) { int i = 1; foreach (string c in w.Substring(7).Split(',')) shape.Chart.SeriesCollection(i++).Format.Fill.ForeColor.RGB = Ole(c.TrimStart('#')); }
                        else Tag(shape.Tags, w);
                    }
                    break;
                case "saveas":
                    pres.SaveAs(Unquote(words[1]));
                    break;
                case "customcolor":
                    customColours.Add((words[1], words[2]));
                    ApplyCustomColours(pres, customColours);
                    break;
                default:
                    throw new FormatException("Unknown line: " + line);
            }
        }
        return pres;
    }

    /// <summary>"text" without its quotes ("" for a quote, \r for a new paragraph).</summary>
    private static string Unquote(string w) => (w.StartsWith("\"") ? w.Substring(1, w.Length - 2).Replace("\"\"", "\"") : w).Replace("\\r", "\r");

    private static void Tag(PowerPoint.Tags tags, string word)
    {
        if (!word.StartsWith("tag:")) throw new FormatException("Expected tag:NAME=VALUE, got " + word);
        int eq = word.IndexOf('=');
        tags.Add(word.Substring(4, eq - 4), word.Substring(eq + 1));
    }

    private static Excel.Workbook _excel;

    /// <summary>A line of the Excel input format, done in the running Excel: a selection is made at once.</summary>
    private static void ExcelStep(string line)
    {
        string select = null;
        ExcelHost.Apply(_excel, new[] { line }, ref select);
        if (select != null) ExcelHost.Select(_excel, select);
        Console.WriteLine("Excel: " + line);
    }

    /// <summary>"2" goes to slide 2; "2:Box A,Box B" selects those shapes of slide 2, as a click and shift-clicks would;
    /// "text 2:Box A 5 3" selects characters 5 to 7 of the shape's text; "slides 1,3" selects those slides in the thumbnails.</summary>
    private static void Select(PowerPoint.Application app, PowerPoint.Presentation pres, string spec)
    {
        if (spec.StartsWith("slides "))
        {
            pres.Slides.Range(spec.Substring(7).Split(',').Select(n => (object)int.Parse(n)).ToArray()).Select();
            return;
        }
        if (spec.StartsWith("text "))
        {
            var m = Regex.Match(spec, @"^text (\d+):(.+) (\d+) (\d+)$");
            app.ActiveWindow.View.GotoSlide(int.Parse(m.Groups[1].Value));
            pres.Slides[int.Parse(m.Groups[1].Value)].Shapes[m.Groups[2].Value].TextFrame.TextRange
                .Characters(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value)).Select();
            return;
        }
        int colon = spec.IndexOf(':');
        var slide = pres.Slides[int.Parse(colon < 0 ? spec : spec.Substring(0, colon))];
        app.ActiveWindow.View.GotoSlide(slide.SlideIndex);
        if (colon < 0) return;
        bool first = true;
        foreach (string name in spec.Substring(colon + 1).Split(','))
        {
            slide.Shapes[name.Trim()].Select(first ? MsoTriState.msoTrue : MsoTriState.msoFalse);
            first = false;
        }
    }

    private static void PrintPresentation(PowerPoint.Application app, PowerPoint.Presentation pres)
    {
        var sel = app.ActiveWindow.Selection;
        if (sel.Type == PowerPoint.PpSelectionType.ppSelectionShapes)
            Console.WriteLine("Selection: " + string.Join(", ", sel.ShapeRange.Cast<PowerPoint.Shape>().Select(s => s.Name)));
        if (sel.Type == PowerPoint.PpSelectionType.ppSelectionText)
            Console.WriteLine($"Selection: text \"{sel.TextRange.Text}\" of {sel.ShapeRange[1].Name}");
        if (sel.Type == PowerPoint.PpSelectionType.ppSelectionSlides)
            Console.WriteLine("Selection: slides " + string.Join(", ", sel.SlideRange.Cast<PowerPoint.Slide>().Select(s => s.SlideIndex)));
        Console.WriteLine($"Presentation: {pres.FullName}" + (app.ActivePresentation != pres ? $"; active: {app.ActivePresentation.FullName} ({app.ActivePresentation.Slides.Count} slides)" : ""));
        var custom = CustomColours(pres);
        if (custom.Count > 0)
            Console.WriteLine($"Custom colours ({custom.Count}): " + string.Join(", ", custom.Where(c => !c.EndsWith("=FFFFFF")).DefaultIfEmpty("all white")));
        if (OfficeStandIn.StandInClipboard.Content is Excel.Range copied && copied.Value2 is object[,] cells)
            Console.WriteLine($"Clipboard: cells {copied.Worksheet.Name}!{copied.Address} " + string.Join(" / ", Enumerable.Range(1, cells.GetLength(0))
                .Select(r => string.Join(" ", Enumerable.Range(1, cells.GetLength(1)).Select(c => Convert.ToString(cells[r, c], CultureInfo.InvariantCulture))))));
        else if (System.Windows.Forms.Clipboard.ContainsText()) Console.WriteLine("Clipboard: text \"" + System.Windows.Forms.Clipboard.GetText() + "\"");
        foreach (PowerPoint.Slide slide in pres.Slides)
        {
            Console.WriteLine($"[slide {slide.SlideIndex}]" + Tags(slide.Tags));
            foreach (PowerPoint.Shape s in slide.Shapes)
            {
                bool hasText = s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue;
                string text = hasText ? " text=\"" + s.TextFrame.TextRange.Text.Replace("\r", "\\r") + "\"" : "";
                string format = (hasText ? TextFormat(s) : "") + (s.HasTextFrame == MsoTriState.msoTrue ? Margins(s.TextFrame) : "");
                string fill = s.Fill.Visible == MsoTriState.msoTrue ? Colour(s.Fill.ForeColor) : "none";
                string alt = s.AlternativeText != "" ? " alt=\"" + s.AlternativeText + "\"" : "";
                Console.WriteLine($"  {s.Type,-13} {"\"" + s.Name + "\"",-16} left={N(s.Left)} top={N(s.Top)} width={N(s.Width)} height={N(s.Height)}"
                    + (s.Rotation != 0 ? $" rot={N(s.Rotation)}" : "") + $"{text}{format} fill={fill}{Line(s.Line)}{alt}"
                    + (s.PictureFormat.TransparentBackground == MsoTriState.msoTrue ? " transparent=" + Hex(s.PictureFormat.TransparencyColor) : "") + Tags(s.Tags));
                if (s.Type == MsoShapeType.msoGroup)
                    foreach (PowerPoint.Shape i in s.GroupItems)
                        Console.WriteLine($"    {i.Type,-13} {"\"" + i.Name + "\"",-16} left={N(i.Left)} top={N(i.Top)} width={N(i.Width)} height={N(i.Height)} fill={(i.Fill.Visible == MsoTriState.msoTrue ? Hex(i.Fill.ForeColor.RGB) : "none")}");
                if (text != "") PrintLinks(s.TextFrame.TextRange);
                if (s.HasTable == MsoTriState.msoTrue) PrintTable(s.Table);
                if (s.HasChart == MsoTriState.msoTrue) Console.WriteLine("    " + Chart(s.Chart));
            }
        }
    }

    /// <summary>A theme colour is marked as such; Color Freeze turns theme colours into plain RGB ones.</summary>
    private static string Colour(PowerPoint.ColorFormat c) => Hex(c.RGB) + (c.Type == MsoColorType.msoColorTypeScheme ? "(theme)" : "");

    private static string Line(PowerPoint.LineFormat l) =>
        l.Visible != MsoTriState.msoTrue ? " line=none"
        : " line=" + Colour(l.ForeColor) + "/" + N(l.Weight) + (l.DashStyle != MsoLineDashStyle.msoLineSolid ? "/" + l.DashStyle : "");

    /// <summary>The text's font and paragraph spacing, where they are not PowerPoint's defaults.</summary>
    private static string TextFormat(PowerPoint.Shape s)
    {
        var r = s.TextFrame.TextRange;
        string font = r.Font.Name == "Calibri" && r.Font.Size == 18 ? "" : $" font={r.Font.Name}/{N(r.Font.Size)}/{Colour(r.Font.Color)}";
        var paragraphs = Enumerable.Range(1, r.Paragraphs().Count).Select(i => r.Paragraphs(i).ParagraphFormat).ToList();
        string spacing = paragraphs.All(p => p.SpaceBefore == 0 && p.SpaceAfter == 0) ? ""
            : " spacing=" + string.Join(",", paragraphs.Select(p => N(p.SpaceBefore) + "/" + N(p.SpaceAfter)));
        return font + spacing;
    }

    private static string Margins(PowerPoint.TextFrame f) =>
        new[] { f.MarginLeft, f.MarginRight, f.MarginTop, f.MarginBottom }.SequenceEqual(new[] { 7.2f, 7.2f, 3.6f, 3.6f }) ? ""
            : $" margins={N(f.MarginLeft)}/{N(f.MarginRight)}/{N(f.MarginTop)}/{N(f.MarginBottom)}";

    /// <summary>A chart: the workbook of its data (opened as Edit Data opens it), its plot area (outer and inner), legend,
    /// axis titles, categories and series.</summary>
    private static string Chart(PowerPoint.Chart c)
    {
        c.ChartData.Activate();
        var p = c.PlotArea;
        string titles = string.Concat(new[] { (PowerPoint.XlAxisType.xlValue, PowerPoint.XlAxisGroup.xlPrimary, "value-title"), (PowerPoint.XlAxisType.xlValue, PowerPoint.XlAxisGroup.xlSecondary, "value2-title"), (PowerPoint.XlAxisType.xlCategory, PowerPoint.XlAxisGroup.xlPrimary, "category-title") }
            .Select(a => (axis: c.Axes(a.Item1, a.Item2), name: a.Item3)).Where(a => a.axis.HasTitle)
            .Select(a => $" {a.name}={N((float)a.axis.AxisTitle.Left)},{N((float)a.axis.AxisTitle.Top)} {N((float)a.axis.AxisTitle.Width)}x{N((float)a.axis.AxisTitle.Height)}"));
        return $"chart of {c.ChartData.Workbook?.Name}: {c.SeriesCollection().Count} series"
             + string.Concat(Enumerable.Range(1, (int)c.SeriesCollection().Count).Select(i => " " + Colour(c.SeriesCollection(i).Format.Fill.ForeColor)))
             + $"; area {N((float)c.ChartArea.Width)}x{N((float)c.ChartArea.Height)}; plot {N((float)p.Left)},{N((float)p.Top)} {N((float)p.Width)}x{N((float)p.Height)}"
             + $" (inside {N((float)p.InsideLeft)},{N((float)p.InsideTop)} {N((float)p.InsideWidth)}x{N((float)p.InsideHeight)});"
             + (c.HasLegend ? $" legend {N((float)c.Legend.Left)},{N((float)c.Legend.Top)} {N((float)c.Legend.Width)}x{N((float)c.Legend.Height)};" : " no legend;")
             + titles + $" categories {string.Join("|", (object[])c.Axes(PowerPoint.XlAxisType.xlCategory).CategoryNames)}";
    }

    /// <summary>Gives the presentation's theme these custom colours, as applying a theme file that holds them does.</summary>
    private static void ApplyCustomColours(PowerPoint.Presentation pres, List<(string name, string hex)> colours)
    {
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".thmx");
        using (var pkg = System.IO.Packaging.Package.Open(file, FileMode.Create))
        {
            var part = pkg.CreatePart(new Uri("/theme/theme/theme1.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.theme+xml");
            using (var s = part.GetStream(FileMode.Create))
                new XDocument(new XElement(a + "theme", new XAttribute(XNamespace.Xmlns + "a", a.NamespaceName), new XElement(a + "themeElements"),
                    new XElement(a + "custClrLst", colours.Select(c => new XElement(a + "custClr", new XAttribute("name", c.name), new XElement(a + "srgbClr", new XAttribute("val", c.hex))))))).Save(s);
            pkg.CreateRelationship(part.Uri, System.IO.Packaging.TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
        }
        pres.ApplyTheme(file);
        File.Delete(file);
    }

    /// <summary>The theme's custom colours, "NAME=RRGGBB", read from the theme as PowerPoint saves it.</summary>
    private static List<string> CustomColours(PowerPoint.Presentation pres)
    {
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".thmx");
        pres.SaveCopyAs(file, PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme);
        try
        {
            using (var pkg = System.IO.Packaging.Package.Open(file, FileMode.Open, FileAccess.Read))
            using (var s = pkg.GetParts().First(part => part.Uri.OriginalString.StartsWith("/theme/")).GetStream(FileMode.Open, FileAccess.Read))
                return XDocument.Load(s).Descendants(a + "custClr").Select(c => (string)c.Attribute("name") + "=" + (string)c.Element(a + "srgbClr")?.Attribute("val")).ToList();
        }
        finally { File.Delete(file); }
    }

    /// <summary>The text runs that carry a click hyperlink.</summary>
    private static void PrintLinks(PowerPoint.TextRange text)
    {
        for (int i = 1; i <= text.Runs().Count; i++)
        {
            var run = text.Runs(i);
            var action = run.ActionSettings[PowerPoint.PpMouseActivation.ppMouseClick];
            if (action.Action == PowerPoint.PpActionType.ppActionHyperlink)
                Console.WriteLine($"    link \"{run.Text}\" (characters {run.Start}-{run.Start + run.Length - 1}) -> {action.Hyperlink.Address}");
        }
    }

    /// <summary>A table, row by row: each cell's text with its font, fill, alignment and visible borders where they are set.</summary>
    private static void PrintTable(PowerPoint.Table table)
    {
        Console.WriteLine($"    table {table.Rows.Count}x{table.Columns.Count}, columns " + string.Join(" ", Enumerable.Range(1, table.Columns.Count).Select(c => N(table.Columns[c].Width)))
            + ", rows " + string.Join(" ", Enumerable.Range(1, table.Rows.Count).Select(r => N(table.Rows[r].Height))));
        for (int r = 1; r <= table.Rows.Count; r++)
            Console.WriteLine("    | " + string.Join(" | ", Enumerable.Range(1, table.Columns.Count).Select(c => Cell(table.Cell(r, c)))) + " |");
    }

    private static string Cell(PowerPoint.Cell cell)
    {
        var tf = cell.Shape.TextFrame;
        var font = tf.TextRange.Font;
        var parts = new List<string> { "\"" + tf.TextRange.Text + "\"" };
        if (font.Bold == MsoTriState.msoTrue) parts.Add("bold");
        if (font.Italic == MsoTriState.msoTrue) parts.Add("italic");
        if (font.Color.RGB != 0) parts.Add("font=" + Hex(font.Color.RGB));
        if (cell.Shape.Fill.ForeColor.RGB != 0xFFFFFF) parts.Add("fill=" + Hex(cell.Shape.Fill.ForeColor.RGB));
        parts.Add(tf.TextRange.ParagraphFormat.Alignment.ToString().Replace("ppAlign", "").ToLowerInvariant());
        if (tf.MarginLeft != 0 || tf.MarginRight != 0) parts.Add($"margins={N(tf.MarginLeft)}/{N(tf.MarginRight)}");
        var edges = new[] { PowerPoint.PpBorderType.ppBorderTop, PowerPoint.PpBorderType.ppBorderBottom, PowerPoint.PpBorderType.ppBorderLeft, PowerPoint.PpBorderType.ppBorderRight }
            .Where(b => cell.Borders[b].Visible == MsoTriState.msoTrue).Select(b => b.ToString().Replace("ppBorder", "").ToLowerInvariant() + "/" + N(cell.Borders[b].Weight)).ToList();
        if (edges.Count > 0) parts.Add("borders=" + string.Join(",", edges));
        return string.Join(" ", parts);
    }

    /// <summary>The Excel side: each workbook's path and its defined names (the links' hidden names among them).</summary>
    private static void PrintExcel(Excel.Application xl)
    {
        foreach (Excel.Workbook wb in xl.Workbooks)
        {
            Console.WriteLine($"[Excel {wb.FullName}]");
            foreach (Excel.Name n in wb.Names)
                Console.WriteLine($"  name {n.Name}{(n.Visible ? "" : " (hidden)")} {n.RefersTo}");
        }
    }

    private static string Tags(PowerPoint.Tags tags) =>
        tags.Count == 0 ? "" : " tags: " + string.Join(" ", Enumerable.Range(1, tags.Count).Select(i => tags.Name(i) + "=" + tags.Value(i)));

    private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>"#RRGGBB" as an OLE colour (0xBBGGRR), and back.</summary>
    private static int Ole(string rrggbb)
    {
        int c = int.Parse(rrggbb, NumberStyles.HexNumber);
        return ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF);
    }

    private static string Hex(int ole) => $"#{ole & 0xFF:X2}{(ole >> 8) & 0xFF:X2}{(ole >> 16) & 0xFF:X2}";
}
