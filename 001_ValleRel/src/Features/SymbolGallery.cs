using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;

namespace ValleRel.Features
{
    /// <summary>
    /// Symbol picker support.
    ///
    /// Insertion target: the current cell selection (Value2 of each area).
    /// For non-cell selections (shapes, charts), a message asks the user to
    /// select cells first.
    /// </summary>
    internal static class SymbolGallery
    {
        /// <summary>Symbol set offered by the picker.</summary>
        internal static readonly string[] Items = new[]
        {
            "✓", "✗", "–", "Δ", "Σ", "∞",
            "Ω", "≠", "°", "★", "₿",
            "Ξ", "▲", "▼", "±", "≈",
            "≤", "≥", "≃", "©", "™"
        };

        /// <summary>
        /// Insert the symbol at the given index into the selected cells.
        /// </summary>
        internal static void InsertByIndex(int selectedIndex)
        {
            // An out-of-range index is ignored without any message.
            if (selectedIndex < 0 || selectedIndex >= Items.Length) return;
            var app = Globals.ThisAddIn?.Application;
            if (app == null) return;
            try
            {
                // A shape or chart selection does not cast to Range and gets the prompt instead.
                var sel = app.Selection as Excel.Range;
                if (sel == null)
                {
                    MessageBox.Show("Select one or more cells first.",
                        "Insert Symbol", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string symbol = Items[selectedIndex];
                // The previous ScreenUpdating state is restored in finally, so it is not left off
                // if a write throws.
                bool prevScreenUpdating = app.ScreenUpdating;
                app.ScreenUpdating = false;
                try
                {
                    // Areas covers a multi-area selection; assigning Value2 to each area fills
                    // every cell in it with the symbol.
                    foreach (Excel.Range cell in sel.Areas)
                        cell.Value2 = symbol;
                }
                finally { app.ScreenUpdating = prevScreenUpdating; }
            }
            catch (Exception ex)
            {
                // A failure such as a protected sheet is shown to the user and not rethrown.
                MessageBox.Show($"Couldn't insert the symbol:\n{ex.Message}",
                    "Insert Symbol", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
