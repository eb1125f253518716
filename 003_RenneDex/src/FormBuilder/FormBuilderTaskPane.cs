/*
 * Turns selected Word text into tagged plain-text content controls, then fills them from generated
 * input controls. On the design tab, adding a field wraps the current selection in a content
 * control. Its Title holds a name derived from the question, and its Tag packs name, type,
 * question and optional choices separated by '|'. The field list and the question panel are both
 * rebuilt by walking the active document's content controls and splitting their Tags, so the
 * document is the only store of field definitions. The fill button reads answers from a name-keyed
 * dictionary of inputs and writes them into matching controls.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ValleRel.Settings;
using Application = Microsoft.Office.Interop.Word.Application;
using Font = System.Drawing.Font;

namespace RenneDex.FormBuilder
{
    /// <summary>
    /// Word task pane with a tab that defines fields in the active document and a tab that answers
    /// them; layout positions are fixed offsets, mostly passed through Theme.Px.
    /// </summary>
    public class FormBuilderTaskPane : UserControl
    {
        /// <summary>
        /// Every operation reads ActiveDocument or Selection from this object when it runs, so the
        /// pane works on whichever document is active at that moment.
        /// </summary>
        private readonly Application _wordApp;
        
        // Controls
        private TabControl tabControl;
        private TabPage tabDesign;
        private TabPage tabFill;
        
        // Design Tab Controls
        private TextBox txtFieldLabel;
        private ComboBox cboFieldType;
        private TextBox txtChoices;
        private Label lblChoices;
        private Button btnAddField;
        private Button btnRemoveField;
        private ListBox lstFields;
        private Button btnRefreshFields;
        
        // Fill Tab Controls
        private Panel pnlQuestions;
        private Button btnFillDocument;
        private Button btnClearForm;
        /// <summary>
        /// Maps each field name parsed from a Tag to the input built for it in
        /// RefreshQuestionPanel, and BtnFillDocument_Click takes values only from controls recorded
        /// here. When two content controls share a name, the later control replaces the earlier
        /// entry, so both are filled from that one input.
        /// </summary>
        private Dictionary<string, Control> fieldControls;

        public FormBuilderTaskPane(Application wordApp)
        {
            _wordApp = wordApp;
            // The controls must exist before LoadExistingFields runs, because it fills lstFields;
            // InitializeFillTab also creates fieldControls, which RefreshQuestionPanel clears.
            InitializeComponents();
            LoadExistingFields();
            
            // If fields exist, switch to Fill tab
            if (lstFields.Items.Count > 0)
            {
                tabControl.SelectedTab = tabFill;
                // lstFields counts any control with a non-empty Tag, while the panel needs at
                // least three '|' parts, so this refresh can still end in the no-fields notice.
                RefreshQuestionPanel();
            }
        }

        private void InitializeComponents()
        {
            this.AutoScroll = true;
            this.BackColor = Theme.Surface;
            this.Padding = new Padding(Theme.PadMd);
            Theme.DoubleBuffer(this);

            // Create TabControl
            tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F)
            };

            // Create Design Tab
            tabDesign = new TabPage("Design Template")
            {
                BackColor = Theme.Surface,
                Padding = new Padding(Theme.PadMd)
            };
            InitializeDesignTab();

            // Create Fill Tab
            tabFill = new TabPage("Fill Form")
            {
                BackColor = Theme.Surface,
                Padding = new Padding(Theme.PadMd)
            };
            InitializeFillTab();

            tabControl.TabPages.Add(tabDesign);
            tabControl.TabPages.Add(tabFill);
            // Questions are rebuilt on every switch to the fill tab, so design changes appear
            // there, but answers typed before leaving the tab are discarded.
            tabControl.SelectedIndexChanged += (s, e) =>
            {
                if (tabControl.SelectedTab == tabFill)
                {
                    RefreshQuestionPanel();
                }
            };

            this.Controls.Add(tabControl);
        }

        private void InitializeDesignTab()
        {
            int y = Theme.PadMd;
            // y is a vertical cursor for the stacked design controls: each block adds its height,
            // e.g. 20 after a heading label and 60 after the multi-line question box.
            int spacing = Theme.Px(35);
            int labelWidth = Theme.Px(300);

            // Label Text
            Label lblLabelText = new Label
            {
                Text = "Field Label / Question:",
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            tabDesign.Controls.Add(lblLabelText);
            y += Theme.Px(20);

            txtFieldLabel = new TextBox
            {
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Multiline = true,
                Height = Theme.Px(50),
                ForeColor = Color.Gray,
                Text = "e.g., What is the company name?",
                Font = new Font("Segoe UI", 9F)
            };
            // Gray text marks the placeholder: focusing clears it and switches to black, and
            // leaving the box empty or whitespace puts it back. GetTextBoxValue relies on the same
            // gray colour to tell placeholder from input.
            txtFieldLabel.GotFocus += (s, e) =>
            {
                if (txtFieldLabel.ForeColor == Color.Gray)
                {
                    txtFieldLabel.Text = "";
                    txtFieldLabel.ForeColor = Color.Black;
                }
            };
            txtFieldLabel.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtFieldLabel.Text))
                {
                    txtFieldLabel.ForeColor = Color.Gray;
                    txtFieldLabel.Text = "e.g., What is the company name?";
                }
            };
            tabDesign.Controls.Add(txtFieldLabel);
            y += Theme.Px(60);

            // Field Type
            Label lblType = new Label
            {
                Text = "Field Type:",
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            tabDesign.Controls.Add(lblType);
            y += Theme.Px(20);

            cboFieldType = new ComboBox
            {
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F)
            };
            cboFieldType.Items.AddRange(new object[] { "Text", "Date", "Yes/No", "Multiple Choice" });
            // The default is set before the handler is attached, so the handler does not run here;
            // the choices controls already start hidden.
            cboFieldType.SelectedIndex = 0;
            cboFieldType.SelectedIndexChanged += CboFieldType_SelectedIndexChanged;
            tabDesign.Controls.Add(cboFieldType);
            y += spacing;

            // Choices (hidden by default)
            lblChoices = new Label
            {
                Text = "Choices (comma-separated):",
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Visible = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            tabDesign.Controls.Add(lblChoices);
            // Space for the hidden choices block is reserved either way, so the buttons and list
            // below keep their position whether or not it is shown.
            y += Theme.Px(20);

            txtChoices = new TextBox
            {
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                ForeColor = Color.Gray,
                Text = "e.g., Option 1, Option 2, Option 3",
                Visible = false,
                Font = new Font("Segoe UI", 9F)
            };
            // Same placeholder behaviour as the question box, with its own sample text that
            // GetTextBoxValue must be given exactly.
            txtChoices.GotFocus += (s, e) =>
            {
                if (txtChoices.ForeColor == Color.Gray)
                {
                    txtChoices.Text = "";
                    txtChoices.ForeColor = Color.Black;
                }
            };
            txtChoices.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtChoices.Text))
                {
                    txtChoices.ForeColor = Color.Gray;
                    txtChoices.Text = "e.g., Option 1, Option 2, Option 3";
                }
            };
            tabDesign.Controls.Add(txtChoices);
            y += spacing + Theme.PadSm;

            // Buttons
            btnAddField = new Button
            {
                Text = "Add Field",
                Location = new Point(Theme.PadMd, y),
                Width = Theme.Px(145)
            };
            Theme.PrimaryButton(btnAddField);
            btnAddField.Click += BtnAddField_Click;
            tabDesign.Controls.Add(btnAddField);

            btnRemoveField = new Button
            {
                Text = "Remove Field",
                Location = new Point(Theme.Px(165), y),
                Width = Theme.Px(145)
            };
            Theme.GhostButton(btnRemoveField);
            btnRemoveField.Click += BtnRemoveField_Click;
            tabDesign.Controls.Add(btnRemoveField);
            y += Theme.Px(45);

            // Fields List
            Label lblFieldsList = new Label
            {
                Text = "Fields in Document:",
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            tabDesign.Controls.Add(lblFieldsList);
            y += Theme.Px(25);

            lstFields = new ListBox
            {
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth,
                Height = Theme.Px(150),
                Font = new Font("Segoe UI", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Surface
            };
            lstFields.SelectedIndexChanged += LstFields_SelectedIndexChanged;
            tabDesign.Controls.Add(lstFields);
            y += Theme.Px(160);

            btnRefreshFields = new Button
            {
                Text = "Refresh Field List",
                Location = new Point(Theme.PadMd, y),
                Width = labelWidth
            };
            Theme.GhostButton(btnRefreshFields);
            // Rereads the document, picking up content controls added or removed in Word outside
            // this pane.
            btnRefreshFields.Click += (s, e) => LoadExistingFields();
            tabDesign.Controls.Add(btnRefreshFields);
        }

        private void CboFieldType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the 'Multiple Choice' entry shows the choices inputs; any other selection hides
            // them, including the reset to index 0 after a field is added.
            bool showChoices = cboFieldType.SelectedItem?.ToString() == "Multiple Choice";
            lblChoices.Visible = showChoices;
            txtChoices.Visible = showChoices;
        }

        private void InitializeFillTab()
        {
            // Instructions
            Label lblInstructions = new Label
            {
                Text = "Answer the questions below to fill the document:",
                Location = new Point(Theme.PadMd, Theme.PadMd),
                Width = Theme.Px(300),
                Height = Theme.Px(40),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            tabFill.Controls.Add(lblInstructions);

            // Questions Panel
            pnlQuestions = new Panel
            {
                Location = new Point(Theme.PadMd, Theme.Px(55)),
                Width = Theme.Px(300),
                Height = Theme.Px(400),
                AutoScroll = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Surface
            };
            Theme.DoubleBuffer(pnlQuestions);
            tabFill.Controls.Add(pnlQuestions);

            // Buttons
            btnFillDocument = new Button
            {
                Text = "Fill Document",
                Location = new Point(Theme.PadMd, Theme.Px(465)),
                Width = Theme.Px(145)
            };
            Theme.PrimaryButton(btnFillDocument);
            btnFillDocument.Click += BtnFillDocument_Click;
            tabFill.Controls.Add(btnFillDocument);

            btnClearForm = new Button
            {
                Text = "Clear Form",
                Location = new Point(Theme.Px(165), Theme.Px(465)),
                Width = Theme.Px(145)
            };
            Theme.GhostButton(btnClearForm);
            // Clearing rebuilds the panel from the document, so every input returns to its
            // default: text boxes to the gray name, Yes/No to 'Yes', choice lists to their first
            // item, dates to the picker's default.
            btnClearForm.Click += (s, e) => RefreshQuestionPanel();
            tabFill.Controls.Add(btnClearForm);

            fieldControls = new Dictionary<string, Control>();
        }

        /// <summary>
        /// Returns an empty string only when the box is still gray and holds exactly the
        /// placeholder. Text typed by the user comes back as is, even if it equals the placeholder,
        /// because focusing already turned the box black.
        /// </summary>
        private string GetTextBoxValue(TextBox textBox, string placeholder)
        {
            if (textBox.ForeColor == Color.Gray && textBox.Text == placeholder)
            {
                return "";
            }
            return textBox.Text;
        }

        private void BtnAddField_Click(object sender, EventArgs e)
        {
            try
            {
                string fieldLabel = GetTextBoxValue(txtFieldLabel, "e.g., What is the company name?");
                
                if (string.IsNullOrWhiteSpace(fieldLabel))
                {
                    MessageBox.Show("Please enter a field label/question.", "Validation", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Generate field name from label
                string fieldName = new string(fieldLabel.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                // The name keeps only letters, digits and underscores, cut to 50 characters; e.g.
                // 'What is the company name?' becomes 'Whatisthecompanyname'. No '-' can remain,
                // so the list entries 'name - type' can be split on '-' to recover it.
                if (fieldName.Length > 50)
                    fieldName = fieldName.Substring(0, 50);

                Selection sel = _wordApp.Selection;
                
                // The selection must hold non-whitespace text, because the selected range is what
                // gets wrapped in the content control.
                if (sel.Range.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Please select some text in the document to convert to a field.", 
                        "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // With a DropDownList the text equals the chosen item, so fieldType is one of the
                // four names that RefreshQuestionPanel switches on.
                string fieldType = cboFieldType.Text;
                string choices = "";

                if (fieldType == "Multiple Choice")
                {
                    choices = GetTextBoxValue(txtChoices, "e.g., Option 1, Option 2, Option 3");
                    if (string.IsNullOrWhiteSpace(choices))
                    {
                        MessageBox.Show("Please enter choices for the multiple choice field.", 
                            "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Create content control
                ContentControl cc = sel.Range.ContentControls.Add(WdContentControlType.wdContentControlText);
                // Title carries the derived name that removal and list selection search for; the
                // Tag below carries the full definition that the fill tab parses.
                cc.Title = fieldName;
                
                // Store metadata in Tag
                if (string.IsNullOrEmpty(choices))
                {
                    // Tag layout is name|type|label with an optional fourth part holding the raw
                    // choices string, e.g. 'Color|Multiple Choice|Favourite colour?|Red, Blue';
                    // the question is stored as entered.
                    cc.Tag = $"{fieldName}|{fieldType}|{fieldLabel}";
                }
                else
                {
                    cc.Tag = $"{fieldName}|{fieldType}|{fieldLabel}|{choices}";
                }

                cc.Appearance = WdContentControlAppearance.wdContentControlBoundingBox;
                // Contents stay editable so BtnFillDocument_Click can later replace the range
                // text.
                cc.LockContents = false;
                // The bracketed question, e.g. '[What is the company name?]', is what the control
                // shows when its contents are empty.
                cc.SetPlaceholderText(null, null, $"[{fieldLabel}]");

                // Highlight the field
                cc.Range.HighlightColorIndex = WdColorIndex.wdYellow;

                MessageBox.Show($"Field added successfully!", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Clear inputs
                txtFieldLabel.ForeColor = Color.Gray;
                txtFieldLabel.Text = "e.g., What is the company name?";
                txtChoices.ForeColor = Color.Gray;
                txtChoices.Text = "e.g., Option 1, Option 2, Option 3";
                // Resetting the type also fires CboFieldType_SelectedIndexChanged, which hides the
                // choices inputs again.
                cboFieldType.SelectedIndex = 0;

                // Relisting from the document shows the new field; the fill panel is rebuilt only
                // on the next switch to that tab.
                LoadExistingFields();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding field: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnRemoveField_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstFields.SelectedItem == null)
                {
                    MessageBox.Show("Please select a field to remove.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Recovers the name from an entry such as 'Whatisthecompanyname - Text' by taking
                // the trimmed text before the first '-'.
                string fieldName = lstFields.SelectedItem.ToString().Split('-')[0].Trim();
                
                // The loop stops at the first content control whose Title matches, and the message
                // below is shown whether or not one matched.
                foreach (ContentControl cc in _wordApp.ActiveDocument.ContentControls)
                {
                    if (cc.Title == fieldName)
                    {
                        // Text and range are read before Delete(false), which removes the control
                        // while keeping its contents; the saved text is then written back into
                        // that range.
                        string text = cc.Range.Text;
                        Range range = cc.Range;
                        cc.Delete(false);
                        range.Text = text;
                        break;
                    }
                }

                MessageBox.Show($"Field '{fieldName}' removed successfully!", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                LoadExistingFields();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error removing field: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LstFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Returns when nothing is selected, e.g. after LoadExistingFields clears the list.
                if (lstFields.SelectedItem == null)
                    return;

                string fieldName = lstFields.SelectedItem.ToString().Split('-')[0].Trim();
                
                foreach (ContentControl cc in _wordApp.ActiveDocument.ContentControls)
                {
                    if (cc.Title == fieldName)
                    {
                        // Selecting the matching control's range moves Word's selection to that
                        // field, so picking a list entry shows where it sits in the document.
                        cc.Range.Select();
                        break;
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        private void LoadExistingFields()
        {
            try
            {
                // The list is emptied first, so a failure or a document without tagged controls
                // leaves it empty.
                lstFields.Items.Clear();

                if (_wordApp.ActiveDocument == null)
                    return;

                foreach (ContentControl cc in _wordApp.ActiveDocument.ContentControls)
                {
                    // Any control with a non-empty Tag is listed, including Tags this pane did not
                    // write; a Tag such as 'abc' with no '|' is shown as 'abc - Text'. The fill
                    // tab needs at least three parts.
                    if (!string.IsNullOrEmpty(cc.Tag))
                    {
                        string[] parts = cc.Tag.Split('|');
                        string fieldName = parts.Length > 0 ? parts[0] : cc.Title;
                        string fieldType = parts.Length > 1 ? parts[1] : "Text";
                        
                        lstFields.Items.Add($"{fieldName} - {fieldType}");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading fields: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RefreshQuestionPanel()
        {
            // Clearing happens before the try, so the panel and fieldControls are emptied even
            // when reading the document fails; previous inputs and their answers are discarded on
            // every rebuild.
            pnlQuestions.Controls.Clear();
            fieldControls.Clear();

            try
            {
                if (_wordApp.ActiveDocument == null)
                    return;

                int yPos = Theme.PadMd;
                int fieldCount = 0;
                // Each question advances yPos by Theme.Px(45) for its label and Theme.Px(40) for
                // its input, so question n starts at PadMd plus n−1 of those pairs.
                int controlWidth = Theme.Px(260);

                foreach (ContentControl cc in _wordApp.ActiveDocument.ContentControls)
                {
                    if (!string.IsNullOrEmpty(cc.Tag))
                    {
                        string[] parts = cc.Tag.Split('|');
                        // Tags with fewer than three parts lack a question and are skipped, so
                        // they appear in the design list but not here.
                        if (parts.Length >= 3)
                        {
                            string fieldName = parts[0];
                            string fieldType = parts[1];
                            string fieldLabel = parts[2];
                            // The fourth part is the choices string; any further '|'-separated
                            // parts are ignored.
                            string choices = parts.Length > 3 ? parts[3] : "";

                            // Question label
                            Label lblQuestion = new Label
                            {
                                Text = $"{fieldCount + 1}. {fieldLabel}",
                                Location = new Point(Theme.PadMd, yPos),
                                Width = controlWidth,
                                Height = Theme.Px(40),
                                AutoSize = false,
                                Font = new Font("Segoe UI", 9F)
                            };
                            pnlQuestions.Controls.Add(lblQuestion);
                            yPos += Theme.Px(45);

                            // Create appropriate control
                            Control inputControl = null;
                            // Type names must match the design combo box items exactly; any other
                            // value, 'Text' included, falls through to a text box.
                            switch (fieldType)
                            {
                                case "Date":
                                    inputControl = new DateTimePicker
                                    {
                                        Location = new Point(Theme.PadMd, yPos),
                                        Width = controlWidth,
                                        Format = DateTimePickerFormat.Short,
                                        Font = new Font("Segoe UI", 9F)
                                    };
                                    break;

                                case "Yes/No":
                                    ComboBox cboBool = new ComboBox
                                    {
                                        Location = new Point(Theme.PadMd, yPos),
                                        Width = controlWidth,
                                        DropDownStyle = ComboBoxStyle.DropDownList,
                                        Font = new Font("Segoe UI", 9F)
                                    };
                                    cboBool.Items.AddRange(new object[] { "Yes", "No" });
                                    // 'Yes' is preselected, so a Yes/No field always yields a
                                    // value and is written whenever the document is filled.
                                    cboBool.SelectedIndex = 0;
                                    inputControl = cboBool;
                                    break;

                                case "Multiple Choice":
                                    ComboBox cboChoice = new ComboBox
                                    {
                                        Location = new Point(Theme.PadMd, yPos),
                                        Width = controlWidth,
                                        DropDownStyle = ComboBoxStyle.DropDownList,
                                        Font = new Font("Segoe UI", 9F)
                                    };
                                    if (!string.IsNullOrEmpty(choices))
                                    {
                                        // Splits on commas, trims, and drops empty entries: 'Red,
                                        // , Blue ' gives Red and Blue. If none remain, the list
                                        // stays empty and the field is skipped when filling.
                                        string[] choiceArray = choices.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToArray();
                                        cboChoice.Items.AddRange(choiceArray);
                                        if (cboChoice.Items.Count > 0)
                                            cboChoice.SelectedIndex = 0;
                                    }
                                    inputControl = cboChoice;
                                    break;

                                default: // Text
                                    // The field name serves as the gray placeholder, and
                                    // BtnFillDocument_Click passes that same name to
                                    // GetTextBoxValue so an untouched box counts as empty.
                                    TextBox txtInput = new TextBox
                                    {
                                        Location = new Point(Theme.PadMd, yPos),
                                        Width = controlWidth,
                                        ForeColor = Color.Gray,
                                        Text = fieldName,
                                        Font = new Font("Segoe UI", 9F)
                                    };
                                    
                                    txtInput.GotFocus += (s, e) =>
                                    {
                                        if (txtInput.ForeColor == Color.Gray)
                                        {
                                            txtInput.Text = "";
                                            txtInput.ForeColor = Color.Black;
                                        }
                                    };

                                    txtInput.LostFocus += (s, e) =>
                                    {
                                        if (string.IsNullOrWhiteSpace(txtInput.Text))
                                        {
                                            txtInput.ForeColor = Color.Gray;
                                            txtInput.Text = fieldName;
                                        }
                                    };

                                    inputControl = txtInput;
                                    break;
                            }

                            pnlQuestions.Controls.Add(inputControl);
                            // Indexer assignment rather than Add, so a repeated name replaces the
                            // earlier control instead of throwing.
                            fieldControls[fieldName] = inputControl;
                            yPos += Theme.Px(40);
                            fieldCount++;
                        }
                    }
                }

                // fieldCount counts rendered questions, so a document whose Tags are all too short
                // also gets this notice.
                if (fieldCount == 0)
                {
                    Label lblNoFields = new Label
                    {
                        Text = "No fields found in document.\nGo to 'Design Template' tab to add fields.",
                        Location = new Point(Theme.PadMd, Theme.PadMd),
                        Width = controlWidth,
                        Height = Theme.Px(60),
                        ForeColor = Color.Gray,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 9F)
                    };
                    pnlQuestions.Controls.Add(lblNoFields);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading questions: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnFillDocument_Click(object sender, EventArgs e)
        {
            try
            {
                // The document is walked again rather than the dictionary, so each content control
                // is matched to an input through its Tag's name.
                if (_wordApp.ActiveDocument == null)
                    return;

                int filledCount = 0;

                foreach (ContentControl cc in _wordApp.ActiveDocument.ContentControls)
                {
                    if (!string.IsNullOrEmpty(cc.Tag))
                    {
                        string[] parts = cc.Tag.Split('|');
                        if (parts.Length >= 3)
                        {
                            string fieldName = parts[0];

                            // Only names recorded by the last RefreshQuestionPanel get a value;
                            // other tagged controls are left untouched.
                            if (fieldControls.ContainsKey(fieldName))
                            {
                                Control inputControl = fieldControls[fieldName];
                                string value = "";

                                if (inputControl is TextBox txtBox)
                                {
                                    value = GetTextBoxValue(txtBox, fieldName);
                                }
                                else if (inputControl is DateTimePicker dtp)
                                {
                                    // Dates are written in the current culture's short date
                                    // format.
                                    value = dtp.Value.ToShortDateString();
                                }
                                else if (inputControl is ComboBox cbo)
                                {
                                    // An empty choice list has no SelectedItem, so the value is
                                    // empty and that control is skipped.
                                    value = cbo.SelectedItem?.ToString() ?? "";
                                }

                                // Empty or whitespace answers leave the existing document text and
                                // highlight as they are; an untouched text box placeholder counts
                                // as empty.
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    // Setting the range text replaces the control's contents, and
                                    // the yellow highlight applied when the field was added is
                                    // reset to automatic.
                                    cc.Range.Text = value;
                                    cc.Range.HighlightColorIndex = WdColorIndex.wdAuto;
                                    // Counts content controls written, so two controls sharing one
                                    // name add two to the total.
                                    filledCount++;
                                }
                            }
                        }
                    }
                }

                MessageBox.Show($"Document updated successfully!\n{filledCount} field(s) filled.", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // An exception partway through leaves controls already written in their filled
                // state; only the summary message is replaced by this error.
                MessageBox.Show($"Error filling document: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
