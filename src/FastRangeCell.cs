/*
 * Holds one cell's formula and value, both null after construction, with an offset Point built
 * from x and y that only the struct itself can reassign.
 */
using System.Linq;
using Drawing = System.Drawing;

namespace MiteFen
{
    // TOTALLY independent from FastRange
    public struct FastRangeCell
    {
        Drawing.Point _offset;
        public Drawing.Point Offset
        {
            get { return _offset; }
            private set { _offset = value; }
        }

        public string Formula;
        public object Value;

        public FastRangeCell(int x, int y)
        {
            this._offset = new Drawing.Point(x, y);
            this.Formula = null;
            this.Value = null;
        }
    }
}
