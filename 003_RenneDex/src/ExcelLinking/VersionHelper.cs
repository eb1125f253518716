using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RenneDex.ExcelLinking
{
    /// <summary>
    /// Helper class for detecting and managing Excel workbook version changes.
    /// Uses the _v&lt;number&gt; suffix convention (case-insensitive).
    /// </summary>
    internal static class VersionHelper
    {
        /// <summary>
        /// Checks for a newer version of a workbook in the same directory.
        /// The current path does not need to exist — a missing file counts below any version,
        /// so links pointing to a versioned filename can detect any version once it appears.
        /// </summary>
        /// <param name="currentPath">Current workbook path (may or may not exist)</param>
        /// <returns>Path to the newer version if found, null otherwise</returns>
        public static string? FindNewestVersion(string? currentPath)
        {
            // Both null and empty input return null without touching the file system.
            if (string.IsNullOrEmpty(currentPath)) return null;

            bool currentExists = File.Exists(currentPath);
            string fullPath = Path.GetFullPath(currentPath!);
            string directory = Path.GetDirectoryName(fullPath)!;
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);

            // Both a space and an underscore are accepted before the "v": "Report v3" yields base
            // "Report" and version 3.
            var versionMatch = Regex.Match(fileNameWithoutExt, @"^(.+?)[ _]v(\d+)$", RegexOptions.IgnoreCase);
            if (!versionMatch.Success) return null;

            string baseName = versionMatch.Groups[1].Value;
            int currentVersion = int.Parse(versionMatch.Groups[2].Value);
            // The search pattern accepts any single separator character; the regex below keeps
            // only a space or an underscore.
            string pattern = $"{baseName}?v*{extension}";

            try
            {
                string[] files = Directory.GetFiles(directory, pattern);

                // Current file exists = its own version; no file at all = -1 (any version is newer)
                int highestVersion = currentExists ? currentVersion : -1;
                string? bestMatch = null;

                foreach (var file in files)
                {
                    var verMatch = Regex.Match(Path.GetFileNameWithoutExtension(file), "^" + Regex.Escape(baseName) + @"[ _]v(\d+)$", RegexOptions.IgnoreCase);
                    if (verMatch.Success)
                    {
                        int version = int.Parse(verMatch.Groups[1].Value);
                        // The comparison is strictly greater than, so among equal version numbers
                        // the first file listed by the directory wins.
                        if (version > highestVersion)
                        {
                            highestVersion = version;
                            bestMatch = file;
                        }
                    }
                }

                if (bestMatch == null) return null;

                string bestFull = Path.GetFullPath(bestMatch);
                // Returning the current file itself is treated as having no newer version.
                return string.Equals(bestFull, fullPath, StringComparison.OrdinalIgnoreCase) ? null : bestFull;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Gets a user-friendly path change description.</summary>
        public static string GetVersionDescription(string oldPath, string newPath)
        {
            string oldName = Path.GetFileName(oldPath);
            string newName = Path.GetFileName(newPath);
            return $"{oldName} → {newName}";
        }
    }
}
