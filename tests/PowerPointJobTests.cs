using System;
using System.Linq;
using Microsoft.Office.Core;
using ValleRel.Settings;
using Xunit;
using static Tests.PowerPointDialogs;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Tests
{
    /// <summary>The PowerPoint add-in's shape, slide, text and colour jobs, pressed on its ribbon.</summary>
    public class PowerPointJobTests
    {
        // The add-in's settings (and Office's per-user folders) under a temporary application-data folder, as for the Excel tests.
        static PowerPointJobTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ExcelHost).TypeHandle);

        /// <summary>
        /// Rounds to two places so that float noise from the COM properties cannot fail an exact
        /// comparison.
        /// </summary>
        static float[] Box(PowerPoint.Shape s) => new[] { s.Left, s.Top, s.Width, s.Height }.Select(v => (float)Math.Round(v, 2)).ToArray();

        // ---------------------------------------------------------------- alignment

        [Theory]
        [InlineData("btnAlignLeft", true, 60f, 60f)]
        [InlineData("btnAlignRight", true, -20f, 20f)]
        [InlineData("btnAlignCenter", true, 20f, 40f)]
        [InlineData("btnAlignTop", false, 300f, 300f)]
        [InlineData("btnAlignMiddle", false, 310f, 310f)]
        [InlineData("btnAlignBottom", false, 320f, 320f)]
        public void AlignButtons_BringTheOtherSelectedShapesToTheLastOnesEdgeOrCentre(string button, bool horizontal, float first, float second)
        {
            // The anchor is selected last and sets the target. Left 60, right 180, centre 120, top
            // 300, middle 340, bottom 380. For Right, a lands at 180 − 200 = −20 and b at 180 −
            // 160 = 20. For Middle, a lands at 340 − 30 = 310.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(300, 180, 160, 60);
            var anchor = pp.AddShape(60, 300, 120, 80);
            pp.Select(a, b, anchor);

            pp.Press(button);

            Assert.Equal(new[] { first, second }, horizontal ? new[] { a.Left, b.Left } : new[] { a.Top, b.Top });
            // The other axis must stay where it was.
            Assert.Equal(horizontal ? new[] { 80f, 180f } : new[] { 120f, 300f }, horizontal ? new[] { a.Top, b.Top } : new[] { a.Left, b.Left });
            // The anchor never moves.
            Assert.Equal(new[] { 60f, 300f }, new[] { anchor.Left, anchor.Top });
        }

        [Fact]
        public void AlignLeft_OneRotatedShape_PutsItsVisibleBoxOnTheSlideEdge()
        {
            // A single selected shape aligns to the slide rather than to another shape. Its
            // visible left edge is Left + 25, so 0 − 25 = −25. The outline is hidden so that it
            // adds nothing.
            var pp = new PowerPointHost();
            var s = pp.AddShape(100, 100, 100, 50);
            s.Rotation = 90;                        // visible box: 50 wide, from Left + 25
            s.Line.Visible = MsoTriState.msoFalse;
            pp.Select(s);

            pp.Press("btnAlignLeft");

            Assert.Equal(-25f, s.Left, 3);
        }

        [Fact]
        public void AlignLeft_WithAlignToBorderOffInSettingsJson_PutsTheShapeNotItsOutlineOnTheSlideEdge()
        {
            // The file is written before the host is made, so it is in place whenever the add-in
            // reads it.
            System.IO.Directory.CreateDirectory(SettingsManager.AppDataDir);
            System.IO.File.WriteAllText(SettingsManager.JsonPath, "{ \"AlignToBorder\": false }");
            // Saving default settings in the finally block keeps later tests in this process from
            // inheriting AlignToBorder off.
            try
            {
                var pp = new PowerPointHost();
                var s = pp.AddShape(100, 100, 100, 50);
                pp.Select(s);

                pp.Press("btnAlignLeft");

                // With the outline ignored, the shape's own Left lands exactly on 0.
                Assert.Equal(0f, s.Left);
            }
            finally { SettingsManager.Save(new AllSettings()); }
        }

        [Fact]
        public void AlignAndDistribute_WithNothingSelected_ChangeNothing()
        {
            var pp = new PowerPointHost();
            var s = pp.AddShape(100, 100, 100, 50);

            // With no selection, every button must neither move the shape nor throw.
            foreach (string id in new[] { "btnAlignLeft", "btnAlignBottom", "btnSameRotation", "btnDistributeHorizontal", "btnExtendLeft", "btnSameSize" })
                pp.Press(id);

            Assert.Equal(new[] { 100f, 100f, 100f, 50f }, Box(s));
        }

        [Fact]
        public void SameRotation_TurnsTheOtherSelectedShapesLikeTheLastOne()
        {
            var pp = new PowerPointHost();
            var a = pp.AddShape(100, 100, 100, 50);
            var b = pp.AddShape(300, 100, 100, 50);
            b.Rotation = 45;
            var anchor = pp.AddShape(500, 100, 100, 50);
            anchor.Rotation = 30;
            pp.Select(a, b, anchor);

            // The last selected shape gives the angle. Positions stay unchanged because only
            // rotation changes.
            pp.Press("btnSameRotation");

            Assert.Equal(new[] { 30f, 30f, 30f }, new[] { a.Rotation, b.Rotation, anchor.Rotation });
            Assert.Equal(new[] { 100f, 300f }, new[] { a.Left, b.Left });
        }

        [Theory]
        [InlineData("btnDistributeHorizontal", new[] { 140f, 300f, 60f })]
        [InlineData("btnDistributeVertical", new[] { 80f, 190f, 300f })]
        public void Distribute_SpacesTheSelectedShapesEvenlyBetweenTheOutermostOnes(string button, float[] expected)
        {
            // Horizontally, c, a and b span 60..460, which is 400, and their widths total 480, so
            // the gap is (400 − 480) / 2 = −40. That gives a = 60 + 120 − 40 = 140 and b = 140 +
            // 200 − 40 = 300. Vertically, the span is 300 and the heights total 200, so the gap is
            // 50, giving b = 80 + 60 + 50 = 190.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(300, 180, 160, 60);
            var c = pp.AddShape(60, 300, 120, 80);
            pp.Select(a, b, c);

            pp.Press(button);

            // Left to right they lie c, a, b (60..460); top to bottom a, b, c (80..380).
            Assert.Equal(expected, new[] { a, b, c }.Select(s => button == "btnDistributeHorizontal" ? s.Left : s.Top));
        }

        // ---------------------------------------------------------------- sizing

        [Theory]
        [InlineData("btnExtendLeft", new[] { 60f, 80f, 260f, 60f }, new[] { 60f, 450f, 540f, 60f })]
        [InlineData("btnExtendRight", new[] { 120f, 80f, 240f, 60f }, new[] { 400f, 450f, 200f, 60f })]
        [InlineData("btnExtendTop", new[] { 120f, 80f, 200f, 60f }, new[] { 400f, 300f, 200f, 210f })]
        [InlineData("btnExtendBottom", new[] { 120f, 80f, 200f, 320f }, new[] { 400f, 450f, 200f, 60f })]
        public void Extend_StretchesEachShapeToTheLastOnesEdge_NeverShrinkingOne(string button, float[] first, float[] second)
        {
            // The reference spans 60..360 across and 300..400 down. ExtendLeft moves a's left from
            // 120 to 60 and keeps its right at 320, so its width becomes 260. ExtendRight leaves b
            // alone because its right edge (600) is already past 360. ExtendTop leaves a alone
            // because it already starts above 300.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(400, 450, 200, 60);
            var reference = pp.AddShape(60, 300, 300, 100);
            pp.Select(a, b, reference);

            pp.Press(button);

            Assert.Equal(first, Box(a));
            Assert.Equal(second, Box(b));
            Assert.Equal(new[] { 60f, 300f, 300f, 100f }, Box(reference));
        }

        [Theory]
        [InlineData("btnSameWidth", new[] { 70f, 80f, 300f, 60f })]
        [InlineData("btnSameHeight", new[] { 120f, 60f, 200f, 100f })]
        [InlineData("btnSameSize", new[] { 70f, 60f, 300f, 100f })]
        public void SameSize_GivesTheOtherShapesTheLastOnesSize_AboutTheirOwnCentres(string button, float[] expected)
        {
            // Sizes are set about a's centre (220, 110). A width of 300 gives Left 220 − 150 = 70,
            // and a height of 100 gives Top 110 − 50 = 60.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var reference = pp.AddShape(60, 300, 300, 100);
            pp.Select(a, reference);

            pp.Press(button);

            Assert.Equal(expected, Box(a));
        }

        [Fact]
        public void RatioResize_ScalesTheSelectedShapesAboutTheirCentres_ByTheAnsweredMethodAndRatio()
        {
            // Method "1" halves only the width, about the centre. For a, the centre is 220, so the
            // new Left is 220 − 50 = 170. For b, the centre is 380, so the new Left is 380 − 40 =
            // 340.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(300, 180, 160, 60);
            pp.Select(a, b);

            using (new PowerPointDialogs(Type("1"), Type("0.5")))
                pp.Press("btnRatioResize");

            Assert.Equal(new[] { 170f, 80f, 100f, 60f }, Box(a));
            Assert.Equal(new[] { 340f, 180f, 80f, 60f }, Box(b));
        }

        [Fact]
        public void RatioResize_AnUnknownMethodResizesBothSides()
        {
            // The shape has centre (200, 150). Halved on both sides it becomes 100 × 50, so Left
            // is 150 and Top is 125.
            var pp = new PowerPointHost();
            var a = pp.AddShape(100, 100, 200, 100);
            pp.Select(a);

            using (new PowerPointDialogs(Type("7"), Type("0.5")))
                pp.Press("btnRatioResize");

            Assert.Equal(new[] { 150f, 125f, 100f, 50f }, Box(a));
        }

        [Fact]
        public void FitHorizontally_SeveralShapes_ShareTheLastOnesWidthWithTheAnsweredGap()
        {
            // The frame is selected last. The two shapes share its 300 width less one 20 gap, so
            // each is 140 wide. They sit at 60 and 60 + 140 + 20 = 220. Outlines are hidden so
            // that no border offset enters the sums.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(300, 180, 160, 60);
            var frame = pp.AddShape(60, 300, 300, 100);
            foreach (var s in new[] { a, b, frame }) s.Line.Visible = MsoTriState.msoFalse;
            pp.Select(a, b, frame);

            using (new PowerPointDialogs(Type("20")))
                pp.Press("btnFitHorz");

            Assert.Equal(new[] { 60f, 80f, 140f, 60f }, Box(a));
            Assert.Equal(new[] { 220f, 180f, 140f, 60f }, Box(b));
        }

        [Theory]
        [InlineData("btnFitHorz")]
        [InlineData("btnFitVert")]
        public void Fit_OneShape_SpansTheSlideInsideTheAnsweredMargin_OutlineIncluded(string button)
        {
            var pp = new PowerPointHost();
            var s = pp.AddShape(100, 100, 200, 100);
            // A weight of 6 puts 3 points outside each edge. Horizontally, 43 = 40 + 3 and 874 =
            // 960 − 2·40 − 2·3. Vertically, 454 = 540 − 2·40 − 2·3.
            s.Line.Weight = 6;
            pp.Select(s);

            using (new PowerPointDialogs(Type("40")))
                pp.Press(button);

            // The outline (3 points outside the edge) starts at the margin and ends at the slide's size less the margin.
            if (button == "btnFitHorz") Assert.Equal(new[] { 43f, 100f, 874f, 100f }, Box(s));
            else Assert.Equal(new[] { 100f, 43f, 200f, 454f }, Box(s));
        }

        [Fact]
        public void FitVertically_GapTooLargeForTheFrame_SaysSoAndLeavesTheShapes()
        {
            // Two shapes plus a gap of 150 cannot fit into the frame's 100-point height.
            var pp = new PowerPointHost();
            var a = pp.AddShape(120, 80, 200, 60);
            var b = pp.AddShape(300, 180, 160, 60);
            var frame = pp.AddShape(60, 300, 300, 100);
            pp.Select(a, b, frame);

            using (var d = new PowerPointDialogs(Type("150"), Press("OK")))
            {
                pp.Press("btnFitVert");
                Assert.Equal("Fit Error: Not enough space.", d.Seen.Last());
            }

            // After the error, no shape is moved.
            Assert.Equal(new[] { 120f, 80f, 200f, 60f }, Box(a));
        }

        // ---------------------------------------------------------------- slide stickers

        [Fact]
        public void InsertTBU_PutsTheDashedTbuBoxAtTheTopRightOfTheSlideInView()
        {
            var pp = new PowerPointHost(slides: 2);
            // Slide 2 is in view, so slide 1 must stay empty.
            pp.App.ActiveWindow.View.GotoSlide(2);

            pp.Press("btnInsertTBU");

            Assert.Equal(0, pp.Slide(1).Shapes.Count);
            var box = pp.Slide(2).Shapes["TBU Box"];
            // The box's right edge is 850 + 100 = 950, which leaves the same 10 points to the
            // slide's edge as at the top.
            Assert.Equal(new[] { 850f, 10f, 100f, 50f }, Box(box));
            Assert.Equal("TBU", box.TextFrame.TextRange.Text);
            Assert.Equal(MsoLineDashStyle.msoLineDash, box.Line.DashStyle);
            Assert.Equal(new[] { 9428735, 4994804, 4994804 }, new[] { box.Fill.ForeColor.RGB, box.Line.ForeColor.RGB, box.TextFrame.TextRange.Font.Color.RGB });
            Assert.Equal(new[] { 10f, 10f, 10f, 10f }, new[] { box.TextFrame.MarginLeft, box.TextFrame.MarginRight, box.TextFrame.MarginTop, box.TextFrame.MarginBottom });
        }

        [Fact]
        public void InsertFootnote_AddsTheNoteSourceBoxAboveTheSlidesBottom()
        {
            var pp = new PowerPointHost();

            pp.Press("btnInsertFootnote");

            var note = pp.Slide().Shapes["Footnote Box"];
            Assert.Equal(new[] { 181.85f, 487.36f, 532.8f }, Box(note).Take(3).ToArray());
            var text = note.TextFrame.TextRange;
            Assert.Equal("Note:\tPlaceholder.\rPlaceholder\rSource:\tPlaceholder", text.Text);
            // Only the middle paragraph is numbered; the Note and Source lines are not.
            Assert.Equal(PowerPoint.PpBulletType.ppBulletNumbered, text.Paragraphs(2).ParagraphFormat.Bullet.Type);
            Assert.Equal(PowerPoint.PpBulletType.ppBulletNone, text.Paragraphs(1).ParagraphFormat.Bullet.Type);
            Assert.Equal(new[] { MsoTriState.msoFalse, MsoTriState.msoTrue }, new[] { text.Paragraphs(2).Font.Italic, text.Paragraphs(3).Font.Italic });
            Assert.Equal(MsoTriState.msoFalse, note.Line.Visible);
            Assert.Equal(30f, note.TextFrame.Ruler.Levels[1].LeftMargin);
        }

        [Fact]
        public void Stickers_WithNoSlideInView_AddNothing()
        {
            // With no slide, both buttons must add nothing and must not throw.
            var pp = new PowerPointHost(slides: 0);

            pp.Press("btnInsertTBU");
            pp.Press("btnInsertFootnote");

            Assert.Equal(0, pp.Presentation.Slides.Count);
        }

        // ---------------------------------------------------------------- text

        [Fact]
        public void AltFind_SelectsEachShapeWhoseAltTextHoldsTheQuery_InTurn()
        {
            var pp = new PowerPointHost(slides: 2);
            var first = pp.AddShape(40, 40, 300, 50);
            first.AlternativeText = "Revenue bridge";
            pp.AddShape(40, 140, 300, 50).AlternativeText = "Costs";
            var second = pp.AddShape(40, 40, 300, 80, slide: 2);
            second.AlternativeText = "chart of REVENUE";

            // The first Yes goes on past the match on slide 1. The second answers the match on
            // slide 2, after which nothing else is shown.
            using (var d = new PowerPointDialogs(Type("revenue"), Press("Yes"), Press("Yes")))
            {
                pp.Press("btnAltFind");
                // The hyphen in "Alt‑Find" is a non-breaking one, and the comparison is exact.
                Assert.StartsWith("Alt‑Find: Found on slide 2.\nShape Name: " + second.Name, d.Seen.Last());
            }

            // Case is ignored: "revenue" matched "chart of REVENUE".
            Assert.Same(second, pp.App.ActiveWindow.Selection.ShapeRange[1]);
        }

        [Fact]
        public void AltFind_NoAtTheFirstFindStaysThere_AndAQueryFoundNowhereIsReported()
        {
            var pp = new PowerPointHost(slides: 2);
            var first = pp.AddShape(40, 40, 300, 50);
            first.AlternativeText = "Revenue";
            pp.AddShape(40, 40, 300, 80, slide: 2).AlternativeText = "Revenue too";

            // "No" ends the search with the first match still selected.
            using (new PowerPointDialogs(Type("revenue"), Press("No")))
                pp.Press("btnAltFind");
            Assert.Same(first, pp.App.ActiveWindow.Selection.ShapeRange[1]);

            using (var d = new PowerPointDialogs(Type("zebra"), Press("OK")))
            {
                pp.Press("btnAltFind");
                Assert.Equal("Alt‑Find: No instances found.", d.Seen.Last());
            }
        }

        [Theory]
        [InlineData("btnSpacingIncrease", 10f)]
        [InlineData("btnSpacingDecrease", 0f)]
        public void ParagraphSpacing_MovesSpaceBeforeAndAfterOfTheSelectedShapesText_NotBelowZero(string button, float expected)
        {
            // The step is 6 points. Increasing from 4 gives 10; decreasing from 4 gives −2, which
            // is held at 0.
            var pp = new PowerPointHost();
            var a = pp.AddShape(40, 40, 300, 80);
            a.TextFrame.TextRange.Text = "One\rTwo";
            a.TextFrame.TextRange.ParagraphFormat.SpaceBefore = 4;
            a.TextFrame.TextRange.ParagraphFormat.SpaceAfter = 4;
            var b = pp.AddShape(400, 40, 200, 80);
            b.TextFrame.TextRange.Text = "Note";
            b.TextFrame.TextRange.ParagraphFormat.SpaceBefore = 4;
            b.TextFrame.TextRange.ParagraphFormat.SpaceAfter = 4;
            // A selected shape without text must not stop the others from changing.
            var empty = pp.AddShape(400, 240, 200, 80);
            pp.Select(a, b, empty);

            pp.Press(button);

            var formats = new[] { a.TextFrame.TextRange.Paragraphs(1), a.TextFrame.TextRange.Paragraphs(2), b.TextFrame.TextRange }.Select(r => r.ParagraphFormat);
            Assert.All(formats, f => Assert.Equal(new[] { expected, expected }, new[] { f.SpaceBefore, f.SpaceAfter }));
        }

        [Theory]
        [InlineData(6, 0, new[] { 0f, 6f, 0f })]   // a caret in "Two"
        [InlineData(6, 2, new[] { 0f, 6f, 0f })]   // "wo"
        [InlineData(5, 4, new[] { 0f, 6f, 0f })]   // "Two" and its paragraph mark
        [InlineData(2, 4, new[] { 6f, 6f, 0f })]   // "ne\rT", across two paragraphs
        public void ParagraphSpacing_WithTextSelected_ChangesEachParagraphTheSelectionTouches(int start, int length, float[] expected)
        {
            var pp = new PowerPointHost();
            var a = pp.AddShape(40, 40, 300, 80);
            a.TextFrame.TextRange.Text = "One\rTwo\rThree";
            // Characters is 1-based, and each \r counts as one character, so "Two" is 5..7.
            a.TextFrame.TextRange.Characters(start, length).Select();

            pp.Press("btnSpacingIncrease");

            // A selection that ends on a paragraph mark does not reach the next paragraph, so
            // "Three" stays at 0.
            Assert.Equal(expected, Enumerable.Range(1, 3).Select(i => a.TextFrame.TextRange.Paragraphs(i).ParagraphFormat.SpaceAfter));
        }

        [Fact]
        public void RemoveMargin_ZeroesTheTextMarginsOfTheSelectedShapes()
        {
            var pp = new PowerPointHost();
            var a = pp.AddShape(40, 40, 300, 80);
            a.TextFrame.TextRange.Text = "Text";
            var b = pp.AddShape(400, 40, 200, 80);
            // This shape is unselected and keeps PowerPoint's default 7.2-point margin.
            var other = pp.AddShape(400, 240, 200, 80);
            pp.Select(a, b);

            pp.Press("btnRemoveMargin");

            // b has no text but is still zeroed.
            foreach (var s in new[] { a, b })
                Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { s.TextFrame2.MarginLeft, s.TextFrame2.MarginRight, s.TextFrame2.MarginTop, s.TextFrame2.MarginBottom });
            Assert.Equal(7.2f, other.TextFrame2.MarginLeft);
        }

        // ---------------------------------------------------------------- colours

        static bool Frozen(PowerPoint.ColorFormat c) => c.Type == MsoColorType.msoColorTypeRGB;

        [Fact]
        public void ColorFreeze_SelectedShapes_TurnsTheirThemeColoursIntoTheSameRgb_AndNothingElse()
        {
            var pp = new PowerPointHost();
            var a = pp.AddShape(40, 40, 300, 80);
            a.TextFrame.TextRange.Text = "Theme text";
            // The fill is read before freezing so that the frozen RGB can be compared with the
            // theme colour it replaced.
            int fill = a.Fill.ForeColor.RGB;
            var other = pp.AddShape(400, 40, 200, 80);
            pp.Select(a);

            using (var d = new PowerPointDialogs(Press("OK")))
            {
                pp.Press("btnColorFreeze");
                // Single means exactly one message is shown.
                Assert.StartsWith("Freeze Colors: Attempted to freeze", d.Seen.Single());
            }

            Assert.True(Frozen(a.Fill.ForeColor) && Frozen(a.Line.ForeColor) && Frozen(a.TextFrame.TextRange.Font.Color));
            Assert.Equal(fill, a.Fill.ForeColor.RGB);
            // Neither unselected shapes nor the slide background may change.
            Assert.False(Frozen(other.Fill.ForeColor) || Frozen(pp.Slide().Background.Fill.ForeColor));
        }

        [Fact]
        public void ColorFreeze_SelectedSlides_FreezeTheirShapesAndBackgrounds_AndTheWholeDeckWhenNothingIsSelected()
        {
            var pp = new PowerPointHost(slides: 3);
            var shapes = Enumerable.Range(1, 3).Select(i => pp.AddShape(40, 40, 300, 80, slide: i)).ToArray();
            // Only slide 2 is selected.
            pp.Presentation.Slides.Range(new object[] { 2 }).Select();

            using (new PowerPointDialogs(Press("OK")))
                pp.Press("btnColorFreeze");

            Assert.Equal(new[] { false, true, false }, shapes.Select(s => Frozen(s.Fill.ForeColor)));
            Assert.True(Frozen(pp.Slide(2).Background.Fill.ForeColor));

            // Going to slide 1 replaces the slide selection, after which the whole deck is frozen.
            pp.App.ActiveWindow.View.GotoSlide(1);
            using (new PowerPointDialogs(Press("OK")))
                pp.Press("btnColorFreeze");

            Assert.All(shapes, s => Assert.True(Frozen(s.Fill.ForeColor)));
        }

        [Fact]
        public void ColorFreeze_AnEmptyDeck_SaysThereAreNoSlides()
        {
            var pp = new PowerPointHost(slides: 0);

            using (var d = new PowerPointDialogs(Press("OK")))
            {
                pp.Press("btnColorFreeze");
                Assert.Equal("Freeze Colors: No slides found in the presentation to process.", d.Seen.Single());
            }
        }

        /// <summary>The theme's custom colours, "NAME=RRGGBB", from the theme file PowerPoint saves.</summary>
        static string[] CustomColours(PowerPoint.Presentation pres)
        {
            // A unique name keeps parallel or repeated runs from sharing the file.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".thmx");
            // SaveCopyAs writes the theme without changing the open presentation, and the .thmx is
            // an Open Packaging Conventions package.
            pres.SaveCopyAs(file, PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme);
            try
            {
                using (var pkg = System.IO.Packaging.Package.Open(file, System.IO.FileMode.Open))
                using (var s = pkg.GetParts().First(p => p.Uri.OriginalString.StartsWith("/theme/")).GetStream())
                {
                    System.Xml.Linq.XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    return System.Xml.Linq.XDocument.Load(s).Descendants(a + "custClr")
                        .Select(c => (string)c.Attribute("name") + "=" + (string)c.Element(a + "srgbClr").Attribute("val")).ToArray();
                }
            }
            finally { System.IO.File.Delete(file); }
        }

        /// <summary>Edits a swatch of the palette as the user does: clicks it and fills in the colour dialog.</summary>
        static Answer[] EditSwatch(int index, string name, string hex) => new[]
        {
            On("CustomColorForm", f => Click(All<System.Windows.Forms.Control>(f).Where(c => c.GetType().Name == "ColorSwatch").OrderBy(c => c.TabIndex).ElementAt(index))),
            On("ColorInputDialog", f =>
            {
                // The name box comes first and the hex box second, in control order.
                var boxes = All<System.Windows.Forms.TextBox>(f).ToArray();
                boxes[0].Text = name;
                boxes[1].Text = hex;
            }),
            Press("Save"),
        };

        [Fact]
        public void CustomColors_OpensAtItsFullWidth_EditedSwatchesAndTheirShades_BecomeTheThemesCustomColours()
        {
            var pp = new PowerPointHost();
            int width = 0;

            // Generate Shades once the swatch has its colour: the swatch's click goes on after its dialog has closed
            var edited = new Answer { Act = f => All<BrivaVio.ColorSwatch>(f).OrderBy(c => c.TabIndex).First().HexString.ToUpper() == "1F77B4" ? () => { } : (Action)null };
            // The width answer is prepended so that it runs when the form first appears, before
            // any swatch is clicked.
            using (new PowerPointDialogs(EditSwatch(0, "Brand", "1f77b4").Prepend(On("CustomColorForm", f => width = f.Width)).Concat(new[] { edited, Press("Generate Shades", closes: false), Press("Apply") }).ToArray()))
                pp.Press("btnCustomColors");
            Assert.Equal(720, width);

            var colours = CustomColours(pp.Presentation);
            // Colours come in blocks of ten, with Brand's shades at 10, 20, 30 and 40. The hex
            // typed in lower case is stored in upper case.
            Assert.Equal(50, colours.Length);
            // The second swatch was never edited and keeps its default.
            Assert.Equal(new[] { "Brand=1F77B4", "Color 2=FFFFFF" }, colours.Take(2));
            Assert.Equal(new[] { "Brand Lightest=37D6FF", "Brand Lighter=2BA6FB", "Brand Darker=12476C", "Brand Darkest=0C2F48" },
                         new[] { 10, 20, 30, 40 }.Select(i => colours[i]));
        }

        [Fact]
        public void CustomColors_ABadHexIsRefused_CancelKeepsTheList_ClearEmptiesIt()
        {
            var pp = new PowerPointHost();
            using (new PowerPointDialogs(EditSwatch(0, "Brand", "1F77B4").Append(Press("Apply")).ToArray()))
                pp.Press("btnCustomColors");

            // Under Mono the colour dialog closes after its warning (WinForms there does not undo a button's
            // DialogResult); either way the swatch keeps its colour.
            using (var d = new PowerPointDialogs(EditSwatch(1, "Bad", "12345").Concat(new[] { Press("OK"), Press("Apply") }).ToArray()))
            {
                pp.Press("btnCustomColors");
                // A five-digit hex is refused with this warning.
                Assert.Contains("Validation: Enter a valid 6-digit hex color (e.g., FF5733).", d.Seen);
            }
            // Swatch 1 kept its colour even though Apply was pressed.
            Assert.Equal(new[] { "Brand=1F77B4", "Color 2=FFFFFF" }, CustomColours(pp.Presentation).Take(2));

            using (new PowerPointDialogs(EditSwatch(1, "Teal", "008080").Append(Press("Cancel")).ToArray()))
                pp.Press("btnCustomColors");
            // Cancel drops the Teal edit.
            Assert.Equal("Color 2=FFFFFF", CustomColours(pp.Presentation)[1]);

            // Clear asks first, and Yes empties every custom colour.
            using (new PowerPointDialogs(Press("Clear"), Press("Yes")))
                pp.Press("btnCustomColors");
            Assert.Empty(CustomColours(pp.Presentation));
        }
    }
}
