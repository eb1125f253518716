using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BrivaVio.ExcelLinking
{
    using File = System.IO.File;
    /// <summary>
    /// Tracks workbook path updates within a session to handle cascading version updates efficiently.
    /// </summary>
    class WorkbookVersionTracker
    {
        /// <summary>
        /// Keys compare case-insensitively, matching Windows path comparison.
        /// </summary>
        private readonly Dictionary<string, string> pathUpdates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The first recorded target for a path wins; later updates for the same old path are
        /// ignored.
        /// </summary>
        public void RecordUpdate(string oldPath, string newPath)
        {
            if (!pathUpdates.ContainsKey(oldPath))
            {
                pathUpdates[oldPath] = newPath;
            }
        }

        /// <summary>
        /// Resolves one step only. If A maps to B and B maps to C, GetUpdatedPath(A) returns B.
        /// </summary>
        public string GetUpdatedPath(string originalPath)
        {
            return pathUpdates.TryGetValue(originalPath, out string finalPath) ? finalPath : originalPath;
        }

        public bool WasUpdated(string originalPath)
        {
            return pathUpdates.ContainsKey(originalPath);
        }
    }


    /// <summary>
    /// Helper class for finding and describing newer '_vX' versions of a file.
    /// </summary>
    static class VersionHelper
    {
        /// <summary>
        /// Finds the newest version of a file based on '_vX' suffix.
        /// </summary>
        public static string FindNewestVersion(string currentPath)
        {
            if (string.IsNullOrEmpty(currentPath))
                return null;

            // Existence is checked before normalising. A missing current file lets any matching
            // version, even an older one, be returned.
            bool fileExists = File.Exists(currentPath);

            // Normalize the path to an absolute path.
            string fullCurrentPath = Path.GetFullPath(currentPath);

            string dirPath = Path.GetDirectoryName(fullCurrentPath);
            string fileName = Path.GetFileNameWithoutExtension(fullCurrentPath);
            string extension = Path.GetExtension(fullCurrentPath);

            // Extract version number
            var vMatch = Regex.Match(fileName, @"^(.+?)[ _]v(\d+)$", RegexOptions.IgnoreCase);
            if (!vMatch.Success)
            {
                // Not a versioned file
                return null;
            }

            string baseName = vMatch.Groups[1].Value;
            int currentVersion = int.Parse(vMatch.Groups[2].Value);

            // Build search pattern: any single separator; the regex below keeps only a space or an underscore
            string searchPattern = baseName + "?v*" + extension;

            try
            {
                string[] matchingFiles = Directory.GetFiles(dirPath, searchPattern);

                // Start from the current version only if the current file exists.
                int maxVersion = fileExists ? currentVersion : -1;
                string newestFile = null;

            foreach (var file in matchingFiles)
                {
                string fileNameOnly = Path.GetFileNameWithoutExtension(file);
                var vMatchOther = Regex.Match(fileNameOnly, "^" + Regex.Escape(baseName) + @"[ _]v(\d+)$", RegexOptions.IgnoreCase);

                if (vMatchOther.Success)
                {
                    // A digit run longer than int allows makes int.Parse throw; the catch below
                    // then returns null.
                    int version = int.Parse(vMatchOther.Groups[1].Value);
                    if (version > maxVersion)
                    {
                        maxVersion = version;
                        newestFile = file;
                    }
                }
            }

            // If we found a newer version, normalize and return it
            if (newestFile != null)
            {
                    string fullNewestFile = Path.GetFullPath(newestFile);

                    // Returns null when the newest file is the current one, so callers see null as
                    // "no newer version".
                    if (string.Equals(fullNewestFile, fullCurrentPath, StringComparison.OrdinalIgnoreCase))
                        return null;

                    return fullNewestFile;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Gets a descriptive message about the version upgrade
        /// </summary>
        public static string GetVersionDescription(string oldPath, string newPath)
        {
            string oldName = Path.GetFileName(oldPath);
            string newName = Path.GetFileName(newPath);
            return $"{oldName} → {newName}";
        }
    }
}
