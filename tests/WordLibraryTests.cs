using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>The Word library (LibraryUtility.OpenLibrary and UpdateLinks from the ribbon). The Documents
    /// folder is the test process's temporary HOME (tests/Tests.csproj); each test starts with an empty
    /// Word library there and no shared folder set.</summary>
    public class WordLibraryTests
    {
        private static string Local(string tab)
        {
            string word = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CaldeTia_Library", "Word");
            return Path.Combine(word, tab);
        }

        private static void EmptyLibrary()
        {
            // The library folder is deleted recursively below, so this first checks that Documents
            // lies under the temporary folder. GetTempPath ends in a separator, which is trimmed
            // for the comparison.
            Assert.StartsWith(Path.GetTempPath().TrimEnd('/'), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            string word = Path.GetDirectoryName(Local("Pages"));
            if (Directory.Exists(word)) Directory.Delete(word, true);
            // Without this setting, the library uses the local folder under Documents.
            string setting = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaldeTia", "SharedLibraryPath.txt");
            if (File.Exists(setting)) File.Delete(setting);
        }

        /// <summary>Runs each step on the topmost modal window, one per timer tick, and records each message
        /// box as "caption: text". A window beyond the steps is closed and fails the test.</summary>
        private sealed class Steps : IDisposable
        {
            private readonly Timer _timer = new Timer { Interval = 100 };
            private readonly Queue<Action<Form>> _steps;
            public readonly List<string> Messages = new List<string>();
            private bool _busy;
            private string _failure;
            private Action<Form> _retry;
            private int _tries;

            public Steps(params Action<Form>[] steps)
            {
                _steps = new Queue<Action<Form>>(steps);
                _timer.Tick += (s, e) =>
                {
                    // The topmost window is the last visible modal form opened.
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    // While a step is queued and not yet run, later ticks do nothing. This keeps
                    // one step from running twice on the same window.
                    if (form == null || _busy) return;
                    if (form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(form) is string text)
                        Messages.Add(form.Text + ": " + text);
                    // A window with no step left is closed so the test cannot hang on it; Dispose
                    // then fails the test.
                    if (_retry == null && _steps.Count == 0) { _failure = "unexpected window " + form.Text; form.Close(); return; }
                    var step = _retry ?? _steps.Dequeue();
                    _retry = null;
                    _busy = true;
                    // Queued rather than run in the tick, because a step may open another modal
                    // window whose loop must serve the next ticks.
                    form.BeginInvoke((Action)(() =>
                    {
                        _busy = false;
                        try { step(form); _tries = 0; }
                        // the window the step is for may still be opening: again on a later tick, for 2 s
                        catch (Exception) when (++_tries < 20) { _retry = step; }
                        catch (Exception ex) { _failure = ex.Message; form.Close(); }
                    }));
                };
                _timer.Start();
            }

            public void Dispose()
            {
                _timer.Dispose();
                // These run after Press has returned, when every window has been closed.
                Assert.True(_failure == null, _failure);
                Assert.True(_steps.Count == 0 && _retry == null, _steps.Count + " steps not run");
            }
        }

        private static Action<Form> Click(string text) => f => WordDialogs.All<Button>(f).First(b => b.Text == text).PerformClick();
        private static Action<Form> Type(string text) => f => { WordDialogs.All<TextBox>(f).Single().Text = text; Click("OK")(f); };
        private static ListBox List(Form f) => WordDialogs.All<ListBox>(f).Single();
        private static string[] Names(Form f) => List(f).Items.Cast<object>().Select(o => o.ToString()).ToArray();
        private static Action<Form> Choose(string name, string button) => f =>
        {
            // A name not in the list gives -1, which clears the selection.
            List(f).SelectedIndex = Array.IndexOf(Names(f), name);
            Click(button)(f);
        };
        /// <summary>
        /// No button here: the list must filter as the text changes.
        /// </summary>
        private static Action<Form> Search(string term, params string[] expected) => f =>
        {
            WordDialogs.All<TextBox>(f).Single().Text = term;
            Assert.Equal(expected, Names(f));
        };

        [Fact]
        public void PageLibrary_SavesTheSelection_Searches_Renames_Inserts_Deletes_AndSwitchesToTheSharedFolder()
        {
            EmptyLibrary();
            string shared = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldetia-wordlib-" + Guid.NewGuid().ToString("N"))).FullName;
            var word = new WordHost("Intro paragraph", "Terms apply", "End");
            word.Find("Intro paragraph").Select();
            Steps steps;
            // Insert with nothing chosen only brings a message box, which OK closes.
            using (steps = new Steps(
                Click("Insert"), Click("OK"),                                  // nothing chosen
                Click("New"), Type("Intro"), Click("OK"),
                f => { word.Find("Terms apply").Select(); Click("New")(f); }, Type("Terms"), Click("OK"),
                Search("TER", "Terms"),
                Choose("Terms", "Rename"), Type("Legal terms"),
                Search("", "Intro", "Legal terms"),
                f => { word.Find("End", caret: true).Select(); Choose("Legal terms", "Insert")(f); }, Click("OK"),
                Choose("Intro", "Delete"), Click("Yes"),
                f => Assert.Equal(new[] { "Legal terms" }, Names(f)),
                Click("Shared Folder"), Type(shared),
                f => { Assert.Empty(Names(f)); f.Close(); }))
                word.Press("btnPageLibrary");

            // Confirmation boxes are left out; only the library's own messages are compared.
            Assert.Equal(new[]
            {
                "Library: Choose an asset to insert first.",
                "Library: Page 'Intro' saved successfully.",
                "Library: Page 'Terms' saved successfully.",
                "Library: Page 'Legal terms' inserted.",
            }, steps.Messages.Where(m => !m.StartsWith("Confirm")));
            // "Terms apply" appears twice because the renamed page was inserted at the start of
            // "End".
            Assert.Equal("Intro paragraph\rTerms apply\rTerms apply\rEnd\r", word.Doc.Content.Text);
            string file = Directory.GetFiles(Local("Pages")).Single();
            StringAssert(Path.GetFileName(file), "Legal terms_");
            // The file is named "<name>_<ID>...". Split('_')[1] holds only while the name has no
            // underscore, as "Legal terms" has none. That ID must be in the document's one custom
            // XML part.
            Assert.Contains("<LibraryMetadata><ID>" + Path.GetFileNameWithoutExtension(file).Split('_')[1] + "</ID>",
                word.Doc.CustomXMLParts.Cast<Microsoft.Office.Core.CustomXMLPart>().Single().XML);
            // Switching to the shared folder creates Word/Pages under it.
            Assert.True(Directory.Exists(Path.Combine(shared, "Word", "Pages")));
        }

        /// <summary>The object library saves the selection: from the start to the table's last cell, which
        /// selects the table's rows whole, so all but the last paragraph's text.</summary>
        [Theory]
        [InlineData("btnDocumentLibrary", "")]
        [InlineData("btnObjectLibrary", "Book early")]
        public void Library_NewKeepsTheFormattingTablesAndContentControls_WhichInsertPutsIntoAnotherDocument(string button, string notSelected)
        {
            EmptyLibrary();
            var word = new WordHost("Travel policy", "Book early");
            word.Find("Travel policy").Font.Bold = 1;
            var table = word.Doc.Tables.Add(word.Find("Book", caret: true), 2, 2);
            table.Cell(2, 1).Range.Text = "Hotel";
            word.Doc.ContentControls.Add(Word.WdContentControlType.wdContentControlText, word.Find("policy")).Title = "What";
            // Ending at the last cell selects the whole table rows, which is why the object
            // library leaves out "Book early".
            word.Doc.Range(0, table.Cell(2, 2).Range.End).Select();
            Word.Document other = null;
            using (new Steps(
                Click("New"), Type("Travel Policy"), Click("OK"),
                f => { other = word.App.Documents.Add(); Choose("Travel Policy", "Insert")(f); }, Click("OK"),
                f => f.Close()))
                word.Press(button);

            string text = word.Doc.Content.Text;
            // The text without the unselected last paragraph's words, then the new document's own
            // empty paragraph. With "Book early", that is "...\r" + "\r".
            Assert.Equal(text.Remove(text.Length - 1 - notSelected.Length, notSelected.Length) + "\r", other.Content.Text);
            // The first 13 characters are "Travel policy", which was made bold.
            Assert.Equal(1, other.Range(0, 13).Font.Bold);
            // Word ends each cell's text with "\r\a".
            Assert.Equal("Hotel\r\a", other.Tables.Cast<Word.Table>().Single().Cell(2, 1).Range.Text);
            Assert.Equal("What:policy", string.Join(",", other.ContentControls.Cast<Word.ContentControl>().Select(c => c.Title + ":" + c.Range.Text)));
        }

        private static void StringAssert(string actual, string prefix) => Assert.StartsWith(prefix, actual);

        [Fact]
        public void UpdateLibraryLinks_CountsTheInsertedLibraryContent_AfterTheAssetIsRenamed()
        {
            EmptyLibrary();
            var word = new WordHost("Dear client,", "Regards");
            using (new Steps(
                Click("New"), Type("Letter"), Click("OK"),
                f => { word.Find("Regards", caret: true).Select(); Choose("Letter", "Insert")(f); }, Click("OK"),
                Choose("Letter", "Rename"), Type("Client letter"),
                Choose("Client letter", "Insert"), Click("OK"),
                f => f.Close()))
                word.Press("btnDocumentLibrary");

            var dialogs = new WordDialogs("OK");
            using (dialogs)
                word.Press("btnUpdateLibraryLinks");
            // Both insertions are counted, including the one made before the asset was renamed.
            Assert.Equal("Update Links: Update complete.\nItems updated: 2", dialogs.Seen.Single());
            Assert.Equal("Dear client,\rDear client,\rRegards\rDear client,\rRegards\rRegards\r", word.Doc.Content.Text);
        }
    }
}
