// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Interior (cell fill) and the
// FormatConditions of a range, with Excel's BGR colours and 56-colour palette indexes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	public partial class Interior
	{
		readonly Range _range;
		readonly Workbook _workbook;
		readonly IXLStyle _style;

		internal Interior(Range range)
		{
			_range = range;
			_workbook = range.Worksheet.Workbook;
		}

		/// <summary>The fill of a conditional format.</summary>
		internal Interior(Workbook workbook, IXLStyle style)
		{
			_workbook = workbook;
			_style = style;
		}

		object Sync { get { return _workbook.Application.SyncRoot; } }

		/// <summary>Colour index and BGR colour of each distinct fill in the range.</summary>
		List<Tuple<int, int>> Fills()
		{
			var styles = _style != null ? new List<IXLStyle> { _style } : _range.CellStyles();
			return styles.Select(s => Palette.Describe(_workbook.Book, s.Fill)).Distinct().ToList();
		}

		/// <summary>BGR colour of the fill (white for none), DBNull when the cells differ.</summary>
		public dynamic Color
		{
			get
			{
				lock (Sync)
				{
					var fills = Fills();
					return fills.Count == 1 ? (object)fills[0].Item2 : DBNull.Value;
				}
			}
			set
			{
				int bgr = Convert.ToInt32((object)value);
				var color = XLColor.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
				Apply(s => s.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(color));
			}
		}

		/// <summary>Palette index of the fill (-4142 for none), DBNull when the cells differ.</summary>
		public dynamic ColorIndex
		{
			get
			{
				lock (Sync)
				{
					var fills = Fills();
					return fills.Count == 1 ? (object)fills[0].Item1 : DBNull.Value;
				}
			}
			set
			{
				object v = value;
				int index = v == null || v is DBNull ? (int)XlColorIndex.xlColorIndexNone : Convert.ToInt32(v);
				if (index == (int)XlColorIndex.xlColorIndexNone || index == (int)XlColorIndex.xlColorIndexAutomatic)
					Apply(s => s.Fill.SetPatternType(XLFillPatternValues.None).Fill.SetBackgroundColor(XLColor.NoColor));
				else if (index >= 1 && index <= 56)
					Apply(s => s.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(XLColor.FromIndex(index + 7)));
				else
					throw Xl.Fail("Unable to set the ColorIndex property of the Interior class");
			}
		}

		void Apply(Action<IXLStyle> apply)
		{
			if (_range != null)
				_range.ApplyStyle(apply);
			else
			{
				lock (Sync)
					apply(_style);
				_workbook.Application.Notify();
			}
		}
	}

	/// <summary>Excel's default 56-colour palette (ClosedXML's indexed colours 8 to 63) and fill colours as BGR.</summary>
	internal static partial class Palette
	{
		public const int White = 0xFFFFFF;

		public static System.Drawing.Color Resolve(XLWorkbook book, XLColor color)
		{
			if (color.ColorType == XLColorType.Theme)
			{
				var c = book.Theme.ResolveThemeColor(color.ThemeColor).Color;
				double tint = color.ThemeTint;
				// The tint is applied to each RGB channel on its own, while Excel applies a theme
				// tint to the colour's luminance in HLS space, so the resolved colour can differ
				// slightly from Excel's.
				Func<int, int> t = x => (int)Math.Round(tint < 0 ? x * (1 + tint) : x + (255 - x) * tint);
				return System.Drawing.Color.FromArgb(t(c.R), t(c.G), t(c.B));
			}
			return color.Color;
		}

		public static int ToBgr(System.Drawing.Color c)
		{
			return c.R | (c.G << 8) | (c.B << 16);
		}

		public static int NearestIndex(System.Drawing.Color c)
		{
			int best = 1;
			long bestDistance = long.MaxValue;
			// Only the fixed default palette is searched here and in the ColorIndex setter. In
			// Excel, a workbook can change its 56 palette colours through Workbook.Colors, and
			// ColorIndex then refers to those colours.
			for (int i = 1; i <= 56; i++)
			{
				var p = XLColor.FromIndex(i + 7).Color;
				long d = (long)(p.R - c.R) * (p.R - c.R) + (long)(p.G - c.G) * (p.G - c.G) + (long)(p.B - c.B) * (p.B - c.B);
				if (d < bestDistance)
				{
					bestDistance = d;
					best = i;
				}
			}
			return best;
		}

		/// <summary>(colour index, BGR colour) of a fill: (-4142, white) when there is none.</summary>
		public static Tuple<int, int> Describe(XLWorkbook book, IXLFill fill)
		{
			var color = fill.BackgroundColor;
			if (fill.PatternType == XLFillPatternValues.None || color == null || !color.HasValue
				|| color.ColorType == XLColorType.Indexed && color.Indexed >= 64)
				return Tuple.Create((int)XlColorIndex.xlColorIndexNone, White);
			if (color.ColorType == XLColorType.Indexed && color.Indexed >= 8)
				return Tuple.Create(color.Indexed - 7, ToBgr(color.Color));
			var c = Resolve(book, color);
			return Tuple.Create(NearestIndex(c), ToBgr(c));
		}
	}

	public partial class FormatConditions : IEnumerable
	{
		readonly Range _range;

		internal FormatConditions(Range range)
		{
			_range = range;
		}

		List<FormatCondition> List()
		{
			var ws = _range.Worksheet;
			lock (ws.Application.SyncRoot)
				return ws.Sheet.ConditionalFormats
					.Where(cf => cf.Ranges.Any(r => _range.AreaList.Any(a => a.Of(ws.Sheet).RangeAddress.Intersects(r.RangeAddress))))
					.Select(cf => new FormatCondition(ws, cf)).ToList();
		}

		public int Count { get { return List().Count; } }

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public dynamic this[int Index] { get { return List()[Index - 1]; } }

		public dynamic Item(int Index)
		{
			return this[Index];
		}

		public IEnumerator GetEnumerator()
		{
			return List().GetEnumerator();
		}

		/// <summary>A cell-value condition (with an operator and one or two values) or an expression condition.</summary>
		public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null)
		{
			var ws = _range.Worksheet;
			FormatCondition result;
			lock (ws.Application.SyncRoot)
			{
				var ranges = _range.AreaList.Select(a => a.Of(ws.Sheet)).ToList();
				var cf = ranges[0].AddConditionalFormat();
				string f1 = Formula1 == null ? null : Convert.ToString(Formula1, System.Globalization.CultureInfo.InvariantCulture).TrimStart('=');
				string f2 = Formula2 == null ? null : Convert.ToString(Formula2, System.Globalization.CultureInfo.InvariantCulture).TrimStart('=');
				if (Type == XlFormatConditionType.xlExpression)
					cf.WhenIsTrue(f1);
				else
					switch ((XlFormatConditionOperator)Convert.ToInt32(Operator))
					{
						case XlFormatConditionOperator.xlBetween: cf.WhenBetween(f1, f2); break;
						case XlFormatConditionOperator.xlNotBetween: cf.WhenNotBetween(f1, f2); break;
						case XlFormatConditionOperator.xlEqual: cf.WhenEquals(f1); break;
						case XlFormatConditionOperator.xlNotEqual: cf.WhenNotEquals(f1); break;
						case XlFormatConditionOperator.xlGreater: cf.WhenGreaterThan(f1); break;
						case XlFormatConditionOperator.xlLess: cf.WhenLessThan(f1); break;
						case XlFormatConditionOperator.xlGreaterEqual: cf.WhenEqualOrGreaterThan(f1); break;
						default: cf.WhenEqualOrLessThan(f1); break;
					}
				foreach (var extra in ranges.Skip(1))
					cf.Ranges.Add(extra);
				result = new FormatCondition(ws, cf);
			}
			ws.Application.Notify();
			return result;
		}
	}

	public partial class FormatCondition
	{
		readonly Worksheet _ws;
		readonly IXLConditionalFormat _format;

		internal FormatCondition(Worksheet ws, IXLConditionalFormat format)
		{
			_ws = ws;
			_format = format;
		}

		public Interior Interior { get { return new Interior(_ws.Workbook, _format.Style); } }
	}
}
