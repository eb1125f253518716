/*
 * Excel chart-label utilities for the add-in. There are two modeless palettes, each kept as a
 * single reused instance, and two one-shot commands: one resets label text to automatic and one
 * superscripts certain characters in labels. Every command reads the active chart from the
 * add-in's Application, and it shows a message box and returns when no chart is active. The mover
 * palette turns arrow keys into calls to NudgeSelectedChartObject, which picks a branch by the COM
 * type of the current Selection and shifts Top/Left; its buttons call AlignSelectedChartObject
 * with an anchor name. The points form passes its checkbox choices and an X value to
 * ApplyLabelPoints, which picks point indices per series and labels those points.
 */
using Microsoft.Office.Interop.Excel;
using ValleRel;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Action = System.Action;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;



namespace ValleRel.Classes.Charting
{
    using Size = System.Drawing.Size;

    internal static class LabelTools
    {
        /// <summary>
        /// The single mover palette; it is recreated only when it does not exist yet or has been
        /// disposed, which happens when a shown form is closed.
        /// </summary>
        private static ChartLabelMoverForm _moverForm;

        /// <summary>
        /// The single label-points form, handled the same way as the mover palette.
        /// </summary>
        private static LabelPointsForm _pointsForm;

        /// <summary>
        /// Multiplier for every nudge step; arrow keys pass deltas of -1, 0 or 1, so each key press
        /// shifts Top or Left by this many units.
        /// </summary>
        private const double MoveIncrement = 1;

        /// <summary>
        /// Opens the mover palette modelessly, or brings the existing one forward so repeated calls
        /// never stack duplicate windows.
        /// </summary>
        public static void KeyboardControlChartLabels()
        {
            if (_moverForm == null || _moverForm.IsDisposed)
                _moverForm = new ChartLabelMoverForm();

            _moverForm.Show();
            _moverForm.BringToFront();
        }

        /// <summary>
        /// Switches each series' label collection back to AutoText so labels show linked values
        /// again; a series whose DataLabels call throws is skipped by the empty catch.
        /// </summary>
        public static void ResetLabels()
        {
            var chart = Globals.ThisAddIn.Application.ActiveChart;
            if (chart == null) { MessageBox.Show("Please select a chart first."); return; }

            foreach (Series series in chart.SeriesCollection())
            {
                try
                {
                    dynamic dls = series.DataLabels();
                    if (dls != null)                                    // quick null check
                        dls.AutoText = true;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dls);
                }
                catch { /* skip series w/out labels */ }
                finally
                {
                    // The series wrapper is released in finally, so it is freed whether or not the
                    // label access threw.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(series);
                }
            }
        }

