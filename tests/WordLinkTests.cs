using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Tags = RenneDex.ExcelLinking.ShapeTagsHelper;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>The Word add-in's Excel links: the Link Manager and Update All Links, on a document whose
    /// shapes and content controls carry link tags and a stand-in Excel whose workbook has changed.</summary>
    public class WordLinkTests
    {
        /// <summary>
        /// The update summary joins its lines with Environment.NewLine, while other messages use
        /// "\n".
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        private static string TempDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldetia-links-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The changed workbook, saved and closed: Model!A1:B3 named SalesTable (the sales on
        /// yellow), Model!D2 named Revenue.</summary>
        private static string SaveModel(ExcelHost xl, string path, double revenue = 2400)
        {
            var wb = xl.App.Workbooks.Add();
            var ws = (Excel.Worksheet)wb.Worksheets[1];
            ws.Name = "Model";
            ws.Range["A1"].Value2 = "Region"; ws.Range["B1"].Value2 = "Sales";
            ws.Range["A2"].Value2 = "North"; ws.Range["B2"].Value2 = 1500.0;
            ws.Range["A3"].Value2 = "South"; ws.Range["B3"].Value2 = 900.0;
            // Excel colours are stored as R + G·256 + B·65536, so 0x00FFFF is red 255, green 255,
            // blue 0: yellow.
            ws.Range["B2:B3"].Interior.Color = 0x00FFFF;
            ws.Range["D2"].Value2 = revenue;
            wb.Names.Add("SalesTable", ws.Range["A1:B3"]);
            wb.Names.Add("Revenue", ws.Range["D2"]);
            wb.SaveAs(path);
            // Closed without saving again, so the links must read the workbook from the file.
            wb.Close(false);
            return path;
        }

        /// <summary>A content control around the words whose Tag is the text link to the named cell.</summary>
        private static Word.ContentControl TextLink(WordHost word, string words, string path, string name)
        {
            var cc = word.Doc.ContentControls.Add(Word.WdContentControlType.wdContentControlText, word.Find(words));
            cc.Title = name;
            cc.Tag = $"pragmatics-textlink://{name}?wb={Uri.EscapeDataString(path)}&ws=Model&nr={name}";
            return cc;
        }

        /// <summary>A rectangle anchored before the text, tagged as an import of a range or chart.</summary>
        private static Word.Shape Linked(WordHost word, string before, string kind, string path, string sheet, string source,
            string importType, string sizeMode, float left, float top, float width, float height)
        {
            var shape = word.Doc.Shapes.AddShape((int)MsoAutoShapeType.msoShapeRectangle, left, top, width, height, word.Find(before, caret: true));
            // The ID is the kind plus the left position, unique while no two shapes of one kind
            // share a left: "Range72" and "Chart72" can sit side by side.
            Tags.AddTag(shape, kind == "Chart" ? "Pragmatics_LinkedChart_ID" : "Pragmatics_LinkedRange_ID", kind + left);
            Tags.AddTag(shape, "Pragmatics_SourceWorkbookPath", path);
            Tags.AddTag(shape, "Pragmatics_SourceWorksheet", sheet);
            Tags.AddTag(shape, kind == "Chart" ? "Pragmatics_SourceChart" : "Pragmatics_RangeName", source);
            Tags.AddTag(shape, "Pragmatics_ImportType", importType);
            Tags.AddTag(shape, "Pragmatics_SizeMode", sizeMode);
            return shape;
        }

        private static Word.Table TableIn(Word.Shape box) => box.TextFrame.TextRange.Tables.Cast<Word.Table>().Single();

        [Fact]
        public void LinkManager_ListsTheLinks_UpdateSelectedAndUpdateAllBringTheWorkbooksNewValues()
        {
            var xl = new ExcelHost();
            string model = SaveModel(xl, Path.Combine(TempDir(), "model.xlsx"));
            var word = new WordHost("Revenue: 2,000 this month.", "Sales by region:");
            var revenue = TextLink(word, "2,000", model, "Revenue");
            Linked(word, "Sales by region", "Range", model, "Model", "SalesTable", "Table", "Match All", 72, 200, 200, 80);

            using (var dialogs = new WordDialogs("Update Selected on row 1", "OK", "Update All", "Yes", "OK", "Close"))
            {
                word.Press("btnLinkManager");
                Assert.Equal(new[]
                {
                    "Excel Link Manager: Found 2 Excel link(s) in this document",
                    "Update Complete: Link updated successfully.",
                    "Excel Link Manager: Found 2 Excel link(s) in this document",
                    "Update All: Update all 2 link(s)?",
                    "Update Complete: Updated: 1" + NL + "Failed/Skipped: 0" + NL,
                    "Excel Link Manager: Found 2 Excel link(s) in this document",
                }, dialogs.Seen);
            }

            // The workbook's 2400 comes in without the thousands separator the text had.
            Assert.Equal("2400", revenue.Range.Text);
            // The rectangle is now a text box in its place holding the named range as a table.
            var box = word.Doc.Shapes.Cast<Word.Shape>().Single();
            Assert.Equal(new[] { MsoShapeType.msoTextBox.ToString(), "72", "200", "SalesTable" },
                new[] { box.Type.ToString(), box.Left.ToString(), box.Top.ToString(), Tags.GetTag(box, "Pragmatics_RangeName") });
            var table = TableIn(box);
            Assert.Equal("1500\r\a", table.Cell(2, 2).Range.Text);
            // The cell's yellow fill comes across as the table cell's shading, in the same colour
            // order.
            Assert.Equal(0x00FFFF, (int)table.Cell(2, 2).Shading.BackgroundPatternColor);
            // General alignment: text to the left and numbers to the right, as Excel shows them.
            Assert.Equal(new[] { Word.WdParagraphAlignment.wdAlignParagraphLeft, Word.WdParagraphAlignment.wdAlignParagraphRight },
                new[] { table.Cell(2, 1).Range.ParagraphFormat.Alignment, table.Cell(2, 2).Range.ParagraphFormat.Alignment });
        }

        [Fact]
        public void UpdateAllLinks_PutsNewPicturesOfTheRangeAndTheChartInTheShapesPlaces()
        {
            var xl = new ExcelHost("A1=Quarter", "B1=Sales", "A2=Q1", "B2=10");
            var chart = ((Excel.ChartObjects)xl.Sheet.ChartObjects()).Add(200, 10, 360, 220);
            chart.Name = "SalesChart";
            string dir = TempDir();
            // SaveModel then adds a second workbook, so this one is still open when the links
            // update.
            xl.Book.SaveAs(Path.Combine(dir, "charts.xlsx"));   // stays open in Excel, as the user has it
            string model = SaveModel(xl, Path.Combine(dir, "model.xlsx"));
            var word = new WordHost("Sales by region:", "Sales by quarter:");
            var range = Linked(word, "Sales by region", "Range", model, "Model", "SalesTable", "Picture", "Match Width", 300, 200, 150, 60);
            Linked(word, "Sales by quarter", "Chart", Path.Combine(dir, "charts.xlsx"), "Sheet1", "SalesChart", "Picture", "Match All", 72, 100, 300, 180);

            using (var dialogs = new WordDialogs("OK"))
            {
                word.Press("btnUpdateAllLinks");
                Assert.Equal(new[] { "Update Complete: Updated: 2" + NL + "Failed/Skipped: 0" + NL }, dialogs.Seen);
            }

            // Pictures in the rectangles' places, carrying their tags: the range's (96 x 45) scaled to the
            // width, the chart copied at the shape's size and given its own size back in Excel.
            var pictures = word.Doc.Shapes.Cast<Word.Shape>().ToList();
            Assert.All(pictures, p => Assert.Equal(MsoShapeType.msoPicture, p.Type));
            // The range's 96 x 45 picture scaled to a width of 150 is 45 × 150 / 96 = 70.3125
            // high.
            Assert.Equal(new[] { "300,200,150,70.3125,SalesTable", "72,100,300,180,SalesChart" }, pictures.Select(p =>
                string.Join(",", p.Left, p.Top, p.Width, p.Height, Tags.GetTag(p, "Pragmatics_RangeName") + Tags.GetTag(p, "Pragmatics_SourceChart"))));
            Assert.Equal(new[] { 360.0, 220.0 }, new[] { chart.Width, chart.Height });
            // The rectangle is replaced by a new shape, not reused.
            Assert.DoesNotContain(range, pictures);
        }

        /// <summary>The 360 x 220 chart comes in at its own size (a picture pasted, an SVG of 360pt by 220pt),
        /// so the side the size mode keeps gives the other one by the chart's ratio.</summary>
        [Theory]
        [InlineData("Picture", "Match Width", 300, 150, "300,183.3")]
        [InlineData("SVG", "Match Width", 200, 150, "200,122.2")]
        [InlineData("SVG", "Match Height", 150, 120, "196.4,120")]
        public void UpdateAllLinks_AChartPictureKeepsTheChartsRatio(string importType, string sizeMode, float width, float height, string expected)
        {
            var xl = new ExcelHost("A1=Quarter", "B1=Sales", "A2=Q1", "B2=10");
            ((Excel.ChartObjects)xl.Sheet.ChartObjects()).Add(200, 10, 360, 220).Name = "SalesChart";
            string path = Path.Combine(TempDir(), "charts.xlsx");
            xl.Book.SaveAs(path);
            var word = new WordHost("Sales by quarter:");
            Linked(word, "Sales by quarter", "Chart", path, "Sheet1", "SalesChart", importType, sizeMode, 72, 100, width, height);

            using (new WordDialogs("OK"))
                word.Press("btnUpdateAllLinks");

            var picture = word.Doc.Shapes.Cast<Word.Shape>().Single();
            // By the ratio 220 / 360: a width of 300 gives 183.3, a width of 200 gives 122.2, and
            // a height of 120 gives a width of 120 × 360 / 220 ≈ 196.4.
            Assert.Equal(expected, Math.Round(picture.Width, 1) + "," + Math.Round(picture.Height, 1));
        }

        [Fact]
        public void LinkManager_GoToSelectsTheLink_RemoveDeletesAShapeAndAsksWhatToDoWithATextLink()
        {
            // model.xlsx is never created: Go To and Remove work without the workbook.
            string model = Path.Combine(TempDir(), "model.xlsx");
            var word = new WordHost("Revenue: 2,000.", "Staff: 41.", "Charts:");
            var revenue = TextLink(word, "2,000", model, "Revenue");
            TextLink(word, "41", model, "Staff");
            var first = Linked(word, "Charts", "Range", model, "Model", "SalesTable", "Picture", "Match All", 72, 100, 100, 50);
            Linked(word, "Charts", "Chart", model, "Model", "SalesChart", "Picture", "Match All", 72, 300, 100, 50);

            // The rows list the two text links, then the range and the chart. After both text
            // links are gone, the chart is row 2.
            using (var dialogs = new WordDialogs(
                "Go To on row 3",
                "Remove Selected on row 1", "Yes", "Cancel",   // the revenue link stays
                "Remove Selected on row 1", "Yes", "Yes",      // its control goes, its text stays
                "Remove Selected on row 1", "Yes", "No",       // the staff link goes with its text
                "Remove Selected on row 2", "Yes",             // the chart goes
                "Close"))
            {
                word.Press("btnLinkManager");
                Assert.Equal("Remove Text Link: Do you want to keep the text but remove the link?\n\nYes = Keep text, remove link\nNo = Delete everything", dialogs.Seen[3]);
                Assert.Equal("Excel Link Manager: Found 1 Excel link(s) in this document", dialogs.Seen.Last());
            }

            // "No" deleted the staff link's text along with its control.
            Assert.Equal("Revenue: 2,000.\rStaff: .\rCharts:\r", word.Doc.Content.Text);
            Assert.Equal(0, word.Doc.ContentControls.Count);
            Assert.Same(first, word.Doc.Shapes.Cast<Word.Shape>().Single());
            Assert.Same(first, word.App.Selection.ShapeRange.Cast<Word.Shape>().Single());
            Assert.Equal("2,000", revenue.Range.Text);
        }

        [Fact]
        public void LinkManager_OnADocumentWithoutLinks_SaysSoAndOpensNoForm()
        {
            var word = new WordHost("Quarterly figures: 2,000.");
            // A tag that is not in the link format is not counted as an Excel link.
            word.Doc.ContentControls.Add(Word.WdContentControlType.wdContentControlText, word.Find("2,000")).Tag = "Revenue|Text|What was the revenue?";

            using (var dialogs = new WordDialogs("OK"))
            {
                word.Press("btnLinkManager");
                Assert.Equal(new[] { "Link Manager: No Excel links found in the current document." }, dialogs.Seen);
            }
        }

        [Fact]
        public void LinkManager_UpdateSelected_OnALinkToAMissingWorkbookSaysItFailed()
        {
            var word = new WordHost("Revenue: 2,000.");
            // gone.xlsx is never created.
            var revenue = TextLink(word, "2,000", Path.Combine(TempDir(), "gone.xlsx"), "Revenue");

            using (var dialogs = new WordDialogs("Update Selected on row 1", "OK", "Close"))
            {
                word.Press("btnLinkManager");
                Assert.Equal("Update Failed: Failed to update link. Check the workbook path and source.", dialogs.Seen[1]);
            }
            // A failed update leaves the text as it was.
            Assert.Equal("2,000", revenue.Range.Text);
        }

        [Fact]
        public void UpdateAllLinks_WhenANewerVersionIsAccepted_UpdatesFromItAndPointsTheLinksAtIt()
        {
            var xl = new ExcelHost();
            string dir = TempDir();
            // Two versions of the workbook side by side in one folder. Answering "Yes" to the
            // prompt takes model_v2.xlsx.
            string v1 = SaveModel(xl, Path.Combine(dir, "model_v1.xlsx"), 2000);
            string v2 = SaveModel(xl, Path.Combine(dir, "model_v2.xlsx"), 2600);
            var word = new WordHost("Revenue: 2,000.", "Sales:");
            var revenue = TextLink(word, "2,000", v1, "Revenue");
            Linked(word, "Sales", "Range", v1, "Model", "SalesTable", "Table", "Match All", 72, 200, 200, 80);

            using (var dialogs = new WordDialogs("Yes", "OK"))
            {
                word.Press("btnUpdateAllLinks");
                Assert.StartsWith("Newer Workbook Version Found: A newer version of the workbook was found:\n\nmodel_v1.xlsx → model_v2.xlsx", dialogs.Seen[0]);
            }

            Assert.Equal("2600", revenue.Range.Text);
            // Both the text link's tag and the shape's path tag now name v2.
            Assert.Equal($"pragmatics-textlink://revenue?wb={Uri.EscapeDataString(v2)}&ws=Model&nr=Revenue", revenue.Tag);
            Assert.Equal(v2, Tags.GetTag(word.Doc.Shapes.Cast<Word.Shape>().Single(), "Pragmatics_SourceWorkbookPath"));
        }
    }
}
