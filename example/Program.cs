// The host example: it does Office's part for the add-in suite on the stand-in in stubs/Office.
// It creates the stand-in application, loads a document from a small text file, starts the add-in
// as VSTO would, applies a selection, presses the ribbon controls named on the command line as
// Office does (getEnabled first, then onAction), and prints the document.
//
//   Example.exe excel FILE [--select Sheet1!A1:B2] [--behind-licence] [CONTROL_ID[:INDEX] ...]
//   Example.exe powerpoint FILE [--select 1:Shape,Shape] [--behind-licence] [CONTROL_ID[:INDEX] ...]
//   Example.exe word FILE [--select "text WORDS"] [--behind-licence] [CONTROL_ID ...]
//
// This file holds what all hosts share: the command line and the ribbon as Office drives it;
// ExcelHost.cs loads and prints a workbook, PowerPointHost.cs a presentation, WordHost.cs a document.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "excel" && args[0] != "powerpoint" && args[0] != "word"))
        {
            Console.Error.WriteLine("usage: Example.exe excel|powerpoint|word FILE [--select SELECTION] [--behind-licence] [CONTROL_ID[:INDEX] ...]");
            return 2;
        }
        string select = null;
        bool behindLicence = false;
        var controls = new System.Collections.Generic.List<string>();
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--select" && i + 1 < args.Length) select = args[++i];
            else if (args[i] == "--behind-licence") behindLicence = true;
            else controls.Add(args[i]);
        }
        return args[0] == "powerpoint" ? PowerPointHost.Run(args[1], select, controls, behindLicence)
             : args[0] == "word" ? WordHost.Run(args[1], select, controls, behindLicence)
             : ExcelHost.Run(args[1], select, controls, behindLicence);
    }

    // ---------- the ribbon, as Office drives it ----------
    private sealed class RibbonUI : IRibbonUI
    {
        public void Invalidate() { }
        public void InvalidateControl(string ControlID) { }
    }

    private sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; }
        public object Context => null;
        public string Tag => "";
    }

    internal sealed class Ribbon
    {
        public object Callbacks;
        public XDocument Xml;
    }

    /// <summary>Office asks the add-in for its ribbon, reads the XML and calls its onLoad.</summary>
    internal static Ribbon LoadRibbon(Microsoft.Office.Tools.AddInBase addIn, string ribbonId)
    {
        var callbacks = addIn.Ribbon;
        var xml = XDocument.Parse(callbacks.GetCustomUI(ribbonId));
        string onLoad = (string)xml.Root.Attribute("onLoad");
        if (onLoad != null) Call(callbacks, onLoad, new RibbonUI());
        return new Ribbon { Callbacks = callbacks, Xml = xml };
    }

    /// <summary>Presses a control: getEnabled decides, as in Office, unless --behind-licence; then onAction
    /// (a gallery's or a drop-down's item is given as ID:INDEX).</summary>
    internal static void Press(Ribbon ribbon, string spec, bool behindLicence)
    {
        string[] parts = spec.Split(':');
        string id = parts[0];
        var element = ribbon.Xml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id);
        if (element == null) { Console.WriteLine($"Ribbon: no control '{id}'."); return; }
        var control = new RibbonControl(id);
        string getEnabled = (string)element.Attribute("getEnabled");
        if (getEnabled != null)
        {
            if (behindLicence) Console.WriteLine($"Ribbon: {id}: --behind-licence, skipping getEnabled.");
            else if (!(bool)Call(ribbon.Callbacks, getEnabled, control)) { Console.WriteLine($"Ribbon: {id} is disabled (getEnabled: not licensed)."); return; }
        }
        Console.WriteLine($"Ribbon: pressing {id}.");
        string onAction = (string)element.Attribute("onAction");
        if (element.Name.LocalName == "gallery")
            Call(ribbon.Callbacks, onAction, control, id + "_item" + parts[1], int.Parse(parts[1]));
        else if (element.Name.LocalName == "dropDown")
            Call(ribbon.Callbacks, onAction, control, (string)element.Elements().ElementAt(int.Parse(parts[1])).Attribute("id"), int.Parse(parts[1]));
        else
            Call(ribbon.Callbacks, onAction, control);
    }

    /// <summary>Raises Startup as VSTO does and runs the message loop, as Office would, until the add-in's licence check
    /// (which goes on on this thread after each await) ends. Its windows are the user's; with --behind-licence the
    /// example answers them as a user without a subscription: the sign-in prompt with Cancel, "Login required" with OK.</summary>
    internal static void Start(Microsoft.Office.Tools.AddInBase addIn, Func<System.Threading.Tasks.Task> licenceCheck, bool behindLicence)
    {
        var said = new System.Collections.Generic.HashSet<string>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // the newest window only: one below it (e.g. under the update prompt) can't be clicked
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(o => o.Visible);
            string text = (string)f?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
            string button = f?.Text == "Sign In - CaldeTia" ? "Cancel" : text?.StartsWith("Login required") == true ? "OK" : null;
            if (button == null) return;
            string line = $"Licence: --behind-licence, answering \"{f.Text}: {text ?? f.Controls.OfType<Label>().First().Text}\" with {button}.";
            if (said.Add(line)) Console.WriteLine(line);
            f.BeginInvoke(new Action(() => Buttons(f).First(b => b.Text == button).PerformClick()));
        };
        if (behindLicence) timer.Start();
        addIn.RaiseStartup();
        for (var check = licenceCheck(); !check.IsCompleted; System.Threading.Thread.Sleep(20)) Application.DoEvents();
        timer.Dispose();
    }

    private static System.Collections.Generic.IEnumerable<Button> Buttons(Control root) =>
        root.Controls.OfType<Button>().Concat(root.Controls.Cast<Control>().SelectMany(Buttons));

    private static object Call(object target, string method, params object[] args)
    {
        try { return target.GetType().GetMethod(method).Invoke(target, args); }
        catch (TargetInvocationException e) { Console.WriteLine($"Ribbon: {method} threw {e.InnerException.GetType().Name}: {e.InnerException.Message}"); return null; }
    }

}
