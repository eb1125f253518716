/*
 * Immutable row and column bounds, set once by the constructor in top, bottom, left, right order.
 */
using System.Windows.Forms;

namespace ValleRel.Size
{
    internal sealed class PageBreakBounds
    {
        public readonly int TopRow, BottomRow, LeftCol, RightCol;
        public PageBreakBounds(int t, int b, int l, int r)
        { TopRow = t; BottomRow = b; LeftCol = l; RightCol = r; }
    }
}
