using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ValleRel.Classes.Brand;
using ValleRel.Classes.Tables;

namespace ValleRel.Settings
{
    public class AllSettings
    {
        /// <summary>
        /// When a field is absent from the JSON, these initializers supply its default.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTime LastSavedUtc { get; set; } = DateTime.UtcNow;
        public bool AutoFontColorEnabled { get; set; }      // Replace text color in one step when font changes
        public bool AlignToBorder { get; set; } = true;     // Align all to border
        public bool DisableF1 { get; set; }                // Disable F1 forced help
        public string SharedLibraryBasePath { get; set; } = string.Empty;

        public BrandChartSettings BrandCharts { get; set; } = new BrandChartSettings();
        public TableFormatSettings TableFormat { get; set; } = new TableFormatSettings();
        public List<ShortcutBinding> Shortcuts { get; set; } = new List<ShortcutBinding>();
    }

    /// <summary>
    /// Mapping between the name of the one-click macro (Integrated data display/table formatting, etc.) registered in
    /// <see cref="AddInUtilities._shortcuts"/> and its OnKey key expression (e.g. "^+1", "^{F7}").
    /// Applied to the custom symbol (if there is no match, the code default value is used).
    /// </summary>
    public class ShortcutBinding
    {
        public string Method { get; set; }
        public string OnKey { get; set; }
    }

    internal static class SettingsManager
    {
        private const string FolderName = "CaldeTia";
        private const string JsonFileName = "settings.json";

        public static AllSettings Current { get; private set; } = new AllSettings();

        public static string AppDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);

        public static string JsonPath => Path.Combine(AppDataDir, JsonFileName);

        private static readonly object _lock = new object();

        /// <summary>Load from JSON (create/repair if the file does not exist)</summary>
        public static AllSettings Load()
        {
            lock (_lock)
            {
                EnsureDirectory();

                if (File.Exists(JsonPath))
                {
                    try
                    {
                        string json = File.ReadAllText(JsonPath, Encoding.UTF8);
                        // A file containing "null" deserializes to null, and a fresh default
                        // object is used instead.
                        var loaded = JsonConvert.DeserializeObject<AllSettings>(json) ?? new AllSettings();
                        // An explicit null in the JSON overrides the initializer, so each nested
                        // object is restored here.
                        if (loaded.BrandCharts == null) loaded.BrandCharts = new BrandChartSettings();
                        if (loaded.TableFormat == null) loaded.TableFormat = new TableFormatSettings();
                        if (loaded.Shortcuts == null) loaded.Shortcuts = new List<ShortcutBinding>();
                        Current = loaded;
                        return Current;
                    }
                    catch
                    {
                        // If the JSON is corrupted, back up the old file and create a new one
                        TryMoveBad(JsonPath);
                        Current = new AllSettings();
                        // Save is called while _lock is already held; this is fine because lock is
                        // reentrant on the same thread.
                        Save(Current);
                        return Current;
                    }
                }

                // First startup
                Current = new AllSettings();
                Save(Current);
                return Current;
            }
        }

        /// <summary>atomic save</summary>
        public static void Save(AllSettings settings)
        {
            lock (_lock)
            {
                EnsureDirectory();
                // The timestamp is set on the caller's object, so that object is changed as well
                // as saved.
                settings.LastSavedUtc = DateTime.UtcNow;

                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                string tmpPath = JsonPath + ".tmp";

                // Writing to a .tmp file first means a crash mid-write leaves the previous
                // settings.json intact.
                File.WriteAllText(tmpPath, json, Encoding.UTF8);

                // If the new JSON file already exists, perform atomic replacements using Replace.
                if (File.Exists(JsonPath))
                    File.Replace(tmpPath, JsonPath, null);
                else
                    File.Move(tmpPath, JsonPath);

                // Current is updated only after the file is in place; if any step throws, Current
                // keeps its old value.
                Current = settings;
            }
        }

        private static void EnsureDirectory()
        {
            if (!Directory.Exists(AppDataDir))
            {
                // If creation fails, the later write throws out of Save, so Load's first-start
                // path can throw as well.
                try { Directory.CreateDirectory(AppDataDir); } catch { /* Permission issue */ }
            }
        }

