using System;
using System.Drawing;

namespace MiteFen
{
	/// <summary>
	/// A range with the colour it is highlighted in; equal when range and colour are equal.
	/// </summary>
	internal class ColoredRange : IEquatable<ColoredRange>
	{
		public ColoredRange(FastRange fastRange, Color color)
		{
			FastRange = fastRange;
			Color = color;
		}

		public FastRange FastRange { get; private set; }
		public Color Color { get; set; }

		public bool Equals(ColoredRange other)
		{
			return other != null && Equals(FastRange, other.FastRange) && Color.ToArgb() == other.Color.ToArgb();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ColoredRange);
		}

		public override int GetHashCode()
		{
			return (FastRange == null ? 0 : FastRange.GetHashCode()) * 31 + Color.ToArgb();
		}
	}
}
