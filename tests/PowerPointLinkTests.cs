using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Tests
{
    /// <summary>The PowerPoint add-in's Excel links: a stand-in Excel (found through GetActiveObject) beside the
    /// stand-in PowerPoint, the user's selections in both, and the ribbon's Excel Links buttons.</summary>
    public class PowerPointLinkTests
    {
        // ---------------------------------------------------------------- the user at the windows

        /// <summary>Does action while a WinForms timer plays the user: the steps run in turn, each until it returns
        /// true (it may wait for its window; a click that opens a dialog is posted, so that the next step can answer
        /// it), and every message box is answered with the next of answers ("OK" once none are left) and kept as
        /// "caption: text". Fails when a step is left or something went wrong.</summary>
        private static List<string> Run(Action action, string[] answers = null, params Func<bool>[] steps)
        {
            var boxes = new List<string>();
            var queue = new Queue<string>(answers ?? new string[0]);
            int next = 0;
            // Set while a step runs. A step that opens a modal window pumps ticks inside itself,
            // and those ticks must answer boxes, not start the steps again.
            bool inStep = false;
            Exception failure = null;
            DateTime deadline = DateTime.Now.AddSeconds(20);
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                try
                {
                    if (!inStep && next < steps.Length)
                    {
                        inStep = true;
                        try { if (steps[next]()) next++; } finally { inStep = false; }
                    }
                    // Message boxes are known by the type name of the WinForms box form, and their
                    // text is read from its non-public field, so both lines depend on those
                    // internal names.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
                    if (box != null)
                    {
                        boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        // Each box takes the next answer in order. If the list runs short, the
                        // remaining boxes are answered "OK".
                        string answer = queue.Count > 0 ? queue.Dequeue() : "OK";
                        Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer);
                        // The box is closed before throwing so that its modal loop returns and
                        // action can finish.
                        if (button == null) { box.Close(); throw new InvalidOperationException("no " + answer + " in the message " + boxes.Last()); }
                        button.PerformClick();
                    }
                }
                catch (Exception ex) { failure = failure ?? ex; }
                // The deadline counts 20 seconds from the start of Run, across all steps and boxes
                // together.
                if (failure == null && DateTime.Now > deadline) failure = new TimeoutException("the windows did not come as the test waits for them");
                // On failure no further step runs and every open form is closed, which ends the
                // action's modal loops. The first failure is rethrown once action returns.
                if (failure != null) { next = steps.Length; foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); }
            };
            timer.Start();
            // action runs on this thread, so the timer ticks only while it pumps messages, as a
            // message box or modal dialog does. An action that never pumps runs no steps and fails
            // the count below.
            try { action(); } finally { timer.Dispose(); }
            if (failure != null) throw new InvalidOperationException("the user's part failed: " + failure.Message, failure);
            // Every step must have returned true, even when no failure was caught.
            Assert.Equal(steps.Length, next);
            return boxes;
        }

        /// <summary>
        /// Searches the direct children first, then each child's subtree in turn. Gives null when
        /// there is none.
        /// </summary>
        private static T Find<T>(Control root) where T : Control =>
            root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

        /// <summary>
        /// Every descendant of root in pre-order, with root itself left out.
        /// </summary>
        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        // ---------------------------------------------------------------- the source workbook

        /// <summary>A stand-in Excel with a "Data" sheet: a small table in A1:C3 and a chart "Sales" of it (360 x 220),
        /// saved as Model_v1.xlsx in a new folder.</summary>
        private static ExcelHost Source(out string path)
        {
            var xl = new ExcelHost("A1=Region", "B1=Q1", "C1=Q2", "A2=North", "B2=1200", "C2=1350", "A3=South", "B3=980", "C3=1010");
            xl.Sheet.Name = "Data";
            // The chart is 360 x 220, and the sizes the chart tests expect follow from that
            // aspect.
            Excel.ChartObject chart = ((Excel.ChartObjects)xl.Sheet.ChartObjects()).Add(200, 10, 360, 220);
            chart.Name = "Sales";
            foreach (string column in new[] { "B", "C" }) AddSeries(xl, chart, column);
            // Each call gets a new folder, so a "Model_v2.xlsx" saved beside one test's workbook
            // is never found by another.
            path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldetia-links-" + Guid.NewGuid().ToString("N"))).FullName, "Model_v1.xlsx");
            xl.Book.SaveAs(path);
            return xl;
        }

        private static void AddSeries(ExcelHost xl, Excel.ChartObject chart, string column)
        {
            // The series name comes from row 1, the values from rows 2 and 3, and the categories
            // from A2:A3.
            Excel.Series s = ((Excel.SeriesCollection)chart.Chart.SeriesCollection()).NewSeries();
            s.Name = Convert.ToString(xl[column + "1"].Value2);
            s.Values = xl[column + "2:" + column + "3"];
            s.XValues = xl["A2:A3"];
        }

        private static Excel.ChartObject Chart(ExcelHost xl) => (Excel.ChartObject)xl.Sheet.ChartObjects("Sales");

        /// <summary>
        /// The tags come back in this order. The third is the kind's own tag, which the range tests
        /// drop because its value is generated.
        /// </summary>
        private static string[] LinkTags(PowerPoint.Shape s, string kind) => new[] { "SourceWorkbookPath", "SourceWorksheet", kind, "ImportType", "SizeMode" }
            .Select(t => s.Tags["Pragmatics_" + t]).ToArray();

        /// <summary>Links the two characters at start of the box's text (a new box "North sold XX in Q1": its "XX") to the
        /// cell, as the user does: the cell selected in Excel, the characters highlighted, Import Text pressed.</summary>
        private static PowerPoint.Shape LinkText(PowerPointHost pp, ExcelHost xl, string cell, PowerPoint.Shape box = null, int start = 12)
        {
            // start is 1-based: in "North sold XX in Q1", characters 12 and 13 are "XX".
            if (box == null) { box = pp.AddShape(40, 300, 420, 40); box.TextFrame.TextRange.Text = "North sold XX in Q1"; }
            xl.Select(cell);
            box.TextFrame.TextRange.Characters(start, 2).Select();
            // The press must end in exactly this one message box.
            Assert.Equal(new[] { "Import Complete: Text linked successfully." }, Run(() => pp.Press("btnImportText")));
            return box;
        }

        private static List<string> Links(PowerPoint.Shape box)
        {
            var text = box.TextFrame.TextRange;
            var links = new List<string>();
            // Runs are 1-based. Each hyperlinked run gives "text address", and runs without a
            // hyperlink action are left out.
            for (int i = 1; i <= text.Runs().Count; i++)
            {
                var action = text.Runs(i).ActionSettings[PowerPoint.PpMouseActivation.ppMouseClick];
                if (action.Action == PowerPoint.PpActionType.ppActionHyperlink) links.Add(text.Runs(i).Text + " " + action.Hyperlink.Address);
            }
            return links;
        }

        // ---------------------------------------------------------------- chart imports

        [Fact]
        public void ImportChartNative_PastesTheSelectedExcelChartAsAChartInPlaceOfTheTemplateShape()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(100, 80, 180, 300));
            Chart(xl).Select();

            // A successful import shows no message box.
            Assert.Empty(Run(() => pp.Press("btnImportChartNative")));

            PowerPoint.Shape chart = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            Assert.Equal(MsoShapeType.msoChart, chart.Type);
            // Match Width keeps the template's width and the chart's aspect: 180 x 220 / 360 =
            // 110.
            Assert.Equal(new[] { 100f, 80f, 180f, 110f }, new[] { chart.Left, chart.Top, chart.Width, chart.Height });
            Assert.Equal(2, chart.Chart.SeriesCollection().Count);
            Assert.Equal(new[] { path, "Data", "Sales", "Chart", "Match Width" }, LinkTags(chart, "SourceChart"));
            Assert.NotEqual("", chart.Tags["Pragmatics_LinkedChart_ID"]);
        }

        [Fact]
        public void ImportChartPicture_MatchAll_TakesTheTemplatesSizeAndLeavesTheExcelChartAsItWas()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(100, 80, 180, 300));
            Chart(xl).Select();
            // The last argument is the item's index in the drop-down.
            pp.Ribbon.Callback("ddImportMatchType", "onAction", "itemMatchAll", 2);

            Assert.Empty(Run(() => pp.Press("btnImportChartPicture")));

            PowerPoint.Shape picture = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            Assert.Equal(MsoShapeType.msoPicture, picture.Type);
            // Match All takes the template's box whole, 180 x 300, whatever the chart's aspect.
            Assert.Equal(new[] { 100f, 80f, 180f, 300f }, new[] { picture.Left, picture.Top, picture.Width, picture.Height });
            Assert.Equal(new[] { path, "Data", "Sales", "Picture", "Match All" }, LinkTags(picture, "SourceChart"));
            // After the copy, the source chart is at 360 x 220 as before.
            Assert.Equal(new[] { 360.0, 220.0 }, new[] { Chart(xl).Width, Chart(xl).Height });
        }

        [Fact]
        public void ImportChartVector_MatchHeight_InsertsTheExportedSvgScaledToTheTemplatesHeight()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(100, 80, 180, 110));
            Chart(xl).Select();
            pp.Ribbon.Callback("ddImportMatchType", "onAction", "itemMatchHeight", 1);

            Assert.Empty(Run(() => pp.Press("btnImportChartVector")));

            PowerPoint.Shape picture = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            Assert.Equal(MsoShapeType.msoPicture, picture.Type);
            // Match Height keeps the template's 110 and the aspect: 110 x 360 / 220 = 180, which
            // is also the template's width.
            Assert.Equal(new[] { 100f, 80f, 180f, 110f }, new[] { picture.Left, picture.Top, picture.Width, picture.Height });
            Assert.Equal(new[] { path, "Data", "Sales", "SVG", "Match Height" }, LinkTags(picture, "SourceChart"));
        }

        [Fact]
        public void ChartImports_RefuseWhenNoChartIsSelectedInExcel()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            var template = pp.AddShape(100, 80, 180, 300);
            pp.Select(template);

            // The first press meets the selection Source left. After the range is selected, the
            // second press gets the other message.
            var boxes = Run(() => pp.Press("btnImportChartNative"));
            xl.Select("A1:C3");
            boxes.AddRange(Run(() => pp.Press("btnImportChartVector")));

            Assert.Equal(new[] { "Excel: Select a chart in Excel first.", "Excel: Selection is not a chart." }, boxes);
            // A refused import leaves the template shape where it was.
            Assert.Same(template, pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single());
        }

        // ---------------------------------------------------------------- range imports

        [Fact]
        public void ImportRangePicture_PastesThePictureOfTheCellsSizedByTheirAspectAndNamesTheRangeHidden()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(60, 50, 320, 200));
            xl.Select("A1:C3");

            Assert.Empty(Run(() => pp.Press("btnImportRangePicture")));

            PowerPoint.Shape picture = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            Assert.Equal(MsoShapeType.msoPicture, picture.Type);
            // three 48-point columns by three 15-point rows, matched to the template's width
            Assert.Equal(new[] { 60f, 50f, 320f, 100f }, new[] { picture.Left, picture.Top, picture.Width, picture.Height }.Select(v => (float)Math.Round(v, 3)));
            // RangeName is skipped because it is generated; the workbook name it refers to is
            // checked below.
            Assert.Equal(new[] { path, "Data", "Picture", "Match Width" }, LinkTags(picture, "RangeName").Where((t, i) => i != 2));
            Excel.Name name = xl.Book.Names.Item(picture.Tags["Pragmatics_RangeName"]);
            // The name is hidden in Excel and covers exactly the selected cells.
            Assert.Equal(new object[] { false, "=Data!$A$1:$C$3" }, new object[] { name.Visible, name.RefersTo });
        }

        [Fact]
        public void ImportRangeTable_BuildsATableWithTheCellsValuesFormatsMergesAndNumberFormatPadding()
        {
            var xl = Source(out string path);
            // The format pads positive numbers with "_)" and puts negatives in brackets; B3 is
            // made negative so that both show.
            xl["B2:C3"].NumberFormat = "#,##0_);(#,##0)";
            xl["B3"].Value2 = -980;
            xl["A1:C1"].Font.Bold = true;
            xl["A1:C1"].Font.Color = 0xFFFFFF;
            // Excel's Color and PowerPoint's RGB both hold red in the low byte, so the same number
            // is expected on both sides.
            xl["A1:C1"].Interior.Color = 0x794E1F;
            xl["C1"].HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
            xl["A3:C3"].Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
            xl["A4"].Value2 = "Figures in EUR";
            // Merging A4:C4 gives a fourth row whose text lies in its first cell only.
            xl["A4:C4"].Merge();
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(60, 50, 480, 200));
            pp.Ribbon.Callback("ddImportMatchType", "onAction", "itemMatchAll", 2);
            xl.Select("A1:C4");

            Assert.Empty(Run(() => pp.Press("btnImportRangeTable")));

            PowerPoint.Shape shape = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            PowerPoint.Table table = shape.Table;
            Assert.Equal(new[] { 60f, 50f, 480f, 200f }, new[] { shape.Left, shape.Top, shape.Width, shape.Height });
            string Text(int r, int c) => table.Cell(r, c).Shape.TextFrame.TextRange.Text;
            // The "_)" padding leaves positive values ending in a space; "(980)" has none.
            Assert.Equal(new[] { "Region", "Q1", "Q2", "North", "1,200 ", "1,350 ", "South", "(980)", "1,010 ", "Figures in EUR", "", "" },
                Enumerable.Range(1, 4).SelectMany(r => Enumerable.Range(1, 3).Select(c => Text(r, c))));
            var header = table.Cell(1, 3).Shape;
            Assert.Equal(new object[] { MsoTriState.msoTrue, 0xFFFFFF, 0x794E1F, PowerPoint.PpParagraphAlignment.ppAlignCenter },
                new object[] { header.TextFrame.TextRange.Font.Bold, header.TextFrame.TextRange.Font.Color.RGB, header.Fill.ForeColor.RGB, header.TextFrame.TextRange.ParagraphFormat.Alignment });
            // General alignment: text to the left and numbers to the right, as Excel shows them.
            Assert.Equal(new[] { PowerPoint.PpParagraphAlignment.ppAlignLeft, PowerPoint.PpParagraphAlignment.ppAlignRight },
                new[] { table.Cell(2, 1).Shape.TextFrame.TextRange.ParagraphFormat.Alignment, table.Cell(2, 2).Shape.TextFrame.TextRange.ParagraphFormat.Alignment });
            // "_)" leaves the width of ")" at the right: half the 11-point font size; "(980)" has none
            Assert.Equal(new[] { 5.5f, 0f }, new[] { table.Cell(2, 2).Shape.TextFrame.MarginRight, table.Cell(3, 2).Shape.TextFrame.MarginRight });
            Assert.Equal(new[] { MsoTriState.msoTrue, MsoTriState.msoFalse },
                new[] { table.Cell(3, 1).Borders[PowerPoint.PpBorderType.ppBorderBottom].Visible, table.Cell(2, 1).Borders[PowerPoint.PpBorderType.ppBorderBottom].Visible });
            // the merged row is formatted through its first cell (no top margin); the cells it covers are left as the table made them
            Assert.Equal(new[] { 0f, 3.6f, 3.6f }, Enumerable.Range(1, 3).Select(c => table.Cell(4, c).Shape.TextFrame.MarginTop));
            Assert.Equal(new[] { path, "Data", "Table", "Match All" }, LinkTags(shape, "RangeName").Where((t, i) => i != 2));
        }

        [Fact]
        public void RangeImports_RefuseWhenNoCellsAreSelectedInExcel()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            Chart(xl).Select();

            var boxes = Run(() => pp.Press("btnImportRangeTable"));
            boxes.AddRange(Run(() => pp.Press("btnImportRangePicture")));

            // The table and the picture each refuse with the same message.
            Assert.Equal(2, boxes.Count(b => b == "Excel Selection Error: Please select a range in Excel."));
            Assert.Equal(0, pp.Slide().Shapes.Count);
            // No workbook name is left behind either.
            Assert.Equal(0, xl.Book.Names.Count);
        }

        // ---------------------------------------------------------------- text import

        [Fact]
        public void ImportText_PutsTheCellsShownTextInPlaceOfTheHighlightedTextAsAHyperlinkedRun()
        {
            var xl = Source(out string path);
            xl["B2"].NumberFormat = "#,##0";
            var pp = new PowerPointHost();

            var box = LinkText(pp, xl, "B2");

            Assert.Equal("North sold 1,200 in Q1", box.TextFrame.TextRange.Text);
            string link = Links(box).Single();
            Assert.StartsWith("1,200 pragmatics-textlink://", link);
            // The generated name is the rest of the link after "&nr=", and the path is URL-escaped
            // in the link.
            string name = link.Substring(link.IndexOf("&nr=") + 4);
            Assert.EndsWith("?wb=" + Uri.EscapeDataString(path) + "&ws=Data&nr=" + name, link);
            Assert.Equal(new object[] { false, "=Data!$B$2" }, new object[] { xl.Book.Names.Item(name).Visible, xl.Book.Names.Item(name).RefersTo });
        }

        [Fact]
        public void ImportText_RefusesMoreThanOneCellAndAShapeInsteadOfText()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            var box = pp.AddShape(40, 300, 420, 40);
            box.TextFrame.TextRange.Text = "North sold XX in Q1";

            xl.Select("B2:C2");
            box.TextFrame.TextRange.Characters(12, 2).Select();
            var boxes = Run(() => pp.Press("btnImportText"));
            xl.Select("B2");
            // The shape itself is selected, not its text.
            pp.Select(box);
            boxes.AddRange(Run(() => pp.Press("btnImportText")));

            Assert.Equal(new[] { "Excel Selection Error: Please select exactly one cell in Excel.",
                                 "PowerPoint Selection Error: Please highlight text (not shapes) in PowerPoint." }, boxes);
            // Neither refusal touches the text.
            Assert.Equal("North sold XX in Q1", box.TextFrame.TextRange.Text);
        }

        // ---------------------------------------------------------------- updates

        [Fact]
        public void UpdateAllLinks_ShowsTheWaitWindowAndTheSummaryAndTakesTheNewerVersionWhenTheUserSaysYes()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            xl.Select("A1:C3");
            pp.Select(pp.AddShape(60, 50, 480, 200));
            Run(() => pp.Press("btnImportRangeTable"));
            var box = pp.AddShape(40, 300, 420, 40);
            box.TextFrame.TextRange.Text = "Q1: XX, Q2: XX";
            LinkText(pp, xl, "B2", box, 5);
            LinkText(pp, xl, "C2", box, 15);
            // Saved with both text links in Model_v1. B2 then changes and the book is saved on as
            // Model_v2, which becomes the open workbook and the newer version beside the linked
            // one.
            xl.Book.SaveAs(path);
            xl["B2"].Value2 = 1500;
            string newer = Path.Combine(Path.GetDirectoryName(path), "Model_v2.xlsx");
            xl.Book.SaveAs(newer);

            string waitStatus = null;
            // The step always returns true, so it looks only once, on the first tick, and the wait
            // window must be open by then.
            var boxes = Run(() => pp.Press("btnUpdateAllLinks"), new[] { "Yes", "OK" }, () =>
            {
                var wait = Application.OpenForms.OfType<BrivaVio.Classes.ExcelLinking.WaitForm>().SingleOrDefault();
                waitStatus = wait == null ? waitStatus : wait.Text + ": " + Find<Label>(wait).Text;
                return true;
            });

            Assert.Equal("Updating Links: Updating linked objects...", waitStatus);
            // "Yes" takes the newer version and "OK" closes the summary.
            Assert.Equal(new[] { "Newer Workbook Version Found: A newer version of the workbook was found:\n\nModel_v1.xlsx → Model_v2.xlsx\n\n"
                                 + "Would you like to update all links to this workbook to use the newer version for this session?",
                                 "Update Complete: Updated: 2" + Environment.NewLine + "Failed/Skipped: 0" + Environment.NewLine }, boxes);
            // The wait window is gone once the update is done.
            Assert.Empty(Application.OpenForms.OfType<BrivaVio.Classes.ExcelLinking.WaitForm>());
            PowerPoint.Shape table = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single(s => s.HasTable == MsoTriState.msoTrue);
            // The value shows unformatted, since B2 has no number format set in this test.
            Assert.Equal("1500", table.Table.Cell(2, 2).Shape.TextFrame.TextRange.Text);
            Assert.Equal(newer, table.Tags["Pragmatics_SourceWorkbookPath"]);
            // the table and B2's text are updated; C2's text stands and only its link moves to the newer workbook
            Assert.Equal("Q1: 1500, Q2: 1350", box.TextFrame.TextRange.Text);
            // Both links, B2's and C2's, now name Model_v2.
            Assert.All(Links(box), l => Assert.Contains("?wb=" + Uri.EscapeDataString(newer) + "&", l));
            Assert.Equal(2, Links(box).Count);
        }

        [Fact]
        public void UpdateRangeLinks_RebuildsTablesAndPicturesFromTheNamedRangesInTheirPlaces()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            xl.Select("A1:C3");
            pp.Select(pp.AddShape(60, 50, 480, 150));
            Run(() => pp.Press("btnImportRangeTable"));
            xl.Select("B2:C3");
            pp.Select(pp.AddShape(600, 50, 200, 100));
            Run(() => pp.Press("btnImportRangePicture"));
            // The table comes first and the picture second, and the loop below pairs them in that
            // order.
            var before = pp.Slide().Shapes.Cast<PowerPoint.Shape>().ToList();
            xl["A2"].Value2 = "Nord";
            xl["C3"].Value2 = 1111;

            var boxes = Run(() => pp.Press("btnUpdateRangeLinks"));

            Assert.Equal(new[] { "Range Links Update Complete: Updated: 2\nFailed/Skipped: 0" }, boxes);
            var after = pp.Slide().Shapes.Cast<PowerPoint.Shape>().ToList();
            // Both shapes are replaced, and neither is edited in place.
            Assert.Empty(after.Intersect(before));
            for (int i = 0; i < 2; i++)
            {
                var old = before[i];
                // There is one table and one picture, so the type finds each shape's replacement.
                var now = after.Single(s => s.Type == old.Type);
                // Only the place and the width are expected to stay.
                Assert.Equal(new[] { old.Left, old.Top, old.Width }, new[] { now.Left, now.Top, now.Width });
                Assert.Equal(old.Tags["Pragmatics_RangeName"], now.Tags["Pragmatics_RangeName"]);
            }
            var table = after.Single(s => s.HasTable == MsoTriState.msoTrue).Table;
            Assert.Equal(new[] { "Nord", "1111" }, new[] { table.Cell(2, 1).Shape.TextFrame.TextRange.Text, table.Cell(3, 3).Shape.TextFrame.TextRange.Text });
        }

        [Theory]
        [InlineData("btnUpdateRangeLinks")]
        [InlineData("btnUpdateAllLinks")]
        public void UpdateLinks_RebuildATableOfOneCellFromItsNewValue(string button)
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            xl.Select("B3");
            pp.Select(pp.AddShape(60, 50, 120, 40));
            Run(() => pp.Press("btnImportRangeTable"));
            xl["B3"].Value2 = 1500;

            // Either button must handle a range of a single cell.
            Run(() => pp.Press(button));

            var table = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single(s => s.HasTable == MsoTriState.msoTrue).Table;
            Assert.Equal("1500", table.Cell(1, 1).Shape.TextFrame.TextRange.Text);
        }

        [Fact]
        public void UpdateTextLinks_RewritesEachLinkedRunAndKeepsTheOtherLinksOfTheText()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            var box = pp.AddShape(40, 300, 420, 40);
            box.TextFrame.TextRange.Text = "Q1: XX, Q2: XX";
            LinkText(pp, xl, "B2", box, 5);
            LinkText(pp, xl, "C2", box, 15);
            xl["B2"].Value2 = 7;
            xl["C2"].Value2 = 1234.5;

            var boxes = Run(() => pp.Press("btnUpdateTextLinks"));

            Assert.Equal(new[] { "Text Links Update Complete: Updated: 2\nFailed/Skipped: 0" }, boxes);
            Assert.Equal("Q1: 7, Q2: 1234.5", box.TextFrame.TextRange.Text);
            Assert.Equal(new[] { "7 ", "1234.5 " }, Links(box).Select(l => l.Substring(0, l.IndexOf("pragmatics"))));
        }

        [Fact]
        public void UpdateChartLinks_PastesTheChartAgainWithWhatItNowHoldsAtTheOldPlaceAndSize()
        {
            var xl = Source(out _);
            var pp = new PowerPointHost();
            pp.Select(pp.AddShape(100, 80, 180, 300));
            Chart(xl).Select();
            Run(() => pp.Press("btnImportChartNative"));
            PowerPoint.Shape old = pp.Slide().Shapes[1];
            // The chart is moved after the import, and the update must paste at the moved place.
            old.Left = 300;
            xl["D1"].Value2 = "Q3";
            // A third series from column D shows that the re-paste carries the new data.
            AddSeries(xl, Chart(xl), "D");

            var boxes = Run(() => pp.Press("btnUpdateChartLinks"));

            Assert.Equal(new[] { "Chart Links Update Complete: Updated: 1\nFailed/Skipped: 0" }, boxes);
            PowerPoint.Shape chart = pp.Slide().Shapes.Cast<PowerPoint.Shape>().Single();
            Assert.NotSame(old, chart);
            Assert.Equal(3, chart.Chart.SeriesCollection().Count);
            // 300 is the moved left, and the size stays 180 x 110.
            Assert.Equal(new[] { 300f, 80f, 180f, 110f }, new[] { chart.Left, chart.Top, chart.Width, chart.Height });
            // The new shape keeps the link ID of the one it replaces.
            Assert.Equal(old.Tags["Pragmatics_LinkedChart_ID"], chart.Tags["Pragmatics_LinkedChart_ID"]);
        }

        [Fact]
        public void Updates_AskOnceAboutANewerVersionAndKeepTheLinkedPathWhenTheUserSaysNo()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            xl.Select("A1:C3");
            Run(() => pp.Press("btnImportRangeTable"));
            xl.Select("B2:C3");
            // With the slide selected instead of a shape, the second table imports without a
            // template.
            pp.Slide().Select();
            Run(() => pp.Press("btnImportRangeTable"));
            xl.Book.SaveAs(path);
            // SaveCopyAs writes Model_v2 without making it the open workbook, so the links still
            // point at Model_v1.
            xl.Book.SaveCopyAs(Path.Combine(Path.GetDirectoryName(path), "Model_v2.xlsx"));

            // A single "No" covers both shapes, because the question comes once for the workbook.
            var boxes = Run(() => pp.Press("btnUpdateRangeLinks"), new[] { "No" });

            Assert.Equal(new[] { "Newer Workbook Version Found", "Range Links Update Complete" }, boxes.Select(b => b.Substring(0, b.IndexOf(':'))));
            Assert.EndsWith("Updated: 2\nFailed/Skipped: 0", boxes[1]);
            Assert.All(pp.Slide().Shapes.Cast<PowerPoint.Shape>(), s => Assert.Equal(path, s.Tags["Pragmatics_SourceWorkbookPath"]));
        }

        [Fact]
        public void UpdateChartLinks_TakesTheVersionBesideAMissingWorkbookAndReportsOneThatIsGone()
        {
            var xl = Source(out string path);
            string folder = Path.GetDirectoryName(path);
            // The open workbook becomes Model_v2 and Model_v1 is then deleted, so the v1 link is
            // missing with a version beside it.
            xl.Book.SaveAs(Path.Combine(folder, "Model_v2.xlsx"));
            File.Delete(path);
            var pp = new PowerPointHost();
            PowerPoint.Shape Linked(string workbook)
            {
                var s = pp.AddShape(40, 40, 300, 200);
                // The tags are set by hand, as an import writes them, so that the links can point
                // at files that are not there.
                foreach (var (tag, value) in new[] { ("LinkedChart_ID", "c"), ("SourceWorkbookPath", workbook), ("SourceWorksheet", "Data"), ("SourceChart", "Sales"), ("ImportType", "Chart") })
                    s.Tags.Add("Pragmatics_" + tag, value);
                return s;
            }
            // Gone.xlsx has no other version beside it, so it is reported as failed.
            var lost = Linked(Path.Combine(folder, "Gone.xlsx"));
            Linked(path);

            // "Yes" answers the missing-file question.
            var boxes = Run(() => pp.Press("btnUpdateChartLinks"), new[] { "Yes" });

            Assert.Equal(new[] { "Workbook Link Broken: The linked workbook could not be found:\nModel_v1.xlsx\n\nAn alternative version was found:\nModel_v2.xlsx\n\n"
                                 + "Would you like to update all links from this missing file to the available version for this session?",
                                 "Chart Links Update Complete: Updated: 1\nFailed/Skipped: 1\n\nTop issues:\n• Workbook not found: Gone.xlsx" }, boxes);
            var shapes = pp.Slide().Shapes.Cast<PowerPoint.Shape>().ToList();
            // The unresolved shape stays first, and the re-pasted chart comes after it.
            Assert.Same(lost, shapes[0]);
            Assert.Equal(new[] { Path.Combine(folder, "Model_v2.xlsx"), "Chart" }, new[] { shapes[1].Tags["Pragmatics_SourceWorkbookPath"], shapes[1].Type == MsoShapeType.msoChart ? "Chart" : "" });
        }

        [Fact]
        public void UpdateTextLinks_StartsExcelWhenNoneIsRunningReadsTheSavedWorkbookAndQuitsItAgain()
        {
            var xl = Source(out string path);
            var pp = new PowerPointHost();
            var box = LinkText(pp, xl, "B2");
            xl["B2"].Value2 = 1500;
            xl.Book.SaveAs(path);
            // With Excel quit, the update must start one itself and open the workbook as saved,
            // with B2 at 1500.
            xl.App.Quit();

            var boxes = Run(() => pp.Press("btnUpdateTextLinks"));

            Assert.Equal(new[] { "Text Links Update Complete: Updated: 1\nFailed/Skipped: 0" }, boxes);
            Assert.Equal("North sold 1500 in Q1", box.TextFrame.TextRange.Text);
            // No Excel is running after the update.
            Assert.Throws<COMException>(() => Marshal.GetActiveObject("Excel.Application"));
        }

        // ---------------------------------------------------------------- link manager

        [Fact]
        public void LinkManager_ListsTheLinksGoesToOneChangesItsSourceAndBreaksAnother()
        {
            var xl = Source(out string path);
            // With two slides, going to the orphan on slide 2 means leaving slide 1.
            var pp = new PowerPointHost(slides: 2);
            var box = LinkText(pp, xl, "B2");
            var orphan = pp.AddShape(40, 40, 300, 200, slide: 2);
            // Its workbook does not exist, so the manager lists it as missing.
            foreach (var (tag, value) in new[] { ("LinkedRange_ID", "r"), ("SourceWorkbookPath", "/nowhere/Old.xlsx"), ("SourceWorksheet", "Data"), ("RangeName", "Old"), ("ImportType", "Table") })
                orphan.Tags.Add("Pragmatics_" + tag, value);
            pp.Select(box);

            string[][] listed = null;
            string wentTo = null;
            int dialogTicks = 0;
            ListView list = null;
            Form manager = null;
            Button Named(Control root, string text) => All(root).OfType<Button>().Single(b => b.Text == text);
            var boxes = Run(() => pp.Press("btnLinkManager"), new[] { "Yes" },
                () =>
                {
                    // the list as shown; the user clicks the missing link, which goes to its shape, then Change Source
                    manager = Application.OpenForms.OfType<BrivaVio.Classes.ExcelLinking.LinkManager>().SingleOrDefault();
                    if (manager == null) return false;
                    list = Find<ListView>(manager);
                    listed = list.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
                    // Selecting the row moves PowerPoint's selection to its shape, which the next
                    // line reads.
                    list.Items[1].Selected = true;
                    wentTo = pp.App.ActiveWindow.Selection.ShapeRange[1].Name;
                    // The click is posted because Change Source opens a modal dialog. The step
                    // must return first so that later ticks can drive the dialog.
                    manager.BeginInvoke((Action)(() => Named(manager, "Change Source").PerformClick()));
                    return true;
                },
                () =>
                {
                    // in the file dialog, once it has settled (it lists the folder as it opens): the workbook's path as the file name, Open
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Select New Source File");
                    // Waits six ticks after the dialog appears.
                    if (dialog == null || ++dialogTicks < 6) return false;
                    // The file name box is the plain ComboBox; the file-type box is told apart by
                    // its "All Files" item.
                    ComboBox fileName = All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Items.Contains("All Files"));
                    // The text is set on one tick and checked on the next before Open is pressed.
                    if (fileName.Text != path) { fileName.Text = path; return false; }
                    Named(dialog, "Open").PerformClick();
                    return true;
                },
                () =>
                {
                    // once the change is done (the status bar says so), the text link: Break Links (confirmed), and Close
                    if (!All(manager).OfType<StatusStrip>().Single().Items[0].Text.StartsWith("Changed source for 1")) return false;
                    list.Items[1].Selected = false;
                    list.Items[0].Selected = true;
                    // Both clicks go in one posted call. The timer answers the confirmation that
                    // Break Links shows with "Yes", and Close waits behind it.
                    manager.BeginInvoke((Action)(() => { Named(manager, "Break Links").PerformClick(); Named(manager, "Close").PerformClick(); }));
                    return true;
                });

            // Columns 0, 1, 3 and 4 are checked; the orphan shows slide 2 and the missing mark.
            Assert.Equal(new[] { "Text|Model_v1.xlsx|1|✓", "Table|Old.xlsx|2|✗" }, listed.Select(r => string.Join("|", r[0], r[1], r[3], r[4])));
            Assert.Equal(new[] { "Confirm Break Links: Are you sure you want to break 1 link(s)?\nThis action cannot be undone." }, boxes);
            Assert.Equal(orphan.Name, wentTo);
            // Change Source wrote the chosen workbook into the orphan's path tag.
            Assert.Equal(path, orphan.Tags["Pragmatics_SourceWorkbookPath"]);
            Assert.Empty(Links(box));
            // Breaking the link leaves the text as it was last imported.
            Assert.Equal("North sold 1200 in Q1", box.TextFrame.TextRange.Text);
        }
    }
}
