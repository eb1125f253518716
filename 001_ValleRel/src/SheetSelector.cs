/*
 * Lets the user pick a worksheet of a running Excel instance in a modal dialog and, on OK, makes
 * that worksheet visible and active. The form gets the application when it is built, and its
 * chosen name is read back after it closes. A null application or a failed lookup is shown in a
 * message box instead of being thrown.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel
{
    internal static class SheetSelector
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void Show(Excel.Application app)
        {
            // With no application, the error is shown and no dialog is created.
            if (app == null)
            {
                MessageBox.Show("Excel application not available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (SheetSelectForm dlg = new SheetSelectForm(app))
            {
                DialogResult res = dlg.ShowDialog();
                // Restore Excel cursor after dialog
                try { app.Cursor = Excel.XlMousePointer.xlDefault; } catch { }

                // Cancel or closing the dialog leaves the active sheet unchanged.
                if (res == DialogResult.OK)
                {
                    string sheetName = dlg.SelectedSheetName;
                    if (!string.IsNullOrEmpty(sheetName) && app.Worksheets != null)
                    {
                        try
                        {
                            // A name that is not in the collection makes the indexer throw, which
                            // ends in the catch below.
                            Excel.Worksheet ws = app.Worksheets[sheetName] as Excel.Worksheet;
                            if (ws != null)
                            {
                                // Hidden or very hidden sheets are made visible first so that
                                // Activate can succeed.
                                if (ws.Visible != Excel.XlSheetVisibility.xlSheetVisible)
                                {
                                    ws.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                                }
                                ws.Activate();
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Could not activate sheet: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }
    }
}
