using System.Linq;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Tests
{
    /// <summary>Does Office's part for a test: a stand-in PowerPoint with one presentation, the add-in started on it.</summary>
    internal sealed class PowerPointHost
    {
        public readonly PowerPoint.Application App = new PowerPoint.Application();
        public readonly PowerPoint.Presentation Presentation;
        public readonly BrivaVio.ThisAddIn AddIn;
        public readonly TestRibbon Ribbon;

        public PowerPointHost(int slides = 1)
        {
            Presentation = App.Presentations.Add();
            for (int i = 1; i <= slides; i++) Presentation.Slides.AddSlide(i, null);
            AddIn = new BrivaVio.ThisAddIn(App);
            Ribbon = new TestRibbon(AddIn, "Microsoft.PowerPoint.Presentation");
            ExcelHost.Start(AddIn);
        }

        public PowerPoint.Slide Slide(int index = 1) => Presentation.Slides[index];

        public PowerPoint.Shape AddShape(float left, float top, float width, float height, int slide = 1) =>
            Slide(slide).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width, height);

        /// <summary>Selects the shapes as the user would, the first one alone, the rest added to it.</summary>
        public void Select(params PowerPoint.Shape[] shapes)
        {
            shapes[0].Select();
            foreach (var s in shapes.Skip(1)) s.Select(MsoTriState.msoFalse);
        }

        public void Press(string id) => Ribbon.Press(id);
    }
}
