// A plain stand-in for the Office host (PowerPoint's Application, windows and selection), which can't be had here.
// The application holds presentations and one document window; the host example or a test drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
            ActiveWindow = new DocumentWindow(this);
            OfficeStandIn.ComShim.Register("PowerPoint.Application", this);
        }

        public Presentations Presentations { get; }
        public DocumentWindow ActiveWindow { get; }
        public Presentation ActivePresentation => ActiveWindow.Presentation;
        public int HWND => 0;
        public void Activate() { }

        internal static COMException Fail(string what) => new COMException(what, unchecked((int)0x80004005));
    }

    public partial class Presentations
    {
        private readonly Application _app;
        internal readonly List<Presentation> List = new List<Presentation>();
        internal Presentations(Application app) { _app = app; }

        public int Count => List.Count;

        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            int n = 1;
            while (List.Any(p => p.Name == "Presentation" + n)) n++;
            return Adopt(new Presentation(_app, "Presentation" + n, ""), WithWindow);
        }

        /// <summary>Opens a .pptx file (Pptx.cs).</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            string full = System.IO.Path.GetFullPath(FileName);
            if (!System.IO.File.Exists(full)) throw Application.Fail($"PowerPoint can't open the file {FileName}.");
            var p = new Presentation(_app, System.IO.Path.GetFileName(full), System.IO.Path.GetDirectoryName(full));
            Pptx.Load(p, full);
            p.Saved = MsoTriState.msoTrue;
            return Adopt(p, WithWindow);
        }

        Presentation Adopt(Presentation p, MsoTriState withWindow)
        {
            List.Add(p);
            if (withWindow != MsoTriState.msoFalse || _app.ActiveWindow.Presentation == null) _app.ActiveWindow.Show(p);
            return p;
        }
    }

    /// <summary>The document window: which presentation it shows, the slide in view and the selection.</summary>
    public partial class DocumentWindow
    {
        internal DocumentWindow(Application app) { Application = app; View = new WindowView(this); Selection = new Selection(this); }
        internal Presentation Presentation;
        internal Slide CurrentSlide;

        internal readonly Application Application;
        public WindowView View { get; }
        public PpViewType ViewType { get; set; } = PpViewType.ppViewNormal;
        public Selection Selection { get; private set; }

        internal void Show(Presentation p) { Presentation = p; CurrentSlide = p?.Slides.List.FirstOrDefault(); Select(); }

        /// <summary>What the user does with the mouse: selects shapes, slides or text (nothing when all are null).</summary>
        internal void Select(IEnumerable<Shape> shapes = null, IEnumerable<Slide> slides = null, TextRange text = null)
        {
            var sel = new Selection(this);
            if (text != null) { sel.Type = PpSelectionType.ppSelectionText; sel.Text = text; sel.Shapes.Add(text.Frame.Owner); }
            else if (shapes != null) { sel.Type = PpSelectionType.ppSelectionShapes; sel.Shapes.AddRange(shapes); }
            else if (slides != null) { sel.Type = PpSelectionType.ppSelectionSlides; sel.Slides.AddRange(slides); }
            var first = sel.Shapes.Select(s => s.SlideOf).FirstOrDefault(s => s != null) ?? sel.Slides.FirstOrDefault();
            if (first != null) CurrentSlide = first;
            Selection = sel;
        }
    }

    /// <summary>Office's View (named apart from System.Windows.Forms.View, which the add-in's files also import).</summary>
    public partial class WindowView
    {
        private readonly DocumentWindow _w;
        internal WindowView(DocumentWindow w) { _w = w; }
        /// <summary>The slide in view (Office returns it as a plain object).</summary>
        public dynamic Slide => _w.Presentation != null && _w.Presentation.Slides.List.Contains(_w.CurrentSlide) ? _w.CurrentSlide : null;
        public void GotoSlide(int Index) { _w.CurrentSlide = _w.Presentation.Slides[Index]; _w.Select(); }
    }

    /// <summary>The window's selection. ShapeRange and TextRange throw as in Office when nothing of that kind is selected.</summary>
    public partial class Selection
    {
        private readonly DocumentWindow _w;
        internal readonly List<Shape> Shapes = new List<Shape>();
        internal readonly List<Slide> Slides = new List<Slide>();
        internal TextRange Text;
        internal Selection(DocumentWindow w) { _w = w; }

        static COMException Nothing() => Application.Fail("Nothing appropriate is currently selected.");

        public Application Application => _w.Application;
        public PpSelectionType Type { get; internal set; } = PpSelectionType.ppSelectionNone;
        public ShapeRange ShapeRange => Shapes.Count > 0 ? new ShapeRange(Shapes) : throw Nothing();
        public TextRange TextRange => Text ?? throw Nothing();
        public SlideRange SlideRange =>
            Slides.Count > 0 ? new SlideRange(Slides) : _w.View.Slide is Slide s ? new SlideRange(new[] { s }) : throw Nothing();
    }

    public partial class SlideShowWindow
    {
        public WindowView View { get; internal set; }
    }
}
