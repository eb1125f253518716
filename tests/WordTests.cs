using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;
using static Tests.WordDialogs;

namespace Tests
{
    public class WordTests
    {
        private static Word.Shape AddRectangle(Word.Document doc, float left, float top, float width, float height) =>
            doc.Shapes.AddShape((int)MsoAutoShapeType.msoShapeRectangle, left, top, width, height, doc.Range(0, 0));

        [Fact]
        public void ColorFreeze_TurnsTheThemeColoursOfShapesAndChartSeriesIntoTheSameRgb()
        {
            var word = new WordHost("Quarterly figures");
            var box = AddRectangle(word.Doc, 10, 10, 100, 50);
            var chart = word.Doc.Shapes.AddChart2(-1, null, 10, 80, 300, 200, word.Doc.Range(0, 0));
            // Only an empty range is selected, yet the box and the chart series are still
            // converted.
            word.Doc.Range(0, 0).Select();

            using (var dialogs = new WordDialogs("OK"))
                word.Press("btnColorFreeze");

            Assert.Equal(MsoColorType.msoColorTypeRGB, box.Fill.ForeColor.Type);
            Assert.Equal(0xC47244, box.Fill.ForeColor.RGB);
            Assert.Equal(MsoColorType.msoColorTypeRGB, box.Line.ForeColor.Type);
            dynamic series = chart.Chart.SeriesCollection(1);
            Assert.Equal(MsoColorType.msoColorTypeRGB, (MsoColorType)series.Format.Fill.ForeColor.Type);
        }

        [Fact]
        public void CellCenter_PastesTheCopiedShapesCentredOverTheSelectedCells()
        {
            var word = new WordHost("Prices");
            var table = word.Doc.Tables.Add(word.Doc.Range(word.Doc.Content.End - 1, word.Doc.Content.End - 1), 2, 3);
            // The user copied two shapes in Excel.
            var xl = new Excel.Application();
            var sheet = (Excel.Worksheet)xl.Workbooks.Add().Worksheets[1];
            sheet.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, 40, 20);
            sheet.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, 60, 30);
            OfficeStandIn.StandInClipboard.Content = sheet.Shapes.Range(new[] { "Rectangle 1", "Rectangle 2" });
            xl.Quit();
            word.Doc.Range(table.Cell(1, 2).Range.Start, table.Cell(1, 3).Range.End).Select();

            word.Press("btnCellCenter");

