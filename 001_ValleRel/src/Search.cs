namespace ValleRel {
    using System;
    
    
    /// <summary>
    /// The search scope
    /// </summary>
    internal enum SearchScope {
        
        /// <summary>
        /// The current selection.
        /// </summary>
        Selection = 0,
        
        /// <summary>
        /// The active worksheets.
        /// </summary>
        ActiveSheets = 1,
        
        /// <summary>
        /// The active workbook.
        /// </summary>
        ActiveWorkbook = 2,
        
        /// <summary>
        /// All workbooks.
        /// </summary>
        AllWorkbooks = 3,
    }
    
    /// <summary>
    /// The type of a search result.
    /// </summary>
    internal enum SearchResultType {
        
        /// <summary>
        /// A cell address.
        /// </summary>
        Cell = 0,
        
        /// <summary>
        /// An object (shape or chart) in a worksheet.
        /// </summary>
        Object = 1,
    }
}
