/*
 * Keeps a folder-based library of Excel content. Each asset is an .xlsx file with a .png thumbnail
 * beside it, in a Sheets or Workbooks subfolder of either a local Documents folder or a chosen
 * shared folder. Changing the tab, the library or the search text goes through LoadAssets, which
 * scans the current folder into _allAssets, and then ApplyFilter, which binds the matching subset
 * to the owner-drawn list and selects its first item so the preview and buttons update. The New,
 * Replace, Rename and Delete buttons change files on disk and then call LoadAssets to rebuild the
 * list. Insert copies stored sheets into the active workbook through Excel COM, or opens a stored
 * workbook.
 */
using ValleRel.Classes;
using BrivaVio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Library
{
    using Size = System.Drawing.Size;

    /// <summary>
    /// The declaration order is relied on: the form casts tab indexes to this enum and back, so
    /// Sheet must stay 0 and Workbook 1 to match the order in which the two tab pages are added.
    /// </summary>
    public enum ExcelLibraryAssetType
    {
        Sheet,
        Workbook
    }

    /// <summary>
    /// A dialog over a running Excel instance that lists, previews, saves, replaces, renames,
    /// deletes and inserts library assets of the kind chosen by the current tab.
    /// </summary>
    public sealed class ExcelLibraryForm : Settings.PragmaticsForm
    {
        /// <summary>
        /// Name of the folder placed between the library root and the Sheets/Workbooks type
        /// folders, in both the local and the shared library.
        /// </summary>
        private const string AppFolderName = "XLS";

        // Modern color scheme
        private static readonly Color BackgroundColor = Color.FromArgb(248, 249, 250);
        private static readonly Color PanelColor = Color.White;
        private static readonly Color BorderColor = Color.FromArgb(230, 233, 236);
        private static readonly Color AccentColor = Color.Black;
        private static readonly Color TextColor = Color.FromArgb(52, 58, 64);
        private static readonly Color LightTextColor = Color.FromArgb(108, 117, 125);
        private static readonly Color HoverColor = Color.FromArgb(242, 244, 246);
        private static readonly Color SelectedColor = Color.FromArgb(240, 240, 240);

        /// <summary>
        /// Chooses which type subfolder GetLibraryPath returns, which Excel action New, Replace and
        /// Insert perform, and whether the Insert button reads "Open".
        /// </summary>
        private ExcelLibraryAssetType _currentAssetType;
        /// <summary>
        /// Every .xlsx found in the current type folder on the last LoadAssets call, before search
        /// filtering.
        /// </summary>
        private List<LibraryAsset> _allAssets;
        /// <summary>
        /// The subset of _allAssets matching the search box; this list is the list box's
        /// DataSource, so list indexes refer to it.
        /// </summary>
        private List<LibraryAsset> _filteredAssets;
        /// <summary>
        /// The Excel application passed in by the caller; every save, insert and open goes through
        /// it, and the form never closes or releases it.
        /// </summary>
        private readonly Excel.Application _xl;

        // Custom controls
        private TabControl tabControl;
        private ListBox listBoxAssets;
        private PictureBox pictureBoxThumbnail;
        private Label lblAssetName;
        private TextBox txtSearch;
        private Button btnSaveNew;
        private Button btnReplaceSelected;
        private Button btnInsert;
        private Button btnDelete;
        private Button btnRename;
        private CheckBox chkSharedLibrary;
        /// <summary>
        /// When true, GetLibraryBasePath roots the library in the shared folder from
        /// SharedLibrarySettings; it is only set to true after that folder is confirmed to exist.
        /// </summary>
        private bool _useSharedLibrary = false;

        /// <summary>
        /// Index of the list item under the mouse, or -1 for none; ListBoxAssets_DrawItem uses it
        /// for the hover background.
        /// </summary>
        private int _hoveredIndex = -1;

        /// <summary>
        /// Order matters here: the controls must exist before InitializeFormSpecifics sets button
        /// text and state, and before LoadAssets binds the list. A null initialType starts on the
        /// Sheets tab.
        /// </summary>
        public ExcelLibraryForm(Excel.Application xlApp, ExcelLibraryAssetType? initialType = null)
        {
            _xl = xlApp;
            _currentAssetType = initialType ?? ExcelLibraryAssetType.Sheet;

            StartPosition = FormStartPosition.Manual;
            InitializeComponentManual();
            InitializeFormSpecifics();
            ShowIcon = false;

            if (initialType.HasValue)
            {
                // The enum value doubles as the tab index, so Workbook (1) selects the second tab.
                tabControl.SelectedIndex = (int)initialType.Value;
            }

            LoadAssets();

            // StartPosition is Manual, so centering waits until the form has been shown and uses
            // the size it has at that point.
            Shown += (_, __) =>
            {
                CenterToScreen();
            };
        }

        /// <summary>
        /// Escape closes the dialog with Cancel from any focused control; returning true stops the
        /// key from being processed further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// After the base class has applied its metrics, the owner-drawn list's row height is set
        /// back to 36 so the custom item drawing keeps its layout.
        /// </summary>
        protected override void ApplyScaledMetrics()
        {
            base.ApplyScaledMetrics();

            if (listBoxAssets != null && listBoxAssets.DrawMode != DrawMode.Normal)
            {
                listBoxAssets.ItemHeight = 36;
            }
        }

        // ============================================================
        //  Modern UI implementation
        // ============================================================

        private void InitializeComponentManual()
        {
            // Layout is suspended while all controls are built and docked, and resumed once at the
            // end.
            SuspendLayout();
            this.BackColor = BackgroundColor;
            this.Font = new Font("Segoe UI", 9F);

            // =============== TAB CONTROL ===============
            this.tabControl = new TabControl
            {
                Dock = DockStyle.Top,
                Height = 42,
                Appearance = TabAppearance.FlatButtons,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(120, 38),
                BackColor = BackgroundColor,
                Padding = new Point(8, 3),
                Font = new Font("Segoe UI", 9F)
            };
            // Tabs are owner-drawn by TabControl_DrawItem; changing tab reloads the list for the
            // other asset type.
            tabControl.DrawItem += TabControl_DrawItem;
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            TabPage tabSheets = new TabPage("Sheets");
            TabPage tabWorkbooks = new TabPage("Workbooks");
            tabControl.TabPages.Add(tabSheets);
            tabControl.TabPages.Add(tabWorkbooks);

            // =============== TOP PANEL (SEARCH) ===============
            TableLayoutPanel panelSearch = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = PanelColor,
                Padding = new Padding(15, 0, 15, 0),
                ColumnCount = 3,
                RowCount = 1
            };
            // The label and checkbox take their natural widths and the search box gets all
            // remaining width in the middle column.
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Draws a one-pixel border line along the bottom edge of the search band.
            panelSearch.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, panelSearch.Height - 1,
                                       panelSearch.Width, panelSearch.Height - 1);
                }
            };

            Label lblSearch = new Label
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Text = "Search:",
                Font = new Font("Segoe UI", 9F),
                ForeColor = TextColor
            };

            txtSearch = new TextBox
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Dock = DockStyle.None,
                Font = new Font("Segoe UI", 9.5F),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(10, 0, 10, 0)
            };
            // Every keystroke refilters the already loaded assets without rescanning the folder.
            txtSearch.TextChanged += (_, __) => ApplyFilter();

            chkSharedLibrary = new CheckBox
            {
                Text = "Shared Library",
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(10, 10, 0, 0),
                Checked = false
            };
            // Checking the box may open a folder picker; see ChkSharedLibrary_CheckedChanged for
            // how a cancelled pick is undone.
            chkSharedLibrary.CheckedChanged += ChkSharedLibrary_CheckedChanged;

            panelSearch.Controls.Add(lblSearch, 0, 0);
            panelSearch.Controls.Add(txtSearch, 1, 0);
            panelSearch.Controls.Add(chkSharedLibrary, 2, 0);

            // =============== LIST PANEL (LEFT) ===============
            listBoxAssets = new ListBox
            {
                Dock = DockStyle.Left,
                Width = 220,
                Font = new Font("Segoe UI", 9F),
                BackColor = PanelColor,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 36
            };
            // DrawItem paints every row itself, using the selection state and _hoveredIndex.
            listBoxAssets.DrawItem += ListBoxAssets_DrawItem;
            listBoxAssets.SelectedIndexChanged += ListBoxAssets_SelectedIndexChanged;
            // IndexFromPoint returns -1 over empty space below the last item. The list is only
            // invalidated when the hovered index actually changes, so moving within one row causes
            // no repaint.
            listBoxAssets.MouseMove += (s, e) =>
            {
                int index = listBoxAssets.IndexFromPoint(e.Location);
                if (index != _hoveredIndex)
                {
                    _hoveredIndex = index;
                    listBoxAssets.Invalidate();
                }
            };

            // The panel is 15 pixels wider than the list, matching its left padding, so the list
            // sits inset inside a white strip with a border line on the right.
            Panel listPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 235,
                BackColor = PanelColor,
                Padding = new Padding(15, 15, 0, 15)
            };
            listPanel.Controls.Add(listBoxAssets);

            listPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, listPanel.Width - 1, 0,
                                       listPanel.Width - 1, listPanel.Height);
                }
            };

            // The splitter sits between the list panel and the preview and lets the user resize
            // the list panel, down to a width of 180.
            Splitter split = new Splitter
            {
                Dock = DockStyle.Left,
                Width = 3,
                MinSize = 180,
                BackColor = BorderColor
            };

            // =============== PREVIEW PANEL (RIGHT) ===============
            Panel previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor,
                Padding = new Padding(15)
            };

            // Docked to the bottom under the thumbnail; it shows the selected asset's name, and
            // ReplaceSelected and SaveNew read their name from this text.
            lblAssetName = new Label
            {
                Dock = DockStyle.Bottom,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = TextColor,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };

            pictureBoxThumbnail = new PictureBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(250, 250, 250),
                Padding = new Padding(10)
            };

            // When an image is shown, this fills a translucent black rectangle inset 12 pixels
            // from each edge; for a 300 by 200 box that is a 276 by 176 rectangle at (12, 12).
            pictureBoxThumbnail.Paint += (s, e) =>
            {
                if (pictureBoxThumbnail.Image != null)
                {
                    // Subtle shadow effect
                    using (var brush = new SolidBrush(Color.FromArgb(15, 0, 0, 0)))
                    {
                        var shadowRect = new Rectangle(12, 12,
                            pictureBoxThumbnail.Width - 24,
                            pictureBoxThumbnail.Height - 24);
                        e.Graphics.FillRectangle(brush, shadowRect);
                    }
                }
            };

            // The label is added after the picture box, so it is docked to the bottom first and
            // the picture box fills the height that remains.
            previewPanel.Controls.Add(pictureBoxThumbnail);
            previewPanel.Controls.Add(lblAssetName);
            // =============== BUTTON PANEL (BOTTOM CENTERED) ===============
            FlowLayoutPanel panelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 70,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(15, 12, 15, 15),
                BackColor = BackgroundColor,
                WrapContents = false,
                AutoSize = false
            };

            // Center the buttons when the panel width changes
            panelButtons.Resize += (s, e) =>
            {
                // Centers the row of buttons by padding on the left. With a panel 800 wide, (800 -
                // 570) / 2 gives 115; with a panel 500 wide the result is -35, so Math.Max keeps
                // 15.
                int totalButtonWidth = 570;
                int leftPadding = Math.Max(15, (panelButtons.Width - totalButtonWidth) / 2);
                panelButtons.Padding = new Padding(leftPadding, 12, 15, 15);
            };

            // Draws a one-pixel border line along the top edge of the button bar.
            panelButtons.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, 0, panelButtons.Width, 0);
                }
            };

            Size buttonSize = new Size(110, 36);

            // Each button runs its action with no arguments; the actions read the current
            // selection and asset type themselves.
            btnRename = CreateButton("Rename", buttonSize, (_, __) => RenameSelected());
            btnReplaceSelected = CreateButton("Replace", buttonSize, (_, __) => ReplaceSelected());
            btnDelete = CreateButton("Delete", buttonSize, (_, __) => DeleteSelected());
            btnInsert = CreateButton("Insert", buttonSize, (_, __) => InsertSelected());
            btnSaveNew = CreateButton("New", buttonSize, (_, __) => SaveNew());

            // FlowLayoutPanel places buttons in the order added, so they appear left to right as
            // New, Insert, Delete, Replace, Rename.
            panelButtons.Controls.AddRange(new Control[]
            {
        btnSaveNew, btnInsert, btnDelete, btnReplaceSelected, btnRename
            });

            // Add everything to form
            Controls.Add(previewPanel);
            // WinForms docks controls in reverse order of addition, so panelButtons takes the
            // bottom edge first, then tabControl the top, panelSearch the band below it, listPanel
            // and the splitter the left side, and previewPanel fills the rest; reordering these
            // calls changes the layout.
            Controls.Add(split);
            Controls.Add(listPanel);
            Controls.Add(panelSearch);
            Controls.Add(tabControl);
            Controls.Add(panelButtons);

            ClientSize = new Size(720, 520);
            Name = "ExcelLibraryForm";
            Text = "Asset Library";
            MinimumSize = new Size(580, 420);
            ResumeLayout(false);
        }

        /// <summary>
        /// Builds a flat white button with a thin border and hover and pressed colours, wired to
        /// the given click handler.
        /// </summary>
        private Button CreateButton(string text, Size size, EventHandler onClick)
        {
            Button btn = new Button
            {
                Text = text,
                Size = size,
                Font = new Font("Segoe UI", 9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextColor,
                Cursor = Cursors.Hand,
                Margin = new Padding(5, 3, 0, 3)
            };

            btn.FlatAppearance.BorderColor = BorderColor;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.MouseOverBackColor = HoverColor;
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(228, 230, 232);

            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Paints one tab header. Only the selected tab gets a filled background shape; every tab
        /// gets its centred caption, bold and black when selected and grey otherwise.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle tabRect = tc.GetTabRect(e.Index);
            bool selected = e.Index == tc.SelectedIndex;

            Color bgColor = selected ? PanelColor : Color.FromArgb(242, 243, 245);
            Color textColor = selected ? AccentColor : Color.FromArgb(108, 117, 125);
            FontStyle fontStyle = selected ? FontStyle.Bold : FontStyle.Regular;

            // Draw tab background with rounded corners for selected tab
            if (selected)
            {
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int radius = 8;
                    // The path rounds the two top corners with arcs and keeps the bottom edge
                    // square.
                    path.AddArc(tabRect.X, tabRect.Y, radius, radius, 180, 90);
                    path.AddArc(tabRect.Right - radius, tabRect.Y, radius, radius, 270, 90);
                    path.AddLine(tabRect.Right, tabRect.Y + radius, tabRect.Right, tabRect.Bottom);
                    path.AddLine(tabRect.Right, tabRect.Bottom, tabRect.X, tabRect.Bottom);
                    path.AddLine(tabRect.X, tabRect.Bottom, tabRect.X, tabRect.Y + radius);
                    path.CloseFigure();

                    using (var brush = new SolidBrush(bgColor))
                    {
                        g.FillPath(brush, path);
                    }
                }
            }

            // A font with the chosen style is created for each draw and disposed right after.
            using (var font = new Font(this.Font.FontFamily, this.Font.Size, fontStyle))
            {
                TextRenderer.DrawText(
                    g,
                    tc.TabPages[e.Index].Text,
                    font,
                    tabRect,
                    textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                );
            }
        }

        /// <summary>
        /// Paints one list row: its background (selected, hovered or plain), a 3-pixel black bar on
        /// the left edge of the selected row, and the text with an ellipsis when too long.
        /// </summary>
        private void ListBoxAssets_DrawItem(object sender, DrawItemEventArgs e)
        {
            // A negative index is passed when there is nothing to draw, for example an empty list.
            if (e.Index < 0) return;

            ListBox lb = (ListBox)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // Selection takes precedence, so the hovered row only gets the hover colour when it is
            // not selected.
            bool hovered = (e.Index == _hoveredIndex) && !selected;

            // Background
            Color bgColor = selected ? SelectedColor :
                           hovered ? HoverColor : PanelColor;

            using (var bgBrush = new SolidBrush(bgColor))
            {
                g.FillRectangle(bgBrush, e.Bounds);
            }

            // Left accent bar for selected item
            if (selected)
            {
                using (var accentBrush = new SolidBrush(AccentColor))
                {
                    g.FillRectangle(accentBrush, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
                }
            }

            // Text
            Rectangle textRect = new Rectangle(
                e.Bounds.X + (selected ? 12 : 10),
                e.Bounds.Y,
                e.Bounds.Width - (selected ? 20 : 18),
                e.Bounds.Height
            );

            // The row text comes from the bound item's ToString(), not from DisplayMember, so the
            // list shows whatever LibraryAsset.ToString returns.
            TextRenderer.DrawText(g, lb.Items[e.Index].ToString(), Font, textRect,
                                 TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Tab index 0 maps to Sheet and 1 to Workbook.
            _currentAssetType = (ExcelLibraryAssetType)tabControl.SelectedIndex;
            // Clearing the search box raises TextChanged and refilters the old list first;
            // LoadAssets then rescans for the new type.
            txtSearch.Text = string.Empty;
            InitializeFormSpecifics();
            LoadAssets();
        }

        /// <summary>
        /// Updates the Insert/Open caption and enables New only when Excel has something to save:
        /// selected sheets for a sheet asset, an active workbook for a workbook asset. Replace and
        /// Rename are disabled until a list item is selected.
        /// </summary>
        private void InitializeFormSpecifics()
        {
            Text = "Asset Library";
            btnInsert.Text = (_currentAssetType == ExcelLibraryAssetType.Workbook) ? "Open" : "Insert";

            // Check for active content to enable/disable "New" button
            bool hasContent = false;
            // Any COM failure while asking Excel leaves hasContent false, which disables New.
            try
            {
                if (_currentAssetType == ExcelLibraryAssetType.Sheet)
                {
                    Excel.Sheets sel = _xl?.ActiveWindow?.SelectedSheets;
                    hasContent = (sel != null && sel.Count > 0);
                    // The selected-sheets COM object is released as soon as it has been counted.
                    if (sel != null) Marshal.ReleaseComObject(sel);
                }
                else if (_currentAssetType == ExcelLibraryAssetType.Workbook)
                {
                    hasContent = (_xl?.ActiveWorkbook != null);
                }
            }
            catch { }

            btnSaveNew.Enabled = hasContent;
            btnReplaceSelected.Enabled = false;
            btnRename.Enabled = false;
        }

        /// <summary>
        /// Turning the box on requires a usable shared folder. If none exists and the user cancels
        /// the picker, the box is unchecked again and the local library stays in use. In every
        /// other case the list is reloaded from the chosen root.
        /// </summary>
        private void ChkSharedLibrary_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSharedLibrary.Checked)
            {
                if (!EnsureSharedBasePathChosen())
                {
                    // The handler is detached while Checked is reset, so the reset does not call
                    // this method again.
                    chkSharedLibrary.CheckedChanged -= ChkSharedLibrary_CheckedChanged;
                    chkSharedLibrary.Checked = false;
                    chkSharedLibrary.CheckedChanged += ChkSharedLibrary_CheckedChanged;
                    _useSharedLibrary = false;
                    return;
                }
                _useSharedLibrary = true;
            }
            else
            {
                _useSharedLibrary = false;
            }
            LoadAssets();
        }

        /// <summary>
        /// Returns true when a shared root is available, either one already stored in
        /// SharedLibrarySettings that still exists or a newly picked folder, which is then stored.
        /// Both paths make sure the type subfolders exist. Returns false when the picker is
        /// cancelled or gives a folder that does not exist.
        /// </summary>
        private bool EnsureSharedBasePathChosen()
        {
            string basePath = SharedLibrarySettings.GetSharedBasePath();
            if (!string.IsNullOrEmpty(basePath) && Directory.Exists(basePath))
            {
                CreateTypeSubfoldersIfMissing(basePath);
                return true;
            }
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select a Shared Library folder accessible by all users.\nSubfolders (XLS/Sheets, XLS/Workbooks) will be created if needed.";
                if (dlg.ShowDialog(this) == DialogResult.OK && Directory.Exists(dlg.SelectedPath))
                {
                    SharedLibrarySettings.SetSharedBasePath(dlg.SelectedPath);
                    CreateTypeSubfoldersIfMissing(dlg.SelectedPath);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates base\XLS, base\XLS\Sheets and base\XLS\Workbooks where missing. Errors such as a
        /// read-only share are ignored, so the caller still returns true.
        /// </summary>
        private void CreateTypeSubfoldersIfMissing(string basePath)
        {
            try
            {
                string appFolder = Path.Combine(basePath, AppFolderName);
                if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);
                string[] types = new[] { "Sheets", "Workbooks" };
                foreach (string t in types)
                {
                    string p = Path.Combine(appFolder, t);
                    if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the shared root plus "XLS" when the shared library is on and its folder still
        /// exists. Otherwise it turns the shared mode off, unchecks the box without raising its
        /// handler, and returns Documents\CaldeTia_Library\XLS.
        /// </summary>
        private string GetLibraryBasePath()
        {
            if (_useSharedLibrary)
            {
                string sharedBase = SharedLibrarySettings.GetSharedBasePath();
                if (!string.IsNullOrEmpty(sharedBase) && Directory.Exists(sharedBase))
                    return Path.Combine(sharedBase, AppFolderName);
                _useSharedLibrary = false;
                if (chkSharedLibrary != null)
                {
                    chkSharedLibrary.CheckedChanged -= ChkSharedLibrary_CheckedChanged;
                    chkSharedLibrary.Checked = false;
                    chkSharedLibrary.CheckedChanged += ChkSharedLibrary_CheckedChanged;
                }
            }
            
            string localDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(localDocs, "CaldeTia_Library", AppFolderName);
        }

        /// <summary>
        /// Adds the type folder to the base path, for example Documents\CaldeTia_Library\XLS\Sheets
        /// for sheets in the local library. A failed create is ignored; LoadAssets then finds no
        /// folder and shows an empty list.
        /// </summary>
        private string GetLibraryPath()
        {
            string type = (_currentAssetType == ExcelLibraryAssetType.Sheet) ? "Sheets" : "Workbooks";
            string path = Path.Combine(GetLibraryBasePath(), type);
            if (!Directory.Exists(path))
            {
                try { Directory.CreateDirectory(path); } catch { }
            }
            return path;
        }

        /// <summary>
        /// Rebuilds _allAssets from the .xlsx files in the current type folder and then refilters.
        /// Only .xlsx files are listed; every other file type in the folder is skipped.
        /// </summary>
        private void LoadAssets()
        {
            _allAssets = new List<LibraryAsset>();
            string libPath = GetLibraryPath();

            string[] files = Directory.Exists(libPath)
                ? Directory.GetFiles(libPath, "*.xlsx")
                : Array.Empty<string>();

            foreach (var f in files)
            {
                string name = Path.GetFileNameWithoutExtension(f);
                // The thumbnail is expected beside the workbook with the same name, for example
                // Budget.xlsx and Budget.png.
                string png = Path.ChangeExtension(f, ".png");

                // When an asset has no thumbnail, a grey 120 by 90 "No Preview" PNG is written to
                // the library folder, so just loading the list can create files. A failed write is
                // ignored and the asset is still listed.
                if (!File.Exists(png))
                {
                    try
                    {
                        using (var bmp = new Bitmap(120, 90))
                        using (var g = Graphics.FromImage(bmp))
                        using (var bg = new SolidBrush(Color.FromArgb(250, 250, 250)))
                        using (var txt = new SolidBrush(LightTextColor))
                        using (var font = new Font("Segoe UI", 9F))
                        {
                            g.FillRectangle(bg, 0, 0, bmp.Width, bmp.Height);
                            g.DrawString("No Preview", font, txt, 10, 40);
                            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    catch { }
                }

                _allAssets.Add(new LibraryAsset
                {
                    Name = name,
                    FilePath = f,
                    ThumbnailPath = png,
                    AssetType = _currentAssetType,
                    UniqueID = ""
                });
            }

            ApplyFilter();
        }

        /// <summary>
        /// Matches the search text as a case-insensitive substring of each asset name: "sum"
        /// matches "Q1 Summary". Text that is empty or only whitespace shows every asset.
        /// </summary>
        private void ApplyFilter()
        {
            string term = txtSearch.Text.ToLowerInvariant();
            _filteredAssets = string.IsNullOrWhiteSpace(term)
                ? new List<LibraryAsset>(_allAssets)
                : _allAssets.Where(a => a.Name.ToLowerInvariant().Contains(term)).ToList();

            listBoxAssets.BeginUpdate();
            // Setting DataSource to null first makes the list rebind to the newly created list.
            listBoxAssets.DataSource = null;
            listBoxAssets.DataSource = _filteredAssets;
            listBoxAssets.DisplayMember = nameof(LibraryAsset.Name);
            listBoxAssets.EndUpdate();

            // Selecting row 0 raises SelectedIndexChanged, which loads that asset's preview and
            // enables the buttons; an empty result clears the preview and disables them.
            if (listBoxAssets.Items.Count > 0)
                listBoxAssets.SelectedIndex = 0;
            else
                ClearPreview();
        }

        /// <summary>
        /// Disposes the shown bitmap, blanks the name and disables Replace, Insert, Delete and
        /// Rename; New is left as InitializeFormSpecifics set it.
        /// </summary>
        private void ClearPreview()
        {
            if (pictureBoxThumbnail.Image != null)
            {
                pictureBoxThumbnail.Image.Dispose();
                pictureBoxThumbnail.Image = null;
            }
            lblAssetName.Text = "";
            btnReplaceSelected.Enabled = false;
            btnInsert.Enabled = false;
            btnDelete.Enabled = false;
            btnRename.Enabled = false;
        }

        /// <summary>
        /// Shows the selected asset's name and thumbnail and enables the per-asset buttons. When
        /// the selection is not a LibraryAsset, the preview is cleared.
        /// </summary>
        private void ListBoxAssets_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBoxAssets.SelectedItem is LibraryAsset asset)
            {
                lblAssetName.Text = asset.Name;

                if (File.Exists(asset.ThumbnailPath))
                {
                    try
                    {
                        // The previous bitmap is disposed before the new one is assigned; if
                        // loading then fails, the catch makes sure the disposed image does not
                        // stay assigned.
                        if (pictureBoxThumbnail.Image != null)
                            pictureBoxThumbnail.Image.Dispose();

                        // Avoid locking the file
                        using (var fs = new FileStream(asset.ThumbnailPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                        using (var img = Image.FromStream(fs))
                        {
                            // GDI+ needs the stream of an image made by Image.FromStream to stay
                            // open, so the image is copied into a new Bitmap and the stream and
                            // original can close at once.
                            pictureBoxThumbnail.Image = new Bitmap(img);
                        }
                        }
                    }
                    catch
                    {
                        if (pictureBoxThumbnail.Image != null)
                        {
                            pictureBoxThumbnail.Image.Dispose();
                            pictureBoxThumbnail.Image = null;
                        }
                    }
                }
                else
                {
                    if (pictureBoxThumbnail.Image != null)
                    {
                        pictureBoxThumbnail.Image.Dispose();
                        pictureBoxThumbnail.Image = null;
                    }
                }

                btnReplaceSelected.Enabled = true;
                btnInsert.Enabled = true;
                btnDelete.Enabled = true;
                btnRename.Enabled = true;
            }
            else
            {
                ClearPreview();
            }
        }

        /// <summary>
        /// Saves the current sheets or workbook as a new asset under a name the user enters. The
        /// prompt starts from the selected asset's name, and an empty or cancelled prompt does
        /// nothing.
        /// </summary>
        private void SaveNew()
        {
            string defaultName = lblAssetName.Text;
            string nm = PromptForAssetName("Enter a name for the new asset:", defaultName);
            if (string.IsNullOrWhiteSpace(nm)) return;

            // Removes every character not allowed in a file name: "Q1/Q2" becomes "Q1Q2". The
            // messages below still show the name as typed.
            string safe = Path.GetInvalidFileNameChars()
                              .Aggregate(nm, (curr, c) => curr.Replace(c.ToString(), ""));
            string xlsxPath = Path.Combine(GetLibraryPath(), safe + ".xlsx");
            string pngPath = Path.ChangeExtension(xlsxPath, ".png");

            // New never overwrites: an existing file with the cleaned name stops the save.
            if (File.Exists(xlsxPath))
            {
                MessageBox.Show("An asset with this name already exists. Choose another name.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                if (_currentAssetType == ExcelLibraryAssetType.Sheet)
                {
                    SaveSelectedSheets(xlsxPath, pngPath);
                }
                else
                {
                    SaveActiveWorkbook(xlsxPath, pngPath);
                }
                MessageBox.Show($"{_currentAssetType} '{nm}' saved successfully.", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadAssets();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving asset: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Overwrites the selected asset with the current selected sheets or active workbook after
        /// a Yes/No confirmation. The old files are moved to the temp folder first, deleted after a
        /// successful save and moved back to their old paths if the save throws.
        /// </summary>
        private void ReplaceSelected()
        {
            // Only runs with an asset selected.
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            string nm = lblAssetName.Text;
            if (string.IsNullOrWhiteSpace(nm))
            {
                MessageBox.Show("Asset name cannot be empty.", "Invalid Name",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string safe = Path.GetInvalidFileNameChars()
                              .Aggregate(nm, (curr, c) => curr.Replace(c.ToString(), ""));

            var result = MessageBox.Show(
                $"Replace '{asset.Name}' with current {(_currentAssetType == ExcelLibraryAssetType.Sheet ? "selected sheets" : "workbook")}?\n" +
                $"New name will be '{safe}'.",
                "Confirm Replace",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            string backupX = null;
            string backupP = null;
            try
            {
                // Free file from any locks
                try
                {
                    if (pictureBoxThumbnail.Image != null)
                    {
                        pictureBoxThumbnail.Image.Dispose();
                        pictureBoxThumbnail.Image = null;
                    }
                    // The old files are moved aside and restored if the save fails. An IOException
                    // while moving is only reported, and the replace still goes ahead with the save.
                    // A file that is still in use can then make the save below fail.
                    if (File.Exists(asset.FilePath))
                    {
                        // The temp backups get GUID names, so they never collide with each other
                        // or with other temp files.
                        backupX = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                        File.Move(asset.FilePath, backupX);
                    }
                    if (File.Exists(asset.ThumbnailPath))
                    {
                        backupP = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                        File.Move(asset.ThumbnailPath, backupP);
                    }
                }
                catch (IOException ioEx)
                {
                    MessageBox.Show($"File in use: {ioEx.Message}", "File Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The new path uses the label text, not the stored name, so a replace can also
                // rename the asset. The old files were moved aside above even when the name is
                // unchanged.
                string xlsxPath = Path.Combine(GetLibraryPath(), safe + ".xlsx");
                string pngPath = Path.ChangeExtension(xlsxPath, ".png");

                if (_currentAssetType == ExcelLibraryAssetType.Sheet)
                    SaveSelectedSheets(xlsxPath, pngPath);
                else
                    SaveActiveWorkbook(xlsxPath, pngPath);

                // Backups are deleted only once the save has succeeded; a failed delete just
                // leaves a temp file.
                try { if (backupX != null && File.Exists(backupX)) File.Delete(backupX); } catch { }
                try { if (backupP != null && File.Exists(backupP)) File.Delete(backupP); } catch { }

                MessageBox.Show($"Asset '{safe}' replaced successfully.", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadAssets();
            }
            catch (Exception ex)
            {
                try
                {
                    if (backupX != null && File.Exists(backupX))
                    {
                        // Whatever now sits at the old path is removed first, so the backup can be
                        // moved back into place.
                        if (File.Exists(asset.FilePath)) File.Delete(asset.FilePath);
                        File.Move(backupX, asset.FilePath);
                    }
                }
                catch { }
                try
                {
                    if (backupP != null && File.Exists(backupP))
                    {
                        if (File.Exists(asset.ThumbnailPath)) File.Delete(asset.ThumbnailPath);
                        File.Move(backupP, asset.ThumbnailPath);
                    }
                }
                catch { }
                MessageBox.Show($"Error replacing asset: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The list is reloaded even after a failure, so it matches whatever files are on
                // disk now.
                LoadAssets();
            }
        }
        /// <summary>
        /// Sheet assets are copied into the active workbook and confirmed with a message; workbook
        /// assets are opened in Excel and get no message. Errors from either are shown rather than
        /// thrown.
        /// </summary>
        private void InsertSelected()
        {
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            try
            {
                if (_currentAssetType == ExcelLibraryAssetType.Sheet)
                {
                    InsertSheetsFromLibrary(asset);
                }
                else
                {
                    OpenWorkbookFromLibrary(asset);
                }

                if (_currentAssetType != ExcelLibraryAssetType.Workbook)
                {
                    MessageBox.Show($"'{asset.Name}' inserted.", "Success",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Insert/Open error: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Renames both the workbook and the thumbnail of the selected asset to a name the user
        /// enters, cleaned of characters not allowed in file names.
        /// </summary>
        private void RenameSelected()
        {
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            string nm = PromptForAssetName("Enter a new name for this asset:", asset.Name);
            if (string.IsNullOrWhiteSpace(nm)) return;

            string safe = Path.GetInvalidFileNameChars()
                              .Aggregate(nm, (curr, c) => curr.Replace(c.ToString(), ""));
            string newX = Path.Combine(GetLibraryPath(), safe + ".xlsx");
            string newP = Path.ChangeExtension(newX, ".png");

            // A name clash is only reported when it is a different file; a new name equal to the
            // current path ignoring case, such as "budget" to "Budget", passes.
            if (File.Exists(newX) &&
                !newX.Equals(asset.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("An asset with this name already exists.", "Name Conflict",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The shown bitmap is disposed and cleared before the files are moved; LoadAssets
                // reselects and reloads a preview afterwards.
                if (pictureBoxThumbnail.Image != null)
                {
                    pictureBoxThumbnail.Image.Dispose();
                    pictureBoxThumbnail.Image = null;
                }

                if (File.Exists(asset.FilePath)) File.Move(asset.FilePath, newX);
                if (File.Exists(asset.ThumbnailPath)) File.Move(asset.ThumbnailPath, newP);

                MessageBox.Show($"Asset renamed to '{safe}'.", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadAssets();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Rename error: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected asset's workbook and thumbnail after a Yes/No confirmation, then
        /// reloads the list.
        /// </summary>
        private void DeleteSelected()
        {
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            var res = MessageBox.Show($"Delete '{asset.Name}' from the library?", "Confirm Delete",
                                      MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (res != DialogResult.Yes) return;

            try
            {
                if (pictureBoxThumbnail.Image != null)
                {
                    pictureBoxThumbnail.Image.Dispose();
                    pictureBoxThumbnail.Image = null;
                }

                if (File.Exists(asset.FilePath)) File.Delete(asset.FilePath);
                if (File.Exists(asset.ThumbnailPath)) File.Delete(asset.ThumbnailPath);

                MessageBox.Show($"'{asset.Name}' deleted.", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadAssets();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Delete error: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a sheet asset from the active workbook's file as last saved on disk, so changes
        /// not yet saved in Excel are not included. The file is copied to temp, rewritten by
        /// OOXmlExportSanitizer.RewriteForExport for the selected sheet names, copied to the
        /// library and pruned there by SheetPruner.Prune, after which a thumbnail is written.
        /// </summary>
        private void SaveSelectedSheets(string xlsxFilePath, string pngThumbPath)
        {
            Excel.Workbook wb = _xl?.ActiveWorkbook;
            if (wb == null) throw new InvalidOperationException("No active workbook.");
            // A workbook that has never been saved, or whose file is missing, has no file to copy,
            // so the save stops here.
            if (string.IsNullOrEmpty(wb.FullName) || !File.Exists(wb.FullName))
                throw new InvalidOperationException("Please save the workbook locally before exporting sheets to the library.");

            // Sheet names are compared ignoring case.
            var selected = new HashSet<string>(
                GetSelectedSheetNames(),
                StringComparer.OrdinalIgnoreCase);

            // Copy through a FileStream so the workbook can be read while Excel has it open
            string tempSource = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            CopyWorkbookFast(wb.FullName, tempSource);

            try
            {
                OOXmlExportSanitizer.RewriteForExport(tempSource, selected);

                CopyWorkbookFast(tempSource, xlsxFilePath);
                SheetPruner.Prune(xlsxFilePath, selected);
                EnsureThumbnail(pngThumbPath, "Sheet Asset");
            }
            finally
            {
                // The temp copy is deleted whether or not the rewrite succeeded; a failed delete
                // is ignored.
                try { if (File.Exists(tempSource)) File.Delete(tempSource); } catch { }
            }
        }

        /// <summary>
        /// Returns the names of the sheets selected in Excel's active window, in collection order.
        /// When nothing is selected it throws, and SaveNew or ReplaceSelected shows that message.
        /// </summary>
        private string[] GetSelectedSheetNames()
        {
            Excel.Sheets sel = _xl?.ActiveWindow?.SelectedSheets;
            if (sel == null || sel.Count == 0)
                throw new InvalidOperationException("Select at least one sheet before saving a Sheet asset.");

            try
            {
                string[] names = new string[sel.Count];
                // COM collections are 1-based, so item i goes into array slot i - 1.
                for (int i = 1; i <= sel.Count; i++)
                {
                    // Reading Name through dynamic works for any sheet type in the collection,
                    // worksheet or chart sheet, and each item is released right after its name is
                    // read.
                    dynamic sheetObj = sel[i];
                    try
                    {
                        names[i - 1] = (string)sheetObj.Name;
                    }
                    finally
                    {
                        try { Marshal.ReleaseComObject(sheetObj); } catch { }
                    }
                }
                return names;
            }
            finally
            {
                try { Marshal.ReleaseComObject(sel); } catch { }
            }
        }

        /// <summary>
        /// Copies a file by streams, creating the destination folder if needed. A destination that
        /// already exists is deleted first, and FileMode.Create would truncate it anyway.
        /// </summary>
        private static void CopyWorkbookFast(string sourcePath, string destPath)
        {
            string destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            if (File.Exists(destPath))
            {
                try { File.Delete(destPath); } catch { }
            }

            // The source is opened with FileShare Read, Write and Delete, so the copy still works
            // while another process has the file open for writing. 2097152 bytes is used as the
            // buffer size for both streams and for the copy.
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 2097152))
            using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 2097152))
            {
                src.CopyTo(dst, 2097152);
            }
        }

        /// <summary>
        /// Copies the active workbook's saved file into the library as it is and writes a
        /// placeholder thumbnail. A workbook with no path has never been saved and is refused.
        /// </summary>
        private void SaveActiveWorkbook(string xlsxFilePath, string pngThumbPath)
        {
            Excel.Workbook wb = _xl.ActiveWorkbook;
            if (wb == null) throw new InvalidOperationException("No active workbook.");
            if (string.IsNullOrEmpty(wb.Path) || string.IsNullOrEmpty(wb.FullName) || !File.Exists(wb.FullName))
                throw new InvalidOperationException("Active workbook must be saved locally first.");

            // With overwrite false, File.Copy throws if the target already exists, so this method
            // never replaces a file itself.
            File.Copy(wb.FullName, xlsxFilePath, overwrite: false);
            EnsureThumbnail(pngThumbPath, "Workbook Asset");
        }

        /// <summary>
        /// Opens the asset read-only in Excel and copies each of its sheets into the active
        /// workbook, keeping their order. The copies go after the active sheet, or after the last
        /// sheet when the active sheet is not a worksheet. The temporary workbook is always closed
        /// without saving and released.
        /// </summary>
        private void InsertSheetsFromLibrary(LibraryAsset asset)
        {
            Excel.Workbook active = _xl.ActiveWorkbook;
            if (active == null) throw new InvalidOperationException("No active workbook to insert into.");

            Excel.Worksheet insertPoint = null;
            Excel.Workbook temp = null;
            try
            {
                insertPoint = _xl.ActiveSheet as Excel.Worksheet;

                temp = _xl.Workbooks.Open(asset.FilePath, ReadOnly: true);
                // Example: with sheet 3 of 5 active and a two-sheet asset, the first copy goes
                // after sheet 3 and becomes sheet 4, index becomes 4, and the second copy goes
                // after it as sheet 5.
                int index = active.Sheets.Count;
                if (insertPoint != null) index = insertPoint.Index;

                for (int i = 1; i <= temp.Sheets.Count; i++)
                {
                    Excel.Worksheet sh = (Excel.Worksheet)temp.Sheets[i];
                    sh.Copy(After: active.Sheets[index]);
                    index++;
                    Marshal.ReleaseComObject(sh);
                }
            }
            finally
            {
                if (temp != null)
                {
                    try { temp.Close(false); } catch { }
                    Marshal.ReleaseComObject(temp);
                }
                if (insertPoint != null) Marshal.ReleaseComObject(insertPoint);
            }
        }

        private void OpenWorkbookFromLibrary(LibraryAsset asset)
        {
            // The library file itself is opened, not a copy and not read-only, so saving it in
            // Excel changes the stored asset.
            _xl.Workbooks.Open(asset.FilePath);
        }

        /// <summary>
        /// Writes a 120 by 90 grey PNG showing the given label, overwriting any thumbnail at that
        /// path. Errors are swallowed, so a failed thumbnail never fails the save that called it.
        /// </summary>
        private static void EnsureThumbnail(string pngThumbPath, string text)
        {
            try
            {
                using (var bmp = new Bitmap(120, 90))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(250, 250, 250));
                    using (var font = new Font("Segoe UI", 8.5F))
                    using (var br = new SolidBrush(Color.FromArgb(90, 90, 90)))
                    {
                        g.DrawString(text, font, br, 6, 38);
                    }
                    bmp.Save(pngThumbPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a small modal name dialog and returns the entered text, or an empty string on
        /// Cancel or close; callers treat a blank result as cancelled.
        /// </summary>
        private string PromptForAssetName(string promptMessage, string defaultName = "")
        {
            string input = "";
            using (var prompt = new Form
            {
                Width = 350,
                Height = 150,
                Text = "Asset Name",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                // Sizes come from the dialog width of 350: the label wraps at 310, the text box is
                // 300 wide, and OK and Cancel sit at x 160 and 250.
                var lbl = new Label
                {
                    Left = 20,
                    Top = 20,
                    Text = promptMessage,
                    AutoSize = true,
                    MaximumSize = new Size(prompt.Width - 40, 0)
                };
                var txt = new TextBox
                {
                    Left = 20,
                    Top = 50,
                    Width = prompt.Width - 50,
                    Text = defaultName,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };

                var ok = new Button
                {
                    Text = "OK",
                    Left = prompt.Width - 190,
                    Width = 80,
                    Top = 80,
                    DialogResult = DialogResult.OK,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                var cancel = new Button
                {
                    Text = "Cancel",
                    Left = prompt.Width - 100,
                    Width = 80,
                    Top = 80,
                    DialogResult = DialogResult.Cancel,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };

                // Each button sets DialogResult, which ends ShowDialog with that result; these
                // Close calls close the dialog as well.
                ok.Click += (_, __) => prompt.Close();
                cancel.Click += (_, __) => prompt.Close();

                prompt.Controls.Add(txt);
                prompt.Controls.Add(ok);
                prompt.Controls.Add(cancel);
                prompt.Controls.Add(lbl);
                // Enter presses OK and Escape presses Cancel.
                prompt.AcceptButton = ok;
                prompt.CancelButton = cancel;

                if (prompt.ShowDialog(this) == DialogResult.OK)
                    input = txt.Text;
            }
            return input;
        }

        /// <summary>
        /// Disposes the bitmap shown in the preview, which is a copy made by this form, before the
        /// usual control disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (pictureBoxThumbnail?.Image != null)
                {
                    pictureBoxThumbnail.Image.Dispose();
                    pictureBoxThumbnail.Image = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
