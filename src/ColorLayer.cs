/*
 * Records one color together with the owner and origin range that placed it, as a single entry in
 * a layer stack.
 */
using System;

namespace MiteFen {
	class ColorLayer {
		public Object Owner { get; private set; }
		public FastRange Origin { get; private set; }
		public ExcelColor Color { get; set; }

		public ColorLayer(Object owner, FastRange origin, ExcelColor color) {
			Owner = owner;
			Origin = origin;
			Color = color;
		}
	}
}
