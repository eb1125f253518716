// A plain stand-in for the Office host (Word's application, documents, selection, sections and content
// controls), which can't be had here. A document is its body story plus one section whose headers and
// footers are stories of their own; the host example or a test builds it through these members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public partial class Application
    {
        internal Document Active;
        internal int DocCounter;

        public Application()
        {
            Documents = new Documents(this);
            OfficeStandIn.ComShim.Register("Word.Application", this);
        }

        public Documents Documents { get; }
        public Document ActiveDocument => Active ?? throw WordError.Fail("This command is not available because no document is open.", 4248);
        public Selection Selection => ActiveDocument.SelectionObj;
        public Window ActiveWindow => ActiveDocument.WindowObj;
        public void Activate() { }
    }

    public partial class Documents
    {
        private readonly Application _app;
        private readonly List<Document> _list = new List<Document>();
        internal Documents(Application app) { _app = app; }
        public int Count => _list.Count;

        /// <summary>A new empty document ("Document1", ...), which becomes the active one.</summary>
        public Document Add()
        {
            var doc = new Document("Document" + ++_app.DocCounter) { App = _app };
            _list.Add(doc);
            return _app.Active = doc;
        }
    }

    public partial class Window
    {
        private readonly Document _doc;
        internal Window(Document doc) { _doc = doc; }
        public Selection Selection => _doc.SelectionObj;
    }

    public partial class Document
    {
        internal readonly Story Body;
        internal readonly Selection SelectionObj;
        internal readonly Window WindowObj;
        internal readonly List<Shape> SelectedShapes = new List<Shape>();
        internal Range SelRange;
        internal int ShapeCounter;
        private readonly Section _section;

        internal Document(string name)
        {
            Body = new Story(this);
            _section = new Section(this);
            SelectionObj = new Selection(this);
            WindowObj = new Window(this);
            SelRange = new Range(Body, 0, 0);
            Name = FullName = name;
            Path = "";
            Saved = true;
        }

        internal void Select(Range at, IEnumerable<Shape> shapes)
        {
            // Every cell of a table selected selects its rows whole, the last row mark included, as in Word.
            var whole = at.Story.Tables.FirstOrDefault(t => t.Live && at.S <= t.Span.S && at.E == t.AllCells.Last().Span.E);
            SelRange = new Range(at.Story, at.S, whole?.Span.E ?? at.E);
            var list = shapes?.ToList() ?? new List<Shape>();
            SelectedShapes.Clear();
            SelectedShapes.AddRange(list);
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullName { get; private set; }
        public bool Saved { get; set; }

        public Range Content => new Range(Body, 0, Body.Length);
        public Range Range(object Start = null, object End = null)
        {
            int Pos(object o, int d) => o == null || o is System.Reflection.Missing ? d : Convert.ToInt32(o);
            return new Range(Body, Pos(Start, 0), Pos(End, Body.Length));
        }

        public Tables Tables => new Tables(Body, Body.Tables.Where(t => t.Live));
        public Shapes Shapes => new Shapes(Body);
        public InlineShapes InlineShapes => new InlineShapes(Body, null);
        public ContentControls ContentControls => new ContentControls(Body, null);
        public Sections Sections => new Sections(new[] { _section });
        public CustomXMLParts CustomXMLParts { get; } = new CustomXMLParts();

        /// <summary>Pages: one, plus one for each manual page break.</summary>
        public int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes) =>
            Statistic == WdStatistic.wdStatisticPages
                ? 1 + Body.Chars.ToString().Count(c => c == '\f')
                : throw new NotSupportedException("The Word stand-in counts pages only.");

        /// <summary>The body text, one paragraph or table row a line, cells separated by tabs: what the stand-in writes to PDF files.</summary>
        internal string PlainText
        {
            get
            {
                var rowEnds = new HashSet<int>(Body.Tables.Where(t => t.Live).SelectMany(t => t.RowList).Select(r => r.Cells.Last().Span.E));
                return string.Concat(Body.Chars.ToString().Select((c, i) =>
                    c == '\r' || rowEnds.Contains(i) ? "\n" : c == '\a' ? (rowEnds.Contains(i + 1) ? "" : "\t") : c.ToString()));
            }
        }

        /// <summary>Saves the body under FileName as the stand-in's own file (Range.ToXml): a relative name goes beside
        /// the document (or in the current folder); a web address is recorded but nothing is written.</summary>
        public void SaveAs2(object FileName = null)
        {
            string name = FileName == null || FileName is System.Reflection.Missing ? FullName : Convert.ToString(FileName);
            bool IsWeb(string s) => s.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            if (!IsWeb(name) && !System.IO.Path.IsPathRooted(name))
                name = IsWeb(Path) ? Path.TrimEnd('/') + "/" + name : System.IO.Path.Combine(Path.Length > 0 ? Path : Environment.CurrentDirectory, name);
            if (!IsWeb(name)) Content.ToXml().Save(name);
            int cut = IsWeb(name) ? name.LastIndexOf('/') : name.Length - System.IO.Path.GetFileName(name).Length;
            FullName = name;
            Name = name.Substring(cut).TrimStart('/', '\\');
            Path = name.Substring(0, cut).TrimEnd('/', '\\');
            Saved = true;
        }

        /// <summary>Writes the body text to OutputFileName; nothing is rendered.</summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
            WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM,
            WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1)
        {
            File.WriteAllText(OutputFileName, PlainText);
        }
    }

    public partial class Selection
    {
        private readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }
        Range R => _doc.SelRange;

        public Range Range => R.Duplicate;
        public int Start => R.S;
        public WdSelectionType Type =>
            _doc.SelectedShapes.Count > 0 ? WdSelectionType.wdSelectionShape : R.S == R.E ? WdSelectionType.wdSelectionIP : WdSelectionType.wdSelectionNormal;

        /// <summary>The selected shapes, or else the shapes anchored in the selected text.</summary>
        public ShapeRange ShapeRange => new ShapeRange(_doc.SelectedShapes.Count > 0
            ? _doc.SelectedShapes
            : R.Story.Shapes.Where(s => R.S < R.E && s.AnchorAt.S >= R.S && s.AnchorAt.S < R.E));
        public InlineShapes InlineShapes => R.InlineShapes;
        public Tables Tables => R.Tables;
        public Cells Cells
        {
            get
            {
                var cells = R.Story.Tables.Where(t => t.Live).SelectMany(t => t.AllCells).Where(c => Story.Hits(c.Span.S, c.Span.E, R.S, R.E)).ToList();
                return cells.Count > 0 ? new Cells(cells) : throw WordError.Fail("This command is not available because the selection is not in a table.", 4605);
            }
        }

        /// <summary>Pastes the shared clipboard: text replaces the selection; anything else (a copied range,
        /// chart or shapes) becomes one floating picture per object, anchored at the selection and sized as
        /// the source, and the pictures are left selected, as Word leaves what it pasted.</summary>
        public void Paste()
        {
            object content = OfficeStandIn.StandInClipboard.Content ?? throw WordError.Fail("The clipboard is empty.", 4198);
            if (content is string text)
            {
                var r = R;
                r.Text = text;
                _doc.Select(new Range(r.Story, r.E, r.E), null);
                return;
            }
            var items = content is Microsoft.Office.Interop.Excel.ShapeRange shapes ? shapes.Cast<object>() : new[] { content };
            var pasted = items.Select(item => new Shape(R.Story, R, MsoShapeType.msoPicture, "Picture") { Width = Size(item, "Width"), Height = Size(item, "Height") }).ToList();
            _doc.Select(R, pasted);
        }

        /// <summary>The copied object's own width or height; a chart's is its chart area's, as Word shows it.</summary>
        static float Size(object o, string name)
        {
            if (o is Microsoft.Office.Interop.Excel.Chart chart) o = chart.ChartArea;
            return Convert.ToSingle(o.GetType().GetProperty(name).GetValue(o));
        }
    }

    public partial class Sections : IEnumerable
    {
        private readonly List<Section> _list;
        internal Sections(IEnumerable<Section> sections) { _list = sections.ToList(); }
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    /// <summary>A section with Word's three headers and three footers (primary, first page, even pages).</summary>
    public partial class Section
    {
        private readonly List<HeaderFooter> _headers, _footers;
        internal Section(Document doc)
        {
            _headers = Enumerable.Range(0, 3).Select(_ => new HeaderFooter(new Story(doc))).ToList();
            _footers = Enumerable.Range(0, 3).Select(_ => new HeaderFooter(new Story(doc))).ToList();
        }
        public HeadersFooters Headers => new HeadersFooters(_headers);
        public HeadersFooters Footers => new HeadersFooters(_footers);
    }

    public partial class HeadersFooters : IEnumerable
    {
        private readonly List<HeaderFooter> _list;
        internal HeadersFooters(List<HeaderFooter> list) { _list = list; }
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public partial class HeaderFooter
    {
        private readonly Story _story;
        internal HeaderFooter(Story story) { _story = story; }
        public Range Range => new Range(_story, 0, _story.Length);
        public Shapes Shapes => new Shapes(_story);
    }

    public partial class ContentControls : IEnumerable
    {
        private readonly Story _story;
        private readonly Range _within;
        internal ContentControls(Story story, Range within) { _story = story; _within = within; }
        List<ContentControl> List => _story.Controls
            .Where(c => _within == null || c.Span.S >= _within.S && c.Span.E <= _within.E).OrderBy(c => c.Span.S).ToList();
        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        /// <summary>Wraps Range, else the range the collection came from, else the selection.</summary>
        public ContentControl Add(WdContentControlType Type, object Range = null) =>
            new ContentControl(Range as Range ?? _within ?? _story.Doc.SelRange);
    }

    public partial class ContentControl
    {
        internal readonly Range Span;
        internal string Placeholder = "";

        internal ContentControl(Range at)
        {
            Span = new Range(at.Story, at.S, at.E);
            at.Story.Controls.Add(this);
        }

        public string Title { get; set; } = "";
        public string Tag { get; set; } = "";
        public WdContentControlAppearance Appearance { get; set; } = WdContentControlAppearance.wdContentControlBoundingBox;
        public bool LockContents { get; set; }
        public Range Range => Span.Duplicate;
        public void SetPlaceholderText(object BuildingBlock = null, Range Range = null, string Text = "") => Placeholder = Text ?? "";

        /// <summary>Removes the control; with DeleteContents its text goes too.</summary>
        public void Delete(bool DeleteContents = false)
        {
            if (DeleteContents) Span.Text = "";
            Span.Story.Controls.Remove(this);
        }
    }
}
