namespace ValleRel {
    using System;
    
    
    /// <summary>
    /// Mask flags for filtering search results.
    /// </summary>
    [System.FlagsAttribute()]
    internal enum ContentMask {
        
        /// <summary>
        /// Include values in search.
        /// </summary>
        Values = 1,
        
        /// <summary>
        /// Include formulas in search.
        /// </summary>
        Formulas = 2,
        
        /// <summary>
        /// Include notes in search.
        /// </summary>
        Notes = 4,
        
        /// <summary>
        /// Include hyperlinks in search.
        /// </summary>
        Hyperlinks = 8,
        
        /// <summary>
        /// Include charts in search.
        /// </summary>
        Charts = 16,
        
        /// <summary>
        /// Include shapes in search.
        /// </summary>
        Shapes = 32,
    }
}