            // Cells of 468/3 = 156pt from the 72pt margin, 18pt high: (1,2) starts at 228, (1,3) at 384.
            var pasted = word.Doc.Shapes.Cast<Word.Shape>().Select(s => new[] { s.Left, s.Top, s.Width, s.Height }).ToList();
            // Each shape is centred on its own cell, in clipboard order. For example, cell (1,2)
            // spans 228 to 384, so its centre is at 306, and the 40pt shape starts at 306 - 20 =
            // 286. Vertically, the 18pt row centres at 72 + 9 = 81, so the tops are 81 - 10 = 71
            // and 81 - 15 = 66.
            Assert.Equal(new[] { new[] { 286f, 71f, 40f, 20f }, new[] { 432f, 66f, 60f, 30f } }, pasted);
            // Positions are relative to the page, which is what the coordinates above assume.
            Assert.All(word.Doc.Shapes.Cast<Word.Shape>(), s => Assert.Equal(Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage, s.RelativeHorizontalPosition));
        }

        [Fact]
        public void ToggleAutoFit_SwitchesTheSelectedShapesBetweenFitTextAndNone()
        {
            var word = new WordHost("Callouts");
            var a = AddRectangle(word.Doc, 10, 10, 100, 50);
            var b = AddRectangle(word.Doc, 10, 80, 100, 50);
            var other = AddRectangle(word.Doc, 10, 150, 100, 50);
            object replace = true;
            a.Select(ref replace);
            replace = false;
            b.Select(ref replace);

            word.Press("btnToggleAutoFit");
            // Only the two selected shapes change. The unselected one stays at None.
            Assert.Equal(new[] { MsoAutoSize.msoAutoSizeTextToFitShape, MsoAutoSize.msoAutoSizeTextToFitShape, MsoAutoSize.msoAutoSizeNone },
                new[] { a, b, other }.Select(s => s.TextFrame2.AutoSize).ToArray());

            word.Press("btnToggleAutoFit");
            // A second press on a shape that fits text turns it back to None.
            Assert.Equal(MsoAutoSize.msoAutoSizeNone, a.TextFrame2.AutoSize);
        }

        [Theory]
        [InlineData("")]
        [InlineData("de-DE")]   // a locale whose decimal separator is a comma
        public void NumberToWords_SpellsOutTheNumbersInTheSelectionAndTheOneAtTheCaret(string culture)
        {
            var word = new WordHost("The contract covers 1,250 units at 3.5 each.", "Payment is due within 30 days.");
            var before = System.Threading.Thread.CurrentThread.CurrentCulture;
            // An empty culture name gives the invariant culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            try
            {
                word.Find("1,250 units at 3.5 each").Select();
                word.Press("btnNumberToWords");

                // This time the number is reached from the caret rather than from a selection that
                // covers it.
                word.Find("30", caret: true).Select();
                word.Press("btnNumberToWords");
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = before; }

            // Both cultures must give the same text, so "1,250" is read as a thousands group even
            // when the comma is the decimal separator. The fraction of 3.5 is written as
            // hundredths, "50/100", and the digits stay in brackets after the words.
            Assert.Equal("The contract covers one thousand two hundred fifty (1,250) units at three and 50/100 (3.5) each.\r" +
                         "Payment is due within thirty (30) days.\r", word.Doc.Content.Text);
        }

        [Fact]
        public void AltFind_WalksTheShapesWhoseAltTextMatchesPageByPage()
        {
            // "\f" is a manual page break, which puts "Appendix" and the chart anchored there on
            // page 2.
            var word = new WordHost("Summary", "\fAppendix");
            var chart = word.Doc.Shapes.AddChart2(-1, null, 10, 10, 300, 200, word.Find("Appendix"));
            chart.AlternativeText = "Revenue chart";
            var callout = AddRectangle(word.Doc, 10, 10, 100, 50);
            callout.AlternativeText = "Revenue callout";
            AddRectangle(word.Doc, 10, 80, 100, 50).AlternativeText = "Company logo";

            // The scripted answers are used in order: the search text, then "Yes" after the first
            // match, then "No" after the second.
            using (var dialogs = new WordDialogs("type:revenue", "Yes", "No"))
            {
                word.Press("btnAltFind");
                // The callout on page 1 comes first even though the chart was added first, and
                // "revenue" matches "Revenue" regardless of case. The logo never matches.
                Assert.Equal(new[]
                {
                    "Alt-Find: Enter text to find in Alternative Text:",
                    "Alt-Find: Found on page 1.\nShape Name: " + callout.Name + "\n\nContinue to next instance?",
                    "Alt-Find: Found on page 2.\nShape Name: " + chart.Name + "\n\nContinue to next instance?",
                }, dialogs.Seen);
            }
            // The answer "No" at the second match stops the walk and leaves the last match
            // selected.
            Assert.Equal(new[] { chart }, word.App.Selection.ShapeRange.Cast<Word.Shape>());
        }

        [Fact]
        public void VersionUp_SavesVersionTwoAndArchivesTheOriginalAsVersionOne()
        {
            var word = new WordHost("Draft");
            string dir = word.SaveInTemp("Report.docx");

            using (new WordDialogs("Yes", "Yes", "OK"))   // add versioning, create the Archive folder, done
                word.Press("btnVersionUp");

            // The version suffix follows a space, giving "Report _v2". The file without a suffix
            // is no longer in the folder.
            Assert.Equal(Path.Combine(dir, "Report _v2.docx"), word.Doc.FullName);
            Assert.True(File.Exists(Path.Combine(dir, "Report _v2.docx")));
            Assert.True(File.Exists(Path.Combine(dir, "Archive", "Report _v1.docx")));
            Assert.False(File.Exists(Path.Combine(dir, "Report.docx")));

            // Again, with the next version's name taken: it is reported and nothing is written.
            File.WriteAllText(Path.Combine(dir, "Report _v3.docx"), "someone else's");
            using (new WordDialogs("OK"))
                word.Press("btnVersionUp");
            Assert.Equal("someone else's", File.ReadAllText(Path.Combine(dir, "Report _v3.docx")));
            // After the refused attempt, the document keeps its _v2 name.
            Assert.Equal(Path.Combine(dir, "Report _v2.docx"), word.Doc.FullName);
        }

        [Fact]
        public void SavePDF_ExportsBesideTheDocumentAndUnderANewNameWhenThePdfExists()
        {
            var word = new WordHost("Memo text");
            string dir = word.SaveInTemp("Memo.docx");

            using (new WordDialogs("OK"))
                word.Press("btnSavePDF");
            // Again: the PDF exists, the user picks rename and first types a name that is not valid.
            using (new WordDialogs("No", "type:Memo/final", "type:Memo final", "OK"))
                word.Press("btnSavePDF");

            // The export holds the document text, and it is written next to the .docx under the
            // same base name.
            Assert.Equal("Memo text\n", File.ReadAllText(Path.Combine(dir, "Memo.pdf")));
            // "Memo/final" is refused, the name is asked for again, and the second name is used.
            Assert.Equal("Memo text\n", File.ReadAllText(Path.Combine(dir, "Memo final.pdf")));
        }

        [Fact]
        public void OpenContainingFolder_StartsExplorerOnTheSavedDocument_WhichThisMachineLacks()
        {
            // Explorer is Windows-only: starting it fails here, and the code's own catch says so.
            var word = new WordHost("Notes");
            word.SaveInTemp("Notes.docx");

            using (var dialogs = new WordDialogs("OK"))
            {
                word.Press("btnOpenFolder");
                Assert.StartsWith("Error: Unexpected error:", dialogs.Seen.Single());
            }
        }

        [Fact]
        public void CopyFilePath_PutsTheDocumentsFullNameOnTheClipboard()
        {
            var word = new WordHost("Notes");
            string dir = word.SaveInTemp("Notes.docx");

            using (new WordDialogs("OK"))
                word.Press("btnCopyPath");

            Assert.Equal(Path.Combine(dir, "Notes.docx"), Clipboard.GetText());
        }

        /// <summary>What Office does with a task pane: its control is shown in the pane's window.</summary>
        private static Form ShowPane(Microsoft.Office.Tools.CustomTaskPane pane)
        {
            Assert.True(pane.Visible);
            var window = new Form { Width = pane.Width, Height = 720, Text = pane.Title };
            pane.Control.Dock = DockStyle.Fill;
            window.Controls.Add(pane.Control);
            window.Show();
            // This processes pending messages so the pane's controls are created and laid out
            // before the test clicks them.
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// This throws unless exactly one button carries that text.
        /// </summary>
        private static Button ButtonIn(Control pane, string text) => All<Button>(pane).Single(b => b.Text == text);

        [Fact]
        public void FormBuilder_AddFieldWrapsTheSelectionAndRemoveFieldUnwrapsIt()
        {
            var word = new WordHost("Prepared by the regional sales office.");
            word.Find("regional sales office").Select();
            word.Press("btnFormBuilder");
            var pane = word.AddIn.CustomTaskPanes.Single(p => p.Title == "Form Builder");
            using (var window = ShowPane(pane))
            {
                // Design tab: the question, then Add Field.
                TextBox question = All<TextBox>(pane.Control).First();
                question.Focus();
                question.Text = "Who prepared the report?";
                using (var dialogs = new WordDialogs("OK"))
                {
                    ButtonIn(pane.Control, "Add Field").PerformClick();
                    Assert.Equal(new[] { "Success: Field added successfully!" }, dialogs.Seen);
                }

                var field = word.Doc.ContentControls.Cast<Word.ContentControl>().Single();
                Assert.Equal("regional sales office", field.Range.Text);
                // The tag is the question with spaces and punctuation removed, then the field
                // type, then the question itself, all joined by '|'.
                Assert.Equal("Whopreparedthereport|Text|Who prepared the report?", field.Tag);
                Assert.Equal(Word.WdColorIndex.wdYellow, field.Range.HighlightColorIndex);

                // Then the field picked in the list, and Remove Field.
                ListBox fields = All<ListBox>(pane.Control).Single();
                Assert.Equal(new[] { "Whopreparedthereport - Text" }, fields.Items.Cast<string>());
                fields.SelectedIndex = 0;
                using (new WordDialogs("OK"))
                    ButtonIn(pane.Control, "Remove Field").PerformClick();
            }

            Assert.Equal(0, word.Doc.ContentControls.Count);
            // Removing the field keeps its text in place and only drops the content control.
            Assert.Equal("Prepared by the regional sales office.\r", word.Doc.Content.Text);
        }

        [Fact]
        public void FormBuilder_FillTabAsksOneQuestionPerFieldAndFillDocumentWritesTheAnswers()
        {
            var word = new WordHost("Client: [name]", "Signed: [yes/no]", "Region: [region]");
            foreach (var (text, tag) in new[] { ("[name]", "Client|Text|What is the client's name?"), ("[yes/no]", "Signed|Yes/No|Is it signed?"), ("[region]", "Region|Multiple Choice|Which region?|North, South") })
            {
                var cc = word.Doc.ContentControls.Add(Word.WdContentControlType.wdContentControlText, word.Find(text));
                cc.Title = tag.Split('|')[0];
                cc.Tag = tag;
                cc.Range.HighlightColorIndex = Word.WdColorIndex.wdYellow;
            }

            word.Press("btnFormBuilder");
            var pane = word.AddIn.CustomTaskPanes.Single(p => p.Title == "Form Builder");
            using (var window = ShowPane(pane))
            {
                // The pane opens on the Fill tab, with one input per field.
                Assert.Equal("Fill Form", All<TabControl>(pane.Control).Single().SelectedTab.Text);
                Panel questions = All<Panel>(pane.Control).Single(p => p.AutoScroll && p.Controls.OfType<Label>().Any());
                Assert.Equal(new[] { "1. What is the client's name?", "2. Is it signed?", "3. Which region?" }, questions.Controls.OfType<Label>().Select(l => l.Text));
                var name = questions.Controls.OfType<TextBox>().Single();
                var choices = questions.Controls.OfType<ComboBox>().ToList();
                // choices[0] is the Yes/No field and choices[1] is the multiple-choice field, in
                // field order.
                Assert.Equal(new[] { "North", "South" }, choices[1].Items.Cast<string>());

                name.Focus();
                name.Text = "Contoso GmbH";
                choices[0].SelectedItem = "No";
                choices[1].SelectedItem = "South";
                using (var dialogs = new WordDialogs("OK"))
                {
                    ButtonIn(pane.Control, "Fill Document").PerformClick();
                    Assert.Equal(new[] { "Success: Document updated successfully!\n3 field(s) filled." }, dialogs.Seen);
                }
            }

            Assert.Equal("Client: Contoso GmbH\rSigned: No\rRegion: South\r", word.Doc.Content.Text);
            Assert.All(word.Doc.ContentControls.Cast<Word.ContentControl>(), cc => Assert.Equal(Word.WdColorIndex.wdAuto, cc.Range.HighlightColorIndex));
        }
    }
}
