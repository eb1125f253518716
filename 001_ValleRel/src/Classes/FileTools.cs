/*
 * Implements Excel add-in commands on the active workbook: saving a new numbered version,
 * exporting the active sheet to PDF, opening its folder, copying its path and hiding page breaks.
 * Each public command reads the active workbook itself and reports results through message boxes;
 * VersionUp, SavePDF and HidePageBreaks turn any exception into an error dialog instead of letting
 * it escape. A workbook whose FullName or Path starts with "http" is treated as a cloud document:
 * it is saved by URL and skips every local file move and shortcut step. For a local workbook,
 * VersionUp saves the new file first and then moves the superseded file, and any same-named PDF,
 * into a folder picked by FindArchiveFolder. VersionUp and SavePDF also write a shortcut into the
 * user's Recent folder through AddToRecentFiles.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ValleRel;

using Excel = Microsoft.Office.Interop.Excel;

namespace ValleRel.Classes
{
    public static class FileTools
    {
        // --------- Helpers ----------
        private static bool IsCloudDoc(Excel.Workbook wb)
        {
            // A null workbook yields empty strings, so the result is false rather than an
            // exception; the test is only an "http" prefix, which also covers "https".
            var full = wb?.FullName ?? "";
            var path = wb?.Path ?? "";
            return full.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        private static string TempPdfPathFor(string fileBaseName)
        {
            // Each run of characters other than word characters, hyphen, dot or space becomes one
            // underscore, e.g. "Q1/Q2: plan" becomes "Q1_Q2_ plan"; a null name falls back to
            // "Workbook".
            var safe = Regex.Replace(fileBaseName ?? "Workbook", @"[^\w\-. ]+", "_");
            // The same base name always maps to the same temp path.
            return Path.Combine(Path.GetTempPath(), safe + ".pdf");
        }

        private static void OpenWithShell(string pathOrUrl)
        {
            // UseShellExecute lets Windows pick the default handler for the file type or URL; any
            // failure is swallowed so it never interrupts the calling command.
            try { Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true }); }
            catch { /* ignore if no default handler */ }
        }

        // --------- VersionUp ----------
        public static void VersionUp(Excel.Application app)
        {
            try
            {
                var wb = app.ActiveWorkbook;
                if (wb == null) return;

                // Path is empty for a workbook that has never been saved, so there is no folder to
                // version into.
                if (string.IsNullOrEmpty(wb.Path))
                {
                    MessageBox.Show("This workbook has not been saved yet. Please save it before creating a new version.",
                                    "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var oldPath = wb.FullName;                 // may be http for cloud
                var dir = wb.Path;                         // may be http for cloud, local path otherwise
                var fileName = wb.Name;
                var fileNameNoExt = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                var isCloud = IsCloudDoc(wb);

                // The version suffix must end the name and follow a space or underscore:
                // "Budget_v3" matches with group 1 = "3", while "Budget v3 final" does not and is
                // treated as unversioned.
                var match = Regex.Match(fileNameNoExt, @"[ _]v(\d+)$", RegexOptions.IgnoreCase);

                if (!match.Success)
                {
                    var result = MessageBox.Show(
                        $"The file \"{fileName}\" is not versioned.\n\n" +
                        $"Add versioning?\n\nThis will create '{fileNameNoExt} _v1{ext}' and save current as '{fileNameNoExt} _v2{ext}'.",
                        "Add Versioning?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (result == DialogResult.No) return;

                    // The separator is a space plus "_v", so "Budget.xlsx" gives "Budget _v1.xlsx"
                    // and "Budget _v2.xlsx"; the regex later matches the "_v2" part of these
                    // names.
                    var v1Filename = fileNameNoExt + " _v1" + ext;
                    var v2Filename = fileNameNoExt + " _v2" + ext;

                    // SaveCopyAs writes the _v1 copy while the open workbook keeps its name, then
                    // SaveAs renames the open workbook to _v2; the original unversioned file is
                    // left where it was.
                    if (isCloud)
                    {
                        // Copy as _v1, then Save As _v2
                        wb.SaveCopyAs(dir.TrimEnd('/') + "/" + v1Filename);
                        // For cloud workbooks the file name is joined to the workbook's folder URL,
                        // and no existence check is made beforehand.
                        wb.SaveAs(dir.TrimEnd('/') + "/" + v2Filename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                  Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing);
                        MessageBox.Show($"Versioning added.\nNew version: \"{v2Filename}\"",
                                        "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // Local: save new as _v2 in same folder then move original into Archive/Old if present (else base dir)
                        var newPath = Path.Combine(dir, v2Filename);
                        // Null means no immediate subfolder qualified, which is what triggers the
                        // offer to create one.
                        var archive = FindArchiveFolder(dir);

                        if (archive == null)
                        {
                            // offer to create an Archive folder
                            var create = MessageBox.Show("No 'Archive' or 'Old' folder found. Create an 'Archive' folder to store the _v1 file?",
                                                         "Create Archive Folder?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (create == DialogResult.Yes)
                            {
                                archive = Path.Combine(dir, "Archive");
                                Directory.CreateDirectory(archive);
                            }
                        }

                        // If the user declined to create a folder, the _v1 file is placed beside
                        // the new version in the same directory.
                        var original_dest = archive != null ? Path.Combine(archive, v1Filename) : Path.Combine(dir, v1Filename);

                        // Both targets are checked before anything is saved, so a clash stops the
                        // command with no file written or moved.
                        if (File.Exists(original_dest) || File.Exists(newPath))
                        {
                            MessageBox.Show(
                                $"Cannot add versioning because '{Path.GetFileName(original_dest)}' or '{Path.GetFileName(newPath)}' already exists.",
                                "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // The ninth argument is AddToMru = true, so Excel adds the new file to its
                        // own recent list; after SaveAs the open workbook is the new file, not the
                        // one at oldPath.
                        wb.SaveAs(newPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                  Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing);

                        if (!string.IsNullOrEmpty(oldPath) && File.Exists(oldPath))
                        {
                            // The original is renamed as it moves, e.g. "Budget.xlsx" ends up as
                            // "Archive\Budget _v1.xlsx".
                            File.Move(oldPath, original_dest);

                            // Move matching PDF if present (same base name with .pdf)
                            MoveCorrespondingPdfToArchive(oldPath, archive);
                        }

                        // Fix Recent Files entry to new name (local only)
                        AddToRecentFiles(newPath, v2Filename.Replace(ext, ""));

                        MessageBox.Show($"Versioning added.\nNew version: \"{v2Filename}\"\nOriginal moved to: \"{original_dest}\"",
                                        "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // The group holds only digits, but a digit run too long for int makes Parse
                    // throw, which the outer handler reports.
                    var currentVersion = int.Parse(match.Groups[1].Value);
                    var newVersion = currentVersion + 1;
                    // match.Index is where the separator starts, so the separator is dropped and
                    // "_v" always used: "Budget v3" becomes "Budget_v4", "Budget _v3" becomes
                    // "Budget _v4", and "Budget_v09" becomes "Budget_v10".
                    var originalBase = fileNameNoExt.Substring(0, match.Index);
                    var newBase = $"{originalBase}_v{newVersion}";
                    var newFilename = newBase + ext;

                    // For cloud workbooks no archive step runs; the previous version stays beside
                    // the new one.
                    if (isCloud)
                    {
                        wb.SaveAs(dir.TrimEnd('/') + "/" + newFilename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                  Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing);
                        MessageBox.Show($"Saved new version: \"{newFilename}\"",
                                        "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        var newPath = Path.Combine(dir, newFilename);

                        // Save new as the incremented version
                        wb.SaveAs(newPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                  Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing);

                        // Move older file into Archive/Old if such a folder exists under dir
                        var archive = FindArchiveFolder(dir);
                        // Unlike the unversioned branch, no archive folder is offered here, so
                        // without one the old version simply stays in dir.
                        if (archive != null && !string.IsNullOrEmpty(oldPath) && File.Exists(oldPath))
                        {
                            // The archived file keeps its own versioned name, e.g.
                            // "Budget_v3.xlsx".
                            var archived_dest = Path.Combine(archive, Path.GetFileName(oldPath));
                            File.Move(oldPath, archived_dest);
                            // Move matching PDF too if there is one
                            MoveCorrespondingPdfToArchive(oldPath, archive);
                        }

                        // Fix Recent Files entry to new name
                        AddToRecentFiles(newPath, newBase);

                        MessageBox.Show($"Save complete: \"{newFilename}\"",
                                        "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem saving a new version.\r\n" + ex.Message, "VersionUp Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --------- SavePDF ----------
        public static void SavePDF(Excel.Application app)
        {
            try
            {
                var wb = app.ActiveWorkbook;
                if (wb == null) return;

                // Without a saved path there is no base name or folder to place the PDF beside.
                if (string.IsNullOrEmpty(wb.Path))
                {
                    MessageBox.Show("This workbook has not been saved yet. Please save it before exporting to PDF.",
                                    "Save PDF Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var isCloud = IsCloudDoc(wb);
                var fileNameNoExt = Path.GetFileNameWithoutExtension(wb.Name);

                string outPath;
                // Cloud workbooks have no local folder to write into, so the PDF goes to the temp
                // folder under a sanitized name.
                if (isCloud)
                {
                    // Cloud: export to the local temp folder
                    outPath = TempPdfPathFor(fileNameNoExt);
                }
                else
                {
                    // Local: put PDF beside workbook and prompt overwrite/rename
                    var dir = wb.Path;
                    outPath = Path.Combine(dir, fileNameNoExt + ".pdf");
                    if (File.Exists(outPath))
                    {
                        var overwrite = MessageBox.Show("File already exists.\r\nYes = overwrite, No = rename, Cancel = abort",
                                                        "Save PDF", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (overwrite == DialogResult.Cancel) return;
                        // No starts the rename prompt below; Yes falls through and exports over
                        // the existing file.
                        if (overwrite == DialogResult.No)
                        {
                            string newName;
                            do
                            {
                                newName = Microsoft.VisualBasic.Interaction.InputBox("Enter new PDF name (no extension):", "Save PDF", fileNameNoExt);
                                // InputBox returns an empty string on Cancel, which aborts the
                                // export; whitespace-only names or names with invalid file-name
                                // characters repeat the prompt.
                                if (string.IsNullOrEmpty(newName)) return;
                            } while (string.IsNullOrWhiteSpace(newName) || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0);

                            outPath = Path.Combine(dir, newName + ".pdf");
                            // Updated so the Recent shortcut below is named after the PDF actually
                            // written.
                            fileNameNoExt = newName;
                        }
                    }
                }

                // Export the active sheet as PDF
                dynamic ws = wb.ActiveSheet;
                // Only the active sheet is exported, not the whole workbook; IgnorePrintAreas
                // false means a defined print area limits what is exported. The call is late-bound
                // through dynamic, so it is resolved at run time.
                ws.ExportAsFixedFormat(
                    Type: Excel.XlFixedFormatType.xlTypePDF,
                    Filename: outPath,
                    Quality: Excel.XlFixedFormatQuality.xlQualityStandard,
                    IncludeDocProperties: true,
                    IgnorePrintAreas: false,
                    OpenAfterPublish: false
                );

                MessageBox.Show("PDF saved to:\r\n" + outPath, "Save PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Update Recent Files only for local
                if (!isCloud) AddToRecentFiles(outPath, fileNameNoExt);

                // The confirmation dialog is modal, so the PDF opens in its default viewer only
                // after it is dismissed.
                OpenWithShell(outPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem saving PDF:\r\n" + ex.Message, "Save PDF Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --------- Utilities ----------
        public static void OpenContainingFolder()
        {
            // Reads the add-in's global Application rather than taking one as a parameter as the
            // other commands do.
            var wb = Globals.ThisAddIn.Application.ActiveWorkbook;
            if (wb == null || string.IsNullOrEmpty(wb.Path))
            {
                MessageBox.Show("Save the workbook first.");
                return;
            }

            var full = wb.FullName;
            var path = wb.Path;

            // A local path whose file is missing on disk is not opened and falls through to the
            // last branch.
            if (!full.StartsWith("http", StringComparison.OrdinalIgnoreCase) && File.Exists(full))
            {
                // Local file → select in Explorer
                Process.Start("explorer.exe", $"/select,\"{full}\"");
            }
            else if (full.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Cloud: open parent folder URL if we have it, else open the file URL
                if (!string.IsNullOrEmpty(path) && path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    OpenWithShell(path);
                else
                    OpenWithShell(full);
            }
            else
            {
                MessageBox.Show("File path not recognized as local or web URL.");
            }
        }

        public static void CopyFilePathToClipboard()
        {
            var wb = Globals.ThisAddIn.Application.ActiveWorkbook;
            if (wb == null || string.IsNullOrEmpty(wb.Path))
            {
                MessageBox.Show("Save the workbook first.");
                return;
            }
            // The full name is copied as-is, so for a cloud workbook the clipboard gets the URL.
            var full = wb.FullName; // may be http path for cloud
            Clipboard.SetText(full);
            MessageBox.Show("Copied:\n" + full, "Path Copied");
        }

        public static void HidePageBreaks(Excel.Application app)
        {
            try
            {
                var wb = app.ActiveWorkbook;
                if (wb == null) { MessageBox.Show("No workbook is active."); return; }

                // DisplayPageBreaks is set sheet by sheet; only members of Worksheets are touched,
                // so chart sheets are not included.
                foreach (Excel.Worksheet ws in wb.Worksheets)
                    ws.DisplayPageBreaks = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("HidePageBreaks error:\n" + ex.Message, "HidePageBreaks",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --------- File Move Helpers (local only) ----------
        private static void MoveCorrespondingPdfToArchive(string oldXlsxFullPath, string archiveFolderPath)
        {
            try
            {
                // An empty or null folder means there is nowhere to archive, so the PDF is left
                // beside the workbook.
                if (string.IsNullOrEmpty(archiveFolderPath)) return;
                var pdfPath = Path.ChangeExtension(oldXlsxFullPath, ".pdf");
                if (!File.Exists(pdfPath)) return;

                var dest = Path.Combine(archiveFolderPath, Path.GetFileName(pdfPath));
                // If a PDF with that name is already archived, the source PDF is left where it is
                // instead of overwriting.
                if (!File.Exists(dest)) File.Move(pdfPath, dest);
            }
            catch (Exception) { /* non-fatal */ }
        }

        private static string FindArchiveFolder(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath)) return null;

            // Only immediate subfolders are checked and the first match in the order returned
            // wins. Matching is a case-insensitive suffix test, so "Archive", "Old" and "Project
            // Archive" qualify, and so does any name ending in those letters, such as "Gold".
            var dirs = Directory.GetDirectories(directoryPath);
            return dirs.FirstOrDefault(d => {
                var name = Path.GetFileName(d);
                return name != null && (name.EndsWith("archive", StringComparison.OrdinalIgnoreCase) ||
                                        name.EndsWith("old", StringComparison.OrdinalIgnoreCase));
            });
        }

        // --------- Recent Files (WScript.Shell) ----------
        private static void AddToRecentFiles(string filePath, string fileNameNoExt)
        {
            // Only attempt for local files (a .lnk can't point to http path)
            try
            {
                if (filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;

                // The shortcut is named from the caller's base name, e.g. "Budget _v2.lnk",
                // regardless of the target's extension.
                var shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Recent),
                    fileNameNoExt + ".lnk");

                // WScript.Shell is created late-bound from its ProgID, and both COM objects are
                // released explicitly once the shortcut is saved.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = filePath;
                shortcut.Save();

                Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shell);
            }
            catch (Exception)
            {
                // Non-fatal
            }
        }
    }
}
