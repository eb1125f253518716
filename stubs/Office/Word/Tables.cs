// A plain stand-in for the Office host (Word's tables), which can't be had here.
// A table lives in its story's text: each cell is its content plus an end-of-cell mark '\a', and each
// row ends with a row mark '\a'. Cells carry width, shading, borders and alignment; rows a height.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public partial class Tables : IEnumerable
    {
        private readonly Story _story;
        private readonly List<Table> _list;
        internal Tables(Story story, IEnumerable<Table> list) { _story = story; _list = list.OrderBy(t => t.Span.S).ToList(); }
        public int Count => _list.Count;
        public IEnumerator GetEnumerator() => _list.GetEnumerator();

        /// <summary>Replaces the range with an empty table of NumRows x NumColumns, spread over the
        /// 468pt between the page margins.</summary>
        public Table Add(Range Range, int NumRows, int NumColumns) => new Table(Range, NumRows, NumColumns);
    }

    public partial class Table
    {
        internal readonly Range Span;
        internal readonly List<Row> RowList = new List<Row>();
        internal bool Live => Span.E > Span.S;
        internal IEnumerable<Cell> AllCells => RowList.SelectMany(r => r.Cells);

        internal Table(Range at, int rows, int cols)
        {
            // The table takes paragraphs of its own: text before it in the paragraph is split off.
            var story = at.Story;
            string split = at.S > 0 && !Story.IsMark(story.Chars[at.S - 1]) ? "\r" : "";
            int start = at.S + split.Length, p = start;
            // the story's final paragraph mark stays after the table, as in Word
            story.Replace(at.S, Math.Max(at.S, Math.Min(at.E, story.Length - 1)), split + new string('\a', rows * (cols + 1)));
            for (int r = 1; r <= rows; r++, p++)
            {
                var row = new Row(this);
                for (int c = 1; c <= cols; c++, p++) row.Cells.Add(new Cell(this, row, new Range(story, p, p + 1)) { Width = 468f / cols });
                RowList.Add(row);
            }
            Span = new Range(story, start, p);
            story.Tables.Add(this);
        }

        /// <summary>A table over text that holds its cells' marks already; its rows and cells are added after.</summary>
        internal Table(Range span)
        {
            Span = span;
            span.Story.Tables.Add(this);
        }

        public Rows Rows => new Rows(RowList.Count);
        public Columns Columns => new Columns(RowList.Count == 0 ? 0 : RowList.Max(r => r.Cells.Count));
        public Borders Borders { get; } = new Borders();

        public Cell Cell(int Row, int Column) =>
            Row >= 1 && Row <= RowList.Count && Column >= 1 && Column <= RowList[Row - 1].Cells.Count
                ? RowList[Row - 1].Cells[Column - 1]
                : throw WordError.Fail("The requested member of the collection does not exist.");
    }

    public partial class Rows
    {
        internal Rows(int count) { Count = count; }
        public int Count { get; }
    }

    public partial class Columns
    {
        internal Columns(int count) { Count = count; }
        public int Count { get; }
    }

    public partial class Row
    {
        internal const float AutoHeight = 18; // what the stand-in takes for a row left at automatic height (0)
        internal readonly Table TableObj;
        internal readonly List<Cell> Cells = new List<Cell>();
        internal Row(Table table) { TableObj = table; }
        public float Height { get; set; }
    }

    public partial class Cell
    {
        internal readonly Table TableObj;
        internal readonly Row RowObj;
        internal readonly Range Span;
        internal Cell(Table table, Row row, Range span) { TableObj = table; RowObj = row; Span = span; }

        public Range Range => Span.Duplicate;
        public Row Row => RowObj;
        public float Width { get; set; }
        public float Height { get => RowObj.Height; set => RowObj.Height = value; }
        public WdCellVerticalAlignment VerticalAlignment { get; set; } = WdCellVerticalAlignment.wdCellAlignVerticalTop;
        public Shading Shading { get; } = new Shading();
        public Borders Borders { get; } = new Borders();
    }

    public partial class Cells
    {
        private readonly List<Cell> _list;
        internal Cells(IEnumerable<Cell> cells) { _list = cells.ToList(); }
        public int Count => _list.Count;
        public Cell this[int Index] =>
            Index >= 1 && Index <= _list.Count ? _list[Index - 1] : throw WordError.Fail("The requested member of the collection does not exist.");
    }

    public partial class Shading
    {
        public WdColor BackgroundPatternColor { get; set; } = WdColor.wdColorAutomatic;
        public WdColor ForegroundPatternColor { get; set; } = WdColor.wdColorAutomatic;
    }

    /// <summary>The top, left, bottom and right borders of a table or cell, single 1/2pt lines to start with.</summary>
    public partial class Borders : IEnumerable
    {
        private readonly Dictionary<WdBorderType, Border> _borders = new[]
        {
            WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight
        }.ToDictionary(t => t, t => new Border());
        public Border this[WdBorderType Index] => _borders[Index];
        public IEnumerator GetEnumerator() => _borders.Values.GetEnumerator();
    }

    public partial class Border
    {
        public WdLineStyle LineStyle { get; set; } = WdLineStyle.wdLineStyleSingle;
        public WdLineWidth LineWidth { get; set; } = WdLineWidth.wdLineWidth050pt;
        public WdColor Color { get; set; } = WdColor.wdColorAutomatic;
        public bool Visible
        {
            get => LineStyle != WdLineStyle.wdLineStyleNone;
            set => LineStyle = !value ? WdLineStyle.wdLineStyleNone : Visible ? LineStyle : WdLineStyle.wdLineStyleSingle;
        }
    }
}
