namespace ValleRel.Classes.Tables {
    
    
    /// <summary>
    /// The data type of a cell.
    /// </summary>
    public enum CellDataType {
        
        /// <summary>
        /// An empty cell.
        /// </summary>
        Empty = 0,
        
        /// <summary>
        /// A text value.
        /// </summary>
        Text = 1,
        
        /// <summary>
        /// A number value.
        /// </summary>
        Number = 2,
        
        /// <summary>
        /// A date value.
        /// </summary>
        Date = 3,
        
        /// <summary>
        /// A boolean value.
        /// </summary>
        Boolean = 4,
        
        /// <summary>
        /// Any other type of content value.
        /// </summary>
        Other = 5,
    }
}
