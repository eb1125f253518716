/*
 * Implements PowerPoint add-in commands that act on the active presentation: saving a new "_vN"
 * version, exporting a PDF, opening the containing folder, copying the path, and rewriting the
 * Quick Access Toolbar file. A presentation counts as a cloud document when its FullName or Path
 * starts with "http". Cloud documents are saved by joining a file name to the folder URL, and
 * their PDFs go to the temp folder. Local flows share FindArchiveFolder,
 * MoveCorrespondingPdfToArchive and AddToRecentFiles. The only shared state is the read-only
 * DesiredQatCommands array. Most commands catch exceptions and show them in a message box, but
 * SetDefaultQuickAccessToolbar does not.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using System.Diagnostics;
using System.Text.RegularExpressions; // For versioning logic
using System.Xml.Linq; // For QAT
using BrivaVio.Utilities; // For Utility.IsValidFileName
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BrivaVio.File
{
    using File = System.IO.File;

    /// <summary>
    /// Holds no per-call state. VersionUp and SavePDF receive the application object, while
    /// OpenContainingFolder and CopyFilePathToClipboard fetch it through Globals.ThisAddIn.
    /// </summary>
    public static class FileUtility
    {
        // -------------------------------------------------------------------
        //  Utility helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// True if the presentation resides on OneDrive / SharePoint / web.
        /// </summary>
        private static bool IsCloudDoc(Presentation p)
        {
            // A null presentation or a null property becomes an empty string, so the StartsWith
            // tests return false and the document is treated as local. The "http" prefix also
            // matches "https" URLs.
            var full = p?.FullName ?? "";
            var path = p?.Path     ?? "";
            return full.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Builds a temp-folder path: %TEMP%\MyBase.pdf.</summary>
        private static string TempPdfPathFor(string fileBaseName)
        {
            // Each run of characters that are not word characters, hyphens, dots or spaces becomes
            // one underscore. For example, "Q3:Plan/Final" becomes "Q3_Plan_Final.pdf" in the temp
            // folder.
            var safe = Regex.Replace(fileBaseName, @"[^\w\-. ]+", "_");
            return Path.Combine(Path.GetTempPath(), safe + ".pdf");
        }

        /// <summary>
        /// Opens the given path/URL in the default browser or handler.
        /// </summary>
        private static void OpenWithShell(string pathOrUrl)
        {
            // Launch failures are swallowed, so the user sees nothing if no handler opens the
            // target.
            try
            {
                // UseShellExecute lets the operating system choose the handler, such as the
                // browser for a URL or the PDF viewer for a .pdf file.
                Process.Start(new ProcessStartInfo(pathOrUrl)
                {
                    UseShellExecute = true
                });
            }
            catch { /* ignore */ }
        }

        // ------------------------------------------------------------------
        //  Version Up
        // ------------------------------------------------------------------
        public static void VersionUp(PowerPoint.Application app)
        {
            // Has two branches. An unversioned file becomes "_v1" (the old content) and "_v2" (the
            // open document). A versioned file is saved under the next number. Local flows can
            // move the previous file and its PDF into an archive folder.
            try
            {
                var pres = app.ActivePresentation;
                if (pres == null)
                {
                    MessageBox.Show("No active presentation.", "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // FullName is read before any SaveAs because SaveAs retargets the presentation to
                // the new file. The later moves of the original file rely on this old path.
                string fullPath = pres.FullName;
                string folder   = pres.Path;
                string fileName = pres.Name;
                // For the name "Deck _v3.pptx", baseNoExt is "Deck _v3" and ext is ".pptx".
                string baseNoExt = Path.GetFileNameWithoutExtension(fileName);
                string ext       = Path.GetExtension(fileName);

                // For cloud documents the file name is joined to the document's folder URL for
                // SaveAs and SaveCopyAs, and no archive, move or recent-files step runs.
                bool isCloud = IsCloudDoc(pres);

                // Does file already have _vN?
                var match = Regex.Match(baseNoExt, @"[ _]v(\d+)$", RegexOptions.IgnoreCase);
                // The suffix must be a space or underscore, then "v" and digits, at the very end
                // of the name. "Deck_v3" and "Deck v3" match, but "Deckv3" and "Deck_v3 final" do
                // not.
                if (!match.Success)
                {
                    // Prompt to add versioning
                    var res = MessageBox.Show(
                        $"The file \"{fileName}\" is not versioned.\n\n" +
                        $"Add versioning?\n\nThis will create '{baseNoExt} _v1{ext}' and save current as '{baseNoExt} _v2{ext}'.",
                        "Add Versioning?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // The dialog offers only Yes and No, so every answer other than No continues.
                    if (res == DialogResult.No) return; // user chose No

                    // A space goes before "_v", so "Deck.pptx" yields "Deck _v1.pptx" and "Deck
                    // _v2.pptx".
                    string newV1FileName = baseNoExt + " _v1" + ext;
                    string newV2FileName = baseNoExt + " _v2" + ext;

                    // The cloud path runs no existence check and does not archive anything.
                    if (isCloud)
                    {
                        // SaveCopyAs writes the current content as _v1 without retargeting the
                        // open document. SaveAs then makes _v2 the open file, and the original
                        // cloud file keeps its old name. This order matters, because reversing it
                        // would write _v1 from the already retargeted document.
                        pres.SaveCopyAs(folder.TrimEnd('/') + "/" + newV1FileName, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                        pres.SaveAs(folder.TrimEnd('/') + "/" + newV2FileName, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                        MessageBox.Show(
                            "Versioning added.\n" +
                            $"New version: \"{newV2FileName}\"",
                            "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Local file flow
                    string newV2FullPath = Path.Combine(folder, newV2FileName);
                    // Looks for the first subfolder whose name ends in "archive" or "old".
                    string archiveFolder = FindArchiveFolder(folder);   // may be null

                    if (archiveFolder == null)
                    {
                        // If the user answers No, the _v1 file is placed beside the original in
                        // the same folder.
                        var ask = MessageBox.Show(
                            "No 'Archive' or 'Old' folder found. Create an 'Archive' folder to store the _v1 file?",
                            "Create Archive Folder?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (ask == DialogResult.Yes)
                        {
                            // The folder is created only on Yes. CreateDirectory does nothing if
                            // the folder already exists.
                            archiveFolder = Path.Combine(folder, "Archive");
                            Directory.CreateDirectory(archiveFolder);
                        }
                    }

                    // The archive folder wins when there is one; otherwise _v1 goes into the
                    // document's own folder.
                    string newV1FullPath = archiveFolder != null
                        ? Path.Combine(archiveFolder, newV1FileName)
                        : Path.Combine(folder, newV1FileName);

                    // Both targets are checked before anything is written, so a conflict leaves
                    // every file untouched.
                    if (File.Exists(newV1FullPath) || File.Exists(newV2FullPath))
                    {
                        MessageBox.Show(
                            $"Cannot add versioning because a target file already exists:\n\n" +
                            $"- {Path.GetFileName(newV1FullPath)} or\n- {Path.GetFileName(newV2FullPath)}\n\n" +
                            "Remove/rename conflicting files and try again.",
                            "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Returns before the SaveAs, so the presentation stays open under its
                        // original name.
                        return;
                    }

                    // 1) Save new _v2 BEFORE touching the _v1 original
                    pres.SaveAs(newV2FullPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);

                    // 2) Move / rename original to _v1
                    if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
                    {
                        // This step runs after _v2 is saved, so the content already exists under
                        // the new name when the original is renamed. File.Move throws if the
                        // target exists, a case already ruled out above.
                        File.Move(fullPath, newV1FullPath);
                        // The PDF moves only when an archive folder exists, because the helper
                        // returns at once when the folder path is null.
                        MoveCorrespondingPdfToArchive(fullPath, archiveFolder);
                    }

                    // For "Deck.pptx", the Recent shortcut is named "Deck _v2.lnk".
                    AddToRecentFiles(newV2FullPath, $"{baseNoExt} _v2");

                    MessageBox.Show(
                        $"Versioning added.\nNew version: \"{newV2FileName}\"\n" +
                        $"Original renamed/moved to: \"{newV1FullPath}\"",
                        "VersionUp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // File already has a version suffix: increment
                    int nextVersion = int.Parse(match.Groups[1].Value) + 1;
                    // basePart is the text before the separator. "Deck v3" gives basePart "Deck"
                    // and the new name "Deck_v4". "Deck _v2" matches at the underscore, keeping
                    // "Deck " and giving "Deck _v3". Leading zeros are dropped, so "_v07" becomes
                    // "_v8". A digit run too large for int makes int.Parse throw, and the outer
                    // catch reports it.
                    string basePart = baseNoExt.Substring(0, match.Index);
                    string newFileName = $"{basePart}_v{nextVersion}{ext}";

                    // The cloud path runs no existence check and does not archive the previous
                    // version.
                    if (isCloud)
                    {
                        // TrimEnd prevents a double slash when the folder URL already ends in "/".
                        pres.SaveAs(folder.TrimEnd('/') + "/" + newFileName, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                        MessageBox.Show($"Saved new version: \"{newFileName}\"", "VersionUp",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Save new file
                    string newFullPath = Path.Combine(folder, newFileName);
                    // If newFullPath already exists, nothing is saved or moved.
                    if (File.Exists(newFullPath))
                    {
                        // Nothing has been saved at this point, so the open document still points
                        // at the old version.
                        MessageBox.Show(
                            $"Cannot save new version because the target file already exists:\n\n" +
                            $"- {newFileName}\n\n" +
                            "Remove/rename the conflicting file and try again.",
                            "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // After this call the presentation is open as the new file, which leaves the
                    // old path free to be moved.
                    pres.SaveAs(newFullPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);

                    // If an archive folder exists, move the previous version (and its PDF) into it
                    string archiveFolder = FindArchiveFolder(folder);
                    // Unlike the unversioned branch, this branch never prompts for an archive
                    // folder. Without one, the previous version stays beside the new one.
                    if (archiveFolder != null &&
                        !string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
                    {
                        // The moved file keeps its name. If a file of that name is already in the
                        // archive, File.Move throws, and the outer catch reports it after the new
                        // version has already been saved.
                        string movedPath = Path.Combine(archiveFolder, Path.GetFileName(fullPath));
                        File.Move(fullPath, movedPath);
                        MoveCorrespondingPdfToArchive(fullPath, archiveFolder);
                    }

                    // The shortcut is named after the new file without its extension, for example
                    // "Deck_v4.lnk".
                    AddToRecentFiles(newFullPath, Path.GetFileNameWithoutExtension(newFileName));
                    MessageBox.Show($"Saved new version: \"{newFileName}\"", "VersionUp",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any COM, IO or parse failure in either branch ends up here. Steps completed
                // before the failure are not undone.
                MessageBox.Show("There was a problem saving a new version.\r\n" + ex.Message,
                    "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------
        //  Helpers for archive + PDF
        // ------------------------------------------------------------------
        private static string FindArchiveFolder(string directoryPath)
        {
            // Returns null for an empty or missing directory, which callers treat as "no archive".
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath)) return null;
            // Takes the first match in the order GetDirectories returns. The tests are
            // case-insensitive suffix tests, so "Archive", "2020 archive", "OLD" and "Gold" all
            // qualify.
            return Directory.GetDirectories(directoryPath).FirstOrDefault(d =>
            {
                // GetFileName on a directory path returns its last segment, which is the folder's
                // own name.
                string name = Path.GetFileName(d);
                return name != null && (name.EndsWith("archive", StringComparison.OrdinalIgnoreCase) ||
                                        name.EndsWith("old", StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// If a PDF with same basename exists next to the original file, move it into the archive folder.
        /// </summary>
        private static void MoveCorrespondingPdfToArchive(string oldPptxFullPath, string archiveFolderPath)
        {
            try
            {
                // A null archive folder makes this a no-op, which leaves the PDF beside the
                // original.
                if (string.IsNullOrEmpty(archiveFolderPath)) return;
                if (string.IsNullOrEmpty(oldPptxFullPath)) return;

                // For example, "C:\D\Deck_v3.pptx" maps to "C:\D\Deck_v3.pdf".
                string oldPdfFullPath = Path.ChangeExtension(oldPptxFullPath, ".pdf");
                if (File.Exists(oldPdfFullPath))
                {
                    string pdfFileName = Path.GetFileName(oldPdfFullPath);
                    string movedPdfPath = Path.Combine(archiveFolderPath, pdfFileName);
                    // An existing PDF of the same name in the archive is never overwritten; the
                    // old PDF simply stays where it is.
                    if (!File.Exists(movedPdfPath))
                    {
                        // Move errors are caught silently below, so a failed PDF move never aborts
                        // the versioning that already happened.
                        File.Move(oldPdfFullPath, movedPdfPath);
                    }
                }
            }
            catch { /* silent */ }
        }

        // ------------------------------------------------------------------
        //  Save as PDF
        // ------------------------------------------------------------------
        public static void SavePDF(PowerPoint.Application app)
        {
            // Cloud documents export to %TEMP% without prompting. Local documents export beside
            // the presentation and ask before replacing an existing PDF.
            try
            {
                var pres = app.ActivePresentation;
                if (pres == null)
                {
                    MessageBox.Show("No active presentation.", "SavePDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool isCloud = IsCloudDoc(pres);

                // The PDF is named after the presentation name without its extension, for example
                // "Deck.pptx" gives "Deck.pdf".
                string baseDefault = Path.GetFileNameWithoutExtension(pres.Name);
                string pdfPath;

                if (isCloud)
                {
                    // Save PDF to a local temp folder so it can live locally
                    pdfPath = TempPdfPathFor(baseDefault);
                }
                else
                {
                    string dir = pres.Path;
                    pdfPath = Path.Combine(dir, baseDefault + ".pdf");

                    // The prompt appears only when the default target exists. Yes keeps the same
                    // path.
                    if (File.Exists(pdfPath))
                    {
                        var res = MessageBox.Show(
                            "File already exists.\r\nYes = overwrite, No = rename, Cancel = abort",
                            "SavePDF", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        // Cancel ends the command before anything is written.
                        if (res == DialogResult.Cancel) return;
                        if (res == DialogResult.No)
                        {
                            string newName;
                            do
                            {
                                // InputBox returns an empty string when the user cancels or clears
                                // the box. That ends the command, and any other invalid name asks
                                // again.
                                newName = Microsoft.VisualBasic.Interaction.InputBox(
                                    "Enter new PDF name (no extension):", "SavePDF", baseDefault);
                                if (newName == "") return;
                            } while (!Utility.IsValidFileName(newName));
                            // The new name is not checked for an existing file, so the export goes
                            // to that path as is.
                            pdfPath = Path.Combine(dir, newName + ".pdf");
                        }
                    }
                }

                // Export as PDF
                pres.ExportAsFixedFormat(
                    pdfPath,
                    PpFixedFormatType.ppFixedFormatTypePDF,
                    PpFixedFormatIntent.ppFixedFormatIntentPrint,
                    MsoTriState.msoFalse,
                    PpPrintHandoutOrder.ppPrintHandoutHorizontalFirst,
                    PpPrintOutputType.ppPrintOutputSlides,
                    MsoTriState.msoFalse,
                    null,
                    PpPrintRangeType.ppPrintAll,
                    null,
                    false,
                    false,
                    false,
                    false,
                    false);

                // Reports the path before opening it, so the user sees where the PDF went even if
                // no viewer starts.
                MessageBox.Show("PDF saved to:\r\n" + pdfPath, "SavePDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Temp-folder PDFs from cloud documents are not added to Recent files.
                if (!isCloud)
                {
                    AddToRecentFiles(pdfPath, Path.GetFileNameWithoutExtension(pdfPath));
                }

                // Opens the exported PDF with the default PDF handler.
                OpenWithShell(pdfPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem saving PDF:\r\n" + ex.Message,
                    "SavePDF Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------
        //  Open Containing Folder
        // ------------------------------------------------------------------
        public static void OpenContainingFolder()
        {
            // Declared outside the try block so the finally block can release the COM reference on
            // every exit path.
            PowerPoint.Presentation presentation = null;
            try
            {
                presentation = BrivaVio.Globals.ThisAddIn.Application.ActivePresentation;
                if (presentation == null)
                {
                    MessageBox.Show("No presentation is currently active.", "Information",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Basic validity checks
                if (presentation.Saved == MsoTriState.msoFalse && string.IsNullOrEmpty(presentation.Path))
                {
                    // An unsaved presentation with no folder has never been saved to disk or to
                    // the web.
                    MessageBox.Show(
                        "The current presentation has not been saved. Please save it first.",
                        "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A FullName shorter than five characters blocks the command only when the
                // presentation is also unsaved.
                if (string.IsNullOrEmpty(presentation.FullName) || presentation.FullName.Length < 5)
                {
                    if (presentation.Saved == MsoTriState.msoFalse)
                    {
                        MessageBox.Show(
                            "The current presentation has not been saved with a valid name or location. Please save it first.",
                            "File Not Properly Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                string fullPptxPath = presentation.FullName;
                string presentationDirectoryPath = presentation.Path;

                // Counts as local only when the path is not a URL and the file exists on disk.
                bool isLocal = !fullPptxPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                               File.Exists(fullPptxPath);

                if (isLocal)
                {
                    string localDir = Path.GetDirectoryName(fullPptxPath);
                    if (Directory.Exists(localDir))
                    {
                        // The /select switch opens Explorer at the folder with the file
                        // highlighted. The quotes keep paths with spaces intact.
                        Process.Start("explorer.exe", $"/select,\"{fullPptxPath}\"");
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Local folder '{localDir}' not found for '{fullPptxPath}'.",
                            "Local Folder Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                }

                // For web documents, the folder URL from Path is preferred when it is itself a
                // URL; otherwise the document URL is opened.
                if (fullPptxPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    string urlToOpen = (!string.IsNullOrEmpty(presentationDirectoryPath) &&
                                        presentationDirectoryPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                        ? presentationDirectoryPath
                                        : fullPptxPath;
                    try
                    {
                        OpenWithShell(urlToOpen);
                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"Could not open web location.\nError: {ex.Message}\nURL: {urlToOpen}",
                            "Error Opening Web Location", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                // Reached for a non-URL path whose file does not exist on disk.
                if (presentation.Saved == MsoTriState.msoFalse)
                {
                    MessageBox.Show(
                        "Current presentation not saved. Save it first.",
                        "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(
                        $"Path ('{fullPptxPath}') not recognized as local file or web URL.",
                        "Path Not Recognized", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                MessageBox.Show("PowerPoint error: " + ex.Message, "PowerPoint Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unexpected error: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Releases the runtime callable wrapper obtained from ActivePresentation,
                // whichever way the method exits.
                if (presentation != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(presentation);
            }
        }

        // ------------------------------------------------------------------
        //  Copy file path to clipboard
        // ------------------------------------------------------------------
        public static void CopyFilePathToClipboard()
        {
            // Same validity checks as OpenContainingFolder, but this command copies FullName,
            // whether it is a local path or a URL.
            PowerPoint.Presentation presentation = null;
            try
            {
                presentation = BrivaVio.Globals.ThisAddIn.Application.ActivePresentation;
                if (presentation == null)
                {
                    MessageBox.Show("No presentation active.", "Information",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (presentation.Saved == MsoTriState.msoFalse && string.IsNullOrEmpty(presentation.Path))
                {
                    MessageBox.Show("Presentation not saved. Save it first to get path.",
                        "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(presentation.FullName) || presentation.FullName.Length < 5)
                {
                    if (presentation.Saved == MsoTriState.msoFalse)
                    {
                        MessageBox.Show("Presentation not saved with valid name/location. Save it first.",
                            "File Not Properly Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                string path = presentation.FullName;
                // Clipboard.SetText throws on a null or empty string, so this guard must stay
                // before the call.
                if (string.IsNullOrEmpty(path))
                {
                    MessageBox.Show("File path unknown. Ensure presentation is saved.",
                        "Path Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Copies the full path including the file name and extension.
                Clipboard.SetText(path);
                MessageBox.Show("Path/URL copied:\n" + path, "Path Copied",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                MessageBox.Show("PowerPoint error: " + ex.Message,
                    "PowerPoint Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unexpected error: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (presentation != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(presentation);
            }
        }

        // ------------------------------------------------------------------
        //  Insert into Recent Files
        // ------------------------------------------------------------------
        private static void AddToRecentFiles(string filePath, string fileName)
        {
            // Creates a .lnk shortcut in the user's Recent folder through the WScript.Shell COM
            // object. Any failure is ignored.
            try
            {
                // Web URLs are skipped because a shortcut cannot target them here. A null path
                // throws and is swallowed by the catch.
                if (filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;

                // The shortcut file name comes from the caller, for example "Deck_v4" gives
                // "Deck_v4.lnk".
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Recent), fileName + ".lnk");
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(lnk);
                shortcut.TargetPath = filePath;
                shortcut.Save();
                // These releases run only on success, because an exception jumps straight to the
                // catch block.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
            catch { /* ignore */ }
        }

        // ------------------------------------------------------------------
        //  Set default QAT
        // ------------------------------------------------------------------
        private static readonly string [] DesiredQatCommands = {
            "TextFillColorPicker", "ShapeFillColorPicker", "ShapeOutlineColorPicker", "TextDirectionMoreOptionsDialog", "ObjectsArrangeMenu",
            "FontSize", "ShapeRectangle", "TextBoxInsertHorizontal", "GalleryAllShapesAndTextboxes", "ShapeStraightConnector", "CombineShapesGallery"
        };

        /// <summary>
        /// Rewrites PowerPoint.officeUI under LocalApplicationData\Microsoft\Office. Other ribbon
        /// content in the file is kept, but the shared QAT controls are replaced with
        /// DesiredQatCommands. Exceptions from loading or saving the XML are not caught here.
        /// </summary>
        public static void SetDefaultQuickAccessToolbar(PowerPoint.Application app)
        {
            string qatPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Office", "PowerPoint.officeUI");
            // The file must use this customUI namespace; elements in any other namespace are not
            // found by the lookups below.
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";

            XDocument uiDocument = File.Exists(qatPath)
                ? XDocument.Load(qatPath)
                : new XDocument(new XElement(ns + "customUI"));

            // A missing or foreign root element clears the whole document and starts a fresh
            // customUI root.
            if (uiDocument.Root?.Name != ns + "customUI")
            {
                uiDocument.RemoveNodes();
                uiDocument.Add(new XElement(ns + "customUI"));
            }

            // The ribbon and qat elements are reused when present. Each new element is attached
            // only if it has no parent yet, so no duplicates are created.
            var ribbon = uiDocument.Root.Element(ns + "ribbon") ?? new XElement(ns + "ribbon");
            if (ribbon.Parent == null) uiDocument.Root.Add(ribbon);

            var qat = ribbon.Element(ns + "qat") ?? new XElement(ns + "qat");
            if (qat.Parent == null) ribbon.Add(qat);

            // Removing the old sharedControls element makes the result a full replacement instead
            // of an append. Other children of qat are left untouched.
            qat.Element(ns + "sharedControls")?.Remove();
            var sharedControls = new XElement(ns + "sharedControls");
            qat.Add(sharedControls);

            // Writes the controls in array order, each marked visible, identified by its built-in
            // idMso.
            foreach (string commandId in DesiredQatCommands)
            {
                sharedControls.Add(new XElement(ns + "control",
                    new XAttribute("idMso", commandId),
                    new XAttribute("visible", "true")));
            }

            // Ensures the Office folder exists before saving, since the file may not have existed
            // before.
            Directory.CreateDirectory(Path.GetDirectoryName(qatPath) ?? "");
            uiDocument.Save(qatPath);

            // Shown only after a successful save, because any earlier exception propagates to the
            // caller first.
            MessageBox.Show("Quick Access Toolbar updated.\nRestart PowerPoint for changes to take full effect if QAT was customized before.",
                "QAT Update Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
