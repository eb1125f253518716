using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BrivaVio
{
    /// <summary>
    /// The PowerPoint Library: decks, slides and objects kept as .pptx files named
    /// "Name_ID.pptx" under PPT\Decks, PPT\Slides and PPT\Objects, in the personal library under
    /// Documents or in the shared library. Inserted slides and objects carry the asset's ID in
    /// their tags, so LibraryUtility.UpdateLinks can replace them with the library's current
    /// version. (System.Drawing's Color, Size and Image and System.IO's File are named in full:
    /// in this namespace those names are the add-in's own namespaces.)
    /// </summary>
    public sealed class LibraryForm : ValleRel.Settings.PragmaticsForm
    {
        private const string AppFolderName = "PPT";
        private const string TagPrefix = "Pragmatics_LinkedLibrary_";

        // Modern color scheme
        private static readonly System.Drawing.Color BackgroundColor = System.Drawing.Color.FromArgb(248, 249, 250);
        private static readonly System.Drawing.Color PanelColor = System.Drawing.Color.White;
        private static readonly System.Drawing.Color BorderColor = System.Drawing.Color.FromArgb(230, 233, 236);
        private static readonly System.Drawing.Color AccentColor = System.Drawing.Color.Black;
        private static readonly System.Drawing.Color TextColor = System.Drawing.Color.FromArgb(52, 58, 64);
        private static readonly System.Drawing.Color LightTextColor = System.Drawing.Color.FromArgb(108, 117, 125);
        private static readonly System.Drawing.Color HoverColor = System.Drawing.Color.FromArgb(242, 244, 246);
        private static readonly System.Drawing.Color SelectedColor = System.Drawing.Color.FromArgb(240, 240, 240);

        private LibraryAssetType _currentAssetType;
        private List<LibraryAsset> _allAssets;
        private List<LibraryAsset> _filteredAssets;
        private readonly PowerPoint.Application _ppt;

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
        private bool _useSharedLibrary = false;

        private int _hoveredIndex = -1;

        public LibraryForm(PowerPoint.Application pptApp, LibraryAssetType? initialType = null)
        {
            _ppt = pptApp;
            _currentAssetType = initialType ?? LibraryAssetType.Deck;

            StartPosition = FormStartPosition.Manual;
            InitializeComponentManual();
            InitializeFormSpecifics();
            ShowIcon = false;

            if (initialType.HasValue)
            {
                // Setting the tab index raises SelectedIndexChanged, which already loads assets.
                // LoadAssets below still runs for the default Deck tab, where the index does not
                // change.
                tabControl.SelectedIndex = (int)initialType.Value;
            }

            LoadAssets();

            Shown += (_, __) =>
            {
                CenterToScreen();
            };
        }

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

        protected override void ApplyScaledMetrics()
        {
            base.ApplyScaledMetrics();

            // Scaling may reset the item height. Owner-drawn rows are pinned back to 36 to match
            // the custom drawing.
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
                ItemSize = new System.Drawing.Size(120, 38),
                BackColor = BackgroundColor,
                Padding = new Point(8, 3),
                Font = new Font("Segoe UI", 9F)
            };
            tabControl.DrawItem += TabControl_DrawItem;
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            TabPage tabDecks = new TabPage("Decks");
            TabPage tabSlides = new TabPage("Slides");
            TabPage tabObjects = new TabPage("Objects");
            tabControl.TabPages.Add(tabDecks);
            tabControl.TabPages.Add(tabSlides);
            tabControl.TabPages.Add(tabObjects);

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
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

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
            txtSearch.TextChanged += (_, __) => ApplyFilter();

            chkSharedLibrary = new CheckBox
            {
                Text = "Shared Library",
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(10, 10, 0, 0),
                Checked = false
            };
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
            listBoxAssets.DrawItem += ListBoxAssets_DrawItem;
            listBoxAssets.SelectedIndexChanged += ListBoxAssets_SelectedIndexChanged;
            listBoxAssets.MouseMove += (s, e) =>
            {
                // IndexFromPoint returns -1 over empty space, which clears the hover. The list is
                // redrawn only when the hovered row changes.
                int index = listBoxAssets.IndexFromPoint(e.Location);
                if (index != _hoveredIndex)
                {
                    _hoveredIndex = index;
                    listBoxAssets.Invalidate();
                }
            };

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
                BackColor = System.Drawing.Color.FromArgb(250, 250, 250),
                Padding = new Padding(10)
            };

            pictureBoxThumbnail.Paint += (s, e) =>
            {
                if (pictureBoxThumbnail.Image != null)
                {
                    // Subtle shadow effect
                    using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(15, 0, 0, 0)))
                    {
                        var shadowRect = new Rectangle(12, 12,
                            pictureBoxThumbnail.Width - 24,
                            pictureBoxThumbnail.Height - 24);
                        e.Graphics.FillRectangle(brush, shadowRect);
                    }
                }
            };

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
                // 570 is the five 110-pixel buttons plus their 5-pixel left margins, which is 575.
                // Left padding centres the row but is never below 15.
                int totalButtonWidth = 570;
                int leftPadding = Math.Max(15, (panelButtons.Width - totalButtonWidth) / 2);
                panelButtons.Padding = new Padding(leftPadding, 12, 15, 15);
            };

            panelButtons.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, 0, panelButtons.Width, 0);
                }
            };

            System.Drawing.Size buttonSize = new System.Drawing.Size(110, 36);

            btnRename = CreateButton("Rename", buttonSize, (_, __) => RenameSelected());
            btnReplaceSelected = CreateButton("Replace", buttonSize, (_, __) => ReplaceSelected());
            btnDelete = CreateButton("Delete", buttonSize, (_, __) => DeleteSelected());
            btnInsert = CreateButton("Insert", buttonSize, (_, __) => InsertSelected());
            btnSaveNew = CreateButton("New", buttonSize, (_, __) => SaveNew());

            panelButtons.Controls.AddRange(new Control[]
            {
        btnSaveNew, btnInsert, btnDelete, btnReplaceSelected, btnRename
            });

            // Add everything to form
            Controls.Add(previewPanel);
            Controls.Add(split);
            Controls.Add(listPanel);
            Controls.Add(panelSearch);
            Controls.Add(tabControl);
            Controls.Add(panelButtons);

            ClientSize = new System.Drawing.Size(720, 520);
            Name = "LibraryForm";
            Text = "Asset Library";
            MinimumSize = new System.Drawing.Size(580, 420);
            ResumeLayout(false);
        }

        private Button CreateButton(string text, System.Drawing.Size size, EventHandler onClick)
        {
            Button btn = new Button
            {
                Text = text,
                Size = size,
                Font = new Font("Segoe UI", 9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.White,
                ForeColor = TextColor,
                Cursor = Cursors.Hand,
                Margin = new Padding(5, 3, 0, 3)
            };

            btn.FlatAppearance.BorderColor = BorderColor;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.MouseOverBackColor = HoverColor;
            btn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(228, 230, 232);

            btn.Click += onClick;
            return btn;
        }

        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle tabRect = tc.GetTabRect(e.Index);
            bool selected = e.Index == tc.SelectedIndex;

            System.Drawing.Color bgColor = selected ? PanelColor : System.Drawing.Color.FromArgb(242, 243, 245);
            System.Drawing.Color textColor = selected ? AccentColor : System.Drawing.Color.FromArgb(108, 117, 125);
            FontStyle fontStyle = selected ? FontStyle.Bold : FontStyle.Regular;

            // Draw tab background with rounded corners for selected tab
            if (selected)
            {
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int radius = 8;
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

        private void ListBoxAssets_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index -1 is raised for an empty list and has nothing to draw.
            if (e.Index < 0) return;

            ListBox lb = (ListBox)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool hovered = (e.Index == _hoveredIndex) && !selected;

            // Background
            System.Drawing.Color bgColor = selected ? SelectedColor :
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

            TextRenderer.DrawText(g, lb.Items[e.Index].ToString(), Font, textRect,
                                 TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Tab order must match the enum order: Decks is 0, Slides is 1 and Objects is 2.
            _currentAssetType = (LibraryAssetType)tabControl.SelectedIndex;
            // Clearing the search filters the old list before LoadAssets rebuilds it for the new
            // type.
            txtSearch.Text = string.Empty;
            InitializeFormSpecifics();
            LoadAssets();
        }

        /// <summary>
        /// Runs again on every tab change so "New" reflects whether there is something to save of
        /// the current type. COM errors leave it disabled.
        /// </summary>
        private void InitializeFormSpecifics()
        {
            Text = "Asset Library";
            btnInsert.Text = (_currentAssetType == LibraryAssetType.Deck) ? "Open" : "Insert";

            // Check for active content to enable/disable "New" button
            bool hasContent = false;
            try
            {
                if (_currentAssetType == LibraryAssetType.Deck)
                {
                    hasContent = (_ppt.Presentations.Count > 0);
                }
                else if (_currentAssetType == LibraryAssetType.Slide)
                {
                    // Without slides chosen in the thumbnails, the slide in view is the selection.
                    PowerPoint.SlideRange slides = _ppt.ActiveWindow.Selection.SlideRange;
                    hasContent = (slides != null && slides.Count > 0);
                    if (slides != null) Marshal.ReleaseComObject(slides);
                }
                else
                {
                    hasContent = (_ppt.ActiveWindow.Selection.Type == PowerPoint.PpSelectionType.ppSelectionShapes);
                }
            }
            catch { }

            btnSaveNew.Enabled = hasContent;
            // Replace and Rename stay off until a list item is selected.
            btnReplaceSelected.Enabled = false;
            btnRename.Enabled = false;
        }

        private void ChkSharedLibrary_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSharedLibrary.Checked)
            {
                if (!EnsureSharedBasePathChosen())
                {
                    // The handler is detached while unticking so the change does not re-enter this
                    // method and prompt for a folder again.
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
        /// Returns true only when a saved or newly chosen shared folder exists. Its PPT/Decks,
        /// PPT/Slides and PPT/Objects subfolders are created, with failures ignored.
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
                dlg.Description = "Select a Shared Library folder accessible by all users.\nSubfolders (PPT/Decks, PPT/Slides, PPT/Objects) will be created if needed.";
                if (dlg.ShowDialog(this) == DialogResult.OK && Directory.Exists(dlg.SelectedPath))
                {
                    SharedLibrarySettings.SetSharedBasePath(dlg.SelectedPath);
                    CreateTypeSubfoldersIfMissing(dlg.SelectedPath);
                    return true;
                }
            }
            return false;
        }

        private void CreateTypeSubfoldersIfMissing(string basePath)
        {
            try
            {
                string appFolder = Path.Combine(basePath, AppFolderName);
                if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);
                // Folder names are the enum names plus "s", as LibraryUtility.UpdateLinks looks
                // them up.
                foreach (LibraryAssetType t in Enum.GetValues(typeof(LibraryAssetType)))
                {
                    string p = Path.Combine(appFolder, t + "s");
                    if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                }
            }
            catch { }
        }

        private string GetLibraryBasePath()
        {
            if (_useSharedLibrary)
            {
                string sharedBase = SharedLibrarySettings.GetSharedBasePath();
                if (!string.IsNullOrEmpty(sharedBase) && Directory.Exists(sharedBase))
                    return Path.Combine(sharedBase, AppFolderName);
                // A shared folder that is no longer reachable falls back to the local library and
                // unticks the box. The handler is detached first so the untick does not run
                // LoadAssets again from inside the path lookup.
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

        private string GetLibraryPath()
        {
            string path = Path.Combine(GetLibraryBasePath(), _currentAssetType + "s");
            // Creation failures are ignored. LoadAssets then finds no directory and shows an empty
            // list.
            if (!Directory.Exists(path))
            {
                try { Directory.CreateDirectory(path); } catch { }
            }
            return path;
        }

        private void LoadAssets()
        {
            _allAssets = new List<LibraryAsset>();
            string libPath = GetLibraryPath();

            // Only .pptx files count as assets. The PNG with the same base name is their
            // thumbnail.
            string[] files = Directory.Exists(libPath)
                ? Directory.GetFiles(libPath, "*.pptx")
                : Array.Empty<string>();

            foreach (var f in files)
            {
                // "Quarterly Review_<ID>.pptx" lists as "Quarterly Review" with that ID; a file
                // without an ID lists under its whole name and links nothing.
                string name = Path.GetFileNameWithoutExtension(f);
                string id = "";
                int cut = name.LastIndexOf('_');
                if (cut > 0 && Guid.TryParseExact(name.Substring(cut + 1), "N", out _))
                {
                    id = name.Substring(cut + 1);
                    name = name.Substring(0, cut);
                }
                string png = Path.ChangeExtension(f, ".png");

                // Assets with no thumbnail get a "No Preview" image written next to them, so every
                // listed asset has a PNG path. Write failures are ignored and the asset is still
                // listed.
                if (!System.IO.File.Exists(png))
                {
                    try
                    {
                        using (var bmp = new Bitmap(120, 90))
                        using (var g = Graphics.FromImage(bmp))
                        using (var bg = new SolidBrush(System.Drawing.Color.FromArgb(250, 250, 250)))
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
                    UniqueID = id
                });
            }

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Case-insensitive substring match. An empty or whitespace-only term shows every
            // asset.
            string term = txtSearch.Text.ToLowerInvariant();
            _filteredAssets = string.IsNullOrWhiteSpace(term)
                ? new List<LibraryAsset>(_allAssets)
                : _allAssets.Where(a => a.Name.ToLowerInvariant().Contains(term)).ToList();

            listBoxAssets.BeginUpdate();
            // DataSource is cleared first so the list rebinds even when given a list it already
            // holds.
            listBoxAssets.DataSource = null;
            listBoxAssets.DataSource = _filteredAssets;
            listBoxAssets.DisplayMember = nameof(LibraryAsset.Name);
            listBoxAssets.EndUpdate();

            // Selecting the first item fills the preview and buttons. An empty result clears them
            // instead.
            if (listBoxAssets.Items.Count > 0)
                listBoxAssets.SelectedIndex = 0;
            else
                ClearPreview();
        }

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

        private void ListBoxAssets_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBoxAssets.SelectedItem is LibraryAsset asset)
            {
                lblAssetName.Text = asset.Name;

                if (System.IO.File.Exists(asset.ThumbnailPath))
                {
                    try
                    {
                        // The previous image is disposed before loading the next one so GDI
                        // handles are not leaked when switching selection.
                        if (pictureBoxThumbnail.Image != null)
                            pictureBoxThumbnail.Image.Dispose();

                        // Avoid locking the file
                        using (var fs = new FileStream(asset.ThumbnailPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                        using (var img = System.Drawing.Image.FromStream(fs))
                        {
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

        private void SaveNew()
        {
            // Suggests the currently selected asset's name. The name check below then rejects
            // it unless the user edits it.
            string defaultName = lblAssetName.Text;
            string nm = PromptForAssetName("Enter a name for the new asset:", defaultName);
            if (string.IsNullOrWhiteSpace(nm)) return;

            // Strips every character that is not valid in a file name.
            string safe = Path.GetInvalidFileNameChars()
                              .Aggregate(nm, (curr, c) => curr.Replace(c.ToString(), ""));

            // Names are never overwritten here. Replace is the only path that deletes an existing
            // asset. The file name also carries the new asset's ID, so the name is compared with
            // the listed assets rather than with a file.
            if (_allAssets.Any(a => a.Name.Equals(safe, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("An asset with this name already exists. Choose another name.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string id = Guid.NewGuid().ToString("N");
            string pptxPath = Path.Combine(GetLibraryPath(), safe + "_" + id + ".pptx");
            string pngPath = Path.ChangeExtension(pptxPath, ".png");

            try
            {
                SaveCurrent(pptxPath, pngPath, id);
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

        private void ReplaceSelected()
        {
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

            string current = _currentAssetType == LibraryAssetType.Deck ? "presentation"
                           : _currentAssetType == LibraryAssetType.Slide ? "selected slides" : "selected objects";
            var result = MessageBox.Show(
                $"Replace '{asset.Name}' with the current {current}?\n" +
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
                    if (System.IO.File.Exists(asset.FilePath))
                    {
                        backupX = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
                        System.IO.File.Move(asset.FilePath, backupX);
                    }
                    if (System.IO.File.Exists(asset.ThumbnailPath))
                    {
                        backupP = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                        System.IO.File.Move(asset.ThumbnailPath, backupP);
                    }
                }
                catch (IOException ioEx)
                {
                    MessageBox.Show($"File in use: {ioEx.Message}", "File Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The new path uses the label text, not the stored name, so a replace can also
                // rename the asset. The ID stays, so slides and objects already inserted from
                // this asset update to the new version.
                string id = string.IsNullOrEmpty(asset.UniqueID) ? Guid.NewGuid().ToString("N") : asset.UniqueID;
                string pptxPath = Path.Combine(GetLibraryPath(), safe + "_" + id + ".pptx");
                string pngPath = Path.ChangeExtension(pptxPath, ".png");

                SaveCurrent(pptxPath, pngPath, id);

                try { if (backupX != null && System.IO.File.Exists(backupX)) System.IO.File.Delete(backupX); } catch { }
                try { if (backupP != null && System.IO.File.Exists(backupP)) System.IO.File.Delete(backupP); } catch { }

                MessageBox.Show($"Asset '{safe}' replaced successfully.", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadAssets();
            }
            catch (Exception ex)
            {
                try
                {
                    if (backupX != null && System.IO.File.Exists(backupX))
                    {
                        if (System.IO.File.Exists(asset.FilePath)) System.IO.File.Delete(asset.FilePath);
                        System.IO.File.Move(backupX, asset.FilePath);
                    }
                }
                catch { }
                try
                {
                    if (backupP != null && System.IO.File.Exists(backupP))
                    {
                        if (System.IO.File.Exists(asset.ThumbnailPath)) System.IO.File.Delete(asset.ThumbnailPath);
                        System.IO.File.Move(backupP, asset.ThumbnailPath);
                    }
                }
                catch { }
                MessageBox.Show($"Error replacing asset: {ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Reloads after a failure too, because the old files may already be gone and the
                // list must not show them.
                LoadAssets();
            }
        }

        private void InsertSelected()
        {
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            try
            {
                if (_currentAssetType == LibraryAssetType.Slide)
                {
                    InsertSlidesFromLibrary(asset);
                }
                else if (_currentAssetType == LibraryAssetType.Object)
                {
                    InsertObjectsFromLibrary(asset);
                }
                else
                {
                    OpenDeckFromLibrary(asset);
                }

                if (_currentAssetType != LibraryAssetType.Deck)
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

        private void RenameSelected()
        {
            if (!(listBoxAssets.SelectedItem is LibraryAsset asset)) return;

            string nm = PromptForAssetName("Enter a new name for this asset:", asset.Name);
            if (string.IsNullOrWhiteSpace(nm)) return;

            string safe = Path.GetInvalidFileNameChars()
                              .Aggregate(nm, (curr, c) => curr.Replace(c.ToString(), ""));
            // The ID stays in the file name, so inserted copies keep their link.
            string newX = Path.Combine(GetLibraryPath(),
                string.IsNullOrEmpty(asset.UniqueID) ? safe + ".pptx" : safe + "_" + asset.UniqueID + ".pptx");
            string newP = Path.ChangeExtension(newX, ".png");

            // Renaming to the same name, or to one that differs only in case, is allowed. Any
            // other asset of that name blocks the rename.
            if (_allAssets.Any(a => a != asset && a.Name.Equals(safe, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("An asset with this name already exists.", "Name Conflict",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The preview image is disposed before the move, since it may still hold the
                // thumbnail file.
                if (pictureBoxThumbnail.Image != null)
                {
                    pictureBoxThumbnail.Image.Dispose();
                    pictureBoxThumbnail.Image = null;
                }

                // The presentation is moved first. If the thumbnail move then fails, the pair is
                // split and LoadAssets will draw a placeholder for the new name.
                if (System.IO.File.Exists(asset.FilePath) && !newX.Equals(asset.FilePath, StringComparison.Ordinal)) System.IO.File.Move(asset.FilePath, newX);
                if (System.IO.File.Exists(asset.ThumbnailPath) && !newP.Equals(asset.ThumbnailPath, StringComparison.Ordinal)) System.IO.File.Move(asset.ThumbnailPath, newP);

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

                if (System.IO.File.Exists(asset.FilePath)) System.IO.File.Delete(asset.FilePath);
                if (System.IO.File.Exists(asset.ThumbnailPath)) System.IO.File.Delete(asset.ThumbnailPath);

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

        /// <summary>Saves what the current tab keeps: the presentation, the slide in view or the selected objects.</summary>
        private void SaveCurrent(string pptxPath, string pngThumbPath, string id)
        {
            if (_currentAssetType == LibraryAssetType.Deck)
                SaveActiveDeck(pptxPath, pngThumbPath);
            else if (_currentAssetType == LibraryAssetType.Slide)
                SaveSlideInView(pptxPath, pngThumbPath);
            else
                SaveSelectedObjects(pptxPath, pngThumbPath, id);
        }

        private void SaveActiveDeck(string pptxFilePath, string pngThumbPath)
        {
            // The deck is saved as it is now, unsaved changes included; the presentation itself
            // keeps its own file name.
            PowerPoint.Presentation pres = _ppt.ActivePresentation;
            try
            {
                pres.SaveCopyAs(pptxFilePath);
            }
            finally
            {
                Marshal.ReleaseComObject(pres);
            }
            EnsureThumbnail(pngThumbPath, "Deck Asset");
        }

        private void SaveSlideInView(string pptxFilePath, string pngThumbPath)
        {
            // A Slide asset holds one slide, the slide in view, as LibraryUtility.UpdateLinks
            // inserts the file's first slide for each slide tagged with the asset's ID.
            if (!(_ppt.ActiveWindow.View.Slide is PowerPoint.Slide current))
                throw new InvalidOperationException("Go to the slide to save as a Slide asset.");

            SavePrunedCopy(pptxFilePath, new[] { current.SlideIndex }, null, null);
            EnsureThumbnail(pngThumbPath, "Slide Asset");
        }

        private void SaveSelectedObjects(string pptxFilePath, string pngThumbPath, string id)
        {
            if (_ppt.ActiveWindow.Selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
                throw new InvalidOperationException("Select the shapes to save as an Object asset.");

            // The shapes are found again in the copy by their place in the slide's z-order, which
            // the copy keeps.
            var keep = new HashSet<int>();
            int slideIndex;
            PowerPoint.ShapeRange selected = _ppt.ActiveWindow.Selection.ShapeRange;
            try
            {
                var ids = new HashSet<int>();
                foreach (PowerPoint.Shape chosen in selected) ids.Add(chosen.Id);
                PowerPoint.Slide slide = (PowerPoint.Slide)selected[1].Parent;
                slideIndex = slide.SlideIndex;
                PowerPoint.Shapes all = slide.Shapes;
                for (int i = 1; i <= all.Count; i++)
                {
                    if (ids.Contains(all[i].Id)) keep.Add(i);
                }
                Marshal.ReleaseComObject(all);
                Marshal.ReleaseComObject(slide);
            }
            finally
            {
                Marshal.ReleaseComObject(selected);
            }

            SavePrunedCopy(pptxFilePath, new[] { slideIndex }, keep, id);
            EnsureThumbnail(pngThumbPath, "Object Asset");
        }

        /// <summary>
        /// Saves a copy of the active presentation, opens it without a window, keeps only the
        /// given slides (and, for an object, only the given shapes of the one slide kept, tagged
        /// with the asset's ID) and saves it as the asset. The copy keeps the deck's slide size,
        /// theme and layouts.
        /// </summary>
        private void SavePrunedCopy(string pptxFilePath, ICollection<int> slideIndexes, ICollection<int> shapePositions, string id)
        {
            PowerPoint.Presentation active = _ppt.ActivePresentation;
            PowerPoint.Presentation copy = null;
            string tempCopy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
            try
            {
                active.SaveCopyAs(tempCopy);
                copy = _ppt.Presentations.Open(tempCopy, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

                // Deleting from the last slide back keeps the indexes still to check in place.
                for (int i = copy.Slides.Count; i >= 1; i--)
                {
                    if (!slideIndexes.Contains(i)) copy.Slides[i].Delete();
                }

                if (shapePositions != null)
                {
                    PowerPoint.Shapes shapes = copy.Slides[1].Shapes;
                    for (int i = shapes.Count; i >= 1; i--)
                    {
                        if (!shapePositions.Contains(i)) shapes[i].Delete();
                    }
                    // The tags travel with the shapes when they are pasted, so an inserted object
                    // stays linked after UpdateLinks has replaced it. One shape carries the ID
                    // itself; several carry it as their group reference and are replaced together.
                    for (int i = 1; i <= shapes.Count; i++)
                    {
                        shapes[i].Tags.Add(TagPrefix + (shapes.Count == 1 ? "ID" : "GroupRef"), id);
                    }
                    Marshal.ReleaseComObject(shapes);
                }

                copy.SaveAs(pptxFilePath);
            }
            finally
            {
                if (copy != null)
                {
                    // Closed before the release, so the hidden copy does not stay open in
                    // PowerPoint.
                    try { copy.Close(); } catch { }
                    Marshal.ReleaseComObject(copy);
                }
                Marshal.ReleaseComObject(active);
                try { if (System.IO.File.Exists(tempCopy)) System.IO.File.Delete(tempCopy); } catch { }
            }
        }

        private void InsertSlidesFromLibrary(LibraryAsset asset)
        {
            PowerPoint.Presentation active = _ppt.ActivePresentation;
            try
            {
                // The slides go right after the slide in view, or at the end when no slide is in
                // view.
                int index = active.Slides.Count;
                if (_ppt.ActiveWindow.View.Slide is PowerPoint.Slide current) index = current.SlideIndex;

                int count = active.Slides.InsertFromFile(asset.FilePath, index);
                // Each inserted slide is tagged with the asset's ID, as LibraryUtility.UpdateLinks
                // looks it up.
                for (int i = index + 1; i <= index + count; i++)
                {
                    PowerPoint.Slide inserted = active.Slides[i];
                    inserted.Tags.Add(TagPrefix + "ID", asset.UniqueID);
                    Marshal.ReleaseComObject(inserted);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(active);
            }
        }

        private void InsertObjectsFromLibrary(LibraryAsset asset)
        {
            if (!(_ppt.ActiveWindow.View.Slide is PowerPoint.Slide target))
                throw new InvalidOperationException("Go to the slide to insert the object on.");

            PowerPoint.Presentation library = null;
            PowerPoint.ShapeRange source = null;
            PowerPoint.ShapeRange pasted = null;
            try
            {
                // Opened read-only and without a window, so the library file is never changed.
                library = _ppt.Presentations.Open(asset.FilePath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                source = library.Slides[1].Shapes.Range(Type.Missing);
                source.Copy();
                pasted = target.Shapes.Paste();
                // The pasted shapes keep the tags saved with them; tagging them again also links
                // objects saved before they were tagged.
                for (int i = 1; i <= pasted.Count; i++)
                {
                    pasted[i].Tags.Add(TagPrefix + (pasted.Count == 1 ? "ID" : "GroupRef"), asset.UniqueID);
                }
            }
            finally
            {
                if (pasted != null) Marshal.ReleaseComObject(pasted);
                if (source != null) Marshal.ReleaseComObject(source);
                if (library != null)
                {
                    library.Close();
                    Marshal.ReleaseComObject(library);
                }
                Marshal.ReleaseComObject(target);
            }
        }

        private void OpenDeckFromLibrary(LibraryAsset asset)
        {
            // The deck stays open in PowerPoint and is not released here. That is why
            // InsertSelected shows no success message for decks.
            _ppt.Presentations.Open(asset.FilePath);
        }

        private static void EnsureThumbnail(string pngThumbPath, string text)
        {
            try
            {
                using (var bmp = new Bitmap(120, 90))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.FromArgb(250, 250, 250));
                    using (var font = new Font("Segoe UI", 8.5F))
                    using (var br = new SolidBrush(System.Drawing.Color.FromArgb(90, 90, 90)))
                    {
                        g.DrawString(text, font, br, 6, 38);
                    }
                    bmp.Save(pngThumbPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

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
                var lbl = new Label
                {
                    Left = 20,
                    Top = 20,
                    Text = promptMessage,
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(prompt.Width - 40, 0)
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

                ok.Click += (_, __) => prompt.Close();
                cancel.Click += (_, __) => prompt.Close();

                prompt.Controls.Add(txt);
                prompt.Controls.Add(ok);
                prompt.Controls.Add(cancel);
                prompt.Controls.Add(lbl);
                prompt.AcceptButton = ok;
                prompt.CancelButton = cancel;

                if (prompt.ShowDialog(this) == DialogResult.OK)
                    input = txt.Text;
            }
            return input;
        }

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
