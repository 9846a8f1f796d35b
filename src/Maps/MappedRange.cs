/*
 * Pairs a FastRange with the CellType found for it, colouring it through MapColours.GetColor for
 * that type; Color only passes reads and writes through to the base colour.
 */
using System.Drawing;

namespace MiteFen.Maps
{
    /// <summary>
    /// Array entry for a colour mapped range
    /// </summary>
    internal class MappedRange : ColoredRange
    {
        public CellType Type { get; private set; }

        public MappedRange(FastRange fastRange, CellType type)
            : base(fastRange, MapColours.GetColor(type))
        {
            Type = type;
        }

        public new Color Color
        {
            get
            {
                return base.Color;
            }
            set
            {
                base.Color = value;
            }
        }
    }

}
