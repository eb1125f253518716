/*
 * Adds preset annotation shapes to the slide shown in PowerPoint's active window. Each of the two
 * methods reads the active presentation and current view slide from the passed Application, adds
 * one rectangle, then styles its fill, outline and text through Office interop. Neither method
 * keeps state or returns a value. Any exception inside either body is caught and dropped, so
 * changes made before it stay on the slide.
 */
namespace BrivaVio.Slide
{
    using System;
    using Microsoft.Office;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.PowerPoint;

    public static class SlideUtility
    {
        /// <summary>
        /// Places a 100 by 50 point rectangle 10 points below the top edge and 10 points in from
        /// the right edge; on a 960-point wide slide its left edge lands at 850.
        /// </summary>
        public static void InsertTBU(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                float slideWidth = app.ActivePresentation.PageSetup.SlideWidth;

                // The view's slide is held as dynamic, so its members are bound at run time.
                dynamic slide = app.ActiveWindow.View.Slide;
                var shape = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle, slideWidth - 110, 10, 100, 50);

                shape.Name = "TBU Box";
                shape.Fill.ForeColor.RGB = 9428735;
                shape.Line.Weight = 1;
                shape.Line.ForeColor.RGB = 4994804;
                shape.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                shape.Shadow.Visible = MsoTriState.msoFalse;
                shape.Glow.Radius = 0;
                shape.SoftEdge.Radius = 0;
                shape.Reflection.Type = MsoReflectionType.msoReflectionTypeNone;
                shape.ThreeD.Visible = MsoTriState.msoFalse;

                var textFrame = shape.TextFrame;
                // Turning AutoSize off keeps the box at its fixed 100 by 50 size whatever its
                // text.
                textFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
                textFrame.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
                textFrame.MarginLeft = 10f;
                textFrame.MarginRight = 10f;
                textFrame.MarginTop = 10f;
                textFrame.MarginBottom = 10f;

                var textRange = textFrame.TextRange;
                textRange.Text = "TBU";
                textRange.Font.Name = "Arial";
                textRange.Font.Size = 10;
                textRange.Font.Color.RGB = 4994804;
                textRange.Font.Bold = MsoTriState.msoFalse;
                textRange.Font.Shadow = MsoTriState.msoFalse;
                textRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds a three-paragraph note box, then moves and resizes it near the bottom of the
        /// slide, replacing the position and width given to AddShape.
        /// </summary>
        public static void InsertFootnote(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                Presentation presentation = app.ActivePresentation;
                // The index is used to fetch a typed Slide from the presentation in place of the
                // dynamic view object.
                int slideIndex = ((dynamic)app.ActiveWindow.View.Slide).SlideIndex;
                var slide = presentation.Slides[slideIndex];
                var shape = slide
                    .Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 500, 500, 50);
                shape.Name = "Footnote Box";

                shape.Fill.Visible = MsoTriState.msoFalse;
                shape.Line.Visible = MsoTriState.msoFalse;
                var textRange = shape.TextFrame.TextRange;
                // Each "\r" starts a new paragraph, giving three; the tabs after "Note:" and
                // "Source:" line up with the 30-point tab stop added below.
                textRange.Text = "Note:\tPlaceholder.\rPlaceholder\rSource:\tPlaceholder";
                textRange.Font.Name = "Arial";
                textRange.Font.Size = 7;
                textRange.Font.Color.RGB = 0;
                var textFrame2 = shape.TextFrame2;
                textFrame2.MarginLeft = shape.TextFrame2.MarginRight =
                        shape.TextFrame2.MarginTop = shape.TextFrame2.MarginBottom = 0;
                shape.TextFrame2.VerticalAnchor = MsoVerticalAnchor.msoAnchorTop;
                shape.TextFrame2.TextRange.ParagraphFormat.Alignment =
                    MsoParagraphAlignment.msoAlignLeft;

                // The ruler is changed only when the box has text and at least one indent level;
                // Levels is indexed from 1.
                if (
                    shape.TextFrame.HasText == MsoTriState.msoTrue &&
                    shape.TextFrame.Ruler != null &&
                    shape.TextFrame.Ruler.Levels.Count >= 1)
                {
                    shape.TextFrame.Ruler.Levels[1].LeftMargin = 30;
                    shape.TextFrame.Ruler.TabStops.Add(
                        PpTabStopType.ppTabStopLeft, 30);
                }

                // Paragraphs(2, 1) takes only the second paragraph, which gets lettered numbering;
                // the third is set in italics below.
                var textRange2 = textRange.Paragraphs(2, 1);
                textRange2.ParagraphFormat.Bullet.Type = PpBulletType.ppBulletNumbered;

                textRange2.ParagraphFormat.Bullet.Style =
                    PpNumberedBulletStyle.ppBulletAlphaLCParenBoth;
                var textRange3 = textRange.Paragraphs(3, 1);
                textRange3.Font.Italic = MsoTriState.msoTrue;

                shape.Left = 181.8501f;
                // Top is measured from the slide height, so the box sits 52.6422 points above the
                // bottom edge whatever the slide size.
                shape.Top = presentation.PageSetup.SlideHeight - 52.6422f;
                shape.Width = 532.8f;
                // Set after the text and width so the height is fitted to the final content.
                shape.TextFrame.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
            }
            catch (Exception ex)
            {
            }
        }
    }
}
