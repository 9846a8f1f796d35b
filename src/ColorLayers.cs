/*
 * Keeps a stack of color layers for one range, with the range's original color as the base entry.
 * A layer whose color is none is transparent, so the visible color is the highest layer that is
 * not none, falling back to the base. Each mutating method except RemoveOwner repaints the range
 * when its change can alter that visible color.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiteFen {
	class ColorLayers {
		List<ColorLayer> _layers;
		public ColorLayers(ExcelColor originalColor) {
			_layers = new List<ColorLayer>();
			// The base has a null owner, and every owner argument must be non-null, so the owner
			// checks never match it and its null Origin is never compared.
			_layers.Add(new ColorLayer(null,null,originalColor));
		}

		ColorLayers() { }
		/// <summary>
		/// Only the base entry is left.
		/// </summary>
		public bool IsEmpty { get { return _layers.Count == 1; } }

		public void AddAndApply(ColorLayer cl, Microsoft.Office.Interop.Excel.Range range) {
			// Apply is skipped for a transparent color or one equal to the current top, but the
			// layer is pushed either way.
			if (!cl.Color.IsNone &&
				!cl.Color.Equals(TopColor())) {
				cl.Color.Apply(range);
			}

			_layers.Add(cl);
		}
		public void Remove(Object owner, FastRange origin, Microsoft.Office.Interop.Excel.Range range) {
			if (owner == null) {
				throw new UnexpectedException("Owner cannot be null");
			}
			var topBefore = TopColor();
			// Scanning from the top removes the most recent matching layer.
			for (int i = _layers.Count - 1; i >= 0; i--) {
				if (_layers[i].Owner == owner && _layers[i].Origin.Equals(origin)) {
					var removedOne = _layers[i].Color;
					_layers.RemoveAt(i);
					// A transparent layer never decided the visible color.
					if (removedOne.IsNone) {
						return;
					}
					var topAfter = TopColor();
					// Example: with [original red, blue], removing blue makes red the top again;
					// red differs from blue, so red is reapplied.
					if (!topAfter.SameAs(topBefore)) {
						topAfter.Apply(range);
					}
					return;
				}
			}
		}
		public void RemoveOwner(Object owner) {
			if (owner == null) {
				throw new UnexpectedException("Owner cannot be null");
			}
			for (int i = _layers.Count - 1; i >= 0; i--) {
				if (_layers[i].Owner == owner) {
					// Nothing is repainted here.
					_layers.RemoveAt(i);
				}
			}
		}
		public void MoveToTop(Object owner, FastRange origin, Microsoft.Office.Interop.Excel.Range range) {
			if (owner == null) {
				throw new UnexpectedException("Owner cannot be null");
			}
			// With the base and one layer, that layer is already on top.
			if (_layers.Count < 3) {
				return;
			}
			var topBefore = TopColor();
			for (int i = _layers.Count - 1; i >= 0; i--) {
				if (_layers[i].Owner == owner && _layers[i].Origin.Equals(origin)) {
					// Appending first keeps index i pointing at the same layer, since the copy
					// lands after it.
					_layers.Add(_layers[i]);
					_layers.RemoveAt(i);
					var topNow = _layers[_layers.Count - 1].Color;
					if (topNow.IsNone) {
						return;
					}
					if (!topNow.SameAs(topBefore)) {
						topNow.Apply(range);
					}
					return;
				}
			}
		}
		private bool AllAboveAreTransparent(int i) {
			for (int j = i + 1; j < _layers.Count; j++) {
				if (!_layers[j].Color.IsNone) {
					return false;
				}
			}
			return true;
		}
		private ExcelColor TopColor() {
			return FirstNonTransparentBelow(_layers.Count);
		}
		private ExcelColor FirstNonTransparentBelow(int i) {
			// Stops above index 0 and returns the base even when the base is none.
			for (int j = i - 1; j > 0; j--) {
				if (!_layers[j].Color.IsNone) {
					return _layers[j].Color;
				}
			}
			return _layers[0].Color;
		}
		public void ChangeColor(Object owner, FastRange origin,
			Microsoft.Office.Interop.Excel.Range range, ExcelColor newColor) {
			if (owner == null) {
				throw new UnexpectedException("Owner cannot be null");
			}
			for (int i = _layers.Count - 1; i >= 0; i--) {
				if (_layers[i].Owner == owner && _layers[i].Origin.Equals(origin)) {
					_layers[i].Color = newColor;
					// With nothing opaque above, this layer is visible; if it became none, the
					// nearest opaque color below shows through.
					if (AllAboveAreTransparent(i)) {
							(newColor.IsNone ? FirstNonTransparentBelow(i) : newColor).Apply(range);
					}
					return;
				}
			}
		}
		public ColorLayers Clone() {
			// The list is copied but its ColorLayer objects are shared, so a color change made
			// through either copy shows in both.
			return new ColorLayers() { _layers = new List<ColorLayer>(_layers) };
		}
	}
}
