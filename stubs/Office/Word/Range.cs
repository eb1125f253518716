// A plain stand-in for the Office host (Word's text: stories, ranges, fonts, paragraphs), which can't be had here.
// A story is the text of the body, a header/footer or a shape's text frame, ending in a paragraph mark "\r".
// Ranges are live Start/End positions in it that follow edits, as Word's do. A table cell ends with a
// one-position end-of-cell mark '\a' that Text shows as "\r\a"; an inline shape is one position shown as "/".
// Formatting is kept per character (paragraph formatting on the paragraph's mark). Nothing is laid out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    internal static class WordError
    {
        // Word's errors come as HRESULT 0x800A0000 + Word's error number.
        internal static COMException Fail(string message, int number = 5941) => new COMException(message, unchecked((int)0x800A0000) | number);
    }

    internal sealed class Story
    {
        internal readonly Document Doc;
        internal readonly StringBuilder Chars = new StringBuilder("\r");
        internal readonly List<Dictionary<string, object>> Fmt = new List<Dictionary<string, object>> { new Dictionary<string, object>() };
        internal readonly List<Shape> Shapes = new List<Shape>();
        internal readonly List<InlineShape> Inline = new List<InlineShape>();
        internal readonly List<ContentControl> Controls = new List<ContentControl>();
        internal readonly List<Table> Tables = new List<Table>();
        private readonly List<WeakReference<Range>> _live = new List<WeakReference<Range>>();

        internal Story(Document doc) { Doc = doc; }
        internal int Length => Chars.Length;
        internal string Slice(int s, int e) => Chars.ToString(s, e - s);
        internal static bool IsMark(char c) => c == '\r' || c == '\a';

        internal void Track(Range r)
        {
            if (_live.Count > 64) _live.RemoveAll(w => !w.TryGetTarget(out _));
            _live.Add(new WeakReference<Range>(r));
        }

        /// <summary>Replaces [s, e) with text. New characters take the formatting of the character before
        /// (or, at a paragraph start, of the one after); live ranges move as Word's do.</summary>
        internal void Replace(int s, int e, string text)
        {
            int src = s > 0 && !IsMark(Chars[s - 1]) ? s - 1 : Math.Min(e, Length - 1);
            var inherit = src >= 0 ? Fmt[src] : new Dictionary<string, object>();
            Chars.Remove(s, e - s).Insert(s, text);
            Fmt.RemoveRange(s, e - s);
            Fmt.InsertRange(s, text.Select(_ => new Dictionary<string, object>(inherit)));
            int n = text.Length, d = n - (e - s);
            int Move(int p) => p <= s ? p : p >= e ? p + d : s + n;
            foreach (var w in _live)
                if (w.TryGetTarget(out var r)) { r.S = Move(r.S); r.E = Move(r.E); }
            Doc.Saved = false;
        }

        /// <summary>The value all characters of [s, e) share, or null when they differ; a collapsed range
        /// reads the character before it.</summary>
        internal object GetFmt(int s, int e, string key, object dflt)
        {
            object At(int i) => i >= 0 && i < Length && Fmt[i].TryGetValue(key, out var v) ? v : dflt;
            if (e <= s) return At(s > 0 ? s - 1 : s);
            var values = Enumerable.Range(s, e - s).Select(At).Distinct().ToList();
            return values.Count == 1 ? values[0] : null;
        }

        internal void SetFmt(int s, int e, string key, object value)
        {
            for (int i = s; i < e; i++) Fmt[i][key] = value;
            Doc.Saved = false;
        }

        /// <summary>Positions of the paragraph marks of the paragraphs that [s, e) touches.</summary>
        internal List<int> Marks(int s, int e)
        {
            var marks = new List<int>();
            for (int p = s; ;)
            {
                int m = p;
                while (m < Length && !IsMark(Chars[m])) m++;
                marks.Add(Math.Min(m, Length - 1));
                p = m + 1;
                if (p >= e || p >= Length) return marks;
            }
        }

        internal static bool Hits(int s1, int e1, int s, int e) => s == e ? s1 <= s && s < e1 : s1 < e && s < e1;
    }

    public partial class Range
    {
        internal readonly Story Story;
        internal int S, E;

        internal Range(Story story, int start, int end)
        {
            Story = story;
            S = Clamp(start);
            E = Math.Max(S, Clamp(end));
            story.Track(this);
        }

        int Clamp(int p) => Math.Max(0, Math.Min(p, Story.Length));
        internal Document Doc => Story.Doc;

        public int Start => S;
        public int End => E;

        /// <summary>Setting the text replaces the range (a cell keeps its end-of-cell mark) and the
        /// range then covers the new text.</summary>
        public string Text
        {
            get => Story.Slice(S, E).Replace("\a", "\r\a");
            set
            {
                string text = (value ?? "").Replace("\r\a", "\r");
                int s = S, e = E > S && Story.Chars[E - 1] == '\a' ? E - 1 : E;
                Story.Replace(s, e, text);
                S = s;
                E = Math.Max(E, s + text.Length);
            }
        }

        public Range Duplicate => new Range(Story, S, E);
        public void SetRange(int Start, int End) { S = Clamp(Math.Min(Start, End)); E = Clamp(Math.Max(Start, End)); }

        /// <summary>wdCollapseStart (1) is the default, as in Word.</summary>
        public void Collapse(object Direction = null)
        {
            if (Direction != null && !(Direction is System.Reflection.Missing) && Convert.ToInt32(Direction) == (int)WdCollapseDirection.wdCollapseEnd) S = E;
            else E = S;
        }

        static int Units(object unit, object count)
        {
            if (unit != null && !(unit is System.Reflection.Missing) && Convert.ToInt32(unit) != (int)WdUnits.wdCharacter)
                throw new NotSupportedException("The Word stand-in moves ranges by characters only.");
            return count == null || count is System.Reflection.Missing ? 1 : Convert.ToInt32(count);
        }

        public int MoveStart(ref object Unit, ref object Count)
        {
            int old = S;
            S = Clamp(S + Units(Unit, Count));
            if (E < S) E = S;
            return S - old;
        }

        public int MoveEnd(ref object Unit, ref object Count)
        {
            int old = E;
            E = Clamp(E + Units(Unit, Count));
            if (S > E) S = E;
            return E - old;
        }

        /// <summary>Deletes the range, or the character after a collapsed range; returns how many went.</summary>
        public int Delete(object Unit = null, object Count = null)
        {
            int s = S, e = S == E ? Math.Min(S + 1, Story.Length) : E;
            Story.Replace(s, e, "");
            return e - s;
        }

        public void Select() => Doc.Select(this, null);

        public Font Font => new Font(this);
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);
        public WdColorIndex HighlightColorIndex
        {
            get => (WdColorIndex)(Story.GetFmt(S, E, "Highlight", WdColorIndex.wdAuto) ?? Font.Undefined);
            set => Story.SetFmt(S, E, "Highlight", value);
        }

        public Characters Characters => new Characters(this);
        public Words Words => new Words(this);
        public Tables Tables => new Tables(Story, Story.Tables.Where(t => t.Live && Story.Hits(t.Span.S, t.Span.E, S, E)));
        public InlineShapes InlineShapes => new InlineShapes(Story, this);
        public ContentControls ContentControls => new ContentControls(Story, this);

        // ---------- Information (no layout: a page ends at each manual page break '\f'; a table starts
        // at the page's top-left margin and its cells follow by width and row height) ----------
        public InformationAccessor Information => new InformationAccessor(this);
        public dynamic get_Information(WdInformation Type)
        {
            const float margin = 72;
            var cell = Story.Tables.Where(t => t.Live).SelectMany(t => t.AllCells).FirstOrDefault(c => Story.Hits(c.Span.S, c.Span.E, S, S));
            switch (Type)
            {
                case WdInformation.wdActiveEndPageNumber:
                    return Story == Doc.Body ? 1 + Story.Slice(0, E).Count(ch => ch == '\f') : 1;
                case WdInformation.wdHorizontalPositionRelativeToPage:
                    return cell == null ? margin : margin + cell.RowObj.Cells.TakeWhile(c => c != cell).Sum(c => c.Width);
                case WdInformation.wdVerticalPositionRelativeToPage:
                    return cell == null ? margin : margin + cell.TableObj.RowList.TakeWhile(r => r != cell.RowObj).Sum(r => r.Height > 0 ? r.Height : Row.AutoHeight);
                default:
                    throw new NotSupportedException("The Word stand-in does not answer Information(" + Type + ").");
            }
        }
    }

    /// <summary>Range.Information[...]: Word's parameterized property.</summary>
    public partial class InformationAccessor
    {
        private readonly Range _r;
        internal InformationAccessor(Range r) { _r = r; }
        public dynamic this[WdInformation Type] => _r.get_Information(Type);
    }

    public partial class Font
    {
        internal const int Undefined = 9999999; // WdConstants.wdUndefined: the characters differ
        private readonly Range _r;
        internal Font(Range r) { _r = r; }
        object Get(string key, object dflt) => _r.Story.GetFmt(_r.S, _r.E, key, dflt);
        void Set(string key, object value) => _r.Story.SetFmt(_r.S, _r.E, key, value);

        public string Name { get => (string)Get("Name", "Calibri") ?? ""; set => Set("Name", value); }
        public float Size { get => (float)(Get("Size", 11f) ?? (float)Undefined); set => Set("Size", value); }
        public int Bold { get => (int)(Get("Bold", 0) ?? Undefined); set => Set("Bold", value); }
        public int Italic { get => (int)(Get("Italic", 0) ?? Undefined); set => Set("Italic", value); }
        public WdColor Color { get => (WdColor)(Get("Color", WdColor.wdColorAutomatic) ?? (WdColor)Undefined); set => Set("Color", value); }
        public ColorFormat TextColor => new ColorFormat((int)Color, Microsoft.Office.Core.MsoColorType.msoColorTypeRGB) { Written = v => Color = (WdColor)v };
        public WdUnderline Underline { get => (WdUnderline)(Get("Underline", WdUnderline.wdUnderlineNone) ?? (WdUnderline)Undefined); set => Set("Underline", value); }
    }

    /// <summary>Paragraph formatting lives on each paragraph's mark.</summary>
    public partial class ParagraphFormat
    {
        private readonly Range _r;
        internal ParagraphFormat(Range r) { _r = r; }
        object Get(string key, object dflt)
        {
            var values = _r.Story.Marks(_r.S, _r.E).Select(m => _r.Story.GetFmt(m, m + 1, key, dflt)).Distinct().ToList();
            return values.Count == 1 ? values[0] : null;
        }
        void Set(string key, object value) { foreach (int m in _r.Story.Marks(_r.S, _r.E)) _r.Story.SetFmt(m, m + 1, key, value); }

        public WdParagraphAlignment Alignment
        {
            get => (WdParagraphAlignment)(Get("Alignment", WdParagraphAlignment.wdAlignParagraphLeft) ?? (WdParagraphAlignment)Font.Undefined);
            set => Set("Alignment", value);
        }
        public float SpaceBefore { get => (float)(Get("SpaceBefore", 0f) ?? (float)Font.Undefined); set => Set("SpaceBefore", value); }
        public float SpaceAfter { get => (float)(Get("SpaceAfter", 0f) ?? (float)Font.Undefined); set => Set("SpaceAfter", value); }
    }

    public partial class Characters
    {
        private readonly Range _r;
        internal Characters(Range r) { _r = r; }
        public int Count => _r.E - _r.S;
    }

    /// <summary>Word's words: a run of letters or digits with its trailing spaces, a punctuation mark
    /// with its trailing spaces, or a paragraph, cell or page mark.</summary>
    public partial class Words
    {
        static readonly Regex Word = new Regex(@"[\r\a\f]|\w+[ \u00A0]*|[^\w\s][ \u00A0]*|\s+");
        private readonly Range _r;
        private readonly List<Match> _words;
        internal Words(Range r) { _r = r; _words = Word.Matches(r.Story.Slice(r.S, r.E)).Cast<Match>().ToList(); }
        public int Count => _words.Count;
        public Range this[int Index]
        {
            get
            {
                if (Index < 1 || Index > _words.Count) throw WordError.Fail("The requested member of the collection does not exist.");
                var m = _words[Index - 1];
                return new Range(_r.Story, _r.S + m.Index, _r.S + m.Index + m.Length);
            }
        }
    }
}
