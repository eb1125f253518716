using System;
using System.Collections.Generic;

namespace RenneDex.ExcelLinking
{
    /// <summary>
    /// Tracks workbook version updates during a single link update session.
    /// Records when paths are updated so all links refreshing in that session
    /// can use the newest known version instead of the original path.
    /// </summary>
    internal class WorkbookVersionTracker
    {
        /// <summary>
        /// Paths are compared without regard to case, matching Windows file-system behavior.
        /// </summary>
        private readonly Dictionary<string, string> pathUpdates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Records that oldPath was superseded by newPath.</summary>
        public void RecordUpdate(string oldPath, string newPath)
        {
            // The first recorded replacement wins; a later call for the same old path is ignored.
            if (!pathUpdates.ContainsKey(oldPath))
                pathUpdates[oldPath] = newPath;
        }

        /// <summary>Returns the best-known path for originalPath (newPath if this session updated it, otherwise originalPath).</summary>
        public string GetUpdatedPath(string originalPath)
        {
            // Only one step is followed: if A maps to B and B maps to C, A still resolves to B.
            return pathUpdates.TryGetValue(originalPath, out string? updatedPath) ? updatedPath : originalPath;
        }

        /// <summary>True if this session has already updated this path.</summary>
        public bool WasUpdated(string originalPath)
        {
            return pathUpdates.ContainsKey(originalPath);
        }
    }
}
