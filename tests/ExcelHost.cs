using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Does Office's part for a test: a stand-in Excel with one workbook, the add-in started on it.</summary>
    internal sealed class ExcelHost
    {
        // The add-in keeps settings.json under the application-data folder: a temporary one here.
        static ExcelHost()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "caldetia-tests-" + Guid.NewGuid().ToString("N")));
        }

        public readonly Excel.Application App = new Excel.Application();
        public readonly Excel.Workbook Book;
        public readonly ValleRel.ThisAddIn AddIn;
        public readonly TestRibbon Ribbon;
        public readonly System.Collections.Generic.List<string> StartWindows;

        public ExcelHost(params string[] cells)
        {
            Book = App.Workbooks.Add();
            foreach (string spec in cells)
            {
                // "A1=value" on the first sheet; a value starting with '=' is a formula
                int eq = spec.IndexOf('=');
                Sheet.Range[spec.Substring(0, eq)].Formula = spec.Substring(eq + 1);
            }
            AddIn = new ValleRel.ThisAddIn(App);
            Ribbon = new TestRibbon(AddIn, "Microsoft.Excel.Workbook");
            StartWindows = Start(AddIn);
            AddIn.LicenseCheck.Wait();
        }

        /// <summary>Raises Startup as a user without a subscription meets it: the licence check's sign-in prompt is
        /// answered with Cancel, its "Login required" box with OK; returns what the windows said.</summary>
        internal static System.Collections.Generic.List<string> Start(Microsoft.Office.Tools.AddInBase addIn)
        {
            using (var answers = new Dialogs(f => f.Text == "Sign In - CaldeTia" ? () => Dialogs.Click(f, "Cancel") : (Action)null,
                                             f => Dialogs.Describe(f).StartsWith("Sign In: Login required") ? Dialogs.Message("OK")(f) : null))
            {
                addIn.RaiseStartup();
                return answers.Seen;
            }
        }

        public void Press(string id) => Ribbon.Press(id);
        public object Callback(string id, string attribute) => Ribbon.Callback(id, attribute);

        public Excel.Worksheet Sheet => (Excel.Worksheet)Book.Worksheets[1];
        public Excel.Range this[string address] => Sheet.Range[address];
        public void Select(string address) => App.SetSelection(Sheet.Range[address]);
    }

    /// <summary>The add-in's ribbon as Office drives it: the XML from GetCustomUI, callbacks called by name.</summary>
    internal sealed class TestRibbon
    {
        private readonly IRibbonExtensibility _callbacks;
        private readonly XDocument _xml;

        public TestRibbon(Microsoft.Office.Tools.AddInBase addIn, string ribbonId)
        {
            _callbacks = addIn.Ribbon;
            _xml = XDocument.Parse(_callbacks.GetCustomUI(ribbonId));
        }

        /// <summary>What Office does when a ribbon control is clicked: its onAction callback, by name.</summary>
        public void Press(string id) => Callback(id, "onAction");

        /// <summary>Calls the control's callback named in the given attribute (a gallery's or a
        /// drop-down's onAction also takes the item's id and index).</summary>
        public object Callback(string id, string attribute, params object[] more)
        {
            var control = _xml.Descendants().Single(e => (string)e.Attribute("id") == id);
            string method = (string)control.Attribute(attribute);
            return _callbacks.GetType().GetMethod(method).Invoke(_callbacks, new object[] { new Control(id) }.Concat(more).ToArray());
        }

        private sealed class Control : IRibbonControl
        {
            public Control(string id) { Id = id; }
            public string Id { get; }
            public object Context => null;
            public string Tag => "";
        }
    }
}