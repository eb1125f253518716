// A plain stand-in for the Office host (Word, as the Word add-in's Excel links use it), which can't be had here:
// pasting what Excel copied as a floating picture, text boxes, pictures from files and the aspect-ratio lock.
using System;
using System.IO;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdPasteDataType
    {
        wdPasteOLEObject = 0,
        wdPasteRTF = 1,
        wdPasteText = 2,
        wdPasteMetafilePicture = 3,
        wdPasteBitmap = 4,
        wdPasteDeviceIndependentBitmap = 5,
        wdPasteHyperlink = 7,
        wdPasteShape = 8,
        wdPasteEnhancedMetafile = 9,
        wdPasteHTML = 10
    }

    public enum WdOLEPlacement
    {
        wdInLine = 0,
        wdFloatOverText = 1
    }

    public partial class Selection
    {
        /// <summary>As Paste: what Excel copied becomes a floating picture, as wdFloatOverText places it.</summary>
        public void PasteSpecial(object IconIndex = null, object Link = null, object Placement = null, object DisplayAsIcon = null,
            object DataType = null, object IconFileName = null, object IconLabel = null) => Paste();
    }

    public partial class Shapes
    {
        /// <summary>An empty text box: a shape with a text story of its own.</summary>
        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height, object Anchor = null) =>
            new Shape(_story, Anchor as Range, MsoShapeType.msoTextBox, "Text Box") { Left = Left, Top = Top, Width = Width, Height = Height };

        /// <summary>A floating picture of the file; without a size it takes the width and height an SVG file names,
        /// with their units, as PowerPoint's does (nothing else is read from the file).</summary>
        public Shape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Left = null, object Top = null,
            object Width = null, object Height = null, object Anchor = null)
        {
            if (!File.Exists(FileName)) throw WordError.Fail("The file could not be found.", 5152);
            float? Given(object o) => o == null || o is System.Reflection.Missing ? (float?)null : Convert.ToSingle(o);
            var svg = PowerPoint.Shape.SvgSize(FileName);
            return new Shape(_story, Anchor as Range, MsoShapeType.msoPicture, "Picture")
            { Left = Given(Left) ?? 0f, Top = Given(Top) ?? 0f, Width = Given(Width) ?? svg?.w ?? 0f, Height = Given(Height) ?? svg?.h ?? 0f };
        }
    }

    public partial class Shape
    {
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTextOrientation
    {
        msoTextOrientationMixed = -2,
        msoTextOrientationHorizontal = 1,
        msoTextOrientationUpward = 2,
        msoTextOrientationDownward = 3,
        msoTextOrientationVerticalFarEast = 4,
        msoTextOrientationVertical = 5,
        msoTextOrientationHorizontalRotatedFarEast = 6
    }
}
