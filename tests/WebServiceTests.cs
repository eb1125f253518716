using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Tests
{
    /// <summary>stubs/WebServices/server.py, the local replacement for the web services, on a free port of
    /// 127.0.0.1 (python3), killed at the end. updates: the folder it serves version.txt from, if not its own.</summary>
    public sealed class WebServer : IDisposable
    {
        public readonly string Url;
        private readonly Process _process;

        public WebServer() : this(null) { }

        internal WebServer(string updates)
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind
            // that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Walks up from the test binary's folder to the first one holding
            // stubs/WebServices/server.py. If there is none, GetDirectoryName reaches null at the
            // root and Path.Combine throws ArgumentNullException.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "WebServices", "server.py"))) dir = Path.GetDirectoryName(dir);
            // The script path and the updates folder are quoted so that paths with spaces stay one
            // argument each.
            string args = $"\"{Path.Combine(dir, "stubs", "WebServices", "server.py")}\" {port}" + (updates == null ? "" : $" --updates \"{updates}\"");
            _process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is read asynchronously and dropped. A redirected stream nobody reads
            // can fill its pipe and block the server.
            _process.ErrorDataReceived += (s, e) => { };   // its request log
            _process.BeginErrorReadLine();
            // Blocks until the server prints its first line, so the constructor returns only once
            // the server is listening. If the script dies first, ReadLine gives null and the
            // assertion fails.
            Assert.StartsWith("listening", _process.StandardOutput.ReadLine());
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>The PowerPoint jobs that call web services (icons, logos, the US map, the update check at
    /// startup) against the replacement server, and the licence check's sign-out. The add-in finds the server
    /// through its environment variables; recent icons and logos go to a folder of the test's own.</summary>
    public class WebServiceTests : IClassFixture<WebServer>, IDisposable
    {
        /// <summary>
        /// XDG_CONFIG_HOME points here, so the recent icons and logos land in a folder of the
        /// test's own.
        /// </summary>
        private static readonly string Config = Path.Combine(Path.GetTempPath(), "caldetia-webservice-tests");
        private const string UpdaterKey = @"Software\CaldeTia\Updater";
        private static readonly string[] Variables = { "CALDETIA_ICON_URL", "CALDETIA_LOGO_URL", "CALDETIA_MAP_URL", "CALDETIA_UPDATE_URL", "XDG_CONFIG_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// this test set any of them. CALDETIA_UPDATE_URL is captured too, because
        /// StartWithUpdatesFrom sets it.
        /// </summary>
        private readonly string[] _before = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        private readonly WebServer _server;

        /// <summary>
        /// The server is a class fixture and is shared by every test in the class; this constructor
        /// runs once per test.
        /// </summary>
        public WebServiceTests(WebServer server)
        {
            _server = server;
            Environment.SetEnvironmentVariable("CALDETIA_ICON_URL", server.Url + "/icons");
            Environment.SetEnvironmentVariable("CALDETIA_LOGO_URL", server.Url);
            Environment.SetEnvironmentVariable("CALDETIA_MAP_URL", server.Url);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _before[i]);
        }

        /// <summary>
        /// Depth first, with each control before its children.
        /// </summary>
        private static Control[] All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();

        /// <summary>
        /// Reads the message box's non-public text field. If the form has no such field, GetField
        /// gives null and the call throws.
        /// </summary>
        private static string Said(Form box) =>
            (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);

        /// <summary>
        /// Goes through the protected OnClick, because PictureBox has no PerformClick.
        /// </summary>
        private static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

        private static void Search(Form form, string term)
        {
            All(form).OfType<TextBox>().Single().Text = term;
            All(form).OfType<Button>().Single(b => b.Text == "Search").PerformClick();
        }

        /// <summary>A search window's first tile once its thumbnail has come; it is clicked.</summary>
        private static Bitmap PickFirst(Form form)
        {
            // Null until the first tile has its thumbnail, so the caller keeps waiting.
            var tile = All(form).OfType<PictureBox>().FirstOrDefault();
            if (tile?.Image == null) return null;
            // Copied before the click, so the test keeps the pixels whatever the click does to the
            // window.
            var thumb = new Bitmap(tile.Image);
            Click(tile);
            return thumb;
        }

        /// <summary>Closes a message box with its OK button and returns its text.</summary>
        private static string Close(Form box)
        {
            string text = Said(box);
            UserAnswers.Buttons(box).First().PerformClick();
            return text;
        }

        // ---------- icons ----------

        [Fact]
        public void Icons_FromTheRibbon_SearchesByKeyword_ShowsRenderedThumbnails_InsertsTheChosenSvgBesideTheSlide()
        {
            var pp = new PowerPointHost();
            var slide = pp.Slide();
            Bitmap thumb = null;
            bool searched = false;

            // The first sight of the window searches and later ones pick a tile. It ends once the
            // icon is on the slide.
            UserAnswers.While(() => pp.Press("btnIconLookup"), form =>
            {
                if (form?.Text == "Insert SVG Icon" && !searched) { Search(form, "favorite"); searched = true; }
                else if (form?.Text == "Insert SVG Icon") thumb = PickFirst(form);
                return slide.Shapes.Count == 1;
            });

            // The thumbnails are 200 x 200, so (100, 100) is the centre.
            Color centre = thumb.GetPixel(100, 100);                      // the heart, drawn by the server
            Assert.True(centre.R > 200 && centre.G < 90 && centre.A == 255, centre.ToString());
            var icon = slide.Shapes[1];
            Assert.Equal(MsoShapeType.msoPicture, icon.Type);
            Assert.Equal("Heart", icon.AlternativeText);
            // 15 points to the right of the slide's edge, off the slide.
            Assert.Equal((float)slide.Master.Width + 15, icon.Left);
            Assert.Equal(35f, icon.Width);
            Assert.Equal("heart", BrivaVio.Image.IconUtility.Recent.First().Id);
        }

        [Fact]
        public void Icons_ForAWordNoIconHas_SayNoneWereFound_AndInsertNothing()
        {
            var pp = new PowerPointHost();
            string said = null;

            UserAnswers.While(() => pp.Press("btnIconLookup"), form =>
            {
                // Searches only until the message box has come. After it is closed, the search
                // window is closed too, so that the wait can end on no window at all.
                if (form?.Text == "Insert SVG Icon" && said == null) Search(form, "zebra");
                else if (form?.GetType().Name == "MessageBoxForm") { said = Close(form); Application.OpenForms.OfType<BrivaVio.Image.IconSearchForm>().Single().Close(); }
                return said != null && form == null;
            });

            Assert.Equal("No free SVG icons found for that keyword.", said);
            Assert.Equal(0, pp.Slide().Shapes.Count);
        }

        // ---------- logos ----------

        [Fact]
        public void Logos_FromTheRibbon_FindTheWebPLogo_ThroughTheProxy_AndPlaceItTrimmedBesideTheSlide()
        {
            var pp = new PowerPointHost();
            var slide = pp.Slide();
            Bitmap thumb = null;
            bool searched = false;

            UserAnswers.While(() => pp.Press("btnLogoLookup"), form =>
            {
                if (form?.Text == "Insert Logo" && !searched) { Search(form, "health"); searched = true; }
                else if (form?.Text == "Insert Logo") thumb = PickFirst(form);
                return slide.Shapes.Count == 1;
            });

            // The thumbnail is the WebP decoded by SkiaSharp: it holds the logo's green.
            Assert.Contains(Enumerable.Range(0, 200 * 200).Select(i => thumb.GetPixel(i % 200, i / 200)),
                            c => c.A == 255 && c.G > 120 && c.R < 80 && c.B < 110);
            var logo = slide.Shapes[1];
            Assert.Equal(MsoShapeType.msoPicture, logo.Type);
            Assert.Equal("Contoso", logo.AlternativeText);
            Assert.Equal((float)slide.Master.Width + 15, logo.Left);
            // contoso.webp is 180 x 70 with transparent margins, wider above and below than at the sides:
            // trimmed, the picture is wider for its height than the file, and 40 x aspect^0.525 wide.
            float aspect = logo.Width / logo.Height;
            Assert.True(aspect > 180f / 70 + 0.3f, aspect.ToString());
            Assert.Equal(40 * Math.Pow(aspect, 0.525), logo.Width, 1);
        }

        [Fact]
        public void Logos_ForANameNoLogoHas_SayNoneWereFound()
        {
            var pp = new PowerPointHost();
            string said = null;

            UserAnswers.While(() => pp.Press("btnLogoLookup"), form =>
            {
                if (form?.Text == "Insert Logo" && said == null) Search(form, "acme");
                else if (form?.GetType().Name == "MessageBoxForm") { said = Close(form); Application.OpenForms.Cast<Form>().Single(f => f.Text == "Insert Logo").Close(); }
                return said != null && form == null;
            });

            Assert.Equal("No logos found.", said);
            Assert.Equal(0, pp.Slide().Shapes.Count);
        }

        // ---------- the US map ----------

        private static string MapOf(PowerPointHost pp, params string[] places)
        {
            string said = null;
            bool progress = false;
            UserAnswers.While(() => pp.Press("btnInsertMap"), form =>
            {
                // Once the progress window has been seen on any call, this stays true.
                progress |= form is BrivaVio.Map.MapProgressForm;
                if (form?.Text == "Enter Locations")
                {
                    var grid = All(form).OfType<DataGridView>().Single();
                    // Assumes the grid has a row ready for each place.
                    for (int i = 0; i < places.Length; i++) grid.Rows[i].Cells[0].Value = places[i];
                    All(form).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                }
                else if (form?.Text == "Map Creation Complete") said = Close(form);
                return said != null;
            });
            Assert.True(progress, "the progress window was not shown");
            return said;
        }

        [Fact]
        public void Map_FromTheRibbon_GeocodesThePlaces_PutsACopyOfTheSelectedMarkerOnEach_AndGroupsThemWithTheMap()
        {
            var pp = new PowerPointHost();
            var pin = pp.AddShape(860, 480, 12, 12);
            pp.Select(pin);

            // " austin, tx" has a leading space and lower case yet counts as found. It gets a
            // marker on Austin's spot (checked below), which is why 4 of 5 are found.
            string said = MapOf(pp, "Seattle, WA", "Austin, TX", "123 Main St, New York, NY 10001", " austin, tx", "Atlantis");

            Assert.StartsWith("Map created with 4 of 5 locations.", said);
            Assert.Contains("Not found (1): Atlantis", said);
            var group = pp.Slide().Shapes["US_Map_With_Coordinates"];
            var items = group.GroupItems.Cast<PowerPoint.Shape>().ToList();
            Assert.Equal(new[] { "US_Base_Map", "Marker_Seattle_WA_0", "Marker_Austin_TX_1", "Marker_123_Main_St_New_York_2", "Marker_austin_tx_3" },
                         items.Select(s => s.Name));
            var map = items[0];
            var (seattle, austin, newYork, again) = (items[1], items[2], items[3], items[4]);
            // Each marker keeps the pin's 12-point width and lies wholly inside the map.
            Assert.All(items.Skip(1), m => Assert.True(m.Width == 12 && m.Left > map.Left && m.Left + 12 < map.Left + map.Width && m.Top > map.Top && m.Top + 12 < map.Top + map.Height));
            Assert.True(seattle.Left < austin.Left && austin.Left < newYork.Left);   // west to east
            Assert.True(seattle.Top < newYork.Top && newYork.Top < austin.Top);      // north to south
            Assert.Equal((austin.Left, austin.Top), (again.Left, again.Top));
            Assert.Equal(pin.Fill.ForeColor.RGB, austin.Fill.ForeColor.RGB);
            // The pin itself is not moved; the markers are copies of it.
            Assert.Equal(860f, pin.Left);
        }

        [Fact]
        public void Map_OfPlacesTheGeocoderDoesNotKnow_ReportsThemNotFound_AndLeavesTheBareMap()
        {
            var pp = new PowerPointHost();

            string said = MapOf(pp, "Atlantis", "Springfield, ZZ");

            Assert.StartsWith("Map created with 0 of 2 locations.", said);
            Assert.Contains("Not found (2): Atlantis; Springfield, ZZ", said);
            Assert.Equal(new[] { "US_Base_Map" }, pp.Slide().Shapes.Cast<PowerPoint.Shape>().Select(s => s.Name));
        }

        // ---------- the update check at startup ----------

        private static string ThrottleExpiry()
        {
            // OpenSubKey gives null when the key is missing, hence the ?.
            using (var key = Registry.CurrentUser.OpenSubKey(UpdaterKey))
                return key?.GetValue("ThrottleExpiryUtc") as string;
        }

        private static void StartWithUpdatesFrom(string url, Func<Form, bool> answer)
        {
            // Deleted before, so no throttle left by an earlier run skips the check. Deleted after
            // too, so the next test starts without one.
            Registry.CurrentUser.DeleteSubKeyTree(UpdaterKey, throwOnMissingSubKey: false);
            Environment.SetEnvironmentVariable("CALDETIA_UPDATE_URL", url);
            // The update check runs as the host starts up.
            try { UserAnswers.While(() => new PowerPointHost(), answer); }
            finally { Registry.CurrentUser.DeleteSubKeyTree(UpdaterKey, throwOnMissingSubKey: false); }
        }

        [Fact]
        public void Update_OfANewerVersion_AsksFirst_ThenDownloadsAndChecksTheInstaller_AndTriesToStartIt()
        {
            string installer = Path.Combine(Path.GetTempPath(), "CaldeTiaSetup.exe");
            File.Delete(installer);
            string asked = null, outcome = null;

            StartWithUpdatesFrom(_server.Url + "/version.txt", form =>
            {
                if (form?.Text == "CaldeTia – Update available") { asked = Said(form); UserAnswers.Buttons(form).Single(b => b.Text == "Yes").PerformClick(); }
                else if (form?.Text == "CaldeTia – Update") outcome = Close(form);
                return outcome != null && ThrottleExpiry() != null;   // the check has ended: its key is not deleted under it
            });

            Assert.Contains("Current version: 1.0.0", asked);
            Assert.Contains("Available version: 1.1.0", asked);
            using (var sha = SHA256.Create())
                Assert.Equal("3ab832f4f0737a1ec4ebc325443a86f4dff5d7882e6b0ab6caf8db03a7aef4e2",
                             BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "").ToLowerInvariant());
            // Size and hash passed; Process.Start(runas) of a Windows installer is refused here, as Mono answers.
            Assert.StartsWith("Update failed:", outcome);
        }

        [Fact]
        public void Update_OfTheVersionAlreadyRunning_AsksNothing()
        {
            // Drops what follows a '+', so that "1.0.0+abc" gives "1.0.0".
            string current = typeof(CaldeTia.UpdateManager).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];
            string updates = Path.Combine(Path.GetTempPath(), "caldetia-same-version");
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(updates, "version.txt"), "{ \"Version\": \"" + current + "\" }");
            Form seen = null;

            // A second server of the test's own, serving a version.txt with the running version.
            // It is killed when the block ends.
            using (var same = new WebServer(updates))
                StartWithUpdatesFrom(same.Url + "/version.txt", form =>
                {
                    if (form?.Text.StartsWith("Sign In") != true) seen = seen ?? form;   // the licence check's windows are the host's
                    // Waits for a throttle expiry less than a minute ahead. This tells a finished
                    // check from a failed one, whose expiry is an hour away.
                    return ThrottleExpiry() is string s && DateTime.Parse(s).ToUniversalTime() < DateTime.UtcNow.AddMinutes(1);
                });

            Assert.Null(seen);   // no prompt; the next check may come at the next start (not an hour later, as after a failed one)
        }
    }
}