        /// <summary>
        /// Walks every point of every series and superscripts single label characters: lowercase
        /// a–w and parentheses. For example "12.5a" gets only its fifth character superscripted,
        /// "(b)" all three, while "x" and "A" stay unchanged.
        /// </summary>
        public static void SuperscriptFootnotes()
        {
            Chart activeChart = Globals.ThisAddIn.Application.ActiveChart;
            if (activeChart == null)
            {
                MessageBox.Show("Please select a chart first.");
                return;
            }

            foreach (dynamic series in activeChart.SeriesCollection())
            {
                dynamic serCOM = (Series)series;
                foreach (dynamic point in serCOM.Points())
                {
                    dynamic pointCOM = (Microsoft.Office.Interop.Excel.Point)point;
                    // Some series might not have a DataLabel object until it is shown at least once,
                    // so this may be null if labels are off or haven't been formatted yet.
                    DataLabel lbl = null;
                    try
                    {
                        lbl = (DataLabel)pointCOM.DataLabel;  // will throw if not retrievable
                    }
                    catch
                    {
                        // could be null if the label doesn't exist yet
                    }

                    if (lbl != null)
                    {
                        // lbl is an object representing one data label
                        string text = lbl.Text;
                        if (!string.IsNullOrEmpty(text))
                        {
                            // Excel's Characters range is 1-based, so i runs from 1 and the C#
                            // string is read at i - 1.
                            for (int i = 1; i <= text.Length; i++)
                            {
                                char c = text[i - 1];
                                // && binds tighter than ||, so this reads as (lowercase in a–w) or
                                // '(' or ')'; parentheses pass regardless of the letter test.
                                if (char.IsLower(c) && c >= 'a' && c <= 'w' || c=='(' || c==')') // naive check for letters a-w
                                {
                                    // Set Superscript on just this character in the label
                                    Characters singleChar = lbl.Characters[i, 1];
                                    // Characters[i, 1] is a one-character range starting at
                                    // position i, so only that character's font changes.
                                    singleChar.Font.Superscript = true;
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(singleChar);
                                }
                            }
                        }
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(lbl);
                    }
                    // Each point wrapper from the enumeration is released before moving on,
                    // whether or not it had a label.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(point);
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(series);
            }
        }

        /// <summary>
        /// Shows the label-points form using the same single-instance pattern as
        /// KeyboardControlChartLabels.
        /// </summary>
        public static void LabelPoints()
        {
            if (_pointsForm == null || _pointsForm.IsDisposed)
                _pointsForm = new LabelPointsForm();

            _pointsForm.Show();
            _pointsForm.BringToFront();
        }

        /// <summary>
        /// Moves the selected chart element by one step. The Selection is checked against specific
        /// types first, then against collections, and finally it falls back to dynamic Top/Left
        /// access; the first matching branch returns. For example, Up arrives as dTop = -1, dLeft =
        /// 0, so a selected legend's Top drops by 1.
        /// </summary>
        private static void NudgeSelectedChartObject(int dTop, int dLeft)
        {
            var app = Globals.ThisAddIn.Application;
            if (app.ActiveChart == null) { MessageBox.Show("Please select a chart."); return; }

            // The selection is late-bound; each `is` test checks it against an Excel interop
            // interface.
            dynamic sel = app.Selection;  // could be Shape, DataLabel, Legend, etc.

            if (sel == null)
            {
                MessageBox.Show("Nothing selected.");
                return;
            }

            // ---- 1. DataLabel (single) ----
            if (sel is DataLabel dLab)
            {
                Move(dLab, dTop, dLeft);
                return;
            }

            // ---- 2. Legend ----
            if (sel is Legend lgd)
            {
                Move(lgd, dTop, dLeft);
                return;
            }

            // ---- 3. Axis title, chart title, etc. are also Shape-backed ----
            if (sel is AxisTitle atitle)
            {
                Move(atitle, dTop, dLeft);
                return;
            }
            if (sel is ChartTitle ctitle)
            {
                Move(ctitle, dTop, dLeft);
                return;
            }
            if (sel is PlotArea pa)
            {
                Move(pa, dTop, dLeft);
                return;
            }

            // ---- 4. DataLabels collection (many labels) ----
            if (sel is DataLabels coll)
            {
                // A whole label collection is moved one label at a time, and each label's wrapper
                // is released after its move.
                foreach (DataLabel d in coll)
                {
                    Move(d, dTop, dLeft);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(d);
                }
                return;
            }

            // ---- 5. Generic ShapeRange (covers legend in some versions) ----
            if (sel is ShapeRange sr)
            {
                // Each shape in the range is moved the same way and then released.
                foreach (Microsoft.Office.Interop.Excel.Shape s in sr)
                {
                    Move(s, dTop, dLeft);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(s);
                }
                return;
            }

            // ---- 6. Fallback: dynamic pixel math on Top / Left ----
            if (TryNudgeDynamic(sel, dTop, dLeft))
                return;

            // Reached only when no typed branch matched and the dynamic Top/Left update threw.
            MessageBox.Show("The selected object cannot be moved with arrow keys.");
        }

        /// <summary>
        /// Reads Top and Left as doubles, adds delta × MoveIncrement and writes them back, so Top
        /// 50 with dT = -1 becomes 49. Unlike TryNudgeDynamic, it lets COM exceptions propagate to
        /// the caller.
        /// </summary>
        private static void Move(dynamic o, int dT, int dL)
        {
            o.Top = (double)o.Top + dT * MoveIncrement;
            o.Left = (double)o.Left + dL * MoveIncrement;
        }


        /// <summary>
        /// Tries to move any COM object that exposes Top / Left double properties.
        /// </summary>
        private static bool TryNudgeDynamic(dynamic o, int dT, int dL)
        {
            try
            {
                o.Top = (double)o.Top + dT * MoveIncrement;
                o.Left = (double)o.Left + dL * MoveIncrement;
                // true is returned only after both setters succeed; a missing or read-only
                // property throws into the catch, and false makes the caller show its message.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Places the selection against the chart using one of four anchor names supplied by the
        /// palette buttons; any other name matches no case, so nothing moves. Any exception during
        /// alignment is caught and reported once; with a label collection, labels handled before
        /// the failure keep their new positions.
        /// </summary>
        private static void AlignSelectedChartObject(string anchor)
        {
            /* 1. basic checks ----------------------------------------------------------------*/
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            var cht = app.ActiveChart;

            if (cht == null)
            {
                MessageBox.Show("Select a chart first.");
                return;
            }

            dynamic sel = app.Selection;
            if (sel == null)
            {
                MessageBox.Show("Nothing selected.");
                return;
            }


            try
            {
                /* -------- DataLabels ----------------------------------------------*/
                if (sel is DataLabels lbls)
                {
                    foreach (DataLabel l in lbls)
                    {
                        // Each label in the collection is aligned on its own, so labels of
                        // different sizes each get their own centred position.
                        AlignDynamic(l, cht);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(l);
                    }
                }

                /* -------- ShapeRange (covers most other chart objects) --------*/
                else if (sel is ShapeRange sr)
                {
                    foreach (Shape s in sr)
                    {
                        AlignDynamic(s, cht);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(s);
                    }
                }

                /* -------- Single dynamic object (ChartTitle, AxisTitle, Shape …) */
                else
                {
                    // Any other selection is handed over as-is; if it lacks Width, Height, Top or
                    // Left, the exception reaches the catch below.
                    AlignDynamic(sel, cht);
                }
            }
            catch
            {
                MessageBox.Show("Selected object cannot be aligned by this tool.");
            }


            void AlignDynamic(dynamic d, Chart c)
            {
                // Middle anchors are centred on the plot area, offset by its Left/Top; edge anchors
                // are flush to the chart area's edges.
                // Example: plot Left 20, plot width 400 and element width 100 gives Left = 170.
                var pa = c.PlotArea;
                var ca = c.ChartArea;
                // The element's size is read before any position is written, so centring uses the
                // element's current width and height.
                double w = d.Width;
                double h = d.Height;
                switch (anchor)
                {
                    case "TopMiddle": d.Top = 0; d.Left = pa.Left + (pa.Width - w) / 2; break;
                    // Example: chart area height 300 and element height 20 give Top = 280, flush
                    // to the bottom edge.
                    case "BottomMiddle": d.Top = ca.Height - h; d.Left = pa.Left + (pa.Width - w) / 2; break;
                    // Example: plot Top 30, plot height 200 and element height 40 give Top = 30 +
                    // 80 = 110.
                    case "MiddleLeft": d.Top = pa.Top + (pa.Height - h) / 2; d.Left = 0; break;
                    // Example: chart area width 500 and element width 100 give Left = 400, flush
                    // to the right edge.
                    case "MiddleRight": d.Top = pa.Top + (pa.Height - h) / 2; d.Left = ca.Width - w; break;
                }
            }
        }

        /// <summary>
        /// Adds data labels to chosen points in every series of a line, column or bar chart: the
        /// first and last points, the highest and lowest Y values, and every point whose X value
        /// matches xValue. Each flag is independent, and a point picked by several criteria is
        /// simply labelled again.
        /// </summary>
        private static void ApplyLabelPoints(bool first, bool last, bool max, bool min, string xValue)
        {
            Chart ch = Globals.ThisAddIn.Application.ActiveChart;
            if (ch == null) { MessageBox.Show("Select a chart first."); return; }

            /* allowed chart types */
            if (!new[]{
        XlChartType.xlLine, XlChartType.xlLineMarkers, XlChartType.xlLineStacked,
        XlChartType.xlLineStacked100, XlChartType.xlLineMarkersStacked,
        XlChartType.xlLineMarkersStacked100, XlChartType.xlColumnClustered,
        XlChartType.xlColumnStacked, XlChartType.xlBarClustered,
        XlChartType.xlBarStacked
    }.Contains(ch.ChartType))
            {
                MessageBox.Show("This tool works only with line or column/bar charts.");
                return;
            }

            foreach (Series ser in ch.SeriesCollection())
            {
                // The point count bounds the Label helper, whose indices are 1-based like
                // Points(idx).
                int ptCount = ser.Points().Count;

                /* ---------- helper local functions ---------- */
                void Label(int idx)
                {
                    // Out-of-range indices are ignored; for example, with 5 points idx 0 or 6
                    // returns at once.
                    if (idx < 1 || idx > ptCount) return;

                    try
                    {
                        dynamic p = ser.Points(idx);   // late-bound to avoid PIA issues

                        // On an exception the catch turns the label on through HasDataLabel
                        // instead.
                        try { p.ApplyDataLabels(); }     // adds default label
                        catch { p.HasDataLabel = true; } // fallback path

                        try
                        {
                            p.DataLabel.AutoText = true; // dynamic label text
                        }
                        catch { }                            // ignore if property unsupported

                        System.Runtime.InteropServices.Marshal.ReleaseComObject(p);
                    }
                    catch
                    {
                        /* ignore this point; cannot retrieve COM object */
                    }
                }


                // An empty series has no first, last, min or max point, so it is released and
                // skipped before any index is computed.
                if (ptCount == 0)    // empty series → just free and skip
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(ser);
                    continue;
                }

                /* ---------- normal path when ptCount > 0 ---------- */
                int firstIdx = 1,
                    lastIdx = ptCount;

                /* min/max by Y */
                int maxIdx = 1,
                    minIdx = 1;
                // Starting at the opposite extremes lets the first numeric value set both; if no
                // value parses, both indices stay 1 and point 1 is labelled.
                double maxVal = double.MinValue,
                       minVal = double.MaxValue;

                // ser.Values comes back as a COM array whose lower bound may not be 0, so i - lb +
                // 1 turns an array position into a 1-based point index; for example lb = 1, i = 3
                // gives 3, and lb = 0, i = 2 also gives 3.
                var yArr = ser.Values as Array;
                if (yArr != null)
                {
                    int lb = yArr.GetLowerBound(0), ub = yArr.GetUpperBound(0);
                    for (int i = lb; i <= ub; i++)
                    {
                        object o = yArr.GetValue(i);
                        if (o == null) continue;

                        // Values are parsed from their string form, so blanks and text are
                        // skipped. The strict > and < keep the earliest point on ties: values 4,
                        // 7, 7 give maxIdx 2.
                        if (double.TryParse(o.ToString(), out double v))
                        {
                            if (v > maxVal) { maxVal = v; maxIdx = i - lb + 1; }
                            if (v < minVal) { minVal = v; minIdx = i - lb + 1; }
                        }
                    }
                }

                /* X-value matches */
                int[] xHits = Array.Empty<int>();
                // X matching runs only for a non-blank target; otherwise xHits stays empty and the
                // loop below does nothing.
                if (!string.IsNullOrWhiteSpace(xValue))
                {
                    var xArr = ser.XValues as Array;
                    if (xArr != null)
                    {
                        int lb = xArr.GetLowerBound(0), ub = xArr.GetUpperBound(0);

                        // Every matching position is kept, so repeated X values all get labelled,
                        // each converted to a 1-based index like the Y scan.
                        xHits = Enumerable.Range(lb, ub - lb + 1)
                                          .Where(i => IsXMatch(xArr.GetValue(i), xValue))
                                          .Select(i => i - lb + 1)
                                          .ToArray();
                    }
                }

                // The indices are labelled only after all of them have been computed, so adding
                // labels cannot disturb the Values/XValues scan.
                if (first) Label(firstIdx);
                if (last) Label(lastIdx);
                if (max) Label(maxIdx);
                if (min) Label(minIdx);
                foreach (int idx in xHits) Label(idx);

                // The series is released after its points are labelled.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ser);
            }
        }

        /*----------------------------------------------------------------------
         * helper: compare X values robustly (numeric or date).
         * Return TRUE when they are “equal enough”.
         *----------------------------------------------------------------------*/
        private static bool TryGetOADate(object o, out double oa)
        {
            // Converts a value to an OLE Automation date number: doubles pass through, DateTime
            // uses ToOADate, and anything else is read through DateTime.TryParse under the current
            // culture. The match target is always a string, so it is converted only when that
            // parse accepts it.
            oa = 0;
            if (o == null) return false;

            /* numeric ---------------------------------------------------------------- */
            if (o is double d) { oa = d; return true; }

            /* DateTime (already COM-marshalled as VT_DATE) --------------------------- */
            if (o is DateTime dt) { oa = dt.ToOADate(); return true; }

            /* string that may hold a date -------------------------------------------- */
            if (DateTime.TryParse(o.ToString(), out DateTime dt2))
            {
                oa = dt2.ToOADate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares one X value with the user's text in three stages. A date comparison can only
        /// return true; when it fails, a numeric comparison follows, and then a case-insensitive
        /// text comparison. For example X = 3.0 and target "3" can match through the numeric stage,
        /// while X = "Q1" and target "q1" match through the text stage. The 1e-4-day tolerance is
        /// about 8.6 seconds.
        /// </summary>
        private static bool IsXMatch(object xObj, string target)
        {
            /* 1) try numeric / date comparison ---------------------------------------- */
            if (TryGetOADate(xObj, out double o1) &&
                TryGetOADate(target, out double o2))
            {
                if (Math.Abs(o1 - o2) < 1e-4) return true; // tolerance of 1e-4 days
            }

            /* 2) fall back to double-parse (pure numeric labels) ---------------------- */
            if (double.TryParse(xObj?.ToString(), out double n1) &&
                double.TryParse(target, out double n2))
            {
                // Reached when the date comparison did not match or could not be made, e.g. a
                // numeric target that DateTime.TryParse read as a date.
                return Math.Abs(n1 - n2) < 1e-9;
            }

            /* 3) last resort: exact text comparison ----------------------------------- */
            return string.Equals(xObj?.ToString(), target,
                                 StringComparison.OrdinalIgnoreCase);
        }

        // ░░░  Chart-Label Mover modeless palette  ░░░
        private sealed class ChartLabelMoverForm : Form
        {
            /// <summary>
            /// Fixed-size tool window holding a hint label and a row of alignment buttons;
            /// arrow-key handling lives in ProcessCmdKey.
            /// </summary>
            public ChartLabelMoverForm()
            {
                Text = "Chart-Label Tools";
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                MaximizeBox = MinimizeBox = false;
                Size = new Size(500, 500);
                KeyPreview = true;                      // capture arrow keys

                var lbl = new Label
                {
                    Text = "Arrow keys (↑ ↓ ← →) nudge the\ncurrently selected chart object.",
                    AutoSize = true,
                    Top = 10,
                    Left = 10
                };
                Controls.Add(lbl);

                // first button row
                int y = lbl.Bottom + 12;
                // The four buttons sit 50 px apart on one row below the hint label, and each
                // captures its own anchor name.
                MakeAlignButton("Top", 10, y, "TopMiddle");
                MakeAlignButton("Right", 60, y, "MiddleRight");
                MakeAlignButton("Bottom", 110, y, "BottomMiddle");
                MakeAlignButton("Left", 160, y, "MiddleLeft");

            }

            private void MakeAlignButton(string caption, int l, int t, string anchor)
            {
                var b = new Button { Text = caption, Width = 45, Left = l, Top = t };
                // The lambda captures anchor, so each button always aligns to the anchor it was
                // created with.
                b.Click += (s, e) => LabelTools.AlignSelectedChartObject(anchor);
                Controls.Add(b);
            }

            private void MakeUtilButton(string caption, int l, int t, Action handler)
            {
                var b = new Button { Text = caption, Width = 90, Left = l, Top = t };
                // The click handler just invokes the supplied Action with no arguments.
                b.Click += (s, e) => handler();
                Controls.Add(b);
            }

            /* ---------- keyboard movement ---------- */

            protected override bool ProcessCmdKey(ref Message m, Keys keyData)
            {
                // keyData includes modifier bits, so only unmodified arrows match; Shift+Up and
                // similar fall through to the base handling. Returning true marks the arrow as
                // consumed so it does not also move focus between the buttons.
                switch (keyData)
                {
                    case Keys.Up: NudgeSelectedChartObject(-1, 0); return true;
                    case Keys.Down: NudgeSelectedChartObject(1, 0); return true;
                    case Keys.Left: NudgeSelectedChartObject(0, -1); return true;
                    case Keys.Right: NudgeSelectedChartObject(0, 1); return true;
                }
                return base.ProcessCmdKey(ref m, keyData);
            }
        }


        private sealed class LabelPointsForm : Form
        {
            /// <summary>
            /// The four criteria map one-to-one onto the first, last, max and min flags of
            /// ApplyLabelPoints.
            /// </summary>
            private readonly CheckBox _chkFirst = new CheckBox { Text = "First", AutoSize = true };
            private readonly CheckBox _chkLast = new CheckBox { Text = "Last", AutoSize = true };
            private readonly CheckBox _chkMax = new CheckBox { Text = "Maximum", AutoSize = true };
            private readonly CheckBox _chkMin = new CheckBox { Text = "Minimum", AutoSize = true };
            private readonly TextBox _txtX = new TextBox { Width = 200 };
            private readonly Button _btnApply = new Button { Text = "Apply", Width = 200 };

            /// <summary>
            /// The layout is computed: the checkboxes stack 28 px apart from y = 18, leaving y =
            /// 130, so the X box sits at 130, its label at 134 and Apply at 170.
            /// </summary>
            public LabelPointsForm()
            {
                Text = "Label Points";
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                MaximizeBox = MinimizeBox = false;
                Width = 320; Height = 260;
                StartPosition = FormStartPosition.CenterScreen;

                int y = 18;
                foreach (var cb in new[] { _chkFirst, _chkLast, _chkMax, _chkMin })
                {
                    cb.Left = 20; cb.Top = y;
                    Controls.Add(cb);
                    y += 28;
                }

                var lbl = new Label { Text = "At X value:", Left = 20, Top = y + 4, AutoSize = true };
                _txtX.Left = 90; _txtX.Top = y;
                Controls.Add(lbl); Controls.Add(_txtX);

                _btnApply.Left = 110; _btnApply.Top = y + 40;
                Controls.Add(_btnApply);

                _btnApply.Click += (s, e) =>
                {
                    bool anyCheck = _chkFirst.Checked || _chkLast.Checked ||
                                     _chkMax.Checked || _chkMin.Checked;
                    // The X text is trimmed, so a value made only of spaces counts as empty.
                    string xVal = _txtX.Text.Trim();

                    // Applying is refused only when no checkbox is ticked and the X box is empty;
                    // either one alone is enough.
                    if (!anyCheck && string.IsNullOrEmpty(xVal))
                    {
                        MessageBox.Show("Select a point type or enter an X value.");
                        return;
                    }
                    // The form stays open after applying, so further criteria can be applied to
                    // the same or another active chart.
                    ApplyLabelPoints(_chkFirst.Checked, _chkLast.Checked,
                                     _chkMax.Checked, _chkMin.Checked, xVal);
                };
            }
        }
    }
}