        private static void TryMoveBad(string path)
        {
            try
            {
                // Second resolution in the name; two corruptions in the same second collide, and
                // that move is then skipped.
                string bad = path + ".bad_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                File.Move(path, bad);
            }
            catch
            {
                // Ignore failures to back up corrupted files.
            }
        }
    }

    /// <summary>
    /// Switchers and shortcut overrides of VBA/macro features that are applied immediately at Excel startup (automatic load of settings.json, immediate reflection).
    /// Called from ThisAddIn.ThisAddIn_Startup → called again from TaskPanePanel.OnLoad
    /// (in case Startup runs before the macro is initialized).
    /// </summary>
    public static class SettingsRuntime
    {
        /// <summary>
        /// Reads settings.json and applies each item to the macro. The macro state is initialized by the add-in.
        /// Startup handler is the only one to call it.
        /// </summary>
        public static void InitializeOnAddInStartup()
        {
            // Load runs outside the try blocks, so a settings I/O failure reaches the caller.
            AllSettings s = SettingsManager.Load();
            try
            {
                // The flag is set before OnKey is called, so it reflects the setting even if the
                // OnKey call fails.
                AddInUtilities.F1_IsActive = !s.DisableF1;
                ApplyF1Setting(s.DisableF1);
            }
            catch { /* Proceed despite an error in the macro library. */ }

            ApplyShortcuts(s);

            // Refresh Worksheet_Change (auto alignment) subscriptions after applying the AlignToBorder flag
            try { Globals.ThisAddIn?.UpdateSheetChangeHandler(); } catch { }
        }

        /// <summary>
        /// Applies the saved shortcut keys onto <see cref="AddInUtilities._shortcuts"/> and binds them again;
        /// called at startup and by the settings dialog after it saves.
        /// </summary>
        internal static void ApplyShortcuts(AllSettings s)
        {
            // Re-register one-click shortcuts with the symbol from [Menu] Settings → [Keyboard shortcuts].
            // First explicitly unregister with the defaults in AddInUtilities._shortcuts, then apply the symbol.
            // This forming step ensures that the defaults don't remain.
            try
            {
                AddInUtilities utils = new AddInUtilities();
                // The old bindings are unregistered before _shortcuts is rewritten; otherwise the
                // default keys would stay active.
                utils.UnregisterShortcuts();
                if (s.Shortcuts != null && s.Shortcuts.Count > 0)
                {
                    var tuples = AddInUtilities._shortcuts;
                    // Duplicate Method names (case-insensitive) make ToDictionary throw; the catch
                    // then leaves the defaults in place.
                    var custom = s.Shortcuts
                        .Where(b => !string.IsNullOrWhiteSpace(b.Method))
                        .ToDictionary(b => b.Method, b => NormalizeOnKey(b.OnKey ?? ""),
                                      StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < tuples.Length; i++)
                    {
                        string method = tuples[i].Item2;
                        // Methods with no saved binding keep their default key. A blank OnKey
                        // becomes "" and is stored as the key.
                        if (custom.TryGetValue(method, out string key))
                            tuples[i] = (key, method);
                    }
                    // The array is changed in place and assigned back; the change lasts for the
                    // rest of the session.
                    AddInUtilities._shortcuts = tuples;
                }
                utils.RegisterShortcuts();
            }
            catch { /* If an error occurs with the macro library, the default value will be kept. */ }
        }

        /// <summary>
        /// Switch F1 forced help disabling on or off (immediate reflection).
        /// With the flag ON, OnKey("{F1}","") is called to prohibit it; with the flag OFF,
        /// OnKey("{F1}") restores the default behaviour of the key.
        /// </summary>
        internal static void ApplyF1Setting(bool disableF1)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn?.Application;
                // With no Excel application, the call silently does nothing.
                if (app == null) return;

                if (disableF1)
                {
                    // OnKey("{F1}", "") ->Disables the execution of F1 (the left side of help)
                    app.OnKey("{F1}", "");
                }
                else
                {
                    // Calling OnKey without a procedure restores the default F1 behaviour.
                    app.OnKey("{F1}", Type.Missing);
                }
            }
            catch { /* Without a reference to the Excel application. */ }
        }

        /// <summary>
        /// Normalize key expression strings for OnKey (the Microsoft.Office.Interop version being used can miss the ctrl+shift special case) →
        /// Reflect Uppercase Case-sensitive Shift specifications in conversion. For empty input, "" is returned ("Default value is used" criterion).
        /// </summary>
        internal static string NormalizeOnKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";

            bool ctrl  = s.IndexOf('^') >= 0;
            // An uppercase letter counts as Shift even without '+': "^A" becomes "^+A".
            bool shift = s.IndexOf('+') >= 0
                || (s.IndexOf('{') < 0 && s.Any(ch => char.IsLetter(ch) && char.IsUpper(ch)));
            bool alt   = s.IndexOf('%') >= 0;

            // Every modifier character is removed, including a literal + or % meant as the key
            // itself.
            string rest = s.Replace("^", "").Replace("+", "").Replace("%", "");

            string keyName;
            if (rest.StartsWith("{") && rest.EndsWith("}"))
            {
                // Named key -> Uppercase body ({F1} etc.)
                keyName = "{" + rest.Substring(1, rest.Length - 2).ToUpperInvariant() + "}";
            }
            else if (rest.Length == 1 && char.IsLetter(rest[0]))
            {
                // Single letter: Cases can be missed as Excel's OnKey regardless of how you interpret the prefix.
                // ^+A / +A and ^a are the same (shift is not decisive) -> Separated by a single flag: shift(large)/shift off(small).
                // (The macro enum also uses shift(large)+ctrl/ctrl.)
                keyName = shift ? rest.ToUpperInvariant() : rest.ToLowerInvariant();
            }
            else
            {
                // Numbers, symbols, and multi-character sequences: all uppercase.
                keyName = rest.ToUpperInvariant();
            }

            var sb = new StringBuilder();
            // Modifiers are always emitted in the order ^, +, % whatever the input order: "%^x"
            // becomes "^%x".
            if (ctrl)  sb.Append('^');
            if (shift) sb.Append('+');
            if (alt)   sb.Append('%');
            sb.Append(keyName);

            return sb.ToString();
        }
    }
}
