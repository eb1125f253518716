// What the Word library form needs of the stand-in: closing and activating documents, a range's content as it
// is (FormattedText), and the stand-in's own file of a document, which SaveAs2 writes and InsertFile reads: the
// body's text in runs of one formatting, with its tables and content controls, as XML (Range.ToXml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        internal Application App;

        /// <summary>Closes the document; the last one still open becomes the active one.</summary>
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            App?.Documents.Remove(this);
        }

        public void Activate()
        {
            if (App != null) App.Active = this;
        }
    }

    public partial class Documents
    {
        internal void Remove(Document doc)
        {
            _list.Remove(doc);
            if (_app.Active == doc) _app.Active = _list.Count > 0 ? _list[_list.Count - 1] : null;
        }
    }

    public partial class Range
    {
        /// <summary>The range with its formatting, tables and content controls; setting it puts a copy of another
        /// range's in place of this one.</summary>
        public Range FormattedText
        {
            get => Duplicate;
            set => FromXml(value.ToXml());
        }

        /// <summary>Inserts the content of a file the stand-in saved (its paragraphs, each with its mark, tables and
        /// content controls) in place of the range. A missing file throws, as in Word.</summary>
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null)
        {
            if (!File.Exists(FileName)) throw WordError.Fail("This file could not be found.", 5174);
            FromXml(XElement.Load(FileName));
        }

        /// <summary>The range's content as the stand-in keeps it: its text in runs of one formatting, and the
        /// tables and content controls inside it, at positions from its start.</summary>
        internal XElement ToXml()
        {
            var x = new XElement("content");
            for (int i = S, j; i < E; i = j)
            {
                for (j = i + 1; j < E && Story.Fmt[j].Count == Story.Fmt[i].Count && !Story.Fmt[j].Except(Story.Fmt[i]).Any(); j++) { }
                x.Add(new XElement("run", new XAttribute("text", Uri.EscapeDataString(Story.Slice(i, j))),
                    Story.Fmt[i].Select(f => new XAttribute(f.Key, f.Value.GetType().FullName + ":" + Convert.ToString(f.Value, CultureInfo.InvariantCulture)))));
            }
            XAttribute[] At(Range r) => new[] { new XAttribute("start", r.S - S), new XAttribute("end", r.E - S) };
            XElement Borders(Borders b) => new XElement("borders", b.Cast<Border>().Select(o => Props("border", o)));
            foreach (var t in Story.Tables.Where(t => t.Live && t.Span.S >= S && t.Span.E <= E))
                x.Add(new XElement("table", At(t.Span), Borders(t.Borders), t.RowList.Select(r => new XElement("row",
                    r.Cells.Select(c => Props("cell", c, At(c.Span), Props("shading", c.Shading), Borders(c.Borders)))))));
            foreach (var c in Story.Controls.Where(c => c.Span.S >= S && c.Span.E <= E))
                x.Add(Props("control", c, At(c.Span), new XAttribute("placeholder", c.Placeholder)));
            return x;
        }

        /// <summary>Puts content that ToXml gave in place of the range, which then covers it; the story keeps
        /// its final paragraph mark.</summary>
        internal void FromXml(XElement x)
        {
            var runs = x.Elements("run").Select(r => (text: Uri.UnescapeDataString((string)r.Attribute("text")),
                fmt: r.Attributes().Where(a => a.Name != "text").ToDictionary(a => a.Name.LocalName, a => Parse(Type.GetType(a.Value.Split(':')[0]), a.Value.Substring(a.Value.IndexOf(':') + 1))))).ToList();
            string text = string.Concat(runs.Select(r => r.text));
            int s = S;
            Story.Replace(s, E == Story.Length && !text.EndsWith("\r") ? E - 1 : E, text);
            int p = s;
            foreach (var r in runs)
                foreach (char _ in r.text) Story.Fmt[p++] = new Dictionary<string, object>(r.fmt);
            Range At(XElement e) => new Range(Story, s + (int)e.Attribute("start"), s + (int)e.Attribute("end"));
            void Borders(Borders b, XElement e) { foreach (var (o, v) in b.Cast<Border>().Zip(e.Element("borders").Elements(), (o, v) => (o, v))) SetProps(o, v); }
            foreach (var t in x.Elements("table"))
            {
                var table = new Table(At(t));
                Borders(table.Borders, t);
                foreach (var r in t.Elements("row"))
                {
                    var row = new Row(table);
                    table.RowList.Add(row);
                    foreach (var c in r.Elements("cell"))
                    {
                        var cell = new Cell(table, row, At(c));
                        row.Cells.Add(cell);
                        SetProps(cell, c);
                        SetProps(cell.Shading, c.Element("shading"));
                        Borders(cell.Borders, c);
                    }
                }
            }
            foreach (var c in x.Elements("control")) SetProps(new ContentControl(At(c)) { Placeholder = (string)c.Attribute("placeholder") }, c);
            S = s;
            E = s + text.Length;
        }

        static IEnumerable<PropertyInfo> Settable(object o) => o.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0);
        static XElement Props(string name, object o, params object[] more) =>
            new XElement(name, Settable(o).Select(p => new XAttribute(p.Name, Convert.ToString(p.GetValue(o), CultureInfo.InvariantCulture))), more);
        static void SetProps(object o, XElement x) { foreach (var p in Settable(o)) p.SetValue(o, Parse(p.PropertyType, (string)x.Attribute(p.Name))); }
        static object Parse(Type t, string v) => t.IsEnum ? Enum.Parse(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }
}
