using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using ValleRel;
using ValleRel.Settings;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    public class ExcelSettingsTests
    {
        /// <summary>A shape at left 100 on a sheet whose used range starts in column A, selected.</summary>
        private static Excel.Shape SelectedShape(ExcelHost xl)
        {
            Excel.Shape box = xl.Sheet.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 100, 20, 50, 30);
            box.Select();
            return box;
        }

        [Fact]
        public void SettingsDialog_SavesTheSettings_AppliesThemAtOnce_AndAgainAfterARestart()
        {
            // Under Mono the ApplicationData folder is $XDG_CONFIG_HOME (else ~/.config): point it
            // at a temporary folder so the real profile is never touched.
            string configHome = Path.Combine(Path.GetTempPath(), "caldetia-settings-" + Guid.NewGuid().ToString("N"));
            string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var defaults = ((string OnKey, string ActionMethod)[])AddInUtilities._shortcuts.Clone();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            try
            {
                Assert.StartsWith(configHome, SettingsManager.JsonPath);
                var xl = new ExcelHost("A1=1");
                const string method = nameof(AddInUtilities.RunSumLine);

                // The user ticks "Disable F1" and the automatic font colour, unticks align-to-border,
                // gives RunSumLine the key Ctrl+Alt+Q and DeleteBlankRows Ctrl+F5, and presses Save.
                using (new Dialogs(Dialogs.On<SettingsForm>(form =>
                {
                    ((CheckBox)form.Controls.Find("chkDisableF1", true)[0]).Checked = true;
                    ((CheckBox)form.Controls.Find("chkAutoFontColor", true)[0]).Checked = true;
                    ((CheckBox)form.Controls.Find("chkAlignToBorder", true)[0]).Checked = false;
                    var grid = (DataGridView)form.Controls.Find("gridShortcuts", true)[0];
                    grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Method"].Value == method)
                        .Cells["OnKey"].Value = "^%q";
                    grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Method"].Value == nameof(AddInUtilities.DeleteBlankRows))
                        .Cells["OnKey"].Value = "^{F5}";
                    ((Button)form.Controls.Find("btnSave", true)[0]).PerformClick();
                })))
                {
                    xl.Press("btnSettings");
                }

                var saved = JsonConvert.DeserializeObject<AllSettings>(File.ReadAllText(SettingsManager.JsonPath));
                Assert.True(saved.DisableF1 && saved.AutoFontColorEnabled && !saved.AlignToBorder);
                Assert.Contains(saved.Shortcuts, b => b.Method == method && b.OnKey == "^%q");

                // At once: F1 does nothing, the new key is in force, an edited cell takes its colour,
                // and a shape aligns on its own edge (no half line weight).
                Assert.Equal("", xl.App.KeyBindings["{F1}"]);
                Assert.Contains(("^%q", method), AddInUtilities._shortcuts);
                // A named key keeps its combination: the capital F adds no Shift.
                Assert.Contains(("^{F5}", nameof(AddInUtilities.DeleteBlankRows)), AddInUtilities._shortcuts);
                xl["B1"].Value2 = 5;
                Assert.Equal(ColorTranslator.ToOle(Color.Blue), (int)xl["B1"].Font.Color);
                Excel.Shape box = SelectedShape(xl);
                xl.Press("btnAlignLeft");
                Assert.Equal(0f, box.Left);
                // Without a licence the new key is not bound, nor is any other macro key.
                Assert.False(Licensing.IsActive);
                Assert.DoesNotContain(xl.App.KeyBindings.Values, v => v.Contains("RunAddinMethod"));

                // A restart: a new Excel and add-in read settings.json again (the keys start from the code's defaults).
                xl.AddIn.RaiseShutdown();
                AddInUtilities._shortcuts = ((string OnKey, string ActionMethod)[])defaults.Clone();
                var again = new ExcelHost("A1=1");
                Assert.Equal("", again.App.KeyBindings["{F1}"]);
                Assert.Contains(("^%q", method), AddInUtilities._shortcuts);
                again["B1"].Value2 = 5;
                Assert.Equal(ColorTranslator.ToOle(Color.Blue), (int)again["B1"].Font.Color);
                box = SelectedShape(again);
                again.Press("btnAlignLeft");
                Assert.Equal(0f, box.Left);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
                SettingsManager.Load();
                AddInUtilities._shortcuts = defaults;
                AddInUtilities.F1_IsActive = true;
                try { Directory.Delete(configHome, true); } catch { }
            }
        }

        [Fact]
        public void AlignToBorder_ByDefault_PutsTheOutlineNotTheShapeOnThePageEdge()
        {
            var xl = new ExcelHost("A1=1");
            Excel.Shape box = SelectedShape(xl);
            xl.Press("btnAlignLeft");
            Assert.Equal(box.Line.Weight / 2, box.Left);
        }

        [Fact]
        public void SettingsDialog_WithAColourThatDoesNotParse_StaysOpenAndSavesNothing()
        {
            var xl = new ExcelHost("A1=1");
            DateTime before = SettingsManager.Current.LastSavedUtc;
            var dialogs = new Dialogs(
                Dialogs.On<SettingsForm>(form =>
                {
                    ((TextBox)form.Controls.Find("txtSeriesColors", true)[0]).Text = "#12345G";
                    ((Button)form.Controls.Find("btnSave", true)[0]).PerformClick();
                }),
                Dialogs.Message("OK"),
                Dialogs.On<SettingsForm>(form => ((Button)form.Controls.Find("btnCancel", true)[0]).PerformClick()));
            using (dialogs) xl.Press("btnSettings");

            Assert.Contains("Settings: Not a colour: #12345G (use hex such as #1F3864).", dialogs.Seen);
            Assert.Equal(before, SettingsManager.Current.LastSavedUtc);
        }
    }
}
