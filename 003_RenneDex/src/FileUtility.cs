using System;
using Microsoft.Office.Interop.Word;
using System.IO;
using System.Windows.Forms; // For MessageBox
using Microsoft.VisualBasic; // For Interaction.InputBox
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using BrivaVio.Utilities;
using System.Linq;
using System.Collections.Generic;

namespace RenneDex
{
    public static class FileUtility
    {
        // ----------------------------------------------------------------------
        // 1. HELPER METHODS FOR CLOUD DOCUMENT CHECKING
        // ----------------------------------------------------------------------

        /// <summary>
        /// Returns true if 'doc.FullName' or 'doc.Path' indicate a cloud (http) location.
        /// </summary>
        private static bool IsCloudDoc(Document doc)
        {
            // doc.FullName might be e.g. "https://..." if it's not local
            string fullName = doc?.FullName ?? "";
            string path = doc?.Path ?? "";

            // "http" also matches "https", so both schemes count as cloud locations. A local path
            // never starts that way.
            return (fullName.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cleans up the doc’s base name so we can build a safe temp .pdf path.
        /// </summary>
        private static string TempPdfPathFor(string fileBaseName)
        {
            // Remove any characters that might not be friendly in a temp filename
            string safeFileName = Regex.Replace(fileBaseName, @"[^\w\-. ]+", "_");
            return Path.Combine(Path.GetTempPath(), safeFileName + ".pdf");
        }

        /// <summary>
        /// Attempts to open a file or URL with the default shell verb.
        /// Any error is ignored.
        /// </summary>
        private static void OpenWithShell(string pathOrUrl)
        {
            // Shell failures such as a missing file association are ignored, so callers never see
            // an exception from here.
            try
            {
                // UseShellExecute lets a URL or a document path open in its registered handler
                // instead of being run as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pathOrUrl)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Just ignore if something about the shell is off
            }
        }

        // ----------------------------------------------------------------------
        // 2. VERSION UP
        // ----------------------------------------------------------------------

        public static void VersionUp(Microsoft.Office.Interop.Word.Application app)
        {
            try
            {
                Document doc = app.ActiveDocument;
                if (doc == null)
                {
                    MessageBox.Show("No active document.", "VersionUp",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string currentSaveName = doc.FullName;  // old path or URL
                string folder = doc.Path;       // folder or URL path
                string fileName = doc.Name;       // e.g. "MyReport _v1.docx"

                string nameNoExt = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);

                bool isCloud = IsCloudDoc(doc);

                // Match e.g. " vN" or "_vN" at the end
                Match m = Regex.Match(nameNoExt, @"[ _]v(\d+)$", RegexOptions.IgnoreCase);

                if (!m.Success)
                {
                    // NOT VERSIONED: 'MyFile.docx' => 'MyFile _v1.docx', 'MyFile _v2.docx'
                    DialogResult result = MessageBox.Show(
                        "The file \"" + fileName + "\" is not versioned.\n\n" +
                        "Add versioning?\n\n" +
                        "This will create '" + nameNoExt + " _v1" + ext + "' and " +
                        "save current as '" + nameNoExt + " _v2" + ext + "'.",
                        "Add Versioning?",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (result == DialogResult.No)
                        return;

                    string v1FileName = nameNoExt + " _v1" + ext;
                    string v2FileName = nameNoExt + " _v2" + ext;

                    if (isCloud)
                    {
                        // SHAREPOINT / ONEDRIVE
                        // Instead of 'Move(...)', we do SaveAs2 into new filenames
                        // (assuming we have permission to create new docs there).

                        // 1) Save the original doc as "MyFile _v1.docx"
                        doc.SaveAs2(folder.TrimEnd('/') + "/" + v1FileName);

                        // 2) Now the doc is "MyFile _v1.docx", SaveAs2 again to "MyFile _v2.docx"
                        doc.SaveAs2(folder.TrimEnd('/') + "/" + v2FileName);

                        MessageBox.Show(
                            $"Versioning added.\nNew version: \"{v2FileName}\"",
                            "VersionUp",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else
                    {
                        // LOCAL FILE
                        // Move the old doc to Archive, then SaveAs2 for the new version.

                        // Current _v2 file:
                        string newVersionPath = Path.Combine(folder, v2FileName);

                        // Create or find an Archive folder
                        string archiveFolder = FindArchiveFolder(folder);
                        if (archiveFolder == null)
                        {
                            if (MessageBox.Show(
                                "No 'Archive' or 'Old' folder found. Create an 'Archive' folder to store the _v1 file?",
                                "Create Archive Folder?",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                // Created only with the user's consent. Declining leaves
                                // archiveFolder null, and the old version then stays in the
                                // document's folder.
                                archiveFolder = Path.Combine(folder, "Archive");
                                Directory.CreateDirectory(archiveFolder);
                            }
                        }

                        // Move the old doc if we created/found a folder
                        string locationOfOldVersion = (archiveFolder != null)
                            ? Path.Combine(archiveFolder, v1FileName)
                            : Path.Combine(folder, v1FileName);

                        // If the target file (or new version) exists, warn the user
                        if (File.Exists(locationOfOldVersion) || File.Exists(newVersionPath))
                        {
                            MessageBox.Show(
                                $"Cannot add versioning because a target file already exists:\n\n" +
                                $"- {Path.GetFileName(locationOfOldVersion)} or\n" +
                                $"- {Path.GetFileName(newVersionPath)}\n\n" +
                                "Remove/rename conflicting files and try again.",
                                "VersionUp Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                            return;
                        }

                        // 1) Save the newVersionPath
                        doc.SaveAs2(newVersionPath);

                        // 2) Move the old file (currentSaveName) to the Archive
                        if (!string.IsNullOrEmpty(currentSaveName) && File.Exists(currentSaveName))
                        {
                            // If the user declined to create an archive folder, the old file is
                            // only renamed to "_v1" in the same folder. The PDF call below then
                            // does nothing, because archiveFolder is null.
                            File.Move(currentSaveName, locationOfOldVersion);
                            MoveCorrespondingPdfToArchive(currentSaveName, archiveFolder);
                        }

                        // The shortcut is named after the new version without its extension,
                        // matching the name shown in the message.
                        AddToRecentFiles(newVersionPath, nameNoExt + " _v2");

                        MessageBox.Show(
                            $"Versioning added.\nNew version: \"{v2FileName}\"\n" +
                            $"Original renamed/moved to: \"{locationOfOldVersion}\"",
                            "VersionUp",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // ALREADY VERSIONED: 'Report _v2.docx' => 'Report _v3.docx'
                    int oldVersionNumber = int.Parse(m.Groups[1].Value);
                    // Leading zeros are lost, so "Plan_v007" becomes "Plan_v8". A digit run too
                    // large for int makes int.Parse throw, and the outer catch reports it.
                    int newVersionNumber = oldVersionNumber + 1;
                    // The separator before "v" is dropped along with the number, and the new name
                    // always uses " _v". For example, "Report _v2" gives baseName "Report ", so
                    // the result is "Report _v3.docx"; "Report v2" gives "Report _v3.docx".
                    string baseName = nameNoExt.Substring(0, m.Index);
                    string newVersionName = $"{baseName}_v{newVersionNumber}{ext}";

                    if (isCloud)
                    {
                        // SHAREPOINT / ONEDRIVE
                        // SaveAs2 under the new filename.
                        // The older version remains at its old URL.
                        doc.SaveAs2(folder.TrimEnd('/') + "/" + newVersionName);

                        MessageBox.Show(
                            $"Saved new version: \"{newVersionName}\"",
                            "VersionUp",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else
                    {
                        // LOCAL FILE
                        // 1) Save new version in the same folder
                        string newVersionPath = Path.Combine(folder, newVersionName);
                        if (File.Exists(newVersionPath))
                        {
                            MessageBox.Show(
                                $"Cannot save new version because \"{newVersionName}\" already exists.\n\n" +
                                "Remove/rename the conflicting file and try again.",
                                "VersionUp Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }
                        doc.SaveAs2(newVersionPath);

                        // 2) Move the old file to the Archive folder
                        //    if there's an existing "old" or "Archive" folder
                        string archiveFolder = FindArchiveFolder(folder);
                        // Unlike the unversioned branch, no archive folder is offered here.
                        // Without an existing one, the old version stays next to the new one.
                        if (!string.IsNullOrEmpty(archiveFolder) &&
                            !string.IsNullOrEmpty(currentSaveName) && File.Exists(currentSaveName))
                        {
                            // The old file keeps its own name in the archive. A file of that name
                            // already in the archive makes File.Move throw after the new version
                            // is already saved.
                            string oldFileDest = Path.Combine(archiveFolder, Path.GetFileName(currentSaveName));
                            File.Move(currentSaveName, oldFileDest);
                            MoveCorrespondingPdfToArchive(currentSaveName, archiveFolder);
                        }

                        AddToRecentFiles(newVersionPath, Path.GetFileNameWithoutExtension(newVersionName));

                        MessageBox.Show(
                            $"Saved new version: \"{newVersionName}\"",
                            "VersionUp",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem saving a new version.\r\n" + ex.Message,
                    "VersionUp Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Finds the first subfolder of 'directoryPath' whose name ends with "archive" or "old".
        /// </summary>
        private static string FindArchiveFolder(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                return null;

            string[] subDirs = Directory.GetDirectories(directoryPath);
            // GetDirectories does not guarantee an order, so with several candidates any one may
            // be picked. Any name ending in "old" or "archive" matches, for example "Gold" or
            // "ProjectArchive".
            return subDirs.FirstOrDefault(d =>
            {
                string folderName = Path.GetFileName(d);
                return folderName != null &&
                       (folderName.EndsWith("archive", StringComparison.OrdinalIgnoreCase) ||
                        folderName.EndsWith("old", StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// If there's an Archive/Old folder, move the PDF corresponding 
        /// to the old DOCX *if it exists* into that folder.
        /// </summary>
        private static void MoveCorrespondingPdfToArchive(string oldDocxFullPath, string archiveFolderPath)
        {
            try
            {
                // If there's no archive folder, no-op
                if (string.IsNullOrEmpty(archiveFolderPath))
                    return;

                // If doc was never saved to disk, no file to move
                if (string.IsNullOrEmpty(oldDocxFullPath))
                    return;

                // Expected PDF name: e.g. "MyFile _v1.docx" => "MyFile _v1.pdf"
                string oldPdfPath = Path.ChangeExtension(oldDocxFullPath, ".pdf");

                // If that PDF doesn't exist, there's nothing to move
                if (!File.Exists(oldPdfPath))
                    return;

                // Move it to the Archive folder
                string pdfFileName = Path.GetFileName(oldPdfPath);
                string pdfDestination = Path.Combine(archiveFolderPath, pdfFileName);

                // If a PDF with that name already exists in the Archive folder, leave both as they are
                if (!File.Exists(pdfDestination))
                {
                    File.Move(oldPdfPath, pdfDestination);
                }
            }
            catch (Exception)
            {
                // Not shown to the user, because the DOCX already got moved; the PDF is optional.
            }
        }

        // ----------------------------------------------------------------------
        // 3. SAVE PDF (WITH CLOUD DETECTION + OPTIONAL RENAME)
        // ----------------------------------------------------------------------

        /// <summary>
        /// Exports the active document to PDF, with special handling for 
        /// SharePoint/OneDrive docs and an optional rename prompt if a PDF already exists.
        /// </summary>
        public static void SavePDF(Microsoft.Office.Interop.Word.Application app)
        {
            try
            {
                Document doc = app.ActiveDocument;
                if (doc == null)
                {
                    MessageBox.Show("No active document.", "SavePDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool isCloud = IsCloudDoc(doc);
                string baseName = Path.GetFileNameWithoutExtension(doc.Name);
                string pdfPath;

                // A cloud document has no local folder to write into. Its PDF goes to the temp
                // folder, which also skips the overwrite prompt.
                if (isCloud)
                {
                    // Cloud doc => Use a temp path
                    pdfPath = TempPdfPathFor(baseName);
                }
                else
                {
                    // Local doc => store in same folder
                    string folder = doc.Path;
                    pdfPath = Path.Combine(folder, baseName + ".pdf");

                    // If the PDF already exists, user can choose to overwrite, rename, or abort
                    if (File.Exists(pdfPath))
                    {
                        DialogResult dr = MessageBox.Show(
                            "File already exists.\r\nYes = overwrite, No = rename, Cancel = abort",
                            "SavePDF",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);

                        if (dr == DialogResult.Cancel)
                        {
                            return; // user aborted
                        }
                        else if (dr == DialogResult.No)
                        {
                            // Prompt for a new file name
                            while (true)
                            {
                                string newName = Interaction.InputBox("Enter new PDF name (no extension):",
                                    "SavePDF", baseName);
                                // InputBox also returns an empty string when the user presses
                                // Cancel, so Cancel aborts as well.
                                if (newName == "") return; // blank => abort

                                // An invalid name loops back to the prompt with the default name
                                // again. Only a valid name or an empty answer leaves the loop.
                                if (Utility.IsValidFileName(newName))
                                {
                                    // The renamed PDF is not checked for existence, so an existing
                                    // file with the new name is overwritten by the export.
                                    pdfPath = Path.Combine(folder, newName + ".pdf");
                                    break;
                                }
                            }
                        }
                        // if Yes => overwrite silently
                    }
                }

                // Actually export to PDF
                doc.ExportAsFixedFormat(pdfPath, WdExportFormat.wdExportFormatPDF,
                    OpenAfterExport: false,
                    OptimizeFor: WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Range: WdExportRange.wdExportAllDocument,
                    From: 0,
                    To: 0,
                    Item: WdExportItem.wdExportDocumentContent,
                    IncludeDocProps: true,
                    KeepIRM: true,
                    CreateBookmarks: WdExportCreateBookmarks.wdExportCreateHeadingBookmarks,
                    DocStructureTags: true,
                    BitmapMissingFonts: true,
                    UseISO19005_1: false);

                MessageBox.Show(
                    $"PDF saved to:\r\n{pdfPath}", "SavePDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // For local only, add it to recent files.
                // For cloud, the PDF is only in %TEMP%.
                if (!isCloud)
                {
                    AddToRecentFiles(pdfPath, Path.GetFileNameWithoutExtension(pdfPath));
                }

                // Open PDF in default viewer
                OpenWithShell(pdfPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem saving PDF:\r\n" + ex.Message,
                    "SavePDF Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool EndsWithHardPageOrSectionBreak(Range r)
        {
            if (r == null) return false;
            string t = r.Text ?? string.Empty;
            if (t.Length == 0) return false;

            // Math.Min keeps Substring in bounds for texts shorter than four characters.
            int tail = Math.Min(4, t.Length);
            return t.Substring(t.Length - tail).IndexOf('\f') >= 0;
        }

        private static void DeleteTrailingHardBreak(Document d)
        {
            // reliable ‘true ending’ = position right after last char
            Range full = d.Content;
            // Range is a reference type, so collapsing endRange also collapses full. From here
            // full.Start is the document's end position.
            Range endRange = full;                  // same object as 'full'
            endRange.Collapse(WdCollapseDirection.wdCollapseEnd);
            // An end position of 0 means the document has no content.
            if (full.Start == 0) return;            // doc empty

            int lastCharEnd = full.Start; // end of last visible char
            // Looks back at most four characters, clamped at 0 for very short documents.
            int scanStart = System.Math.Max(0, lastCharEnd - 4);
            Range tail = d.Range(scanStart, lastCharEnd);
            int ff = tail.Text?.LastIndexOf('\f') ?? -1;
            if (ff >= 0)
            {
                // ff is relative to the tail range, so tail.Start converts it to a document
                // position. The last form feed found is the one deleted.
                int absStart = tail.Start + ff;
                Range breakRange = d.Range(absStart, absStart + 1);
                breakRange.Delete();
            }
        }

        /// <summary>
        /// Builds the list in input order with duplicates dropped. "3-1, 2, 2" yields only [2],
        /// because a reversed range adds nothing. Malformed pieces are skipped silently rather than
        /// rejected, so call IsValidPageRange first when rejection is needed.
        /// </summary>
        private static List<int> ParsePageRange(string input)
        {
            List<int> pages = new List<int>();
            string[] segments = input.Split(',');

            foreach (string seg in segments)
            {
                string part = seg.Trim();
                if (part.Contains("-"))
                {
                    // Range piece
                    string[] subParts = part.Split('-');
                    if (subParts.Length == 2 &&
                        int.TryParse(subParts[0], out int start) &&
                        int.TryParse(subParts[1], out int end))
                    {
                        // The loop is bounded only by the parsed numbers, so a range like
                        // "1-100000" adds every page in it.
                        for (int p = start; p <= end; p++)
                        {
                            if (!pages.Contains(p))
                                pages.Add(p);
                        }
                    }
                }
                else
                {
                    // Single page piece
                    if (int.TryParse(part, out int p) && !pages.Contains(p))
                    {
                        pages.Add(p);
                    }
                }
            }

            // Return the list 
            return pages;
        }

        /// <summary>
        /// Every piece must be a single page or an ascending range within 1..maxPages. An empty
        /// piece such as in "1,,2" fails TryParse and rejects the whole input. A leading minus
        /// splits into an empty first part, so negative pages are rejected too.
        /// </summary>
        private static bool IsValidPageRange(string input, int maxPages)
        {
            // The user might type e.g. "1-3, 5, 7"
            // We'll split by comma, then check each piece is numeric or a valid numeric range within [1..maxPages].
            if (string.IsNullOrWhiteSpace(input)) return false;

            string[] segments = input.Split(',');
            foreach (string seg in segments)
            {
                string part = seg.Trim();

                // If it contains a '-', treat as "X-Y"
                if (part.Contains("-"))
                {
                    string[] subParts = part.Split('-');
                    if (subParts.Length != 2) return false;
                    if (!int.TryParse(subParts[0], out int start)) return false;
                    if (!int.TryParse(subParts[1], out int end)) return false;
                    // start > end rejects reversed ranges such as "5-2". start == end is accepted.
                    if (start < 1 || end > maxPages || start > end) return false;
                }
                else
                {
                    // Single page
                    if (!int.TryParse(part, out int singlePage)) return false;
                    if (singlePage < 1 || singlePage > maxPages) return false;
                }
            }

            return true;
        }

        // ----------------------------------------------------------------------
        // 4. OPEN CONTAINING FOLDER
        // ----------------------------------------------------------------------
        public static void OpenContainingFolder(Microsoft.Office.Interop.Word.Application app)
        {
            Document activeDoc = null;
            try
            {
                activeDoc = app.ActiveDocument;
                if (activeDoc == null)
                {
                    MessageBox.Show("No document is currently active.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Basic checks
                if (!activeDoc.Saved && string.IsNullOrEmpty(activeDoc.Path))
                {
                    MessageBox.Show("The current document has not been saved. Please save it first.", "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A short or empty FullName only blocks the action when the document is also
                // unsaved. A saved document passes on and is handled by the branches below.
                if (string.IsNullOrEmpty(activeDoc.FullName) || activeDoc.FullName.Length < 5)
                {
                    if (!activeDoc.Saved)
                    {
                        MessageBox.Show("The current document has not been saved with a valid name or location. Please save it first.", "File Not Properly Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                string filePath = activeDoc.FullName;
                string folderPath = activeDoc.Path;

                bool isWebPath = filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                // URLs are never checked with File.Exists, so they always take the web branch.
                bool fileExists = !isWebPath && File.Exists(filePath);

                if (fileExists)
                {
                    string directory = Path.GetDirectoryName(filePath);
                    if (Directory.Exists(directory))
                    {
                        // "/select" opens Explorer with the file highlighted. The path is quoted
                        // so names with spaces or commas stay one argument.
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                    }
                    else
                    {
                        MessageBox.Show($"Local folder '{directory}' not found for '{filePath}'.", "Local Folder Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    if (isWebPath)
                    {
                        // Prefers the containing folder URL. It falls back to the document URL
                        // when Path is empty or not a URL.
                        string urlToOpen = !string.IsNullOrEmpty(folderPath) && folderPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? folderPath : filePath;
                        try
                        {
                            // OpenWithShell already swallows its own errors, so this catch is
                            // reached only by exceptions it does not handle itself.
                            OpenWithShell(urlToOpen);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Could not open web location.\nError: {ex.Message}\nURL: {urlToOpen}", "Error Opening Web Location", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else if (!activeDoc.Saved)
                    {
                        MessageBox.Show("Current document not saved. Save it first.", "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show($"Path ('{filePath}') not recognized as local file or web URL.", "Path Not Recognized", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (COMException comEx)
            {
                MessageBox.Show($"Word error: {comEx.Message}", "Word Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unexpected error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Releases the wrapper obtained from ActiveDocument on every path, including the
                // early returns.
                if (activeDoc != null) Marshal.ReleaseComObject(activeDoc);
            }
        }

        // ----------------------------------------------------------------------
        // 5. COPY FILE PATH TO CLIPBOARD
        // ----------------------------------------------------------------------
        public static void CopyFilePathToClipboard(Microsoft.Office.Interop.Word.Application app)
        {
            Document activeDoc = null;
            try
            {
                activeDoc = app.ActiveDocument;
                if (activeDoc == null)
                {
                    MessageBox.Show("No document active.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The same save checks as OpenContainingFolder, so both commands refuse the same
                // unsaved documents.
                if (!activeDoc.Saved && string.IsNullOrEmpty(activeDoc.Path))
                {
                    MessageBox.Show("Document not saved. Save it first to get path.", "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(activeDoc.FullName) || activeDoc.FullName.Length < 5)
                {
                    if (!activeDoc.Saved)
                    {
                        MessageBox.Show("Document not saved with valid name/location. Save it first.", "File Not Properly Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                string pathToCopy = activeDoc.FullName;
                if (string.IsNullOrEmpty(pathToCopy))
                {
                    MessageBox.Show("File path unknown. Ensure document is saved.", "Path Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // FullName may be a local path or a URL; either is copied as is.
                Clipboard.SetText(pathToCopy);
                MessageBox.Show($"Path/URL copied:\n{pathToCopy}", "Path Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (COMException comEx)
            {
                MessageBox.Show($"Word error: {comEx.Message}", "Word Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unexpected error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (activeDoc != null) Marshal.ReleaseComObject(activeDoc);
            }
        }

        // ----------------------------------------------------------------------
        // 6. ADD TO RECENT FILES
        // ----------------------------------------------------------------------
        private static void AddToRecentFiles(string filePath, string fileName)
        {
            try
            {
                // Shortcuts are only made for local paths. Cloud URLs are skipped without a
                // message.
                if (filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return;

                // The link is named after fileName, not the target. A second file with the same
                // display name replaces the earlier shortcut.
                string recentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Recent), fileName + ".lnk");
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(recentPath);
                shortcut.TargetPath = filePath;
                shortcut.Save();

                // Both COM objects are released only when every step succeeds. On an exception the
                // catch skips the release.
                Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shell);
            }
            catch (Exception)
            {
                // Errors while adding to the recent list are ignored
            }
        }
    }
}
