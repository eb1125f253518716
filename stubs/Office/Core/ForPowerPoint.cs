// A plain stand-in for the Office host's shared objects as PowerPoint uses them, which can't be had here.
// A text frame's own TextRange2 holds the text and one format record per character; a sub-range
// (Characters[start, length]) reads and writes the formats of its characters in that record.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public partial class TextFrame2
    {
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;
        public MsoVerticalAnchor VerticalAnchor { get; set; } = MsoVerticalAnchor.msoAnchorTop;

        internal void CopyFrom(TextFrame2 other)
        {
            MarginLeft = other.MarginLeft; MarginRight = other.MarginRight; MarginTop = other.MarginTop; MarginBottom = other.MarginBottom;
            VerticalAnchor = other.VerticalAnchor; WordWrap = other.WordWrap;
            TextRange.Text = other.TextRange.Text;
            TextRange.Formats.Clear();
            TextRange.Formats.AddRange(other.TextRange.Formats.Select(f => new Dictionary<string, object>(f)));
        }
    }

    public partial class TextRange2
    {
        // A sub-range knows the frame's own range (its root), its 1-based start there and its length (-1: to the end).
        private TextRange2 _root;
        private List<Dictionary<string, object>> _formats;
        internal int From = 1;
        private int _len = -1;
        internal TextRange2 Root => _root ?? this;
        internal int Count0 => Math.Max(0, Math.Min(_len < 0 ? int.MaxValue : _len, Root.Text.Length - (From - 1)));

        /// <summary>One format record per character of the root's text (kept as long as the text).</summary>
        internal List<Dictionary<string, object>> Formats
        {
            get
            {
                var r = Root;
                if (r._formats == null) r._formats = new List<Dictionary<string, object>>();
                var f = r._formats;
                while (f.Count < r.Text.Length) f.Add(f.Count > 0 ? new Dictionary<string, object>(f[f.Count - 1]) : new Dictionary<string, object>());
                if (f.Count > r.Text.Length) f.RemoveRange(r.Text.Length, f.Count - r.Text.Length);
                return f;
            }
        }

        /// <summary>The characters Start..Start+Length-1 of this range (Length -1: to the end).</summary>
        internal TextRange2 Span(int start, int length)
        {
            var s = new TextRange2 { _root = Root, From = From + start - 1, _len = length };
            s.Text = s.Value;
            s.Font.Range = s;
            return s;
        }

        /// <summary>The range's characters; setting replaces them, the new ones taking the first replaced character's format.</summary>
        internal string Value
        {
            get => From - 1 > Root.Text.Length ? "" : Root.Text.Substring(From - 1, Count0);
            set
            {
                var f = Formats; var r = Root;
                int at = Math.Min(From - 1, r.Text.Length), n = Count0;
                var like = f.Count == 0 ? new Dictionary<string, object>() : f[Math.Min(n > 0 ? at : Math.Max(at - 1, 0), f.Count - 1)];
                f.RemoveRange(at, n);
                f.InsertRange(at, value.Select(_ => new Dictionary<string, object>(like)));
                r.Text = r.Text.Substring(0, at) + value + r.Text.Substring(at + n);
                _len = value.Length;
                if (_root != null) Text = value;
            }
        }

        internal object GetFmt(string key, object dflt)
        {
            var f = Formats;
            if (f.Count == 0) return dflt;
            int i = Math.Max(0, Math.Min(From - 1, f.Count - 1));
            return f[i].TryGetValue(key, out var v) ? v : dflt;
        }

        internal void SetFmt(string key, object value)
        {
            var f = Formats;
            for (int i = From - 1; i < From - 1 + Count0; i++) f[i][key] = value;
        }

        /// <summary>The runs (characters with equal formats), as (start, length) within this range.</summary>
        internal List<(int start, int len)> Runs()
        {
            var f = Formats; var parts = new List<(int, int)>();
            for (int i = 0; i < Count0; i++)
                if (i == 0 || !Same(f[From - 1 + i], f[From - 2 + i])) parts.Add((i + 1, 1));
                else parts[parts.Count - 1] = (parts[parts.Count - 1].Item1, parts[parts.Count - 1].Item2 + 1);
            return parts;
        }

        /// <summary>The paragraphs, each with its closing "\r", as (start, length) within this range.</summary>
        internal List<(int start, int len)> Paragraphs()
        {
            string v = Value; var parts = new List<(int, int)>(); int begin = 0;
            for (int i = 0; i < v.Length; i++) if (v[i] == '\r') { parts.Add((begin + 1, i - begin + 1)); begin = i + 1; }
            if (begin < v.Length || v.Length == 0) parts.Add((begin + 1, v.Length - begin));
            return parts;
        }

        /// <summary>The whole paragraphs (with their closing "\r") that this range touches.</summary>
        internal TextRange2 WholeParagraphs()
        {
            string t = Root.Text; int s = Math.Min(From - 1, t.Length), last = Math.Max(s, s + Count0 - 1);
            int begin = s == 0 ? 0 : t.LastIndexOf('\r', s - 1) + 1, end = t.IndexOf('\r', last);
            return Root.Span(begin + 1, (end < 0 ? t.Length : end + 1) - begin);
        }

        static bool Same(Dictionary<string, object> a, Dictionary<string, object> b) =>
            a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && Equals(kv.Value, v));

        /// <summary>Characters[Start, Length] is this range's indexer.</summary>
        public TextRange2 Characters => this;
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public TextRange2 this[int Start, int Length] => Span(Start, Length);
        public ParagraphFormat2 ParagraphFormat => new ParagraphFormat2(this);
    }

    /// <summary>Font2 of a sub-range (Characters[start, length]) keeps its underline in the characters;
    /// Name, Size, Bold and Fill stay the Font2's own (Core/Text.cs).</summary>
    public partial class Font2
    {
        internal TextRange2 Range;
        private MsoTextUnderlineType _underline;
        public MsoTextUnderlineType UnderlineStyle
        {
            get => Range == null ? _underline : (MsoTextUnderlineType)Range.GetFmt("UnderlineStyle", MsoTextUnderlineType.msoNoUnderline);
            set { if (Range == null) _underline = value; else Range.SetFmt("UnderlineStyle", value); }
        }
        /// <summary>One colour object shared by the characters (made when first asked for).</summary>
        public ColorFormat UnderlineColor
        {
            get
            {
                if (Range?.GetFmt("UnderlineColor", null) is ColorFormat c) return c;
                c = new ColorFormat();
                Range?.SetFmt("UnderlineColor", c);
                return c;
            }
        }
    }

    public partial class ParagraphFormat2
    {
        private readonly TextRange2 _r;
        internal ParagraphFormat2(TextRange2 r) { _r = r; }
        public MsoParagraphAlignment Alignment { get => (MsoParagraphAlignment)(int)_r.GetFmt("Alignment", 1); set => _r.SetFmt("Alignment", (int)value); }
    }

    public partial class GlowFormat { public float Radius { get; set; } }
    public partial class SoftEdgeFormat { public float Radius { get; set; } }
    public partial class ReflectionFormat { public MsoReflectionType Type { get; set; } = MsoReflectionType.msoReflectionTypeNone; }
}
