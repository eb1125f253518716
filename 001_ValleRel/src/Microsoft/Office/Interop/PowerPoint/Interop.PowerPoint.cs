/*
 * Declares COM interfaces for reaching PowerPoint's current selection: _Application.ActiveWindow
 * gives a DocumentWindow, whose Selection reports its kind through Type and its shapes through
 * ShapeRange. Indexing the range yields a Shape, whose Height and Width can be read or written and
 * whose Line leads to a LineFormat with a settable Weight. Each interface is a ComImport type
 * marked with TypeIdentifier, so the runtime treats it as equivalent to the PowerPoint type with
 * the same GUID. No member has a managed body; every getter and setter is an InternalCall routed
 * through the runtime's COM interop.
 */
namespace Microsoft.Office.Interop.PowerPoint
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Root object of a running PowerPoint instance. DefaultMember points at Name because Name
    /// carries DispId 0, the COM default value member.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("91493442-5A91-11CF-8700-00AA0060263B")]
    [System.Reflection.DefaultMemberAttribute("Name")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface _Application {
        /// <summary>
        /// Returns the focused document window wrapped as a COM interface; DispId 2004 picks the
        /// member, so changing it would call a different PowerPoint property.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2004)]
        Microsoft.Office.Interop.PowerPoint.DocumentWindow ActiveWindow {
            [System.Runtime.InteropServices.DispIdAttribute(2004)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Text comes back marshaled from a COM BSTR into a managed string.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        string Name {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    /// <summary>
    /// Line formatting of a single shape, reached only through Shape.Line in this file.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9149347F-5A91-11CF-8700-00AA0060263B")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface LineFormat {
        /// <summary>
        /// Both accessors repeat DispId 113 because COM dispatches the get and the put of one
        /// property under the same identifier.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(113)]
        float Weight {
            [System.Runtime.InteropServices.DispIdAttribute(113)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            // The In marshaling on the value means the number is sent to PowerPoint only, with
            // nothing copied back.
            [System.Runtime.InteropServices.DispIdAttribute(113)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
    }
    
    /// <summary>
    /// Whatever the user has selected in a document window.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("91493454-5A91-11CF-8700-00AA0060263B")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Selection {
        /// <summary>
        /// Check this against PpSelectionType before reading ShapeRange, since the kind of
        /// selection decides whether a shape range holds anything.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2007)]
        Microsoft.Office.Interop.PowerPoint.PpSelectionType Type {
            [System.Runtime.InteropServices.DispIdAttribute(2007)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Shapes in the selection, returned as a COM interface; this is the step between a
        /// window's selection and individual Shape objects.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2009)]
        Microsoft.Office.Interop.PowerPoint.ShapeRange ShapeRange {
            [System.Runtime.InteropServices.DispIdAttribute(2009)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    /// <summary>
    /// A window that shows a presentation. Caption has DispId 0, which is why it is named as the
    /// default member.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("91493457-5A91-11CF-8700-00AA0060263B")]
    [System.Reflection.DefaultMemberAttribute("Caption")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface DocumentWindow {
        /// <summary>
        /// Yields the selection of this window, the next step after _Application.ActiveWindow.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2003)]
        Microsoft.Office.Interop.PowerPoint.Selection Selection {
            [System.Runtime.InteropServices.DispIdAttribute(2003)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Window title marshaled from a BSTR.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        string Caption {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    /// <summary>
    /// A single slide shape whose size and outline can be changed through this interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("91493479-5A91-11CF-8700-00AA0060263B")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface Shape {
        /// <summary>
        /// Height and Width share the float type and read/write pattern, so writing either one
        /// resizes the shape in PowerPoint directly.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(109)]
        float Height {
            [System.Runtime.InteropServices.DispIdAttribute(109)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(109)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
        
        /// <summary>
        /// Outline settings of the shape; the returned LineFormat exposes Weight.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(112)]
        Microsoft.Office.Interop.PowerPoint.LineFormat Line {
            [System.Runtime.InteropServices.DispIdAttribute(112)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// Setting Width leaves Height as it is, so proportions change unless both are written.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(128)]
        float Width {
            [System.Runtime.InteropServices.DispIdAttribute(128)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(128)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
    }
    
    /// <summary>
    /// Deriving from IEnumerable allows foreach over the range through COM's enumerator as well as
    /// access by index.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9149347A-5A91-11CF-8700-00AA0060263B")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ShapeRange : System.Collections.IEnumerable {
        /// <summary>
        /// Index is passed as a COM VARIANT (UnmanagedType.Struct on an object), so an integer or
        /// other VARIANT-compatible value can be given; counting starts at 1, as in Office
        /// collections.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        Microsoft.Office.Interop.PowerPoint.Shape this[[System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] object Index] {
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    /// <summary>
    /// The TypeIdentifier scope and name let this local enum stand in for PowerPoint's own
    /// PpSelectionType.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpSelectionType")]
    [System.Runtime.InteropServices.GuidAttribute("68CF3B66-38FC-4CC7-88CA-07C394CC6A4A")]
    public enum PpSelectionType {
        
        ppSelectionNone = 0,
        
        ppSelectionSlides = 1,
        
        /// <summary>
        /// Only this value means the selection is a set of shapes that ShapeRange can enumerate.
        /// </summary>
        ppSelectionShapes = 2,
        
        ppSelectionText = 3,
    }
}
