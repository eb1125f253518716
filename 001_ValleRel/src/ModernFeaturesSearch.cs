using System;
using System.Text.RegularExpressions;

namespace ValleRel
{
    /// <summary>
    /// Search configuration.
    /// </summary>
    internal sealed class SearchOptions
    {
        public SearchScope Scope { get; set; }
        public ContentMask Mask { get; set; }
        
        /// <summary>
        /// Search terms.
        /// </summary>
        public string[] Terms { get; set; } = Array.Empty<string>();
        
        /// <summary>
        /// Case-sensitive matching.
        /// </summary>
        public bool CaseSensitive { get; set; }
        
        /// <summary>
        /// Match whole words only.
        /// </summary>
        public bool MatchWholeWord { get; set; }

        /// <summary>
        /// Include hidden worksheets in search.
        /// </summary>
        public bool IncludeHidden { get; set; }

        /// <summary>
        /// String comparison type based on case sensitivity setting.
        /// </summary>
        public StringComparison ComparisonType => 
            CaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
    }

    /// <summary>
    /// Search result item.
    /// </summary>
    internal sealed class SearchResult
    {
        /// <summary>
        /// Plain settable properties with no checks; any of them may be null until assigned.
        /// </summary>
        public string WorkbookName { get; set; }
        public string WorksheetName { get; set; }
        public string Address { get; set; }
        public string Content { get; set; }
        public SearchResultType Type { get; set; }
        
        /// <summary>
        /// Display address with brackets for objects.
        /// </summary>
        public string DisplayLocation => Type == SearchResultType.Object 
            ? $"[{Address}]" 
            : Address;
            
        /// <summary>
        /// Formatted location with quoted worksheet name.
        /// </summary>
        public string FormattedLocation
        {
            // Address is appended as is and is not validated, so an object name yields a
            // sheet-qualified string that is not a cell reference.
            get
            {
                // Embedded apostrophes are doubled so the quoted sheet name stays one token, e.g.
                // O'Brien becomes 'O''Brien'!A1. A null WorksheetName throws here.
                string escapedSheetName = WorksheetName.Replace("'", "''"); // Excel escaping
                // The name is always quoted, even when it has no spaces or symbols, so one format
                // covers every sheet name.
                return $"'{escapedSheetName}'!{Address}";
            }
        }
    }

    /// <summary>
    /// Progress reporting for search operations.
    /// </summary>
    internal sealed class ProgressReport
    {
        public string Message { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
    }
}
