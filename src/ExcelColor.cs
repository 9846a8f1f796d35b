/*
 * Holds an Excel interior fill either as a color index, used for none and automatic, or as a color
 * value, and can read it from a range or write it to one. IsValid stays false when reading the
 * range throws or its ColorIndex is not an int.
 */
using System;
using System.Drawing;

namespace MiteFen {
	class ExcelColor {
		int _colorIndex;
		double _color;
		bool _useIndex;

		public bool IsValid { get; private set; }
		public bool IsNone { get { return _useIndex && _colorIndex == (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone; } }

		protected ExcelColor(ExcelColor copy) {
			_colorIndex = copy._colorIndex;
			_color = copy._color;
			_useIndex = copy._useIndex;
			IsValid = copy.IsValid;
		}
		public ExcelColor(Color c) {
			if (c.IsEmpty) {
				_colorIndex = (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone;
				_useIndex = true;
			}
			else {
				// The value is converted with ToBgr before being stored for Interior.Color.
				_color = c.ToBgr();
				_useIndex = false;
			}
			IsValid = true;
		}
		public ExcelColor(Microsoft.Office.Interop.Excel.Range range) {
			try {
				var i = range.Interior;
				if (i.ColorIndex is int) {
					_colorIndex = i.ColorIndex;
					_useIndex = _colorIndex == (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic
						|| _colorIndex == (int)Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone;
					if (!_useIndex) {
						_color = i.Color;
					}
					IsValid = true;
				}
			}
			catch { }
		}
		public bool SameAs(ExcelColor o) {
			if (o == null || IsValid != o.IsValid) {
				return false;
			}
			// If either side is index-based, only indexes are compared; a color built from a Color
			// object keeps index 0, so it never matches none.
			if (_useIndex || o._useIndex) {
				return _colorIndex == o._colorIndex;
			}
			return _color == o._color;
		}
		/// <summary>
		/// Returns false instead of throwing when Excel rejects the write.
		/// </summary>
		public bool Apply(Microsoft.Office.Interop.Excel.Range range) {
			try {
				if (_useIndex) {
					range.Interior.ColorIndex = _colorIndex;
				}
				else {
					range.Interior.Color = _color;
				}
			}
			catch {
				return false;
			}
			return true;
		}
	}
}
