using System.Collections.Generic;
using System.Drawing;
using ValleRel.Classes.Brand;

namespace ValleRel.Classes.Tables
{
    /// <summary>
    /// Groups header, body and footer styling with body column overrides; a new instance already
    /// holds non-null blocks and an empty override list.
    /// </summary>
    public class TableFormatSettings
    {
        public bool IsSet { get; set; }

        // Optional friendly name for UI
        public string Name { get; set; }

        /// <summary>
        /// Each block starts as an empty instance, so callers can set nested members without null
        /// checks.
        /// </summary>
        public RowBlockFormat Header { get; set; } = new RowBlockFormat();
        public RowBlockFormat Body { get; set; } = new RowBlockFormat();
        public RowBlockFormat Footer { get; set; } = new RowBlockFormat();

        // Per-column overrides for BODY rows only
        public List<BodyColumnFormat> BodyColumnFormats { get; set; } = new List<BodyColumnFormat>();
    }

    public class RowBlockFormat
    {
        public bool IsSet { get; set; }

        // Fill for cell interiors in this block (header/footer/body)
        public Color? FillColor { get; set; }

        // Font
        public FontFormat Font { get; set; } = new FontFormat();

        // Borders
        public BorderSet Borders { get; set; } = new BorderSet();

        // Uniform number format for all cells in this block
        public string UniformNumberFormat { get; set; }

        // OPTIONAL: allow overriding number format per column inside this block
        public Dictionary<int, string> ColumnNumberFormats { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Nullable like FillColor, so null means no font colour was chosen for this block.
        /// </summary>
        public Color? FontColor { get; set; }
    }


    public class BorderSet
    {
        public bool IsSet { get; set; }

        public LineFormat Top { get; set; } = new LineFormat();
        public LineFormat Bottom { get; set; } = new LineFormat();
        public LineFormat Left { get; set; } = new LineFormat();
        public LineFormat Right { get; set; } = new LineFormat();
        /// <summary>
        /// Inside lines sit between cells within the block, not on its outer edge.
        /// </summary>
        public LineFormat InsideH { get; set; } = new LineFormat();
        public LineFormat InsideV { get; set; } = new LineFormat();
    }

    /// <summary>
    /// One entry holds a number format for a single body column, picked by ColumnIndex.
    /// </summary>
    public class BodyColumnFormat
    {
        // Column index inside the table body
        public int ColumnIndex { get; set; }

        // Number format to apply to the whole column of the BODY
        public string NumberFormat { get; set; }
    }
}
