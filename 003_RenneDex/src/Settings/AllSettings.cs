/*
 * Holds setting values with defaults: schema version 1, creation time in UTC, border alignment on,
 * and an empty base path.
 */
using System;

namespace RenneDex.Settings
{
    public class AllSettings
    {
        public int SchemaVersion { get; set; } = 1;
        public DateTime LastSavedUtc { get; set; } = DateTime.UtcNow;
        public bool AlignToBorder { get; set; } = true;
        public string SharedLibraryBasePath { get; set; } = string.Empty;
    }
}
