namespace ValleRel
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using Excel = Microsoft.Office.Interop.Excel;

    public static class TracePrecedent
    {
        public static void Run(Excel.Application app)
        {
            // ActiveCell is null when no workbook or worksheet window is active, for example when
            // a chart sheet is in front.
            Excel.Range activeCell = app.ActiveCell;
            if (activeCell == null)
            {
                MessageBox.Show("No cell is selected.",
                    "Trace Precedents ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Formula comes back as an object. A multi-cell selection or a constant gives a
            // non-string or a string without '=', and both are rejected below.
            string formula = activeCell.Formula as string;
            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("="))
            {
                MessageBox.Show("The selected cell does not contain a formula.",
                    "Trace Precedents ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            bool originalScreenUpdating = app.ScreenUpdating;
            Excel.XlCalculation originalCalculation = app.Calculation;
            app.ScreenUpdating = false;
            // Calculation is set to manual while Evaluate runs for each function call, so each
            // call does not recalculate everything. Both settings are restored in finally even if
            // parsing throws.
            app.Calculation = Excel.XlCalculation.xlCalculationManual;

            var precedents = new List<PrecedentInfo>();
            _evalCache.Clear();
            try
            {
                precedents.Capacity = 50;
                ParseFormula(app, formula, activeCell, precedents);
            }
            finally
            {
                app.Calculation = originalCalculation;
                app.ScreenUpdating = originalScreenUpdating;
            }

            // All the form's span logic assumes entries are sorted by Start. LastOrDefault in
            // Highlight, for example, picks the innermost containing group.
            precedents.Sort((a, b) => a.Start.CompareTo(b.Start));
            // The form is shown modeless, and the spreadsheet stays usable while it is open.
            var frm = new PrecedentsForm(formula, precedents, activeCell);
            frm.Show();
        }

        #region Precedent Model

        public class PrecedentInfo
        {
            public bool IsReference { get; }
            public bool IsOutput { get; set; }
            public Excel.Range Range { get; private set; }
            public string DisplayText { get; }
            public string FunctionVal { get; }
            public int Start { get; }
            public int Length { get; }
            public int Level { get; set; }

            // For references only: the reference text as written in the formula
            public string RefText { get; set; }

            // For references only: index into palette for stable cycling
            public int ColorIndex { get; set; } = -1;

            /// <summary>
            /// A reference entry. The range can be null until Highlight opens its workbook and
            /// calls UpdateRange.
            /// </summary>
            public PrecedentInfo(Excel.Range rng, string disp, int start, int len)
            {
                IsReference = true;
                Range = rng;
                DisplayText = disp;
                FunctionVal = null;
                Start = start;
                Length = len;
            }

            /// <summary>
            /// A function or bare-parenthesis entry. Its value was worked out once, during parsing.
            /// </summary>
            public PrecedentInfo(string disp, int start, int len, string val)
            {
                IsReference = false;
                Range = null;
                DisplayText = disp;
                FunctionVal = val;
                Start = start;
                Length = len;
            }

            public void UpdateRange(Excel.Range newRange)
            {
                Range = newRange;
            }
        }

        #endregion

        #region PrecedentsForm

        public class PrecedentsForm : Form
        {
            /* ---------- drill‑down stack ---------- */
            private class DrillDownState
            {
                public List<PrecedentInfo> Precedents { get; }
                public Excel.Range OriginCell { get; }
                public int SelectedIndex { get; }
                public int FormulaPrefixLength { get; }
                public Color PrefixColor { get; }
                public Color PrefixHighlightColor { get; }
                public int ColorCycleStartIndex { get; }

                public DrillDownState(
                    List<PrecedentInfo> precedents,
                    Excel.Range origin,
                    int selectedIndex,
                    int prefixLength,
                    Color prefixColor,
                    Color prefixHighlightColor,
                    int colorCycleStartIndex)
                {
                    Precedents = precedents;
                    OriginCell = origin;
                    SelectedIndex = selectedIndex;
                    FormulaPrefixLength = prefixLength;
                    PrefixColor = prefixColor;
                    PrefixHighlightColor = prefixHighlightColor;
                    ColorCycleStartIndex = colorCycleStartIndex;
                }
            }

            private readonly Stack<DrillDownState> _drillDownStack = new Stack<DrillDownState>();
            // Lists the rows of a drilled-into cell: its precedents here, its dependents in the
            // dependents window (TraceDependent).
            public Action<Excel.Application, string, Excel.Range, List<PrecedentInfo>> ListLevel = ParseFormula;
            private readonly Panel _formulaPanel;
            private RichTextBox _currentFormulaLabel;
            private readonly Excel.Range _initialOriginCell;
            private List<PrecedentInfo> _precedents;
            private Excel.Range _origin;

            // Formula analysis
            private int _formulaPrefixLength;
            private Color _currentPrefixColor;
            private Color _currentPrefixHighlightColor;
            private int _colorCycleStartIndex = 0;

            /* ---------- list items ---------- */
            private readonly List<PrecedentInfo> _shown = new List<PrecedentInfo>();
            /// <summary>
            /// -1 means no row is selected. Handlers check the bounds before indexing _shown.
            /// </summary>
            private int _cur = -1;
            private readonly ListView _list;

            /* ---------- palette ---------- */
            private readonly Color[] _colors = {
                Color.FromArgb(236,0,140),  /* #EC008C */
                Color.FromArgb(0,176,80),   /* #00B050 */
                Color.FromArgb(112,48,160), /* #7030A0 */
                Color.FromArgb(192,0,0),    /* #C00000 */
                Color.FromArgb(0,176,240),  /* #00B0F0 */
                Color.FromArgb(255,192,0),  /* #FFC000 */
                Color.FromArgb(148,112,53), /* #947035 */
                Color.FromArgb(127,127,127),/* #7F7F7F */
                Color.FromArgb(247,150,70), /* #F79646 */
                Color.FromArgb(0,128,128),  /* #008080 */
                Color.FromArgb(128,0,0),    /* #800000 */
                Color.FromArgb(0,0,128)    /* #000080 */
            };

            private static class CaptionStyler
            {
                [DllImport("dwmapi.dll")]
                private static extern int DwmSetWindowAttribute(
                    IntPtr hwnd, int attr, ref int attrValue, int attrSize);

                private const int DWMWA_CAPTION_COLOR = 35;
                private const int DWMWA_TEXT_COLOR = 36;

                private static int ToCOLORREF(Color c)
                {
                    // COLORREF = 0x00BBGGRR
                    return c.R | (c.G << 8) | (c.B << 16);
                }

                public static void Apply(IntPtr hwnd)
                {
                    var caption = ColorTranslator.FromHtml("#000000"); // caption color
                    var text = Color.White;  // caption text color
                    int capRef = ToCOLORREF(caption);
                    int txtRef = ToCOLORREF(text);
                    // Windows versions without these DWM attributes return an error code here. The
                    // code is ignored, and the caption keeps its system colours.
                    DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref capRef, sizeof(int));
                    DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref txtRef, sizeof(int));
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // The caption attributes need a real window handle, so they are set here and not
                // in the constructor.
                CaptionStyler.Apply(this.Handle); // dark caption + white text
            }

            // Colors
            private readonly Color _outputFontColor = Color.FromArgb(0, 112, 192);
            private readonly Color _outputHighlightColor = Color.FromArgb(176, 196, 222);
            private readonly Color _groupHL = Color.FromArgb(240, 248, 255);

            // Layout ‑ add a dedicated indicator column
            private const int INDENT = 16;
            private const int MARGIN = 10;
            private const int FXCOL = 26;   // pixels reserved for the indicator column

            // hide / restore tracking
            private readonly HashSet<Excel.Range> _unhiddenRows = new HashSet<Excel.Range>();
            private readonly HashSet<Excel.Range> _unhiddenCols = new HashSet<Excel.Range>();
            private bool _keepExposed = false;
            private readonly List<Excel.Workbook> _workbooksToClose = new List<Excel.Workbook>();

            // highlight tracking
            private int _prevStart = -1, _prevLen = 0;

            // position tracking for auto-move
            private Point _originalPosition = Point.Empty;
            private bool _hasMovedAway = false;

            // designer‑less construction
            public PrecedentsForm(string formula,
                                  List<PrecedentInfo> precs,
                                  Excel.Range origin)
            {
                // Store BEFORE any conversions/mutations
                _initialOriginCell = origin;
                _precedents = precs;
                _origin = origin;
                // This replaces the instance created by the field initializer, so the constructor
                // starts with an empty list.
                _workbooksToClose = new List<Excel.Workbook>();

                // === Order-of-appearance formula coloring state ===
                _currentPrefixColor = _outputFontColor;
                _currentPrefixHighlightColor = _outputHighlightColor;
                _colorCycleStartIndex = 0;

                // Build "A1=" prefix for current origin (before display-only conversions!)
                string reference = origin.get_Address(false, false, Excel.XlReferenceStyle.xlA1) + "=";
                // The prefix length includes the '='. Every textbox index is worked out as Start +
                // _formulaPrefixLength - 1, because Start already counts the formula's own '='.
                _formulaPrefixLength = reference.Length;

                // Display-only simplification for BOTH code paths
                List<Replacement> reps;
                string displayed = SimplifyFormulaForDisplay(formula, out reps);

                // Keep highlight spans aligned with the displayed text
                RetargetPrecedentSpansForDisplay(_precedents, reps);
                FixNonReferenceLengthsUsingDisplayedFormula(_precedents, displayed);

                // Prepend the sheet prefix for the uppercase textbox display only.
                // NOTE: do NOT touch _origin.Formula downstream.
                string textBoxFormula = reference + displayed.Substring(1); // drop original '='

                /* build UI (non‑designer) */
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
                AutoScaleMode = AutoScaleMode.None;   // prevents DPI‑scaling to rescale fonts
                this.ShowIcon = false;   // removes the little icon from the title bar

                Text = $"Trace Precedents";
                StartPosition = FormStartPosition.CenterScreen;

                using (Graphics g = this.CreateGraphics())
                {
                    float dpiX = g.DpiX;
                    float dpiY = g.DpiY;

                    // 3.5 inch × 3.5 inch window (physical UI size fixed)
                    this.Size = new System.Drawing.Size((int)(3.5f * dpiX), (int)(3.5f * dpiY));
                }


                KeyPreview = true;
                // The form stays above the spreadsheet window, which receives focus each time a
                // reference is selected.
                TopMost = true;
                KeyDown += OnKeyDown;
                Resize += (s, e) => LayoutControls();
                // Deferred Highlight callbacks check this flag, because they can still run after
                // closing has started.
                FormClosing += (s, e) => _isClosing = true;
                FormClosed += OnFormClosed;

                /* --- shared background panel --- */
                _formulaPanel = new Panel
                {
                    Location = new Point(MARGIN, MARGIN),
                    Width = ClientSize.Width - (MARGIN * 2),     // initial width
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                Controls.Add(_formulaPanel);

                /* --- current formula text box --- */
                _currentFormulaLabel = new RichTextBox
                {
                    Dock = DockStyle.Top,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    Font = new Font("Segoe UI", 10F),
                    Text = textBoxFormula,
                    // UX
                    HideSelection = true,   // don’t paint default selection highlight
                    TabStop = false,   // keyboard users won’t tab into it
                    WordWrap = true    // wrap like a WinForms control
                };
                _formulaPanel.Controls.Add(_currentFormulaLabel);

                /* --- list view --- */
                _list = new ListView
                {
                    View = View.Details,
                    FullRowSelect = true,
                    HideSelection = false,
                    MultiSelect = false,
                    Font = new Font("Segoe UI", 10F),
                    OwnerDraw = true,
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    VirtualMode = false
                };
                // Enable double buffering → removes flicker while scrolling rows
                typeof(Control)
                    .GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.SetValue(_list, true, null);

                _list.Columns.Add("Reference");
                _list.Columns.Add("*");
                _list.Columns.Add("Value");

                // default header drawing is fine – headers won’t look crazy
                _list.DrawColumnHeader += (s, e) => e.DrawDefault = true;
                _list.DrawItem += OnDrawItem;
                _list.DrawSubItem += OnDrawSub;
                _list.SelectedIndexChanged += OnSelectedIndexChanged;
                Controls.Add(_list);

                // Do heavy formatting BEFORE the window becomes visible
                BeginInvoke(new Action(() =>
                {
                    ColorizeFormula();
                    PopulateList();
                    LayoutControls();     // needs _list.Columns available

                    // put the selection but don't Activate() (avoids grabbing focus blink)
                    if (_list.Items.Count > 0)
                    {
                        // Row 0 is always the output row. It gets selected first and highlights
                        // the origin formula without any reference span.
                        _list.Items[0].Selected = true;
                        _cur = 0;
                        Highlight();
                    }
                    _list.Focus();
                }));
            }

            // Helper to compare references robustly
            private bool RangesAreEqual(Excel.Range r1, Excel.Range r2)
            {
                // Two nulls count as equal. One null and one range never do.
                if (r1 == null || r2 == null)
                    return r1 == r2;
                try
                {
                    // External addresses include the workbook and sheet, so the same address on
                    // different sheets is not equal.
                    return r1.get_Address(External: true) ==
                           r2.get_Address(External: true);
                }
                catch
                {
                    return false;
                }
            }

            // Is this row drillable? (skip function calls; only real cell refs w/ formulas; prevent loops)
            private bool IsDrillable(PrecedentInfo p)
            {
                // Function and bare-parenthesis rows, and references that are not resolved yet,
                // cannot be drilled into.
                if (p == null || !p.IsReference || p.Range == null)
                    return false;

                // Prevent obvious loop: target is the current origin
                if (RangesAreEqual(p.Range, _origin))
                    return false;

                // Prevent loop back into any ancestor on the stack
                foreach (var frame in _drillDownStack)
                {
                    if (RangesAreEqual(p.Range, frame.OriginCell))
                        return false;
                }

                // Must actually have a formula
                try
                {
                    string f = p.Range.Formula as string;
                    // Only cells whose formula starts with '=' are drillable. A constant cell has
                    // nothing to expand.
                    return !string.IsNullOrEmpty(f) && f.StartsWith("=");
                }
                catch
                {
                    return false;
                }
            }

            /* ---------- Keyboard ---------- */
            private void OnKeyDown(object s, KeyEventArgs e)
            {
                // With no rows only Escape does anything. NextRef and PrevRef would divide by zero
                // on an empty list.
                if (_shown.Count == 0 && e.KeyCode != Keys.Escape)
                    return;

                switch (e.KeyCode)
                {
                    case Keys.Escape: _keepExposed = false; Close(); break;
                    case Keys.Enter:
                        // Enter on a resolved reference keeps that cell selected and its rows and
                        // columns visible after closing. Otherwise the form restores everything.
                        if (_cur >= 0 && _shown[_cur].IsReference && _shown[_cur].Range != null)
                            _keepExposed = true;
                        Close();
                        break;
                    case Keys.Down: _cur = NextRef(_cur); Highlight(); break;
                    case Keys.Up: _cur = PrevRef(_cur); Highlight(); break;
                    case Keys.Right: // Drill down
                        DrillDown();
                        break;
                    case Keys.Left:  // Drill up
                        DrillUp();
                        break;
                    default:
                        return;
                }
                // Only keys handled above are marked handled. The default branch returns early so
                // other keys reach the list.
                e.Handled = true;
            }
            /* ---------- Drill-down: Right Arrow ---------- */
            private void DrillDown()
            {
                if (_cur < 0 || _cur >= _shown.Count) return;
                var targetInfo = _shown[_cur];
                if (!IsDrillable(targetInfo)) return;

                var newOrigin = targetInfo.Range;
                string formula;
                try { formula = newOrigin.Formula as string; }
                catch { return; }

                // Push current state with colors
                _drillDownStack.Push(new DrillDownState(
                    _precedents, _origin, _cur,
                    _formulaPrefixLength, _currentPrefixColor, _currentPrefixHighlightColor, _colorCycleStartIndex
                ));

                SuspendLayout();
                _list.BeginUpdate();
                try
                {
                    // Update colors for the new level based on the *active/drilled item*
                    if (targetInfo.IsReference && targetInfo.ColorIndex >= 0)
                    {
                        // The palette index wraps with modulo 12. The drilled-into cell's colour
                        // becomes the child formula's prefix colour, which keeps the visual link.
                        Color itemColor = _colors[targetInfo.ColorIndex % _colors.Length];
                        // New level prefix uses the color of the precedent we drilled into.
                        _currentPrefixColor = itemColor;
                        _currentPrefixHighlightColor = Lighten(itemColor, 0.85);
                        // Child colors in the new level continue after this color.
                        _colorCycleStartIndex = (targetInfo.ColorIndex + 1) % _colors.Length;
                    }
                    else
                    {
                        // Function rows remain black and don't change the palette
                        _currentPrefixColor = Color.Black;
                        _currentPrefixHighlightColor = _groupHL;
                        _colorCycleStartIndex = 0;
                    }

                    // Mark the chosen precedent inside the parent label (before switching)
                    _currentFormulaLabel.ReadOnly = true; _currentFormulaLabel.Select(targetInfo.Start + _formulaPrefixLength - 1, targetInfo.Length); 
                    Color hlColor = (targetInfo.IsReference && targetInfo.ColorIndex >= 0)
                           ? Lighten(_colors[targetInfo.ColorIndex % _colors.Length], 0.7)
                           : _groupHL;
                    _currentFormulaLabel.SelectionBackColor = hlColor;
                    _currentFormulaLabel.DeselectAll();

                    // New level
                    Excel.Application app = _origin.Application;
                    var packets = new List<PrecedentInfo>();

                    bool origScreenUpdating = app.ScreenUpdating;
                    Excel.XlCalculation origCalc = app.Calculation;
                    app.ScreenUpdating = false;
                    // Manual calculation keeps each app.Evaluate in ParseFormula from starting a
                    // full recalculation. The user's mode is restored in finally even if parsing
                    // fails.
                    app.Calculation = Excel.XlCalculation.xlCalculationManual;
                    try
                    {
                        ListLevel(app, formula, newOrigin, packets);
                    }
                    finally
                    {
                        app.Calculation = origCalc;
                        app.ScreenUpdating = origScreenUpdating;
                    }

                    packets.Sort((a, b) => a.Start.CompareTo(b.Start));
                    _precedents = packets;
                    _origin = newOrigin;

                    // New level formatting prefix: MUST be A1= for THIS origin
                    string reference = _origin.get_Address(false, false, Excel.XlReferenceStyle.xlA1) + "=";
                    _formulaPrefixLength = reference.Length;

                    // Display-only simplification
                    List<Replacement> reps;
                    string displayed = SimplifyFormulaForDisplay(formula, out reps);

                    // keep highlight spans aligned with the displayed text
                    RetargetPrecedentSpansForDisplay(_precedents, reps);
                    FixNonReferenceLengthsUsingDisplayedFormula(_precedents, displayed);

                    // Prepend the sheet prefix for the uppercase textbox display only.
                    // _origin remains unmodified so Excel highlighting stays native.
                    string textBoxFormula = reference + displayed.Substring(1); // drop original '='

                    // rebuild the textbox
                    var newBox = new RichTextBox
                    {
                        Dock = DockStyle.Top,
                        ReadOnly = true,
                        BorderStyle = BorderStyle.FixedSingle,
                        BackColor = Color.White,
                        Font = new Font("Segoe UI", 10F),
                        Text = textBoxFormula,
                        // UX
                        HideSelection = true,   // don’t paint default selection highlight
                        TabStop = false,   // keyboard users won’t tab into it
                        WordWrap = true    // wrap like a WinForms control
                    };
                    // The old textbox stays in the panel. After BringToFront the newest box is at
                    // Controls[0], and DrillUp depends on that order.
                    _formulaPanel.Controls.Add(newBox);
                    newBox.BringToFront();
                    _currentFormulaLabel = newBox;

                    // refresh list
                    _shown.Clear();
                    _list.Items.Clear();

                    ColorizeFormula();
                    PopulateList();

                    // Row 0 is the new level's output row, so the child starts on its own origin.
                    _cur = _list.Items.Count > 0 ? 0 : -1;
                    if (_cur != -1)
                    {
                        _list.Items[_cur].Selected = true;
                        Highlight();
                    }
                    _list.Focus();
                }
                finally
                {
                    _list.EndUpdate();
                    LayoutControls();
                    // The layout is recalculated here, because the panel has grown by one textbox
                    // since the last layout.
                    ResumeLayout(true);
                }
            }

            /* ---------- Drill-up: Left Arrow ---------- */
            private void DrillUp()
            {
                if (_drillDownStack.Count == 0) return;

                SuspendLayout();
                _list.BeginUpdate();
                try
                {
                    var prev = _drillDownStack.Pop();

                    // remove current box
                    _formulaPanel.Controls.Remove(_currentFormulaLabel);
                    // Only the child box is disposed. The parent box and its tint from DrillDown
                    // stay as they were.
                    _currentFormulaLabel.Dispose();

                    // restore state
                    _precedents = prev.Precedents;
                    _origin = prev.OriginCell;
                    _formulaPrefixLength = prev.FormulaPrefixLength;
                    _currentPrefixColor = prev.PrefixColor;
                    _currentPrefixHighlightColor = prev.PrefixHighlightColor;
                    _colorCycleStartIndex = prev.ColorCycleStartIndex;

                    // restore textbox reference
                    _currentFormulaLabel = (RichTextBox)_formulaPanel.Controls[0];

                    // refresh
                    _shown.Clear();
                    _list.Items.Clear();

                    ColorizeFormula();
                    PopulateList();

                    // This is the row index saved when drilling down. The list is rebuilt from the
                    // same precedents, so the same index points at the same item.
                    _cur = prev.SelectedIndex;
                    if (_cur >= 0 && _cur < _list.Items.Count)
                    {
                        _list.Items[_cur].Selected = true;
                        Highlight();
                    }
                    _list.Focus();
                }
                finally
                {
                    _list.EndUpdate();
                    LayoutControls();
                    ResumeLayout(true);
                }
            }

            /* ---------- exit restore ---------- */
            private void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                if (!_keepExposed)
                {
                    RestoreHidden();
                    // Selection goes back to the cell the trace started from, not the drill-down
                    // origin.
                    try { SafeSelect(_initialOriginCell); } catch { }

                    // keep source workbook open, close others
                    foreach (var wb in _workbooksToClose)
                    {
                        try { wb.Close(false); } catch { }
                    }
                }
                else
                {
                    if (_cur >= 0 && _cur < _shown.Count)
                    {
                        var currentItem = _shown[_cur];
                        if (currentItem.IsReference && currentItem.Range != null)
                        {
                            try
                            {
                                var currentRangeWorkbook = (Excel.Workbook)currentItem.Range.Worksheet.Parent;
                                var initialOriginWorkbook = (Excel.Workbook)_initialOriginCell.Worksheet.Parent;

                                // Workbooks are compared by name. Only when the chosen cell is in
                                // another workbook is that workbook left open, so the user can
                                // keep working there.
                                if (currentRangeWorkbook.Name != initialOriginWorkbook.Name)
                                {
                                    foreach (var wb in _workbooksToClose.ToList())
                                    {
                                        if (wb.Name != currentRangeWorkbook.Name)
                                        {
                                            try { wb.Close(false); } catch { }
                                            // Removing entries from the list while looping over
                                            // ToList() is allowed, because the loop runs over a
                                            // copy. The workbook kept open stays in the list and
                                            // is still released below.
                                            _workbooksToClose.Remove(wb);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var wb in _workbooksToClose)
                                    {
                                        try { wb.Close(false); } catch { }
                                    }
                                }
                            }
                            catch
                            {
                                foreach (var wb in _workbooksToClose)
                                {
                                    try { wb.Close(false); } catch { }
                                }
                            }
                        }
                        else
                        {
                            foreach (var wb in _workbooksToClose)
                            {
                                try { wb.Close(false); } catch { }
                            }
                        }
                    }
                    else
                    {
                        foreach (var wb in _workbooksToClose)
                        {
                            try { wb.Close(false); } catch { }
                        }
                    }
                }

                foreach (var wb in _workbooksToClose)
                {
                    // Each tracked workbook's COM wrapper is released, whether the workbook was
                    // closed or left open.
                    try { Marshal.ReleaseComObject(wb); } catch { }
                }
                _workbooksToClose.Clear();
            }

            // Helper to extract workbook path from reference text (robust for 'path'[book]sheet! forms)
            private string ExtractWorkbookPath(string refText)
            {
                // Built for "'C:\Dir\[Book.xlsx]Sheet'!A1". The first ']' ends the book name, and
                // the last '[' before it starts the book name, which here is "Book.xlsx".
                int bookEnd = refText.IndexOf(']');
                if (bookEnd < 0) return null;

                int bookStart = refText.LastIndexOf('[', bookEnd);
                if (bookStart < 0) return null;

                string bookName = refText.Substring(bookStart + 1, bookEnd - bookStart - 1);

                string folderPath = null;
                if (refText.StartsWith("'") && refText.Substring(1).Contains(":\\"))
                {
                    int pathEnd = bookStart;  // path before '['
                    // The range from index 1 up to '[' is the folder, so the example gives
                    // "C:\Dir\Book.xlsx".
                    folderPath = System.IO.Path.Combine(refText.Substring(1, pathEnd - 1), bookName);
                }
                else
                {
                    // Fallback: try the origin workbook's path
                    try
                    {
                        // Unquoted "[Book.xlsx]Sheet!A1" is looked for next to the current
                        // origin's workbook. An unsaved workbook has an empty path and gives null.
                        string currentFull = _origin.Worksheet.Parent.Path;
                        if (!string.IsNullOrEmpty(currentFull))
                        {
                            folderPath = System.IO.Path.Combine(currentFull, bookName);
                        }
                    }
                    catch { }
                }

                return folderPath;
            }

            // Opens the referenced workbook read-only when needed and resolves the reference
            private Excel.Range ResolveClosedReference(string refText)
            {
                Excel.Application app = _origin.Application;

                // Extract full file path from refText
                string fullPath = ExtractWorkbookPath(refText);
                // The file must exist before opening is tried, so a dead link never shows the
                // spreadsheet's own file prompt.
                if (string.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath)) return null;

                // Check if already open
                foreach (Excel.Workbook wb in app.Workbooks)
                {
                    // A workbook already open is used as it is and not added to _workbooksToClose,
                    // so closing the form leaves it open.
                    if (wb.FullName.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { return app.Range[refText]; }
                        catch { return null; }
                    }
                }

                // Open read-only (and track)
                try
                {
                    Excel.Workbook opened = null;
                    bool topBefore = this.TopMost;
                    try
                    {
                        this.TopMost = true;
                        opened = app.Workbooks.Open(fullPath,
                                                    UpdateLinks: 0,
                                                    ReadOnly: true);
                        // Everything opened here is closed on exit unless the close logic keeps
                        // it.
                        _workbooksToClose.Add(opened);
                    }
                    finally
                    {
                        this.TopMost = true;
                        this.Activate();
                    }

                    // Once the book is open, the full reference text resolves like any open-book
                    // reference.
                    return app.Range[refText];
                }
                catch
                {
                    return null;
                }
            }

            /* ---------- grid → label highlight ---------- */
            private void OnSelectedIndexChanged(object sender, EventArgs e)
            {
                if (_updating) return;
                if (_list.SelectedIndices.Count > 0)
                {
                    _cur = _list.SelectedIndices[0];
                    Highlight();
                }
            }

            /* ---------- layout ---------- */
            private void LayoutControls()
            {
                // Always update width first → forces correct wrapping
                _formulaPanel.Width = ClientSize.Width - (MARGIN * 2);

                // Now measure everything correctly
                int totalPanelHeight = 0;

                foreach (Control ctrl in _formulaPanel.Controls)
                {
                    var rtb = ctrl as RichTextBox;
                    int lineCount = rtb.TextLength > 0
                                      ? rtb.GetLineFromCharIndex(rtb.TextLength - 1) + 1
                                      : 1;

                    int needed = (lineCount * rtb.Font.Height) + MARGIN;
                    // Each formula box is at least one indicator column tall and at most 150
                    // pixels tall. Longer formulas scroll inside the box.
                    rtb.Height = Math.Max(FXCOL, Math.Min(needed, 150)); // cap at 150

                    totalPanelHeight += rtb.Height;
                }

                // The panel holds every stacked level, so deeper drill-downs push the list further
                // down.
                _formulaPanel.Height = totalPanelHeight;

                // Position list below panel
                _list.Location = new Point(MARGIN, _formulaPanel.Bottom + MARGIN);
                _list.Size = new System.Drawing.Size(ClientSize.Width - (MARGIN * 2),
                                      ClientSize.Height - _formulaPanel.Bottom - (MARGIN * 2));

                // Recalculate usable width after potential vertical scrollbar
                int w = _list.ClientSize.Width;
                // The indicator column is fixed. Reference takes 65% of the list's client width
                // and Value gets the rest. At 300 pixels that is 195, 26 and 79.
                _list.Columns[1].Width = FXCOL;
                _list.Columns[0].Width = (int)(w * 0.65);
                _list.Columns[2].Width = w - _list.Columns[0].Width - FXCOL;
            }


            /* ---------- colour the textbox ---------- */
            private string GetCanonicalReferenceKey(PrecedentInfo p)
            {
                // For references only (we already filter with p.IsReference)
                // Build from fully resolved Range when possible.
                Excel.Range rng = p.Range;
                if (rng != null)
                {
                    try
                    {
                        // Canonical: Workbook|Sheet|Range (relative A1 address)
                        Excel.Worksheet ws = rng.Worksheet as Excel.Worksheet;
                        Excel.Workbook wb = (Excel.Workbook)ws.Parent;

                        string abs = rng.get_Address(false, false, Excel.XlReferenceStyle.xlA1);

                        // The relative address with workbook and sheet names is used, so "$A$1"
                        // and "A1" on the same sheet share one colour.
                        return (wb.Name + "|" + ws.Name + "|" + abs);
                    }
                    catch
                    {
                        // Fallback below
                    }
                }

                // Fallback: normalize the displayed token (uppercased)
                return (p.DisplayText ?? "").ToUpperInvariant();
            }

            private void ColorizeFormula()
            {
                _currentFormulaLabel.SuspendLayout();
                try
                {
                    // Everything is reset first, so colours from a previous level never carry over
                    // into this text.
                    _currentFormulaLabel.SelectAll();
                    _currentFormulaLabel.SelectionColor = Color.Black;
                    _currentFormulaLabel.SelectionBackColor = _currentFormulaLabel.BackColor;
                    _currentFormulaLabel.SelectionFont = _currentFormulaLabel.Font;

                    if (_formulaPrefixLength > 1)
                    {
                        _currentFormulaLabel.SelectionStart = 0;
                        // The underline covers the address only, not the '='. For "B7=", that is 2
                        // characters.
                        _currentFormulaLabel.SelectionLength = _formulaPrefixLength - 1;
                        // keep underline so the "A1=" prefix still stands out
                        var prefixFont = new Font(_currentFormulaLabel.Font, FontStyle.Underline);
                        _currentFormulaLabel.SelectionFont = prefixFont;
                        _currentFormulaLabel.SelectionColor = Color.Black;
                    }

                    // Map to detect repeats, keyed by the canonical reference key
                    var colorUsage = new Dictionary<string, int>();

                    int nextColorIndex = 0;

                    foreach (var p in _precedents.Where(p => p.IsReference))
                    {
                        // compute a stable cross-book/cross-sheet canonical key
                        string key = GetCanonicalReferenceKey(p);

                        // A repeated reference keeps the colour from its first occurrence, and
                        // nextColorIndex only moves on for new references.
                        if (colorUsage.TryGetValue(key, out int reusedIndex))
                        {
                            // reuse the original color index for this reference
                            p.ColorIndex = reusedIndex;
                        }
                        else
                        {
                            // first time seeing this reference → assign next color in the cycle
                            int assigned = (_colorCycleStartIndex + nextColorIndex) % _colors.Length;
                            p.ColorIndex = assigned;
                            colorUsage[key] = assigned;
                            nextColorIndex++;
                        }

                        // The same prefix shift as everywhere else: the formula's '=' is at index
                        // 0, while the textbox has the address in front of it.
                        _currentFormulaLabel.SelectionStart = p.Start + _formulaPrefixLength - 1;
                        _currentFormulaLabel.SelectionLength = p.Length;
                        _currentFormulaLabel.SelectionColor = _colors[p.ColorIndex];
                        _currentFormulaLabel.SelectionFont = _currentFormulaLabel.Font;
                    }

                    _currentFormulaLabel.SelectionLength = 0;
                }
                finally
                {
                    _currentFormulaLabel.ResumeLayout();
                }
            }

            // Small cache so we don't read/format the same range multiple times.
            private readonly Dictionary<Excel.Range, string> _valueCache =
                new Dictionary<Excel.Range, string>();

            // Guard to ignore events while we update programmatically
            private bool _updating = false;

            private string GetFormattedValue(Excel.Range rng)
            {
                if (rng == null) return "";

                // The cache is keyed by the range wrapper object. A fresh wrapper for the same
                // cell will usually miss.
                if (_valueCache.TryGetValue(rng, out var cached))
                    return cached;

                Excel.Range cell = null;
                object rawVal = null;
                string fmt = "";

                try
                {
                    cell = rng.Cells[1, 1] as Excel.Range;
                    fmt = cell.NumberFormat as string ?? "";
                    rawVal = cell.Value; // may be null without error
                    if (rawVal == null)
                    {
                        // If the formula references external stuff and the link can't resolve,
                        // Excel often yields no Value and no error (or empty). Make it explicit.
                        try
                        {
                            string f = cell.Formula as string;
                            // A value that is empty while the formula contains '[' and ']' is
                            // shown as "#REF!". A blank result from a working external link looks
                            // the same.
                            if (!string.IsNullOrEmpty(f) && f.Contains("[") && f.Contains("]"))
                            {
                                // Probably a link with broken refresh; show explicit marker
                                _valueCache[rng] = "#REF!";
                                return "#REF!";
                            }
                        }
                        catch { /* ignore meta lookups */ }
                    }
                }
                catch (COMException ex)
                {
                    // 0x800A03EC (-2146827284) = References to external workbook cannot be evaluated because the referenced workbook is closed
                    if (ex.HResult == -2146827284)
                    {
                        _valueCache[rng] = "#REF!";
                        return "#REF!";
                    }

                    // rethrow other COM errors
                    throw;
                }
                catch
                {
                    // swallow other read errors; we’ll try to make the best of it
                }
                finally
                {
                    if (cell != null) Marshal.ReleaseComObject(cell);
                }

                // Clean format (remove fill characters)
                var excelFormat = (fmt ?? "").Replace("*", "");

                // No value (even after checks) => empty
                if (rawVal == null)
                {
                    _valueCache[rng] = "";
                    return "";
                }

                // Handle Excel errors first
                if (IsExcelError(rawVal))
                {
                    string errorResult = ConvertExcelErrorToText(rawVal);
                    // Values are only cached while fewer than 500 entries exist. The "#REF!" and
                    // empty entries above are stored without that limit.
                    if (_valueCache.Count < 500) _valueCache[rng] = errorResult;
                    return errorResult;
                }

                // Format with Excel TEXT; if that fails, fall back to plain ToString
                try
                {
                    string result = rng.Application.WorksheetFunction.Text(rawVal, excelFormat);
                    if (_valueCache.Count < 500) _valueCache[rng] = result;
                    return result;
                }
                catch
                {
                    try
                    {
                        string result = rawVal.ToString();
                        if (_valueCache.Count < 500) _valueCache[rng] = result;
                        return result;
                    }
                    catch
                    {
                        return "";
                    }
                }
            }

            // Rebuild the list for the current level.
            private void PopulateList()
            {
                _list.BeginUpdate();
                try
                {
                    // mark which items are inside functions (by true overlap)
                    foreach (var p in _precedents)
                    {
                        // The level is the number of function or parenthesis spans that strictly
                        // contain this entry's Start. A reference inside SUM(IF(...)) gets level
                        // 2, and a function never counts itself.
                        p.Level = _precedents.Count(f => !f.IsReference
                            && p.Start > f.Start && p.Start < f.Start + f.Length);
                    }

                    // The output node must be added first
                    var outputItem = BuildListViewItemForOutput();
                    _list.Items.Add(outputItem);
                    // _shown must stay index-aligned with _list.Items, because every handler looks
                    // up _shown[index] for a row.
                    _shown.Add((PrecedentInfo)outputItem.Tag);

                    foreach (var p in _precedents)
                    {
                        var it = BuildListViewItem(p);
                        _list.Items.Add(it);
                        _shown.Add(p);
                    }
                }
                finally
                {
                    _list.EndUpdate();
                }
            }

            private ListViewItem BuildListViewItemForOutput()
            {
                // The output entry uses span 0,1, which points at the '='. Highlight never selects
                // its span, because it is marked IsOutput.
                var info = new PrecedentInfo(_origin, _origin.get_Address(false, false, Excel.XlReferenceStyle.xlA1) ?? "Output", 0, 1)
                {
                    IsOutput = true,
                    Level = 0
                };

                // Reference column = address
                string refText = info.DisplayText;

                // Value column = current value
                string value = GetFormattedValue(_origin);

                var lvItem = new ListViewItem(refText) // First column: Reference (address)
                {
                    Tag = info,
                    ForeColor = SystemColors.WindowText
                };

                var fxIndicatorItem = new ListViewItem.ListViewSubItem(lvItem, "=")
                {
                    Font = new Font(_list.Font, FontStyle.Italic),
                    ForeColor = Color.Gray
                };
                lvItem.SubItems.Add(fxIndicatorItem);

                var formulaItem = new ListViewItem.ListViewSubItem(lvItem, value);
                lvItem.SubItems.Add(formulaItem);

                return lvItem;
            }

            /// <summary>
            /// Creates a single ListViewItem for a function call, bare parentheses or a cell reference
            /// inside a formula. Adds a third, greyed column that shows the current value
            /// (for refs) or the evaluated result string (for function candidates).
            /// </summary>
            private ListViewItem BuildListViewItem(PrecedentInfo p)
            {
                // Args: show compact form
                string refText;
                if (p.IsReference)
                {
                    // always display the direct sub-reference
                    refText = p.DisplayText;
                }
                else
                {
                    // Split out the function name from its arguments
                    var splitText = p.DisplayText.Split('(');

                    // A "( )" entry's display text begins with '(', so the part before it is
                    // empty.
                    if (string.IsNullOrWhiteSpace(splitText[0]))
                    {
                        // Bare parentheses are labelled "( )"
                        refText = @"( )";
                    }
                    else
                    {
                        refText = splitText[0];
                    }
                }

                var lvItem = new ListViewItem(refText)
                {
                    Tag = p  // so we can look up the PrecedentInfo later
                };

                // ◀ if not a reference, shade the text a bit
                if (!p.IsReference)
                {
                    lvItem.ForeColor = Color.Gray;
                }


                // Determine whether p is drillable first (function calls are not)
                var drillable = IsDrillable(p);

                // Symbol logic
                string fxMarker = drillable
                    ? "↪" // Right arrow indicates it's drillable
                    : (!p.IsReference
                        ? "fx"
                        : "");


                var fxIndicatorItem = new ListViewItem.ListViewSubItem(lvItem, fxMarker)
                {
                    ForeColor = Color.Gray
                };

                if (fxMarker == "fx")
                {
                    fxIndicatorItem.Font = new Font(_list.Font, FontStyle.Italic);
                }

                lvItem.SubItems.Add(fxIndicatorItem);


                string val;

                if (p.IsReference)
                {
                    // For a sub‐reference we already have p.Range. Evaluate its Value2 with formatting:
                    if (p.Range != null)
                    {
                        val = GetFormattedValue(p.Range);
                    }
                    else
                    {
                        // Fallback: try to re‐evaluate the raw text inside app
                        Excel.Application app = _origin.Application;
                        object fallback = null;
                        try
                        {
                            // This is only reached for references with no range. A null result
                            // shows "#REF!".
                            fallback = app.Evaluate(p.DisplayText);
                        }
                        catch { }
                        if (fallback == null)
                        {
                            val = "#REF!";
                        }
                        else if (IsExcelError(fallback))
                        {
                            val = ConvertExcelErrorToText(fallback);
                        }
                        else
                        {
                            val = fallback.ToString();
                        }
                    }
                }
                else
                {
                    // For function‐candidates, we previously stored p.FunctionVal as a string.  
                    // Just display that.  
                    val = p.FunctionVal;
                }

                var formulaItem = new ListViewItem.ListViewSubItem(lvItem, val);
                if (!p.IsReference)
                    formulaItem.ForeColor = Color.Gray;

                lvItem.SubItems.Add(formulaItem);
                return lvItem;
            }

            /* ---------- owner‑draw (indent only the first column) ---------- */
            private void OnDrawItem(object s, DrawListViewItemEventArgs e)
            {
                // The row's tag decides the selection colour
                var tag = e.Item.Tag as PrecedentInfo;

                // If selected just use the solid selection‐highlight color
                Color bgColor;
                if (e.Item.Selected)
                {
                    // Determine which “family color” to use, based on the item’s tag (if any).
                    if (tag != null)
                    {
                        if (tag.IsOutput)
                        {
                            // Fixed “Output” color
                            bgColor = SystemColors.Highlight;
                        }
                        else if (tag.IsReference && tag.ColorIndex >= 0)
                        {
                            // Reference row: choose its unique color from the palette
                            bgColor = _colors[tag.ColorIndex % _colors.Length];
                        }
                        else
                        {
                            // Function (non‐reference) row: select with the pale/highlight color
                            bgColor = SystemColors.Highlight;
                        }
                    }
                    else
                    {
                        // Fallback if somehow Tag is null:
                        bgColor = SystemColors.Highlight;
                    }
                }
                else
                {
                    // Not selected → use whatever background the item currently has
                    bgColor = e.Item.BackColor;
                }

                // Fill that item’s entire row exactly one time, using bgColor.
                using (var bg = new SolidBrush(bgColor))
                {
                    // The row background is painted once here. OnDrawSub then draws only the text
                    // and guides, without clearing.
                    e.Graphics.FillRectangle(bg, e.Bounds);
                }
            }

            private void OnDrawSub(object s, DrawListViewSubItemEventArgs e)
            {
                var tag = (PrecedentInfo)e.Item.Tag;
                if (tag == null)
                {
                    e.DrawDefault = true;
                    return;
                }

                // Decide the text color, so that selected rows use white text
                Color textColor = e.SubItem.ForeColor;
                if (e.Item.Selected)
                {
                    textColor = SystemColors.HighlightText;  // forces white when selected
                }

                switch (e.ColumnIndex)
                {
                    // ----- column 0 (Reference) -------------------------------------------
                    case 0:
                        {
                            // Check if this is the output item
                            var info = e.Item.Tag as PrecedentInfo;
                            // The output row is at level 0 and starts at segment 1, so it draws no
                            // guide line.
                            int startSegment = info != null && info.IsOutput ? 1 : 0;
                            // (We want to highlight the function call and its args, e.g., [ HLOOKUP(..), "var", rngArea1, ... ].)
                            using (var pen = new Pen(Color.Silver))
                            {
                                // Each level up to and including this row's level adds one guide
                                // 16 pixels further right. A level-2 reference gets lines at 6, 22
                                // and 38.
                                for (int seg = startSegment; seg <= tag.Level; seg++)
                                {
                                    int x = e.Bounds.Left + 6 + (seg * INDENT);
                                    e.Graphics.DrawLine(pen, x, e.Bounds.Top, x,
                                                        e.Bounds.Bottom - 1);
                                }
                            }

                            // The text starts just past the deepest guide's slot, so guides never
                            // run through the text.
                            int textIndent = 6 + (tag.Level * INDENT);
                            var r0 = new Rectangle(e.Bounds.Left + textIndent, e.Bounds.Top,
                                                   e.Bounds.Width - textIndent, e.Bounds.Height);
                            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.Item.Font, r0,
                                                  textColor,
                                                  TextFormatFlags.VerticalCenter);
                            break;
                        }

                    // ----- column 1 (Mini “fx” column) ------------------------------------
                    case 1:
                        // Some drawing explicitly indicates if a “section” drillable (i.e. not a FUNCTION).
                        TextRenderer.DrawText(
                                e.Graphics,
                                e.SubItem.Text,
                                e.SubItem.Font,
                                e.Bounds,
                                textColor,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        break;

                    // ----- column 2 (Argument) -------------------------------------------
                    case 2:
                        {
                            // Value: for references, show the sub-reference’s current value; for functions, show the function’s evaluated result
                            var r2 = new Rectangle(e.Bounds.Left + 4, e.Bounds.Top,
                                                   e.Bounds.Width - 4, e.Bounds.Height);
                            // The 4-pixel inset lines up the value text with the reference text's
                            // own padding.
                            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font, r2,
                                                  textColor,
                                                  TextFormatFlags.VerticalCenter);
                            break;
                        }

                    // ----- fallback ------------------------------------------------------
                    default:
                        e.DrawDefault = true;
                        break;
                }
            }

            /* ---------- helpers ---------- */
            private int NextRef(int i)
            {
                // n must be above zero. OnKeyDown returns early when _shown is empty, which keeps
                // the modulo from dividing by zero.
                int n = _shown.Count, j = i;
                // The search wraps around and skips non-reference rows. With 4 rows and i = 3 it
                // checks 0 first. Landing back on i means no other reference exists, so i is
                // returned.
                do { j = (j + 1) % n; } while (!_shown[j].IsReference && j != i);
                return j;
            }
            private int PrevRef(int i)
            {
                int n = _shown.Count, j = i;
                // Adding n before the modulo keeps j from going negative. With n = 4 and i = 0,
                // the first candidate is 3.
                do { j = (j - 1 + n) % n; } while (!_shown[j].IsReference && j != i);
                return j;
            }

            private void RestoreHidden()
            {
                // Hide rows / columns we un‑hid earlier
                foreach (var r in _unhiddenRows)
                {
                    try
                    {
                        r.Hidden = true;
                    }
                    catch { }
                }
                foreach (var c in _unhiddenCols)
                {
                    try
                    {
                        c.Hidden = true;
                    }
                    catch { }
                }

                _unhiddenRows.Clear();
                _unhiddenCols.Clear();
            }

            /* ---------- SafeSelect ---------- */
            private static void SafeSelect(Excel.Range rng)
            {
                Excel.Application app = rng.Application;
                bool screenUpdating = app.ScreenUpdating;
                bool events = app.EnableEvents;

                try
                {
                    app.ScreenUpdating = false;
                    // Events are switched off so that Activate and Goto do not start the
                    // workbook's own selection or activation handlers. Both settings are restored
                    // in the finally block.
                    app.EnableEvents = false;

                    Excel.Range target = rng;
                    // Goto on a range from another sheet needs that sheet, and its workbook
                    // window, in front.
                    target.Worksheet.Activate();
                    app.Goto(target, true);    // select the range

                    try
                    {
                        Excel.Window win = app.ActiveWindow;
                        // Centring uses the top-left cell of a multi-cell range, not the middle of
                        // the range.
                        Excel.Range first = target.Cells[1, 1] as Excel.Range;
                        int row = first.Row;
                        int col = first.Column;

                        // Get window dimensions (cells used in the viewport)
                        int vRows = win.VisibleRange.Rows.Count;
                        int vCols = win.VisibleRange.Columns.Count;

                        // Compute topmost/left so the target is roughly centered
                        int newRow = Math.Max(1, row - vRows / 2);
                        int newCol = Math.Max(1, col - vCols / 2);

                        // Set which cell is shown at the top-left of the viewport
                        win.ScrollRow = newRow;
                        win.ScrollColumn = newCol;

                        Marshal.ReleaseComObject(first);
                    }
                    catch { /*ignore*/ }
                }
                finally
                {
                    app.EnableEvents = events;
                    app.ScreenUpdating = screenUpdating;
                }
            }

            private void UnhideForRange(Excel.Range rng)
            {
                if (rng == null) return;

                // single full column
                if (rng.get_Address() == rng.EntireColumn.get_Address())
                {
                    Excel.Range col = rng.EntireColumn;
                    if (col.Hidden == true)
                    {
                        col.Hidden = false;
                        _unhiddenCols.Add(col);
                    }
                    return;
                }

                // single full row
                if (rng.get_Address() == rng.EntireRow.get_Address())
                {
                    Excel.Range row = rng.EntireRow;
                    if (row.Hidden == true)
                    {
                        row.Hidden = false;
                        _unhiddenRows.Add(row);
                    }
                    return;
                }

                //----rows----
                foreach (Excel.Range r in rng.Rows)
                {
                    Excel.Range rh = r.EntireRow;
                    // Skip rows that are visible and were not unhidden by us
                    if (rh.Hidden != true && !_unhiddenRows.Contains(rh))
                    {
                        continue;
                    }

                    try
                    {
                        // The try only wraps the write. If the sheet is protected the row stays
                        // hidden and is not tracked.
                        rh.Hidden = false;                     // ONE interop instead of two
                        _unhiddenRows.Add(rh);
                    }
                    catch { /* protected sheet – ignore */ }
                }

                //----columns----
                foreach (Excel.Range c in rng.Columns)
                {
                    Excel.Range ch = c.EntireColumn;
                    if (ch.Hidden != true && !_unhiddenCols.Contains(ch))
                    {
                        continue;                       // nothing to do
                    }

                    try
                    {
                        ch.Hidden = false;                     // ONE interop instead of two
                        _unhiddenCols.Add(ch);
                    }
                    catch { /* protected sheet – ignore */ }
                }
            }

            /* ---------- pale highlight ---------- */
            private static Color Lighten(Color c, double f = 0.7) =>
                Color.FromArgb(
                    c.R + (int)((255 - c.R) * f),
                    c.G + (int)((255 - c.G) * f),
                    c.B + (int)((255 - c.B) * f));

            private bool _isClosing = false;

            /* ---------- Auto-move form away from selection ---------- */
            private Rectangle GetRangeScreenCoordinates(Excel.Range range)
            {
                if (range == null) return Rectangle.Empty;

                try
                {
                    Excel.Window window = range.Application.ActiveWindow;

                    // Range position and size in points
                    double left = range.Left;
                    double top = range.Top;
                    double width = range.Width;
                    double height = range.Height;

                    // Convert to screen coordinates
                    int screenLeft = window.ActivePane.PointsToScreenPixelsX((int)left);
                    int screenTop = window.ActivePane.PointsToScreenPixelsY((int)top);
                    int screenRight = window.ActivePane.PointsToScreenPixelsX((int)(left + width));
                    int screenBottom = window.ActivePane.PointsToScreenPixelsY((int)(top + height));

                    return new Rectangle(screenLeft, screenTop, screenRight - screenLeft, screenBottom - screenTop);
                }
                catch
                {
                    return Rectangle.Empty;
                }
            }

            // Moves the form so it does not cover the selected range, and back once it no longer would.
            private void AutoMoveFormAwayFromRange(Excel.Range selectedRange)
            {
                // Form and range are compared in screen pixels. If the range's position cannot be
                // read, it is Rectangle.Empty, and an empty rectangle intersects nothing, so the
                // form does not move.
                Rectangle formBounds = this.Bounds;
                Rectangle rangeBounds = GetRangeScreenCoordinates(selectedRange);

                if (!formBounds.IntersectsWith(rangeBounds))
                {
                    // Check if we can return to original position
                    if (_hasMovedAway && _originalPosition != Point.Empty)
                    {
                        // The form only returns to its remembered spot when that spot would not
                        // cover the current range either.
                        Rectangle originalBounds = new Rectangle(_originalPosition, this.Size);
                        if (!originalBounds.IntersectsWith(rangeBounds))
                        {
                            this.Location = _originalPosition;
                            _hasMovedAway = false;
                        }
                    }
                    return;
                }

                // Store original position before first move
                if (!_hasMovedAway)
                {
                    // Only the first move is recorded, so after several moves the form still
                    // returns to where the user left it.
                    _originalPosition = this.Location;
                }

                Rectangle screenBounds = Screen.FromControl(this).WorkingArea;

                // List of preferred positions (right of range, left of range, below, above)
                Point[] candidates = {
                // Right of range with margin
                new Point(rangeBounds.Right + MARGIN, this.Location.Y),
                // Left of range with margin
                new Point(rangeBounds.Left - this.Width - MARGIN, this.Location.Y),
                // Below range with margin
                new Point(this.Location.X, rangeBounds.Bottom + MARGIN),
                // Above range with margin
                new Point(this.Location.X, rangeBounds.Top - this.Height - MARGIN),
                // Right of range, aligned with top
                new Point(rangeBounds.Right + MARGIN, rangeBounds.Top),
                // Left of range, aligned with top
                new Point(rangeBounds.Left - this.Width - MARGIN, rangeBounds.Top)
            };

                Point bestPosition = this.Location;
                double minDistance = double.MaxValue;

                // Find closest non-overlapping position
                foreach (var candidate in candidates)
                {
                    Rectangle candidateBounds = new Rectangle(candidate, this.Size);

                    // Check if candidate fits on screen and doesn't overlap range
                    if (screenBounds.Contains(candidateBounds) &&
                        !candidateBounds.IntersectsWith(rangeBounds))
                    {
                        // Straight-line distance from the current location. The nearest valid
                        // candidate wins, and ties go to the earlier entry in the array.
                        double distance = Math.Sqrt(
                            Math.Pow(candidate.X - this.Location.X, 2) +
                            Math.Pow(candidate.Y - this.Location.Y, 2));

                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            bestPosition = candidate;
                        }
                    }
                }

                // Move to best position if found
                if (bestPosition != this.Location)
                {
                    this.Location = bestPosition;
                    _hasMovedAway = true;
                }
            }

            /* ---------- query Excel & highlight ---------- */
            private void Highlight()
            {
                if (_cur < 0 || _cur >= _shown.Count) return;

                var sel = _shown[_cur];

                if (sel.IsReference && sel.Range == null)
                {
                    // An unresolved reference is retried here by opening its workbook read-only.
                    // Any workbook opened this way is closed again when the form closes.
                    var refRange = ResolveClosedReference(sel.RefText ?? sel.DisplayText);
                    if (refRange != null)
                    {
                        sel.UpdateRange(refRange);          // fill it in
                        // SubItems[2] is the Value column. It still holds the text from when the
                        // range was not yet resolved.
                        _list.Items[_cur].SubItems[2].Text = GetFormattedValue(refRange);
                    }
                }

                // This stops OnSelectedIndexChanged from running Highlight again when it fires
                // because of the Selected assignment below.
                _updating = true;

                /* 1. clear previous formula highlight */
                RestoreHidden();

                // The output row stores -2, so this clear is skipped when moving away from it. It
                // never had a span in the textbox.
                if (_prevStart >= 0)
                {
                    // Start counts the formula's '=' at index 0, and the textbox shows the
                    // address, then '=', then the rest. For origin "B7" (prefix "B7=", length 3),
                    // a reference at Start 5 in "=SUM(A1)" sits at 5 + 3 - 1 = 7 in "B7=SUM(A1)".
                    _currentFormulaLabel.Select(_prevStart + _formulaPrefixLength - 1, _prevLen);
                    _currentFormulaLabel.SelectionBackColor = _currentFormulaLabel.BackColor;
                }


                /* 2. clear previous grid highlight */
                foreach (var x in _list.Items) ((ListViewItem)x).BackColor = _list.BackColor;

                // A function row groups itself. A reference row groups under the last function
                // entry that strictly contains its Start (with Start order, the innermost one).
                // The output row has no group.
                var group = (!sel.IsOutput && !sel.IsReference)
                    ? sel
                    : (!sel.IsOutput && sel.IsReference)
                        ? _precedents.Where(p => !p.IsReference).LastOrDefault(p => sel.Start > p.Start && sel.Start < p.Start + p.Length)
                        : null;
                if (group != null)
                {
                    var groupColor = _groupHL;
                    if (sel.IsReference && sel.ColorIndex >= 0)
                        groupColor = Lighten(_colors[sel.ColorIndex % _colors.Length], 0.90);
                    for (int k = 0; k < _shown.Count; k++)
                    {
                        var pk = _shown[k];
                        // Rows are tinted when their Start is strictly inside the group span. The
                        // group's own row is also tinted, because no row strictly contains its own
                        // Start.
                        if ((!pk.IsReference && pk == group) || (pk.Start > group.Start && pk.Start < group.Start + group.Length))
                            _list.Items[k].BackColor = groupColor;
                    }
                }

                /* 3. formula highlight */
                if (!sel.IsOutput)
                {
                    _currentFormulaLabel.Select(sel.Start + _formulaPrefixLength - 1, sel.Length);
                    var hlColor =
                         sel.IsReference && sel.ColorIndex >= 0
                           ? Lighten(_colors[sel.ColorIndex % _colors.Length], 0.7)
                           : _groupHL;
                    _currentFormulaLabel.SelectionBackColor = hlColor;
                    // Setting the length to zero drops the selection, so only the painted back
                    // colour stays. HideSelection hides the caret.
                    _currentFormulaLabel.SelectionLength = 0;
                    _prevStart = sel.Start;
                    _prevLen = sel.Length;
                }
                else
                {
                    // Set up for when user toggles away from root output
                    _prevStart = -2;
                    _prevLen = 0;
                }

                _list.Items[_cur].Selected = true;
                _list.EnsureVisible(_cur);
                _updating = false;

                // De-couple Excel UI work from the list highlight so the row color paints immediately
                if (sel.IsReference && sel.Range != null)
                {
                    // Unhiding runs now, while selecting and scrolling wait one message cycle.
                    // This lets the list repaint before the spreadsheet takes focus.
                    try { UnhideForRange(sel.Range); } catch { }

                    // Yield one UI cycle, then do Goto + auto-move
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        // The form may close during that cycle. Its handle-based calls would then
                        // act on a form being torn down.
                        if (_isClosing) return;
                        try
                        {
                            SafeSelect(sel.Range);
                            AutoMoveFormAwayFromRange(sel.Range);
                            // Selecting in the spreadsheet moves focus there. Focus is taken back
                            // so the arrow keys keep driving the list.
                            this.Activate();
                        }
                        catch { }
                    }));
                }
            }
        }
        #endregion

        #region Evaluation Cache & Helpers

        // Cache for number-format so we don’t hit Excel every time we draw.
        private static readonly Dictionary<string, string> _fmtCache =
            new Dictionary<string, string>(256);
        /// <summary>
        /// Both caches are static. The evaluation cache is cleared at the start of each trace;
        /// the format cache lasts across every form opened in this session.
        /// </summary>
        private static readonly Dictionary<string, string> _evalCache =
            new Dictionary<string, string>(128);
        #endregion

        #region Parsing & Evaluation
        // Precompiled regexes (faster startup, fewer allocs)
        private static readonly Regex FuncRx =
            new Regex(@"\b[A-Za-z_][A-Za-z0-9_]*\s*\(", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Matches cell refs, optional sheet prefix ('QUOTED' or SheetName). !
        // Allows optional "SheetName!" or "'My Sheet'!".
        private static readonly Regex RefRx = new Regex(
            @"(?:(?:'[^']+'|[^!,\s()+\-*/^<>]+)!)?" +          // optional Sheet!/'Sheet Name'!
            @"((?:\b\w+\[[^\]]*\]|@\[[^\]]*\]|\[\[[^\]]*\]\])|" + // table/structured ref
            @"\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?|" + // A1 or A1:B2
            @"\$?[A-Za-z]{1,3}:\$?[A-Za-z]{1,3}|\$?\d+:\$?\d+)",    // A:B or 1:2
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Display-only formula simplifier (no behavior changes)
        private sealed class Replacement
        {
            public int OrigStart;
            public int OrigLen;
            public int NewLen;
        }

        // Remove "'C:\path\" for DISPLAY ONLY.
        // Keeps "[Workbook]Sheet1!A1" so the user still sees where refs point.
        // Also returns a list of replacements to retarget precedent spans.
        private static string SimplifyFormulaForDisplay(string original, out List<Replacement> reps)
        {
            reps = new List<Replacement>(8);
            // An empty formula, or one without '=', is returned unchanged with an empty list, so
            // the span retargeting does nothing.
            if (string.IsNullOrEmpty(original) || original[0] != '=')
            {
                return original;
            }

            // 'C:\path\[Book]Sheet'!   →   [Book]Sheet!
            var rx = new Regex(@"'(?<path>[A-Za-z]:\\[^']*?)\[(?<book>[^\]]+)\](?<sheet>[^']+)'(?<bang>!)",
                               RegexOptions.CultureInvariant);

            var sb = new StringBuilder();
            int lastIndex = 0;

            foreach (Match m in rx.Matches(original))
            {
                if (m.Index > lastIndex)
                    sb.Append(original, lastIndex, m.Index - lastIndex);

                var book = m.Groups["book"].Value;
                var sheet = m.Groups["sheet"].Value;
                var bang = m.Groups["bang"].Value;

                var replacement = "[" + book + "]" + sheet + bang;
                sb.Append(replacement);

                // Each record keeps the original index and both lengths, so spans recorded against
                // the original formula can be moved to the displayed one.
                reps.Add(new Replacement
                {
                    OrigStart = m.Index,
                    OrigLen = m.Length,
                    NewLen = replacement.Length
                });

                lastIndex = m.Index + m.Length;
            }

            if (lastIndex < original.Length)
                sb.Append(original, lastIndex, original.Length - lastIndex);

            return sb.ToString();
        }

        // Update a single info’s Start/Length to "displayed" coordinates based on replacements.
        // Shifts Start by the amount contributed by replacements that are entirely before it,
        // and shrinks Length by any overlap with replaced spans.
        private static void RetargetPrecedentSpansForDisplay(List<PrecedentInfo> precs, List<Replacement> reps)
        {
            // Nothing shifts when the display text has no path removed, so spans stay in
            // original-formula coordinates, which already match the display.
            if (reps == null || reps.Count == 0 || precs == null || precs.Count == 0) return;

            // Write to the backing fields (they’re get-only auto-props in this file).
            var fldStart = typeof(PrecedentInfo).GetField("<Start>k__BackingField",
                                BindingFlags.Instance | BindingFlags.NonPublic);
            var fldLen = typeof(PrecedentInfo).GetField("<Length>k__BackingField",
                                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var p in precs)
            {
                int newStart = p.Start;
                int newLen = p.Length;

                // Process replacements in order to account for preceding offsets
                foreach (var r in reps)
                {
                    // For example, "'C:\D\[B.xlsx]S'!" (17 characters) becomes "[B.xlsx]S!" (10
                    // characters), so delta is 7.
                    int deltaBefore = r.OrigLen - r.NewLen; // how much shorter “displayed” is

                    int reqStart = r.OrigStart;
                    int reqEnd = r.OrigStart + r.OrigLen;

                    int pStart = newStart;
                    int pEnd = newStart + newLen;

                    // Case A: replacement completely BEFORE p → shift left by deltaBefore
                    if (pStart >= reqEnd)
                    {
                        newStart -= deltaBefore;
                        continue;
                    }

                    // Case B: outside-overlap → shrink length by overlap
                    if (pEnd > reqStart)
                    {
                        int lostStart = Math.Max(pStart, reqStart);
                        int lostEnd = Math.Min(pEnd, reqEnd);
                        int lostLen = Math.Max(0, lostEnd - lostStart);

                        if (lostLen > 0)
                        {
                            // Proportionally adjust length by the size of the lost overlap
                            int adj = (int)Math.Round(lostLen * (double)(r.OrigLen - r.NewLen) / r.OrigLen);
                            newLen -= Math.Max(0, adj);
                        }
                    }
                }

                // Reference spans are much easier to get right: use the displayed text length.
                if (p.IsReference && !string.IsNullOrEmpty(p.DisplayText))
                {
                    // A reference's displayed text is exactly what the textbox shows, so its
                    // length replaces the calculated one. This also covers a reference whose own
                    // path was removed.
                    newLen = p.DisplayText.Length;
                }

                // Write back updated values (if fields are accessible)
                fldStart?.SetValue(p, newStart);
                fldLen?.SetValue(p, newLen);
            }
        }

        // Recompute function/parenthesis span lengths by matching parentheses in the displayed text.
        private static void FixNonReferenceLengthsUsingDisplayedFormula(List<PrecedentInfo> precs, string displayed)
        {
            // This must run after RetargetPrecedentSpansForDisplay, because it reads Start as an
            // index into the displayed text.
            if (precs == null || precs.Count == 0 || string.IsNullOrEmpty(displayed)) return;

            var fldLen = typeof(PrecedentInfo).GetField("<Length>k__BackingField",
                                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var p in precs)
            {
                if (p.IsReference) continue;

                int start = p.Start;
                if (start < 0 || start >= displayed.Length) continue;

                // For a function entry, Start points at the name, so the search finds the '('
                // after it. A "( )" entry starts on its '(' directly.
                int openParen = displayed[start] == '(' ? start : displayed.IndexOf('(', start);
                if (openParen < 0) continue;

                int depth = 1;
                int i = openParen + 1;
                for (; i < displayed.Length && depth > 0; i++)
                {
                    char c = displayed[i];
                    if (c == '(') depth++;
                    else if (c == ')') depth--;
                }
                // If the displayed text has no matching ')', the length from the retarget step is
                // kept.
                if (depth != 0) continue;

                // The length runs from the entry's Start (the name) to just past ')'. For
                // "SUM(A1)" at 1 in "=SUM(A1)" it gives 8 - 1 = 7.
                int length = i - start;  // i now points just past the closing ')'
                if (length > 0)
                    fldLen?.SetValue(p, length);
            }
        }

        // Display form of a single reference: 'C:\path\[Book]Sheet'!A1 → [Book]Sheet!A1
        private static string SimplifyExternalReference(string refText)
        {
            var rx = new Regex(@"'(?<path>[A-Za-z]:\\[^']*?)\[(?<book>[^\]]+)\](?<sheet>[^']+)'(?<bang>!)",
                               RegexOptions.CultureInvariant);
            // This pattern is the same as the one in SimplifyFormulaForDisplay. Both must stay the
            // same so that a reference's display text matches the formula text shown around it.
            return rx.Replace(refText, m => "[" + m.Groups["book"].Value + "]" + m.Groups["sheet"].Value + m.Groups["bang"].Value);
        }

        /// <summary>
        /// Walks the formula string, finds every "FuncName(" via regex, matches parentheses,
        /// records one entry per function call with its evaluated value, then one entry per cell reference.
        /// </summary>
        private static void ParseFormula(Excel.Application app, string formula, Excel.Range activeCell, List<PrecedentInfo> precedents)
        {
            // Both match sets are taken from the same unmodified formula, so every Start recorded
            // below is an index into that string, counting the leading '=' as index 0.
            MatchCollection funcMatches = FuncRx.Matches(formula);
            MatchCollection refMatches = RefRx.Matches(formula);

            // --------------------------------------------------------------------
            // STEP A: find every “FunctionName(” (top‐level or nested, it doesn’t matter yet).
            var coveredIndices = new HashSet<int>();
            foreach (Match m in funcMatches)
            {
                int start = m.Index;
                // The match ends with the '(' itself, because the pattern requires it. For "SUM("
                // at index 1, parenIndex is 1 + 4 - 1 = 4.
                int parenIndex = m.Index + m.Length - 1;  // This is the index of the '(' char
                int depth = 1;
                int i = parenIndex + 1;

                // 1) regex gives us "HLOOKUP(" at [start .. start+len)
                //    We need to scan forward until depth==0 to find the matching ')'
                for (; i < formula.Length && depth > 0; i++)
                {
                    char c = formula[i];
                    if (c == '(') depth++;
                    else if (c == ')') depth--;
                }
                // If the formula text runs out before depth returns to 0, the call has no closing
                // ')' and gets no entry.
                if (depth != 0) continue;  // unbalanced; skip

                // For "=SUM(A1)" the call starts at 1, and i stops at 8 just past ')', so the
                // length is 7 and the text is "SUM(A1)".
                int length = i - start;  // i now points just past the closing ')'
                string funcText = formula.Substring(start, length);    // e.g. "HLOOKUP(D32,$A$1:$I$32,COLUMN(B:B),-1)"

                // 2) Evaluate “the whole function” exactly once via app.Evaluate.
                //    (This will evaluate nested calls too, but that’s fine: we don’t look inside.)
                string funcVal = GetCachedEvaluation(app, funcText, activeCell);

                // 3) Add one function entry holding its evaluated value.
                precedents.Add(new PrecedentInfo(funcText, start, length, funcVal));
            }

            // Add parentheses
            ParseBareParentheses(app, formula, activeCell, precedents);

            // Loop through references instead
            foreach (Match rm in refMatches)
            {
                if (coveredIndices.Contains(rm.Index)) continue;
                coveredIndices.Add(rm.Index);  // also avoid double-grabbing groupings
                string refText = rm.Value;

                // Build a "minimal yet unambiguous" reference (for display) from refText.
                //  • keep [Book] if present
                //  • drop the folder path of external references
                //  • keep '!' and the cell/range A1 or A1:B2
                string simplifiedRef = SimplifyExternalReference(refText);

                // Try to find a Range if the workbook is open (resolver uses refText)
                Excel.Range cellRange = TryGetOpenRange(app, refText);

                // Store with simplified display text.
                precedents.Add(new PrecedentInfo(cellRange, simplifiedRef, rm.Index, rm.Length) { RefText = refText });
            }
        }

        private static Excel.Range TryGetOpenRange(Excel.Application app, string refText)
        {
            try
            {
                return app.Range[refText];
            }
            catch
            {
                return null;
            }
        }

        // Bare parentheses packet instead (to match recursiveness of nested functions!)
        private static void ParseBareParentheses(Excel.Application app, string formula, Excel.Range activeCell, List<PrecedentInfo> precedents)
        {
            var stack = new Stack<int>();
            var coveredIndices = new HashSet<int>();

            // Every '(' that closes a FuncRx match is marked as a function call, so it is never
            // treated as a bare parenthesis.
            foreach (Match m in FuncRx.Matches(formula))
            {
                int parenIndex = m.Index + m.Length - 1;
                coveredIndices.Add(parenIndex);
            }

            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];

                if (c == '(')
                {
                    // The look-back below also catches calls FuncRx misses. A '(' right after a
                    // letter, digit or '_' is taken as a call even when the identifier does not
                    // fit the regex.
                    if (!coveredIndices.Contains(i))
                    {
                        // Check if previous non‐space char is an identifier char
                        int prev = i - 1;
                        while (prev >= 0 && char.IsWhiteSpace(formula[prev])) prev--;

                        bool isFuncCall = prev >= 0 &&
                                          (char.IsLetterOrDigit(formula[prev]) || formula[prev] == '_');
                        // Function-call openers push -1, so their ')' pops that marker and is
                        // ignored. Unmatched ')' characters are ignored too.
                        stack.Push(isFuncCall ? -1 : i);
                    }
                    else
                    {
                        stack.Push(-1);
                    }
                }
                else if (c == ')' && stack.Count > 0)
                {
                    // match closing of REAL bare paren
                    int start = stack.Pop();
                    if (start < 0) continue;
                    // Inclusive span: for "=(A1+B1)*2" the opener is at 1 and the closer at 7,
                    // giving length 7 and the text "(A1+B1)".
                    int length = i - start + 1;
                    string text = formula.Substring(start, length);
                    string value = GetCachedEvaluation(app, text, activeCell);
                    // Every bare group shares the label "( )". Its own text is only used as the
                    // evaluation key.
                    precedents.Add(new PrecedentInfo("( )", start, length, value));
                }
            }
        }

        private static string GetCachedEvaluation(Excel.Application app, string funcText, Excel.Range originCell)
        {
            // This cache is static and keyed by the origin cell's full address and the formula
            // text, so the same text in different cells is evaluated separately.
            string key = originCell.get_Address(External: true) + "|" + funcText;
            if (_evalCache.TryGetValue(key, out string cached)) return cached;
            string result = EvaluateFunctionFormatted(app, funcText, originCell);
            // Once 1000 entries exist, new results are still returned but no longer stored.
            if (_evalCache.Count < 1000) _evalCache[key] = result;
            return result;
        }

        /// <summary>
        /// Evaluate funcText with Excel itself and put the result into result as a formatted string
        /// </summary>
        private static string EvaluateFunctionFormatted(Excel.Application app, string funcText, Excel.Range originCell)
        {
            object val = null;

            // Attempt 1: evaluate as a formula
            try { val = app.Evaluate("=" + funcText); }
            catch { /* no-op: we'll try fallback below */ }

            // Attempt 2 (fallback): if XLOOKUP didn't evaluate (e.g., {1,2,3} literal not supported),
            // rewrite XLOOKUP → INDEX/MATCH(0) that emulates the usual "no match → 0" case.
            if (val == null && funcText.StartsWith("XLOOKUP(", StringComparison.OrdinalIgnoreCase))
            {
                // Only reached when the first attempt gave null. An Excel error value is not null,
                // so it does not trigger the rewrite.
                string rewritten = ConvertXLookupToIndexMatch(funcText);
                if (!string.IsNullOrEmpty(rewritten))
                {
                    try { val = app.Evaluate("=" + rewritten); } catch { /* ignore*/ }
                }
            }

            // If an actual Excel error, return plain error text and bail early
            if (IsExcelError(val)) return ConvertExcelErrorToText(val);

            // Find a plausible number-format and then apply TEXT consistently in
            // both the success and the error-fallback paths.
            string numberFormat = DetermineNumberFormat(app, funcText, originCell);
            return FormatWithExcel(app, val, numberFormat);
        }

        /// <summary>
        /// Helper to unwrap arrays (e.g., dynamic arrays return object[,]).
        /// If it's a single-element array, unwrap to that element; otherwise, return a placeholder.
        /// </summary>
        private static object UnwrapIfArray(object val)
        {
            // If val is an array (e.g., dynamic array result is object[,])
            if (val is object[,] arr)
            {
                // Excel COM arrays can be 1-based, so the lower bounds are read instead of
                // assuming index 0.
                int rows = arr.GetLength(0);
                int cols = arr.GetLength(1);
                if (rows == 1 && cols == 1)
                {
                    // Unwrap single-element array
                    return arr[arr.GetLowerBound(0), arr.GetLowerBound(1)];
                }
                else
                {
                    // Multi-element: e.g., "[16×5 array]"
                    return $"[{rows}×{cols} array]";
                }
            }
            else if (val is object[] flatArr)
            {
                // Rare 1D case
                if (flatArr.Length == 1)
                {
                    return flatArr[0];
                }
                else
                {
                    return $"[{flatArr.Length}-item array]";
                }
            }
            return val;
        }

        /// <summary>
        /// Determines the appropriate number format for an Excel formula.
        /// Returns the consistent format if all references match, else falls back to origin cell's format (cleaned of padding).
        /// Handles multiple matches by checking consistency across them. Short-circuits on first mismatch to reduce COM calls.
        /// </summary>
        /// <param name="app">Excel Application instance.</param>
        /// <param name="funcText">The function text (e.g., "HYPERLINK(E430 & \"#'Report'!A1\",\"NGN 100.00\")").</param>
        /// <param name="originCell">The origin cell (used for fallback if no matches or mixed formats).</param>
        /// <returns>The determined number format string (cleaned of Excel padding like "*").</returns>
        private static string DetermineNumberFormat(Excel.Application app, string funcText, Excel.Range originCell)
        {
            string consistentFormat = null;
            // References found inside the function text are checked one by one. They all must
            // share one number format, otherwise the origin cell's format is used.
            MatchCollection refMatches = RefRx.Matches(funcText);

            // If no refs, fall back to origin immediately
            if (refMatches.Count == 0)
            {
                // With no references, the origin cell's format is used. A null NumberFormat (which
                // a mixed-format range gives) becomes "General".
                return (originCell.NumberFormat as string ?? "General").Replace("*", "");
            }

            foreach (Match match in refMatches)
            {
                string refText = match.Value;
                Excel.Range refRange = null;
                try
                {
                    // The bare text is resolved against the active workbook and sheet, so an
                    // unqualified "A1" means A1 on whichever sheet is active.
                    refRange = app.Range[refText]; // May be single cell or range (e.g., B:B entire column)
                }
                catch { /* Invalid ref; skip */ }

                if (refRange != null)
                {
                    // Grab the format from the top-left cell
                    Excel.Worksheet sheet = refRange.Worksheet;
                    string refStyle = refRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    // The key is sheet name plus relative address without the workbook, so
                    // same-named sheets in different workbooks share one entry.
                    string cacheKey = $"{sheet.Name}|{refStyle}";
                    string fmt;
                    if (!_fmtCache.TryGetValue(cacheKey, out fmt))
                    {
                        Excel.Range cell = refRange.Cells[1, 1];
                        // "*" is removed because the fill-repeat part of a number format makes
                        // TEXT pad or fail. For example, "#,##0 *-" becomes "#,##0 -".
                        fmt = (cell.NumberFormat as string ?? "").Replace("*", "");
                        _fmtCache[cacheKey] = fmt;
                    }
                    // Check consistency (short-circuit on mismatch)
                    if (consistentFormat == null)
                    {
                        consistentFormat = fmt;
                    }
                    else if (fmt != consistentFormat)
                    {
                        // A mismatch makes the method use the origin cell's format. On this path
                        // the loop leaves before the release below.
                        consistentFormat = null; // Mixed; fall back immediately
                        break;
                    }
                    // Release COM for the range
                    if (refRange != null) Marshal.ReleaseComObject(refRange);
                }
            }

            // Use if consistent (non-empty); else origin
            if (!string.IsNullOrEmpty(consistentFormat))
            {
                // An empty consistent format, such as when all cells have no string format, also
                // falls back to the origin cell.
                return consistentFormat;
            }

            // Fallback: Origin's format (cleaned)
            return (originCell.NumberFormat as string ?? "General").Replace("*", "");
        }

        // One-and-done formatter
        private static string FormatWithExcel(Excel.Application app, object val, string fmt)
        {
            // Unwrapping comes first, so a single-cell array is formatted as a number and a larger
            // array arrives as its placeholder text.
            val = UnwrapIfArray(val);   // turns {12500} into 12500 (or a sensible fallback)

            if (val == null) return "";                                // safety first

            if (IsExcelError(val)) return ConvertExcelErrorToText(val);

            try
            {
                // TEXT applies the cell-style format. For example, 12500 with "#,##0.00" gives
                // "12,500.00".
                return app.WorksheetFunction.Text(val, fmt);           // ONE COM call
            }
            catch                                                       // last-chance
            {
                // Used when TEXT rejects the value or the format, for example a placeholder string
                // with a numeric format.
                return val.ToString();
            }
        }

        private static string ConvertXLookupToIndexMatch(string funcText)
        {
            // Find the start of the function args
            int openParen = funcText.IndexOf('(');
            if (openParen < 0) return null;
            // This takes everything between the first '(' and the last character, so it relies on
            // funcText ending in ')'. For "XLOOKUP(A1,B:B,C:C)", inner is "A1,B:B,C:C".
            string inner = funcText.Substring(openParen + 1, funcText.Length - openParen - 2);

            // Use a simple paren-aware comma splitter
            // (We only need the first 3 top-level args; ignore the rest.)
            var args = new List<string>(6);
            var sb = new StringBuilder();
            int depth = 0;
            foreach (char c in inner)
            {
                // Only commas at depth 0 split arguments, so "XLOOKUP(A1,B:B,IF(X,C:C,D:D))" still
                // yields three arguments.
                if (c == ',' && depth == 0)
                {
                    args.Add(sb.ToString().Trim());
                    sb.Clear();
                    continue;
                }
                if (c == '(') depth++;
                else if (c == ')') depth--;
                sb.Append(c);
            }
            args.Add(sb.ToString().Trim());

            // XLOOKUP needs a lookup value, a lookup array and a return array. With fewer, nothing
            // is rewritten.
            if (args.Count < 3) return null;

            // If a not_found argument is present and not 0, we can't emulate faithfully.
            if (args.Count >= 4 && args[3].Length > 0 && args[3] != "0") return null;

            string lookupValue = args[0];
            string lookupArray = args[1];
            string returnArray = args[2];

            // INDEX(returnArray, MATCH(lookupValue, lookupArray, 0))
            return $"INDEX({returnArray}, MATCH({lookupValue}, {lookupArray}, 0))";
        }

        // Check if result is an Excel error
        private static bool IsExcelError(object value)
        {
            if (value == null) return false;

            // Excel error values are typically integers with specific values
            if (value is int intValue)
            {
                // Common Excel error constants
                return intValue == -2146826281 || // #DIV/0!
                       intValue == -2146826246 || // #N/A
                       intValue == -2146826259 || // #NAME?
                       intValue == -2146826288 || // #NULL!
                       intValue == -2146826252 || // #NUM!
                       intValue == -2146826265 || // #REF!
                       intValue == -2146826273;   // #VALUE!
            }

            // Alternative: check if Value is of type "CVErr"
            var valueType = value.GetType();
            // Any type whose name contains "Error" also counts as an error, not only CVErr.
            if (valueType.Name == "CVErr" || valueType.Name.Contains("Error"))
                return true;

            // Check if the value string starts with "#" (common for Excel errors)
            try
            {
                string strValue = value.ToString();
                // A plain text value such as "#VALUE!" typed into a cell is also treated as an
                // error by this check.
                if (strValue.StartsWith("#") && (strValue.EndsWith("!") || strValue == "#N/A"))
                    return true;
            }
            catch { }

            return false;
        }

        // Convert Excel error to readable text
        private static string ConvertExcelErrorToText(object errorValue)
        {
            // Known Excel error codes
            if (errorValue is int intError)
            {
                // Keep these cases in step with IsExcelError. An int that passed that check but is
                // missing here would show "#ERROR!".
                switch (intError)
                {
                    case -2146826281:
                        return "#DIV/0!";
                    case -2146826246:
                        return "#N/A";
                    case -2146826259:
                        return "#NAME?";
                    case -2146826288:
                        return "#NULL!";
                    case -2146826252:
                        return "#NUM!";
                    case -2146826265:
                        return "#REF!";
                    case -2146826273:
                        return "#VALUE!";
                    default:
                        return "#ERROR!";
                }
            }

            // Otherwise use the value's own text
            try
            {
                // Non-int errors, such as the text form caught by IsExcelError, are shown as their
                // own string.
                return errorValue.ToString();
            }
            catch
            {
                return "#ERROR!";
            }
        }

        #endregion
    }
}
