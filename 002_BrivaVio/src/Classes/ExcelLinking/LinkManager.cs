/*
 * Lists the Excel-linked charts, ranges, tables and text hyperlinks in the active PowerPoint
 * presentation and lets the user jump to them, break them or point them at a different workbook.
 * The constructor captures the application and its active presentation, builds the controls, then
 * LoadLinks scans every shape on every slide into LinkInfo records, each stored in the Tag of its
 * list row. The selection handler, the buttons, the context menu and the keys all read those Tag
 * records back: selecting moves PowerPoint to the shape, Break Links clears tags or a run's click
 * action, and Change Source rewrites the workbook path in tags or in the hyperlink query. Refresh
 * discards the list and rescans, and closing releases the presentation's COM reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ppt = Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using ValleRel.Settings;
using Font = System.Drawing.Font;
using View = System.Windows.Forms.View;

namespace BrivaVio.Classes.ExcelLinking
{
    using Color = System.Drawing.Color;
    using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
    using File = System.IO.File;
    using Size = System.Drawing.Size;
    /// <summary>
    /// Dialog whose state is the application and presentation captured in the constructor plus the
    /// controls built in InitializeForm; ShowLinkManager is the entry point that shows it modally
    /// and disposes it afterwards.
    /// </summary>
    internal class LinkManager : PragmaticsForm
    {
        /// <summary>
        /// One detected link. Chart, range and table entries come from shape tags and fill LinkId
        /// and Tags; text entries come from a hyperlinked text run and fill TextRange, RunIndex and
        /// HyperlinkAddress instead.
        /// </summary>
        private class LinkInfo
        {
            /// <summary>
            /// Holds "Chart", "Table", "Range" or "Text"; the navigation, break and change-source
            /// handlers compare against "Text" exactly, so these strings must stay in step.
            /// </summary>
            public string LinkType { get; set; }
            /// <summary>
            /// Full workbook path; the list shows only its file name, the row tooltip shows the
            /// whole path, and File.Exists on it sets the status column.
            /// </summary>
            public string SourceFile { get; set; }
            /// <summary>
            /// Worksheet name and chart or range name joined with '!', e.g. "Data!Total".
            /// </summary>
            public string SourceLocation { get; set; }
            /// <summary>
            /// SlideIndex captured at scan time and passed to GotoSlide, so it goes stale if slides
            /// are reordered until the next Refresh.
            /// </summary>
            public int SlideNumber { get; set; }
            public string ShapeName { get; set; }
            public Slide Slide { get; set; }
            public Shape Shape { get; set; }
            /// <summary>
            /// The run object is deliberately kept unreleased during the scan so Break Links and
            /// Change Source can edit its click action later.
            /// </summary>
            public TextRange TextRange { get; set; }  // For text links
            public int RunIndex { get; set; }          // For text links
            public string LinkId { get; set; }
            public Dictionary<string, string> Tags { get; set; }
            /// <summary>
            /// Change Source parses this address, rewrites it and stores the result back, so a
            /// second change starts from the updated query.
            /// </summary>
            public string HyperlinkAddress { get; set; }
        }

        private readonly Microsoft.Office.Interop.PowerPoint.Application ppApp;
        /// <summary>
        /// Set only when an active presentation exists; OnFormClosed releases it through
        /// Marshal.ReleaseComObject.
        /// </summary>
        private readonly Presentation pres;
        private BetterListView linkListView;
        private FlowLayoutPanel buttonBar;
        private Button breakLinksButton;
        private Button changeSourceButton;
        private Button refreshButton;
        private Button closeButton;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private Label emptyState;
        private Panel emptyHost;
        private Panel main;
        private ContextMenuStrip listMenu;

        public LinkManager(Microsoft.Office.Interop.PowerPoint.Application application)
        {
            Dpi.ResetToDesign();   
            ppApp = application;

            // On this path pres stays null, InitializeForm never runs, and OnFormClosed checks
            // pres for null before releasing it.
            if (ppApp == null || ppApp.ActivePresentation == null)
            {
                MessageBox.Show("No active presentation found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            pres = ppApp.ActivePresentation;
            InitializeForm();
            // Widths depend on the list's client width and scrollbar, so they are recomputed once
            // the window is on screen at its final size.
            Shown += (s, e) => LayoutColumns();

            // The first scan runs inside the constructor, before ShowDialog, which is why
            // LoadLinks defers its column layout through AfterHandle.
            LoadLinks();
        }
        /// <summary>
        /// Runs action once the window handle exists. If it already exists, the action is posted
        /// with BeginInvoke and runs after the current message; otherwise a one-shot HandleCreated
        /// handler runs it.
        /// </summary>
        private void AfterHandle(Action action)
        {
            if (this.IsHandleCreated) { this.BeginInvoke(action); return; }
            EventHandler h = null;
            // h is declared before the lambda so the lambda can unsubscribe itself first, making
            // the handler fire only once even if the handle is recreated.
            h = (s, e) => { this.HandleCreated -= h; action(); };
            this.HandleCreated += h;
        }

        private void InitializeForm()
        {
            // Form
            this.Text = "Link Manager";
            this.ShowIcon = false;
            this.Icon = null;
            this.Size = new Size(Theme.Px(900), Theme.Px(650));
            this.MinimumSize = new Size(Theme.Px(720), Theme.Px(460));
            StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(248, 249, 250);
            this.Font = new Font("Segoe UI", 9F);
            // KeyPreview lets the form's KeyDown see F5, Delete and Ctrl+O even while the list has
            // focus.
            KeyPreview = true;
            this.KeyDown += LinkManager_KeyDown;

            // --- ListView ---
            linkListView = new BetterListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                MultiSelect = true,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9F),
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                ShowItemToolTips = true,
                OwnerDraw = true
            };
            Theme.DoubleBuffer(linkListView);

            // Column order 0 to 4 is fixed: LayoutColumns sets widths by index and Change Source
            // writes SubItems[1] and SubItems[4].
            linkListView.Columns.Add("Type", Theme.Px(100), HorizontalAlignment.Left);
            linkListView.Columns.Add("Source File", Theme.Px(320), HorizontalAlignment.Left);
            linkListView.Columns.Add("Location", Theme.Px(260), HorizontalAlignment.Left);
            linkListView.Columns.Add("Slide", Theme.Px(70), HorizontalAlignment.Left);
            linkListView.Columns.Add("Status", Theme.Px(120), HorizontalAlignment.Left);

            // OwnerDraw is on, so these handlers do all painting; DrawItem is left empty and every
            // cell is painted in DrawSubItem.
            linkListView.DrawColumnHeader += LinkListView_DrawColumnHeader;
            linkListView.DrawItem += LinkListView_DrawItem;
            linkListView.DrawSubItem += LinkListView_DrawSubItem;
            linkListView.SelectedIndexChanged += LinkListView_SelectedIndexChanged;
            linkListView.Resize += (s, e) => LayoutColumns();

            // --- Empty state ---
            emptyState = new Label
            {
                Text = "No links found",
                AutoSize = true,
                ForeColor = Color.FromArgb(107, 114, 128),
                Font = new Font("Segoe UI", 10F, FontStyle.Italic),
                Visible = false
            };
            // Fills the same area as the list; LoadLinks shows one or the other depending on
            // whether any links were found.
            emptyHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            emptyHost.Controls.Add(emptyState);
            // Centers the auto-sized label on every resize; e.g. a 600x400 host and a 100x20 label
            // put it at (250, 190).
            emptyHost.Resize += (s, e) => emptyState.Location = new Point(
                (emptyHost.Width - emptyState.Width) / 2, (emptyHost.Height - emptyState.Height) / 2);

            // --- Status bar ---
            statusStrip = new StatusStrip
            {
                BackColor = Theme.NavBg,
                Font = new Font("Segoe UI", 8.5F),
                Dock = DockStyle.Bottom,
                SizingGrip = false
            };
            statusLabel = new ToolStripStatusLabel("Ready")
            { ForeColor = Color.FromArgb(75, 85, 99) };
            statusStrip.Items.Add(statusLabel);

            // --- Button bar (ordered left → right: Break, Change, Refresh, Close;
            //     visually right-aligned with Close bottom-right) ---
            buttonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = Theme.Px(48),
                Padding = new Padding(0, Theme.Px(8), Theme.Px(12), Theme.Px(8)),
                FlowDirection = FlowDirection.RightToLeft,   // right-align like Word
                BackColor = Theme.SurfaceAlt
            };

            // create (closeButton must exist before buttonBar wiring below)
            closeButton = CreateButton("Close", isPrimary: false);
            // Close both closes directly and carries DialogResult.Cancel, and as CancelButton it
            // is also what Esc triggers.
            closeButton.Click += (a, b) => this.Close();
            closeButton.DialogResult = DialogResult.Cancel;   // keeps Esc = Close
            this.CancelButton = closeButton;

            refreshButton = CreateButton("Refresh", isPrimary: false);
            refreshButton.Click += RefreshButton_Click;

            changeSourceButton = CreateButton("Change Source", isPrimary: false);
            changeSourceButton.Click += ChangeSourceButton_Click;

            breakLinksButton = CreateButton("Break Links", isPrimary: false);
            breakLinksButton.Click += BreakLinksButton_Click;

            // RightToLeft flow: first added hugs the right edge.
            // Desired visual order L→R:  Break | Change | Refresh | Close
            // → add in reverse:          Close, Refresh, Change, Break
            buttonBar.Controls.AddRange(new Control[] { closeButton, refreshButton, changeSourceButton, breakLinksButton });

            // right-click menu mirrors the same actions
            listMenu = new ContextMenuStrip();
            // The menu passes a null sender; the handlers ignore the sender and check the
            // selection themselves, showing a "No Selection" message when it is empty.
            listMenu.Items.Add("Break Links", null, (a, b) => BreakLinksButton_Click(null, EventArgs.Empty));
            listMenu.Items.Add("Change Source…", null, (a, b) => ChangeSourceButton_Click(null, EventArgs.Empty));
            listMenu.Items.Add(new ToolStripSeparator());
            listMenu.Items.Add("Refresh", null, (a, b) => RefreshButton_Click(null, EventArgs.Empty));
            linkListView.ContextMenuStrip = listMenu;

            // --- Main card (padded surface holding the ListView) ---
            main = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(Theme.Px(12), Theme.Px(12), Theme.Px(12), 0)
            };
            Theme.Cardize(main);
            main.Controls.Add(linkListView);
            // Both children dock Fill inside main, so only the one left visible by LoadLinks is
            // seen.
            main.Controls.Add(emptyHost);

            // --- Assemble (add last → dock bottom rule) ---
            this.Controls.Add(main);
            // WinForms docks the last-added control first: statusStrip takes the bottom edge,
            // buttonBar sits just above it, and main fills the rest.
            this.Controls.Add(buttonBar);
            this.Controls.Add(statusStrip);

            // Nothing is selected yet, so Break Links and Change Source start disabled.
            UpdateActionButtons();
        }

        // ----- visual components (no rounded borders) -----
        private Button CreateButton(string text, bool isPrimary)
        {
            // Every call in this class passes isPrimary false, so all four buttons go through
            // GhostButton. The left margin spaces buttons apart in the right-to-left flow.
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Margin = new Padding(Theme.Px(8), 0, 0, 0),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = false
            };
            if (isPrimary) Theme.PrimaryButton(btn); else Theme.GhostButton(btn);
            return btn;
        }
        // ----- ListView drawing & theming -----
        private static class Ui
        {
            public static readonly Color HeaderBack = ColorTranslator.FromHtml("#EEEEEE");
            public static readonly Color HeaderText = Color.FromArgb(55, 65, 81);
            public static readonly Color HeaderBorder = Color.FromArgb(224, 224, 224);
            public static readonly Color RowAlt = Color.FromArgb(250, 252, 253);
            public static readonly Color RowGrid = Color.FromArgb(229, 231, 235);
            public static readonly Color RowSelect = Color.FromArgb(232, 244, 252);
        }

        /// <summary>
        /// Fills the header cell, draws a 1px separator at Right - 1 so it stays inside the cell,
        /// and insets the text 8px on the left and 4px on the right, with an ellipsis when it does
        /// not fit.
        /// </summary>
        private void LinkListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            using (var b = new SolidBrush(Ui.HeaderBack)) e.Graphics.FillRectangle(b, e.Bounds);
            using (var p = new Pen(Ui.HeaderBorder)) e.Graphics.DrawLine(p, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);
            var textRect = new Rectangle(e.Bounds.X + Theme.Px(8), e.Bounds.Y, e.Bounds.Width - Theme.Px(12), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, linkListView.Font, textRect,
                Ui.HeaderText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        private void LinkListView_DrawItem(object sender, DrawListViewItemEventArgs e) { /* subitems drawn individually */ }

        private void LinkListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            bool selected = (e.ItemState & ListViewItemStates.Selected) == ListViewItemStates.Selected;
            // Selection takes priority over zebra striping; otherwise rows with an odd ItemIndex
            // get RowAlt and the rest white.
            using (var b = new SolidBrush(selected ? Ui.RowSelect : (e.ItemIndex % 2 == 1 ? Ui.RowAlt : Color.White)))
                e.Graphics.FillRectangle(b, e.Bounds);

            // Unselected text uses the subitem ForeColor, which follows the item's ForeColor by
            // default, so LoadLinks' red for missing files shows through; selected rows switch to
            // black on the light selection color.
            var fore = selected ? Color.Black : e.SubItem.ForeColor;
            var textRect = new Rectangle(e.Bounds.X + Theme.Px(6), e.Bounds.Y, e.Bounds.Width - Theme.Px(10), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, linkListView.Font, textRect,
                fore, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Right-edge line per cell acts as the vertical grid, since GridLines is off.
            using (var p = new Pen(Ui.RowGrid)) e.Graphics.DrawLine(p, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);
            // The focus rectangle is drawn only once per row, in the first column, and only while
            // the list itself has focus.
            if (selected && e.ColumnIndex == 0 && linkListView.Focused) e.DrawFocusRectangle(e.Bounds);
        }

        /// <summary>
        /// Reads the list's window style bits to detect whether a vertical scrollbar is currently
        /// shown.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        private const int GWL_STYLE = -16, WS_VSCROLL = 0x00200000;

        /// <summary>
        /// Usable width for columns: the client width minus the system scrollbar width when
        /// WS_VSCROLL is set, minus one pixel, and never below 0. Example: client 800 with the bar
        /// shown and a 17px bar gives 800 - 17 - 1 = 782.
        /// </summary>
        private int ClientWidthNoVScroll()
        {
            bool vbarVisible = (GetWindowLong(linkListView.Handle, GWL_STYLE) & WS_VSCROLL) == WS_VSCROLL;
            int w = linkListView.ClientSize.Width - (vbarVisible ? SystemInformation.VerticalScrollBarWidth : 0);
            return Math.Max(0, w - 1);   // -1 so the column header doesn’t cover the last pixels
        }

        /// <summary>
        /// Splits the usable width 14/36/30/8 percent, and the Status column takes the remainder so
        /// truncation is absorbed. Example with w = 782: 109, 281, 234 and 62 sum to 686, leaving
        /// 96 for Status, then raised to at least Px(90). When that floor applies, the total can
        /// exceed w.
        /// </summary>
        private void LayoutColumns()
        {
            // Returns until all five columns from InitializeForm exist.
            if (linkListView.Columns.Count < 5) return;
            int w = ClientWidthNoVScroll();
            // Below 300px the previous widths are kept rather than shrinking columns to slivers.
            if (w < 300) return;

            int colType = (int)(w * 0.14);
            int colFile = (int)(w * 0.36);
            int colLoc = (int)(w * 0.30);
            int colSlide = (int)(w * 0.08);
            int colStatus = w - (colType + colFile + colLoc + colSlide);

            linkListView.Columns[0].Width = colType;
            linkListView.Columns[1].Width = colFile;
            linkListView.Columns[2].Width = colLoc;
            linkListView.Columns[3].Width = colSlide;
            linkListView.Columns[4].Width = Math.Max(Theme.Px(90), colStatus);
        }

        /// <summary>
        /// F5 always refreshes, while Delete and Ctrl+O act only when their button is enabled, that
        /// is, when rows are selected. Handled stops the key from reaching the list.
        /// </summary>
        private void LinkManager_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5) { RefreshButton_Click(this, EventArgs.Empty); e.Handled = true; return; }
            if (e.KeyCode == Keys.Delete && breakLinksButton.Enabled) { BreakLinksButton_Click(this, EventArgs.Empty); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.O && changeSourceButton.Enabled) { ChangeSourceButton_Click(this, EventArgs.Empty); e.Handled = true; }
        }

        /// <summary>
        /// Only the two selection-dependent actions toggle; Refresh and Close stay enabled.
        /// </summary>
        private void UpdateActionButtons()
        {
            bool any = linkListView.SelectedItems.Count > 0;
            breakLinksButton.Enabled = any;
            changeSourceButton.Enabled = any;
        }

        /// <summary>
        /// After updating the buttons, moves PowerPoint to the first selected link: go to its
        /// slide, select the shape, narrow to the hyperlinked run for text links, then activate
        /// PowerPoint. A failure, such as a shape deleted since the scan, is shown in the status
        /// bar instead of being thrown.
        /// </summary>
        private void LinkListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateActionButtons();
            if (linkListView.SelectedItems.Count == 0) return;
            // With several rows selected, only the first in list order is navigated to.
            var linkInfo = (LinkInfo)linkListView.SelectedItems[0].Tag;
            try
            {
                ppApp.ActiveWindow.View.GotoSlide(linkInfo.SlideNumber);
                linkInfo.Shape.Select(Office.MsoTriState.msoTrue);
                if (linkInfo.LinkType == "Text" && linkInfo.TextRange != null) linkInfo.TextRange.Select();
                ppApp.Activate();
            }
            catch (Exception ex) { statusLabel.Text = "Error navigating: " + ex.Message; }
        }
        /// <summary>
        /// Full rescan that replaces every row and clears the selection. BeginUpdate holds
        /// repainting of the list until EndUpdate, while DoEvents lets the status label repaint
        /// between slides.
        /// </summary>
        private void LoadLinks()
        {
            linkListView.BeginUpdate();
            linkListView.Items.Clear();
            statusLabel.Text = "Scanning presentation for links...";
            System.Windows.Forms.Application.DoEvents();

            var links = new List<LinkInfo>();
            int totalSlides = pres.Slides.Count, slideCount = 0;

            foreach (Slide slide in pres.Slides)
            {
                slideCount++;
                statusLabel.Text = "Scanning slide " + slideCount + " of " + totalSlides + "...";
                System.Windows.Forms.Application.DoEvents();

                // One shape can yield several entries: a chart entry, a range entry and one per
                // matching hyperlinked run, each checked independently.
                foreach (Shape shape in slide.Shapes)
                {
                    // A shape tag counts as present only when its value is non-empty; the
                    // comparison with "" is the presence test.
                    if (shape.Tags["Pragmatics_LinkedChart_ID"] != "")
                        links.Add(new LinkInfo { LinkType = "Chart", SourceFile = shape.Tags["Pragmatics_SourceWorkbookPath"],
                            SourceLocation = shape.Tags["Pragmatics_SourceWorksheet"] + "!" + shape.Tags["Pragmatics_SourceChart"],
                            SlideNumber = slide.SlideIndex, ShapeName = shape.Name, Slide = slide, Shape = shape,
                            LinkId = shape.Tags["Pragmatics_LinkedChart_ID"], Tags = GetShapeTags(shape) });

                    // ImportType "Table" labels the entry Table; any other value, including none,
                    // labels it Range.
                    if (shape.Tags["Pragmatics_LinkedRange_ID"] != "")
                        links.Add(new LinkInfo { LinkType = shape.Tags["Pragmatics_ImportType"] == "Table" ? "Table" : "Range",
                            SourceFile = shape.Tags["Pragmatics_SourceWorkbookPath"],
                            SourceLocation = shape.Tags["Pragmatics_SourceWorksheet"] + "!" + shape.Tags["Pragmatics_RangeName"],
                            SlideNumber = slide.SlideIndex, ShapeName = shape.Name, Slide = slide, Shape = shape,
                            LinkId = shape.Tags["Pragmatics_LinkedRange_ID"], Tags = GetShapeTags(shape) });

                    if (shape.HasTextFrame == Office.MsoTriState.msoTrue && shape.TextFrame.HasText == Office.MsoTriState.msoTrue)
                    {
                        var textFrame = shape.TextFrame;
                        var textRange = textFrame.TextRange;
                        // Count is re-read on each iteration, and run i is fetched by its 1-based
                        // index.
                        for (int i = 1; i <= textRange.Runs(-1, -1).Count; i++)
                        {
                            var run = textRange.Runs(i, -1);
                            var action = run.ActionSettings[PpMouseActivation.ppMouseClick];
                            var hyperlink = action.Hyperlink;

                            // Only click hyperlinks whose address starts with the custom textlink
                            // scheme count as links; others are ignored.
                            if (hyperlink != null && hyperlink.Address != null && hyperlink.Address.StartsWith("pragmatics-textlink://"))
                            {
                                // Parses the query into case-insensitive keys with unescaped
                                // values. Example: "?wb=Book.xlsx&ws=Data&nr=Total" gives location
                                // "Data!Total". Pieces without exactly one '=' are skipped, and
                                // any exception, such as a malformed URI, drops this run silently.
                                try
                                {
                                    var uri = new Uri(hyperlink.Address);
                                    string query = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                                    var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    foreach (var part in query.Split('&'))
                                    {
                                        var kv = part.Split('=');
                                        if (kv.Length == 2) parameters[kv[0]] = Uri.UnescapeDataString(kv[1]);
                                    }
                                    string workbook = parameters.ContainsKey("wb") ? parameters["wb"] : "";
                                    string worksheet = parameters.ContainsKey("ws") ? parameters["ws"] : "";
                                    string namedRange = parameters.ContainsKey("nr") ? parameters["nr"] : "";
                                    // All three of wb, ws and nr must be non-empty, otherwise the
                                    // run produces no entry.
                                    if (workbook != "" && worksheet != "" && namedRange != "")
                                        links.Add(new LinkInfo { LinkType = "Text", SourceFile = workbook,
                                            SourceLocation = worksheet + "!" + namedRange, SlideNumber = slide.SlideIndex,
                                            ShapeName = shape.Name, Slide = slide, Shape = shape, TextRange = run,
                                            RunIndex = i, HyperlinkAddress = hyperlink.Address });
                                }
                                catch {}
                            }
                            // Per-run COM objects are released, but the run is kept when it became
                            // the TextRange of the link just added, since that LinkInfo still uses
                            // it.
                            if (hyperlink != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(hyperlink);
                            if (action != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(action);
                            if (run != null && (links.Count == 0 || links[links.Count - 1].TextRange != run)) System.Runtime.InteropServices.Marshal.ReleaseComObject(run);
                        }
                    }
                }
            }

            // populate list with zebra + missing-file tints
            int rowIdx = 0;
            for (int i = 0; i < links.Count; i++)
            {
                var linkInfo = links[i];
                var item = new ListViewItem(linkInfo.LinkType);
                // Only the file name is shown; the tooltip set below carries the full path.
                item.SubItems.Add(Path.GetFileName(linkInfo.SourceFile));
                item.SubItems.Add(linkInfo.SourceLocation);
                item.SubItems.Add(linkInfo.SlideNumber.ToString());
                // File.Exists is false for an empty or unreachable path as well as a missing file,
                // so such rows show ✗.
                bool exists = File.Exists(linkInfo.SourceFile);
                string status = exists ? "✓" : "✗";
                item.SubItems.Add(status);
                item.Tag = linkInfo;
                item.ToolTipText = linkInfo.SourceFile;

                // Missing sources get red text on a pink tint; existing ones get dark text, with
                // odd rows set to RowAlt.
                if (!exists)
                {
                    item.ForeColor = Color.FromArgb(220, 38, 38);
                    item.BackColor = Color.FromArgb(254, 242, 242);
                }
                else
                {
                    item.ForeColor = Color.FromArgb(17, 24, 39);
                    if (rowIdx % 2 == 1) item.BackColor = Ui.RowAlt;
                }
                linkListView.Items.Add(item);
                rowIdx++;
            }

            linkListView.EndUpdate();
            // Deferred through AfterHandle because the first scan runs before the handle exists;
            // on Refresh it is posted and runs after the new rows are in, so the scrollbar check
            // sees the final row count.
            AfterHandle(LayoutColumns);
            statusLabel.Text = "Found " + links.Count + " link(s)";

            // empty state overlay
            bool empty = links.Count == 0;
            // Every Panel inside the list's parent gets the opposite visibility to the list, which
            // is how emptyHost appears when there are no links.
            linkListView.Visible = !empty;
            foreach (var ctrl in linkListView.Parent.Controls)
                if (ctrl is Panel p) p.Visible = empty;
            emptyState.Visible = empty;

            // Items.Clear dropped the selection, so this disables Break Links and Change Source
            // again.
            UpdateActionButtons();
        }

        /// <summary>
        /// Snapshot of all of the shape's tags, read by 1-based index; a repeated name keeps the
        /// last value.
        /// </summary>
        private Dictionary<string, string> GetShapeTags(Shape shape)
        {
            var tags = new Dictionary<string, string>();
            for (int i = 1; i <= shape.Tags.Count; i++) tags[shape.Tags.Name(i)] = shape.Tags.Value(i);
            return tags;
        }

        /// <summary>
        /// Asks for confirmation, then breaks each selected link. For a text link, the run's click
        /// action is set to none. For a shape link, every listed tag that has a value is
        /// overwritten with an empty string, so the next scan no longer sees it. An error shows a
        /// message for that shape and the loop moves on.
        /// </summary>
        private void BreakLinksButton_Click(object sender, EventArgs e)
        {
            if (linkListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more links to break.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("Are you sure you want to break " + linkListView.SelectedItems.Count + " link(s)?\nThis action cannot be undone.",
                    "Confirm Break Links", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            int count = 0;
            statusLabel.Text = "Breaking links...";
            System.Windows.Forms.Application.DoEvents();

            foreach (ListViewItem item in linkListView.SelectedItems)
            {
                var linkInfo = (LinkInfo)item.Tag;
                try
                {
                    if (linkInfo.LinkType == "Text")
                    {
                        if (linkInfo.TextRange != null)
                        {
                            var action = linkInfo.TextRange.ActionSettings[PpMouseActivation.ppMouseClick];
                            action.Action = PpActionType.ppActionNone;
                        }
                    }
                    else
                    {
                        // Both the chart and range tags are cleared regardless of the entry's
                        // type, so on a shape carrying both, breaking either entry removes both on
                        // the next scan.
                        string[] tagNames = { "Pragmatics_LinkedChart_ID", "Pragmatics_LinkedRange_ID", "Pragmatics_SourceWorkbookPath",
                              "Pragmatics_SourceWorksheet", "Pragmatics_SourceChart", "Pragmatics_RangeName", "Pragmatics_ImportType" };
                        foreach (var tagName in tagNames)
                            if (!string.IsNullOrEmpty(linkInfo.Shape.Tags[tagName])) linkInfo.Shape.Tags.Add(tagName, "");
                    }
                    count++;
                    // The row is removed immediately instead of rescanning; count includes only
                    // links that did not throw.
                    item.Remove();
                }
                catch (Exception ex) { MessageBox.Show("Error breaking link in shape '" + linkInfo.ShapeName + "': " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            statusLabel.Text = "Broke " + count + " link(s)";
            UpdateActionButtons();
        }

        /// <summary>
        /// Collects the distinct source paths of the selection, asks before merging several sources
        /// into one, opens the file picker in the first source's folder, then rewrites each
        /// selected link to the chosen file and updates its row in place.
        /// </summary>
        private void ChangeSourceButton_Click(object sender, EventArgs e)
        {
            if (linkListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more links to change source.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var uniqueSources = new List<string>();
            foreach (ListViewItem item in linkListView.SelectedItems)
            {
                string src = ((LinkInfo)item.Tag).SourceFile;
                // List.Contains compares paths ordinally and case-sensitively, so "C:\A.xlsx" and
                // "c:\a.xlsx" count as two sources and trigger the prompt.
                if (!uniqueSources.Contains(src)) uniqueSources.Add(src);
            }
            if (uniqueSources.Count > 1 && MessageBox.Show("Multiple source files are selected. Change all to a single new source?",
                    "Multiple Sources", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string initialDir = "";
            if (uniqueSources.Count > 0 && !string.IsNullOrEmpty(uniqueSources[0]))
            {
                // initialDir stays "" unless the first source's folder still exists.
                string dir = Path.GetDirectoryName(uniqueSources[0]);
                if (Directory.Exists(dir)) initialDir = dir;
            }

            using (var openFileDialog = new OpenFileDialog
            {
                Filter = "Excel Files|*.xlsx;*.xlsm;*.xls|All Files|*.*",
                Title = "Select New Source File",
                InitialDirectory = initialDir
            })
            {
                if (openFileDialog.ShowDialog() != DialogResult.OK) return;

                string newSource = openFileDialog.FileName;
                int count = 0;
                statusLabel.Text = "Changing source files...";
                System.Windows.Forms.Application.DoEvents();

                foreach (ListViewItem item in linkListView.SelectedItems)
                {
                    var linkInfo = (LinkInfo)item.Tag;
                    try
                    {
                        // Text links: the query is parsed the same way as in the scan, wb is
                        // replaced, every pair is re-escaped and joined with '&', and UriBuilder
                        // keeps the original scheme and path. Pairs the parser skipped are not
                        // carried into the rebuilt address.
                        if (linkInfo.LinkType == "Text" && !string.IsNullOrEmpty(linkInfo.HyperlinkAddress))
                        {
                            var uri = new Uri(linkInfo.HyperlinkAddress);
                            string query = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var part in query.Split('&'))
                            {
                                var kv = part.Split('=');
                                if (kv.Length == 2) parameters[kv[0]] = Uri.UnescapeDataString(kv[1]);
                            }
                            parameters["wb"] = newSource;
                            string newQuery = "";
                            foreach (var kvp in parameters)
                            {
                                if (newQuery.Length > 0) newQuery += "&";
                                newQuery += kvp.Key + "=" + Uri.EscapeDataString(kvp.Value);
                            }
                            var builder = new UriBuilder(uri) { Query = newQuery };
                            // The new address is written both to the run's hyperlink and to the
                            // record, so later edits and the selection handler use the rewritten
                            // link.
                            linkInfo.TextRange.ActionSettings[PpMouseActivation.ppMouseClick].Hyperlink.Address = builder.Uri.ToString();
                            linkInfo.HyperlinkAddress = builder.Uri.ToString();
                        }
                        else if (!string.IsNullOrEmpty(linkInfo.Shape.Tags["Pragmatics_SourceWorkbookPath"]))
                        {
                            // Shape links are rewritten only when the path tag currently has a
                            // value.
                            linkInfo.Shape.Tags.Add("Pragmatics_SourceWorkbookPath", newSource);
                        }

                        // Updates the record and its row in place instead of rescanning; the file
                        // name column and the status column reflect whether the new file exists.
                        linkInfo.SourceFile = newSource;
                        item.SubItems[1].Text = Path.GetFileName(newSource);
                        bool exists = File.Exists(newSource);
                        item.SubItems[4].Text = exists ? "✓ Available" : "✗ Missing";
                        // Zebra shading is reapplied from the row's current Index, so it stays
                        // correct after earlier rows were removed.
                        if (exists) { item.ForeColor = Color.FromArgb(17, 24, 39); item.BackColor = item.Index % 2 == 1 ? Ui.RowAlt : Color.White; }
                        else { item.ForeColor = Color.FromArgb(220, 38, 38); item.BackColor = Color.FromArgb(254, 242, 242); }
                        count++;
                    }
                    catch (Exception ex) { MessageBox.Show("Error changing source for shape '" + linkInfo.ShapeName + "': " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                statusLabel.Text = "Changed source for " + count + " link(s)";
            }
        }

        /// <summary>
        /// Rebuilds the whole list through a fresh scan, so the current selection is lost.
        /// </summary>
        private void RefreshButton_Click(object sender, EventArgs e) => LoadLinks();

        /// <summary>
        /// After the base close logic, releases the presentation wrapper and forces a collection
        /// with finalizers, so the remaining COM wrappers held by LinkInfo records and list rows
        /// are released too.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (pres != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pres);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Shows the dialog modally and disposes it afterwards; exceptions from construction or the
        /// initial scan are reported in a message box instead of propagating.
        /// </summary>
        public static void ShowLinkManager(Microsoft.Office.Interop.PowerPoint.Application ppApp)
        {
            try { using (var form = new LinkManager(ppApp)) form.ShowDialog(); }
            catch (Exception ex) { MessageBox.Show("Error opening Link Manager: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Re-applies the Px-derived sizes of the button bar, the card padding and the column
        /// widths when the base class rescales. The null checks cover calls made before
        /// InitializeForm has created these controls.
        /// </summary>
        protected override void ApplyScaledMetrics()
        {
            base.ApplyScaledMetrics();
            if (buttonBar != null)
            {
                buttonBar.Height = Theme.Px(48);
                buttonBar.Padding = new Padding(0, Theme.Px(8), Theme.Px(12), Theme.Px(8));
            }
            if (main != null) main.Padding = new Padding(Theme.Px(12), Theme.Px(12), Theme.Px(12), 0);
            LayoutColumns();              // Px-dependent column widths
            linkListView?.Invalidate();
        }
        /// <summary>
        /// ListView that paints through a double buffer and skips background erasing, which reduces
        /// flicker during owner drawing.
        /// </summary>
        private class BetterListView : ListView
        {
            public BetterListView()
            {
                this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                this.UpdateStyles();
            }
            protected override void OnNotifyMessage(Message m)
            {
                if (m.Msg != 0x14) // suppress WM_ERASEBKGND erase
                    base.OnNotifyMessage(m);
            }
        }
    }
}
