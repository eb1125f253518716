namespace ValleRel.Library {
    
    
    /// <summary>
    /// Represents the type of an Excel library asset.
    /// </summary>
    public enum ExcelLibraryAssetType {
        
        /// <summary>
        /// The asset is a worksheet.
        /// </summary>
        Sheet = 0,
        
        /// <summary>
        /// The asset is a workbook.
        /// </summary>
        Workbook = 1,
    }
}
