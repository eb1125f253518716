using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrivaVio;
using Microsoft.Office.Core;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Tests
{
    /// <summary>The PowerPoint library: LibraryForm from the ribbon's Decks, Slides and Objects buttons, and Update
    /// Library Links. The Documents folder (under Mono: HOME, read once per process) is the test process's temporary
    /// one (tests/Tests.csproj); each test starts with an empty PowerPoint library there, and with its own shared
    /// folder recorded as the shared library but not there until the test makes it.</summary>
    public class PowerPointLibraryTests : IDisposable
    {
        /// <summary>
        /// The tag names are upper case, as PowerPoint stores them. A tag added in mixed case is
        /// read back through these names.
        /// </summary>
        private const string IdTag = "PRAGMATICS_LINKEDLIBRARY_ID", GroupTag = "PRAGMATICS_LINKEDLIBRARY_GROUPREF";
        /// <summary>
        /// Personal resolves to the test process's temporary Documents folder.
        /// </summary>
        private static readonly string LibraryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CaldeTia_Library", "PPT");
        private readonly string _shared = Path.Combine(Dialogs.TempFolder(), "Team share");

        public PowerPointLibraryTests()
        {
            // This guard ensures that the recursive delete below can only remove a folder under
            // the temp path. The trim drops GetTempPath's trailing separator.
            Assert.StartsWith(Path.GetTempPath().TrimEnd('/'), LibraryFolder);
            if (Directory.Exists(LibraryFolder)) Directory.Delete(LibraryFolder, true);
            // Recorded as the folder dialog's OK records it; a recorded folder that doesn't exist counts as none.
            typeof(LibraryForm).Assembly.GetType("BrivaVio.SharedLibrarySettings").GetMethod("SetSharedBasePath").Invoke(null, new object[] { _shared });
        }

        public void Dispose()
        {
            if (Directory.Exists(LibraryFolder)) Directory.Delete(LibraryFolder, true);
            // This deletes the whole temporary folder that holds the share, not just the share.
            Directory.Delete(Path.GetDirectoryName(_shared), true);
        }

        private static string Folder(string kind) => Path.Combine(LibraryFolder, kind);

        /// <summary>The asset files of a library folder, as name and ID from "Name_ID.pptx".</summary>
        private static List<(string name, string id)> Assets(string folder) =>
            Directory.GetFiles(folder, "*.pptx").Select(f => Regex.Match(Path.GetFileNameWithoutExtension(f), "^(.*)_([0-9a-f]{32})$"))
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value)).OrderBy(a => a.Item1).ToList();

        private static string Text(PowerPoint.Shape s) => s.TextFrame.TextRange.Text;
        private static IEnumerable<string> Texts(PowerPoint.Slide slide) => slide.Shapes.Cast<PowerPoint.Shape>().Select(Text);

        private static PowerPoint.Shape Box(PowerPoint.Slide slide, float left, float top, string text)
        {
            var s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, 200, 50);
            s.TextFrame.TextRange.Text = text;
            return s;
        }

        // The user's part in the library window (Dialogs answers the name prompts and message boxes).
        private static Func<Form, Action> OnLibrary(Action<LibraryForm> act) => Dialogs.On(act);
        private static Func<Form, Action> Click(string button) => Dialogs.On<LibraryForm>(f => Dialogs.Click(f, button));
        private static Func<Form, Action> Close() => Dialogs.On<LibraryForm>(f => f.Close());
        private static ListBox List(LibraryForm f) => Dialogs.All<ListBox>(f).Single();
        private static void Choose(LibraryForm f, string asset) => List(f).SelectedIndex = List(f).FindStringExact(asset);
        private static CheckBox Shared(LibraryForm f) => Dialogs.All<CheckBox>(f).Single(c => c.Text == "Shared Library");

        // ---------------------------------------------------------------- the jobs, from the ribbon

        [Fact]
        public void SlideLibrary_SavesOnlyTheSlideInViewOfTwoChosenAndInsertsItAfterTheCurrentSlideTaggedWithItsId()
        {
            // Each Box is a 200 × 50 rectangle.
            var pp = new PowerPointHost(slides: 3);
            Box(pp.Slide(2), 60, 120, "Revenue up 12%");
            pp.Slide(2).Tags.Add("Section", "Results");
            Box(pp.Slide(3), 60, 120, "Outlook");
            // Selecting slides 2 and 3 leaves slide 2 in view, and only that slide is saved.
            pp.Presentation.Slides.Range(new object[] { 2, 3 }).Select();   // slide 2 in view

            // New asks for a name and confirms. Insert confirms too. Then the window is closed.
            using (new Dialogs(Click("New"), Dialogs.Input("Results"), Dialogs.Message("OK"), Click("Insert"), Dialogs.Message("OK"), Close()))
                pp.Press("btnSlideLibrary");

            var asset = Assets(Folder("Slides")).Single();
            Assert.Equal("Results", asset.name);
            // A PNG preview is saved beside the deck under the same name and ID.
            Assert.True(File.Exists(Path.Combine(Folder("Slides"), $"Results_{asset.id}.png")));
            Assert.Equal(4, pp.Presentation.Slides.Count);
            // The slide is inserted after the current slide 2, so the old slide 3 moves to 4.
            Assert.Equal(new[] { "Revenue up 12%" }, Texts(pp.Slide(3)));
            Assert.Equal(asset.id, pp.Slide(3).Tags[IdTag]);
            // The slide's own tags travel with it alongside the ID tag.
            Assert.Equal("Results", pp.Slide(3).Tags["Section"]);
            Assert.Equal(new[] { "Outlook" }, Texts(pp.Slide(4)));
        }

        [Fact]
        public void ObjectLibrary_SavesTheSelectedShapesAndPastesThemOnTheSlideInViewWithTheirGroupReference()
        {
            var pp = new PowerPointHost(slides: 2);
            var revenue = Box(pp.Slide(1), 60, 120, "Revenue");
            var kpi = Box(pp.Slide(1), 420, 120, "KPI");
            Box(pp.Slide(1), 60, 300, "Not chosen");
            // The fill colour is set so that formatting can be checked after the paste.
            kpi.Fill.ForeColor.RGB = 0x47AD70;
            pp.Select(revenue, kpi);
            using (new Dialogs(Click("New"), Dialogs.Input("KPI pair"), Dialogs.Message("OK"), Close()))
                pp.Press("btnObjectLibrary");

            pp.App.ActiveWindow.View.GotoSlide(2);
            using (new Dialogs(OnLibrary(f => { Choose(f, "KPI pair"); Dialogs.Click(f, "Insert"); }), Dialogs.Message("OK"), Close()))
                pp.Press("btnObjectLibrary");

            string id = Assets(Folder("Objects")).Single().id;
            var pasted = pp.Slide(2).Shapes.Cast<PowerPoint.Shape>().ToList();
            Assert.Equal(new[] { "Revenue", "KPI" }, pasted.Select(Text));
            // Pasted shapes keep their saved positions.
            Assert.Equal(new[] { 60f, 420f }, pasted.Select(s => s.Left));
            Assert.Equal(0x47AD70, pasted[1].Fill.ForeColor.RGB);
            // Every shape of a multi-shape asset carries the asset ID as its group reference.
            Assert.All(pasted, s => Assert.Equal(id, s.Tags[GroupTag]));
            // Inserting on slide 2 leaves slide 1's three shapes as they were.
            Assert.Equal(3, pp.Slide(1).Shapes.Count);
        }

        [Fact]
        public void DeckLibrary_SavesTheWholePresentationAndOpensTheSavedDeck()
        {
            var pp = new PowerPointHost(slides: 2);
            Box(pp.Slide(1), 40, 40, "Quarterly review");
            Box(pp.Slide(2), 40, 40, "Outlook");

            using (new Dialogs(Click("New"), Dialogs.Input("Board deck"), Dialogs.Message("OK"), OnLibrary(f => { Dialogs.Click(f, "Open"); f.Close(); })))
                pp.Press("btnDeckLibrary");

            Assert.Equal("Board deck", Assets(Folder("Decks")).Single().name);
            // Open adds the saved copy as a second presentation.
            Assert.Equal(2, pp.App.Presentations.Count);
            var opened = pp.App.ActivePresentation;
            Assert.StartsWith("Board deck_", opened.Name);
            Assert.Equal(new[] { "Quarterly review", "Outlook" }, opened.Slides.Cast<PowerPoint.Slide>().SelectMany(Texts));
        }

        [Theory]
        [InlineData(false, "Slides updated: 1\nObjects updated: 1", new[] { "Own text", "Logo v2" }, "Agenda v2")]
        [InlineData(true, "Slides updated: 0\nObjects updated: 0", new[] { "Logo v1", "Own text" }, "Agenda v1")]   // library files that do not open
        public void UpdateLibraryLinks_ReplacesLinkedObjectsAndSlidesByTheirLibraryFilesAndSaysHowMany(bool unreadable, string counts, string[] slide1, string slide2)
        {
            var pp = new PowerPointHost(slides: 3);
            // The library as it is now: an object and a slide that changed since they were inserted.
            var lib = pp.App.Presentations.Add(MsoTriState.msoFalse);
            // The same scratch presentation is saved twice: first with the logo slide, then with
            // only the agenda slide.
            Box(lib.Slides.AddSlide(1, null), 500, 20, "Logo v2");
            Directory.CreateDirectory(Folder("Objects"));
            lib.SaveAs(Path.Combine(Folder("Objects"), "Logo_11111111111111111111111111111111.pptx"));
            lib.Slides[1].Delete();
            Box(lib.Slides.AddSlide(1, null), 40, 40, "Agenda v2");
            Directory.CreateDirectory(Folder("Slides"));
            lib.SaveAs(Path.Combine(Folder("Slides"), "Agenda_22222222222222222222222222222222.pptx"));
            lib.Close();
            // When unreadable, every library file is overwritten with text that does not open as a
            // deck.
            if (unreadable)
                foreach (string file in Directory.GetFiles(Folder("Objects")).Concat(Directory.GetFiles(Folder("Slides"))))
                    File.WriteAllText(file, "not a deck");

            // The key is written in mixed case yet matched by the upper-case name; see IdTag.
            Box(pp.Slide(1), 500, 20, "Logo v1").Tags.Add("Pragmatics_LinkedLibrary_ID", "11111111111111111111111111111111");
            Box(pp.Slide(1), 40, 40, "Own text");
            pp.Slide(2).Tags.Add("Pragmatics_LinkedLibrary_ID", "22222222222222222222222222222222");
            Box(pp.Slide(2), 40, 40, "Agenda v1");
            pp.Slide(3).Tags.Add("Pragmatics_LinkedLibrary_ID", "33333333333333333333333333333333"); // no such asset
            Box(pp.Slide(3), 40, 40, "Closing");

            var dialogs = new Dialogs(Dialogs.Message("OK"));
            using (dialogs) pp.Press("btnUpdateLibraryLinks");

            Assert.Equal(new[] { "Update Links: Update complete.\n" + counts }, dialogs.Seen);
            // A replaced object is put back at the end, so "Logo v2" follows "Own text".
            Assert.Equal(slide1, Texts(pp.Slide(1)));
            Assert.Equal(new[] { slide2 }, Texts(pp.Slide(2)));
            // The replaced slide keeps its ID tag.
            Assert.Equal("22222222222222222222222222222222", pp.Slide(2).Tags[IdTag]);
            Assert.Equal(new[] { "Closing" }, Texts(pp.Slide(3)));
        }

        // ---------------------------------------------------------------- the rules they rest on

        [Fact]
        public void Search_ListsMatchingNamesIgnoringCase_AndWithNothingListedInsertIsOffAndInsertsNothing()
        {
            var pp = new PowerPointHost(slides: 1);
            Box(pp.Slide(1), 40, 40, "Agenda");
            var listed = new List<string>();
            bool insertOn = true;

            // Both News save the same slide in view, under two names.
            using (new Dialogs(Click("New"), Dialogs.Input("Agenda"), Dialogs.Message("OK"),
                               Click("New"), Dialogs.Input("Team photo"), Dialogs.Message("OK"),
                               OnLibrary(f =>
                               {
                                   // Filtering is a case-ignoring substring match.
                                   Dialogs.All<TextBox>(f).Single().Text = "AGEN";
                                   listed.AddRange(List(f).Items.Cast<object>().Select(i => i.ToString()));
                                   Dialogs.All<TextBox>(f).Single().Text = "budget";
                                   Button insert = Dialogs.All<Button>(f).Single(b => b.Text == "Insert");
                                   insertOn = insert.Enabled;
                                   // PerformClick does nothing on a disabled button, so the slide
                                   // count shows that nothing was inserted.
                                   insert.PerformClick();
                                   f.Close();
                               })))
                pp.Press("btnSlideLibrary");

            Assert.Equal(new[] { "Agenda" }, listed);
            Assert.False(insertOn);
            Assert.Equal(1, pp.Presentation.Slides.Count);
        }

        [Fact]
        public void NewAsset_WithANameAlreadyListedIsRefusedAndNothingIsSaved()
        {
            var pp = new PowerPointHost(slides: 1);
            pp.Select(Box(pp.Slide(1), 40, 40, "Logo"));

            // The second name differs only in case and is still refused.
            var dialogs = new Dialogs(Click("New"), Dialogs.Input("Logo"), Dialogs.Message("OK"),
                                      Click("New"), Dialogs.Input("logo"), Dialogs.Message("OK"), Close());
            using (dialogs) pp.Press("btnObjectLibrary");

            Assert.Contains("Error: An asset with this name already exists. Choose another name.", dialogs.Seen);
            Assert.Single(Assets(Folder("Objects")));
        }

        [Fact]
        public void ObjectAsset_OfOneShapeCarriesTheIdItself()
        {
            var pp = new PowerPointHost(slides: 1);
            pp.Select(Box(pp.Slide(1), 40, 40, "Logo"));

            using (new Dialogs(Click("New"), Dialogs.Input("Logo"), Dialogs.Message("OK"), Click("Insert"), Dialogs.Message("OK"), Close()))
                pp.Press("btnObjectLibrary");

            // Insert pastes onto the same slide, after the original shape.
            var pasted = pp.Slide(1).Shapes[2];
            Assert.Equal(Assets(Folder("Objects")).Single().id, pasted.Tags[IdTag]);
            // A missing tag reads as an empty string, so a single shape carries no group
            // reference.
            Assert.Equal("", pasted.Tags[GroupTag]);
        }

        [Fact]
        public void RenameKeepsTheIdInTheFileName_DeleteRemovesTheDeckAndItsPreview()
        {
            var pp = new PowerPointHost(slides: 1);
            using (new Dialogs(Click("New"), Dialogs.Input("Draft"), Dialogs.Message("OK"), Click("New"), Dialogs.Input("Old"), Dialogs.Message("OK"), Close()))
                pp.Press("btnDeckLibrary");
            string id = Assets(Folder("Decks")).Single(a => a.name == "Draft").id;

            using (new Dialogs(OnLibrary(f => { Choose(f, "Draft"); Dialogs.Click(f, "Rename"); }), Dialogs.Input("Final"), Dialogs.Message("OK"),
                               OnLibrary(f => { Choose(f, "Old"); Dialogs.Click(f, "Delete"); }), Dialogs.Message("Yes"), Dialogs.Message("OK"), Close()))
                pp.Press("btnDeckLibrary");

            Assert.Equal(new[] { ("Final", id) }, Assets(Folder("Decks")));
            // The two files are Final's deck and its preview. Old's deck and preview are both
            // gone.
            Assert.Equal(2, Directory.GetFiles(Folder("Decks")).Length);
        }

        [Fact]
        public void SharedLibrary_ListsAndSavesInTheRecordedSharedFolder_AndUnticksWhenNoFolderIsChosen()
        {
            var pp = new PowerPointHost(slides: 1);
            // The last answer, `f => () => Click(f, "Cancel")`, answers whatever form comes next,
            // here the folder dialog.
            bool ticked = true;
            // No shared folder yet: the folder dialog comes, the user cancels it, and the box unticks.
            using (new Dialogs(OnLibrary(f => Shared(f).Checked = true), f => () => Dialogs.Click(f, "Cancel"),
                               OnLibrary(f => { ticked = Shared(f).Checked; f.Close(); })))
                pp.Press("btnSlideLibrary");

            // The recorded shared folder is there: ticking lists its assets, and New saves there.
            string slides = Path.Combine(_shared, "PPT", "Slides");
            // Assets go under PPT/Slides in the shared folder, as they do in the local library.
            Directory.CreateDirectory(slides);
            pp.App.Presentations.Add(MsoTriState.msoFalse).SaveAs(Path.Combine(slides, "Brand cover_44444444444444444444444444444444.pptx"));
            var listed = new List<string>();
            using (new Dialogs(OnLibrary(f => { Shared(f).Checked = true; listed.AddRange(List(f).Items.Cast<object>().Select(i => i.ToString())); Dialogs.Click(f, "New"); }),
                               Dialogs.Input("Team agenda"), Dialogs.Message("OK"), Close()))
                pp.Press("btnSlideLibrary");

            Assert.False(ticked);
            Assert.Equal(new[] { "Brand cover" }, listed);
            Assert.Equal(new[] { "Brand cover", "Team agenda" }, Assets(slides).Select(a => a.name));
            // GetFiles throws if the folder is missing, so this also expects the local Slides
            // folder to exist while staying empty.
            Assert.Empty(Directory.GetFiles(Folder("Slides")));
        }

        [Fact]
        public void UpdateLibraryLinks_WithNoPresentationOpenSaysSo()
        {
            var pp = new PowerPointHost(slides: 1);
            // Closing the only presentation leaves none active.
            pp.Presentation.Close();

            var dialogs = new Dialogs(Dialogs.Message("OK"));
            using (dialogs) pp.Press("btnUpdateLibraryLinks");

            Assert.Equal(new[] { "Update Links: No active presentation to update links in." }, dialogs.Seen);
        }
    }
}
