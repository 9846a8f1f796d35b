// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Range, its Areas and the
// indexed properties (Range[..], Resize[..], Address[..]). Range is also a DynamicObject so the
// late-bound forms that reach it through dynamic (Resize(h, w), Address(...))
// work as well; every other member is bound statically.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	internal enum RangeMode
	{
		Cells,
		Rows,
		Columns
	}

	/// <summary>An indexed property that gives a Range, such as Range[Cell1, Cell2] or Resize[RowSize, ColumnSize].</summary>
	public sealed partial class RangeIndexer
	{
		readonly Func<object, object, Range> _get;

		internal RangeIndexer(Func<object, object, Range> get)
		{
			_get = get;
		}

		public Range this[object Index1, object Index2 = null]
		{
			get { return _get(Index1, Index2); }
		}
	}

	/// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo]; used alone it is the default address.</summary>
	public sealed partial class AddressIndexer
	{
		readonly Range _range;

		internal AddressIndexer(Range range)
		{
			_range = range;
		}

		public string this[object RowAbsolute, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null]
		{
			get
			{
				var style = Xl.IsMissing(ReferenceStyle) ? XlReferenceStyle.xlA1 : (XlReferenceStyle)Convert.ToInt32(ReferenceStyle);
				return _range.get_Address(RowAbsolute, ColumnAbsolute, style, External, RelativeTo);
			}
		}

		public override string ToString()
		{
			return _range.get_Address();
		}

		public static implicit operator string(AddressIndexer a)
		{
			return a?.ToString();
		}

		public static bool operator ==(AddressIndexer a, AddressIndexer b)
		{
			return (string)a == (string)b;
		}

		public static bool operator !=(AddressIndexer a, AddressIndexer b)
		{
			return !(a == b);
		}

		public static bool operator ==(AddressIndexer a, string b)
		{
			return (string)a == b;
		}

		public static bool operator !=(AddressIndexer a, string b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj != null && ToString() == obj.ToString();
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}
	}

	public partial class Range : DynamicObject, IEnumerable
	{
		readonly Worksheet _ws;
		readonly List<Area> _areas;
		readonly RangeMode _mode;

		internal Range(Worksheet ws, List<Area> areas, RangeMode mode = RangeMode.Cells)
		{
			_ws = ws;
			_areas = areas;
			_mode = mode;
		}

		internal IReadOnlyList<Area> AreaList { get { return _areas; } }

		internal Area First { get { return _areas[0]; } }

		internal Range FirstCell { get { return new Range(_ws, new List<Area> { new Area(First.R1, First.C1, First.R1, First.C1) }); } }

		object Sync { get { return _ws.Application.SyncRoot; } }

		IXLWorksheet Sheet { get { return _ws.Sheet; } }

		/// <summary>Runs a change under the lock, then tells the host the model changed.</summary>
		void Change(Action action)
		{
			lock (Sync)
				action();
			_ws.Application.Notify();
		}

		public Application Application { get { return _ws.Application; } }

		public Worksheet Worksheet { get { return _ws; } }

		public dynamic Parent { get { return _ws; } }

		public int Row { get { return First.R1; } }

		public int Column { get { return First.C1; } }

		long CountLong
		{
			get
			{
				switch (_mode)
				{
					case RangeMode.Rows: return First.Rows;
					case RangeMode.Columns: return First.Columns;
					default: return _areas.Sum(a => a.Cells);
				}
			}
		}

		public int Count { get { return checked((int)CountLong); } }

		public dynamic CountLarge { get { return CountLong; } }

		public Range Cells { get { return new Range(_ws, _areas); } }

		public Range Rows { get { return new Range(_ws, _areas, RangeMode.Rows); } }

		public Range Columns { get { return new Range(_ws, _areas, RangeMode.Columns); } }

		public Areas Areas { get { return new Areas(this); } }

		/// <summary>Cells[row, column] relative to the first cell, or Cells[n] counting along the rows (a row or column of Rows/Columns).</summary>
		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public dynamic this[object RowIndex, object ColumnIndex = null]
		{
			get { return Item(RowIndex, ColumnIndex); }
		}

		public dynamic Item(object RowIndex, object ColumnIndex = null)
		{
			var a = First;
			int r, c;
			if (Xl.IsMissing(ColumnIndex))
			{
				int n = Convert.ToInt32(RowIndex);
				if (_mode == RangeMode.Rows)
					return new Range(_ws, new List<Area> { new Area(a.R1 + n - 1, a.C1, a.R1 + n - 1, a.C2) });
				if (_mode == RangeMode.Columns)
					return new Range(_ws, new List<Area> { new Area(a.R1, a.C1 + n - 1, a.R2, a.C1 + n - 1) });
				r = a.R1 + (n - 1) / a.Columns;
				c = a.C1 + (n - 1) % a.Columns;
			}
			else
			{
				r = a.R1 + Convert.ToInt32(RowIndex) - 1;
				c = a.C1 + (ColumnIndex is string letters ? Xl.ColumnNumber(letters) : Convert.ToInt32(ColumnIndex)) - 1;
			}
			var cell = new Area(r, c, r, c);
			if (!cell.IsValid)
				throw Xl.Fail("Application-defined or object-defined error");
			return new Range(_ws, new List<Area> { cell });
		}

		public IEnumerator GetEnumerator()
		{
			foreach (var a in _areas.ToList())
			{
				if (_mode == RangeMode.Rows)
					for (int r = a.R1; r <= a.R2; r++)
						yield return new Range(_ws, new List<Area> { new Area(r, a.C1, r, a.C2) });
				else if (_mode == RangeMode.Columns)
					for (int c = a.C1; c <= a.C2; c++)
						yield return new Range(_ws, new List<Area> { new Area(a.R1, c, a.R2, c) });
				else
					for (int r = a.R1; r <= a.R2; r++)
						for (int c = a.C1; c <= a.C2; c++)
							yield return new Range(_ws, new List<Area> { new Area(r, c, r, c) });
			}
		}

		public AddressIndexer Address { get { return new AddressIndexer(this); } }

		public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
			object External = null, object RelativeTo = null)
		{
			bool rowAbs = Xl.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute);
			bool colAbs = Xl.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute);
			bool external = !Xl.IsMissing(External) && Convert.ToBoolean(External);
			bool r1c1 = ReferenceStyle == XlReferenceStyle.xlR1C1;
			var rel = RelativeTo as Range;
			int relRow = rel != null ? rel.Row : 1, relCol = rel != null ? rel.Column : 1;
			string text = string.Join(",", _areas.Select(a => Xl.FormatArea(a, rowAbs, colAbs, r1c1, relRow, relCol)));
			if (external)
			{
				string book = _ws.Workbook.Name, sheet;
				lock (Sync)
					sheet = Sheet.Name;
				// Quoted as a whole when the sheet name needs quotes or the book name has other than letters, digits, '_' and '.'.
				bool quote = Xl.QuoteIfNeeded(sheet) != sheet || !System.Text.RegularExpressions.Regex.IsMatch(book, @"^[A-Za-z0-9_\.]+$");
				string prefix = "[" + book + "]" + sheet;
				text = (quote ? "'" + prefix.Replace("'", "''") + "'" : prefix) + "!" + text;
			}
			return text;
		}

		Range DoResize(object rowSize, object columnSize)
		{
			var a = First;
			int rows = Xl.IsMissing(rowSize) ? a.Rows : Convert.ToInt32(rowSize);
			int cols = Xl.IsMissing(columnSize) ? a.Columns : Convert.ToInt32(columnSize);
			var area = new Area(a.R1, a.C1, a.R1 + rows - 1, a.C1 + cols - 1);
			if (rows < 1 || cols < 1 || !area.IsValid)
				throw Xl.Fail("Application-defined or object-defined error");
			return new Range(_ws, new List<Area> { area }, _mode);
		}

		public RangeIndexer Resize { get { return new RangeIndexer(DoResize); } }

		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			object a0 = args.Length > 0 ? args[0] : null, a1 = args.Length > 1 ? args[1] : null;
			switch (binder.Name)
			{
				case "Resize":
					result = DoResize(a0, a1);
					return true;
				case "Address":
					result = get_Address(a0, a1, args.Length > 2 && !Xl.IsMissing(args[2]) ? (XlReferenceStyle)Convert.ToInt32(args[2]) : XlReferenceStyle.xlA1,
						args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null);
					return true;
			}
			return base.TryInvokeMember(binder, args, out result);
		}

		// ---- values and formulas ----

		delegate object CellReader(IXLCell cell);

		/// <summary>The first area read cell by cell: a scalar for one cell, else a 1-based object[,].</summary>
		object Read(CellReader read, object empty)
		{
			lock (Sync)
			{
				var a = First;
				if (a.Cells == 1)
				{
					var cell = Sheet.Cell(a.R1, a.C1);
					return read(cell);
				}
				var result = Array.CreateInstance(typeof(object), new[] { a.Rows, a.Columns }, new[] { 1, 1 });
				if (empty != null)
					for (int r = 1; r <= a.Rows; r++)
						for (int c = 1; c <= a.Columns; c++)
							result.SetValue(empty, r, c);
				foreach (var cell in a.Of(Sheet).CellsUsed(XLCellsUsedOptions.Contents))
				{
					var address = cell.Address;
					result.SetValue(read(cell), address.RowNumber - a.R1 + 1, address.ColumnNumber - a.C1 + 1);
				}
				return result;
			}
		}

		/// <summary>Checks that no array formula is cut by the areas (Excel refuses to change part of an array).</summary>
		void CheckArrays(IEnumerable<Area> areas)
		{
			foreach (var a in areas)
				foreach (var cell in a.Of(Sheet).CellsUsed(XLCellsUsedOptions.Contents))
					if (cell.HasArrayFormula)
					{
						var f = cell.FormulaReference;
						var arr = new Area(f.FirstAddress.RowNumber, f.FirstAddress.ColumnNumber, f.LastAddress.RowNumber, f.LastAddress.ColumnNumber);
						if (!a.Contains(arr))
							throw Xl.Fail("You can't change part of an array.");
					}
		}

		/// <summary>Removes the array formulas that lie inside the areas, so the cells take plain contents.</summary>
		void ClearArrays(IEnumerable<Area> areas)
		{
			foreach (var a in areas)
			{
				var arrays = a.Of(Sheet).CellsUsed(XLCellsUsedOptions.Contents).Where(c => c.HasArrayFormula)
					.Select(c => c.FormulaReference.ToString()).Distinct().ToList();
				foreach (var address in arrays)
					Sheet.Range(address).Clear(XLClearOptions.Contents);
			}
		}

		/// <summary>Writes an array into the first area, or one value into every cell (a formula prepared for ClosedXML).</summary>
		void Write(object value, Action<IXLCell, object> writeCell)
		{
			Action<IXLCell, object> write = (cell, v) => { writeCell(cell, v); Evaluator.Prepare(_ws, cell); };
			Change(() =>
			{
				CheckArrays(_areas);
				ClearArrays(_areas);
				if (value is Array array && array.Rank <= 2)
				{
					var a = First;
					int rows = array.Rank == 2 ? array.GetLength(0) : 1;
					int cols = array.Rank == 2 ? array.GetLength(1) : array.GetLength(0);
					for (int r = 0; r < a.Rows; r++)
						for (int c = 0; c < a.Columns; c++)
						{
							object v;
							if (r < rows && c < cols)
								v = array.Rank == 2 ? array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c) : array.GetValue(array.GetLowerBound(0) + c);
							else
								v = "#N/A";
							write(Sheet.Cell(a.R1 + r, a.C1 + c), v);
						}
					return;
				}
				foreach (var a in _areas)
					for (int r = a.R1; r <= a.R2; r++)
						for (int c = a.C1; c <= a.C2; c++)
							write(Sheet.Cell(r, c), value);
			});
		}

		public dynamic Value
		{
			get { return Read(cell => Xl.CellValue(cell, false), null); }
			set { Write((object)value, (cell, v) => Xl.SetValue(cell, v)); }
		}

		public dynamic Value2
		{
			get { return Read(cell => Xl.CellValue(cell, true), null); }
			set { Write((object)value, (cell, v) => Xl.SetValue(cell, v)); }
		}

		public dynamic Formula
		{
			get { return Read(cell => Xl.FormulaText(cell, false), ""); }
			set { WriteFormula((object)value, false); }
		}

		public dynamic FormulaR1C1
		{
			get { return Read(cell => Xl.FormulaText(cell, true), ""); }
			set { WriteFormula((object)value, true); }
		}

		/// <summary>One formula for several cells is adjusted to each cell, as Excel does with relative references.</summary>
		void WriteFormula(object value, bool r1c1)
		{
			if (value is Array)
			{
				Write(value, (cell, v) => Xl.SetText(cell, Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), r1c1));
				return;
			}
			string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
			string relative = null;
			Write(text, (cell, v) =>
			{
				if (text.Length > 1 && text[0] == '=' && !r1c1)
				{
					if (relative == null)
					{
						Xl.SetText(cell, text, false);
						relative = "=" + cell.FormulaR1C1;
					}
					else
						Xl.SetText(cell, relative, true);
				}
				else
					Xl.SetText(cell, text, r1c1);
			});
		}

		/// <summary>Cells of the areas that hold contents, with how many cells the areas have.</summary>
		List<IXLCell> UsedCells(out long total)
		{
			total = _areas.Sum(a => a.Cells);
			return _areas.SelectMany(a => a.Of(Sheet).CellsUsed(XLCellsUsedOptions.Contents)).ToList();
		}

		/// <summary>True when every cell passes, false when none does, DBNull when mixed.</summary>
		object AllOrNone(Func<IXLCell, bool> test)
		{
			lock (Sync)
			{
				long total;
				var used = UsedCells(out total);
				long passing = used.Count(test);
				if (passing == total)
					return true;
				if (passing == 0)
					return false;
				return DBNull.Value;
			}
		}

		public dynamic HasFormula { get { return AllOrNone(c => c.HasFormula); } }

		public dynamic HasArray { get { return AllOrNone(c => c.HasArrayFormula); } }

		public Range CurrentArray
		{
			get
			{
				lock (Sync)
				{
					var cell = Sheet.Cell(Row, Column);
					if (!cell.HasArrayFormula)
						throw Xl.Fail("No cells were found.");
					var f = cell.FormulaReference;
					return new Range(_ws, new List<Area> { new Area(f.FirstAddress.RowNumber, f.FirstAddress.ColumnNumber, f.LastAddress.RowNumber, f.LastAddress.ColumnNumber) });
				}
			}
		}

		public dynamic FormulaArray
		{
			get
			{
				lock (Sync)
				{
					var cell = Sheet.Cell(Row, Column);
					if (First.Cells == 1 || cell.HasArrayFormula && CurrentArray.First.Contains(First))
						return Xl.FormulaText(cell, false);
					return DBNull.Value;
				}
			}
			set
			{
				string text = Convert.ToString((object)value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
				Change(() =>
				{
					if (_areas.Count != 1)
						throw Xl.Fail("Unable to set the FormulaArray property of the Range class");
					CheckArrays(_areas);
					ClearArrays(_areas);
					var range = First.Of(Sheet);
					if (text.Length > 1 && text[0] == '=')
						range.FormulaArrayA1 = text.Substring(1);
					else
						foreach (var cell in range.Cells())
							Xl.SetText(cell, text, false);
				});
			}
		}

		public Interior Interior { get { return new Interior(this); } }

		public dynamic NumberFormat
		{
			get
			{
				lock (Sync)
				{
					var formats = CellStyles().Select(s => NumberFormats.Text(s.NumberFormat)).Distinct().ToList();
					return formats.Count == 1 ? (object)formats[0] : DBNull.Value;
				}
			}
			set
			{
				string format = Convert.ToString((object)value);
				Change(() =>
				{
					foreach (var a in _areas)
						NumberFormats.Set(a.Of(Sheet).Style.NumberFormat, format);
				});
			}
		}

		public dynamic PrefixCharacter
		{
			get
			{
				lock (Sync)
					return Sheet.Cell(Row, Column).Style.IncludeQuotePrefix ? "'" : "";
			}
		}

		/// <summary>Styles of the cells of the areas: those with their own, plus the sheet's for the rest.</summary>
		internal List<IXLStyle> CellStyles()
		{
			long total = _areas.Sum(a => a.Cells);
			var cells = _areas.SelectMany(a => a.Of(Sheet).CellsUsed(XLCellsUsedOptions.All)).ToList();
			var styles = cells.Select(c => c.Style).ToList();
			if (cells.Count < total)
				styles.Add(Sheet.Style);
			return styles;
		}

		internal void ApplyStyle(Action<IXLStyle> apply)
		{
			Change(() =>
			{
				foreach (var a in _areas)
					apply(a.Of(Sheet).Style);
			});
		}

		public Range MergeArea
		{
			get
			{
				lock (Sync)
				{
					var merged = Sheet.MergedRanges.FirstOrDefault(m => m.RangeAddress.Contains(Sheet.Cell(Row, Column).Address));
					if (merged == null)
						return FirstCell;
					var a = merged.RangeAddress;
					return new Range(_ws, new List<Area> { new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber) });
				}
			}
		}

		public ListObject ListObject
		{
			get
			{
				lock (Sync)
				{
					var table = Sheet.Tables.FirstOrDefault(t => t.RangeAddress.Contains(Sheet.Cell(Row, Column).Address));
					return table == null ? null : new ListObject(_ws, table);
				}
			}
		}

		public FormatConditions FormatConditions { get { return new FormatConditions(this); } }

		/// <summary>Selects the range on the active sheet; the active cell moves to its first cell.</summary>
		public dynamic Select()
		{
			var app = _ws.Application;
			if (app.ActiveWorksheet != _ws)
				throw Xl.Fail("Select method of Range class failed");
			_ws.Selection = new Range(_ws, _areas);
			return true;
		}

		/// <summary>Makes a cell of the selection the active cell, or selects the range.</summary>
		public dynamic Activate()
		{
			var app = _ws.Application;
			if (app.ActiveWorksheet != _ws)
				throw Xl.Fail("Activate method of Range class failed");
			if (First.Cells == 1 && _ws.Selection.AreaList.Any(a => a.Contains(First)))
				_ws.ActiveCell = FirstCell;
			else
				_ws.Selection = new Range(_ws, _areas);
			return true;
		}

		public override string ToString()
		{
			// Excel's interop Range is a COM object whose ToString gives only the type name
			// (System.__ComObject). This stub instead gives "Range " followed by the external
			// address, such as "Range [Book1]Sheet1!$A$1".
			return "Range " + get_Address(External: true);
		}
	}

	public partial class Areas : IEnumerable
	{
		readonly Range _range;

		internal Areas(Range range)
		{
			_range = range;
		}

		public int Count { get { return _range.AreaList.Count; } }

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public Range this[int Index]
		{
			get
			{
				if (Index < 1 || Index > Count)
					throw Xl.Fail("Subscript out of range");
				return new Range(_range.Worksheet, new List<Area> { _range.AreaList[Index - 1] });
			}
		}

		public Range Item(int Index)
		{
			return this[Index];
		}

		public IEnumerator GetEnumerator()
		{
			for (int i = 1; i <= Count; i++)
				yield return this[i];
		}
	}

	/// <summary>Excel's built-in number format texts for ClosedXML's format ids.</summary>
	internal static partial class NumberFormats
	{
		static readonly Dictionary<int, string> BuiltIn = new Dictionary<int, string>
		{
			{ 0, "General" }, { 1, "0" }, { 2, "0.00" }, { 3, "#,##0" }, { 4, "#,##0.00" }, { 9, "0%" }, { 10, "0.00%" },
			{ 11, "0.00E+00" }, { 12, "# ?/?" }, { 13, "# ??/??" }, { 14, "m/d/yyyy" }, { 15, "d-mmm-yy" }, { 16, "d-mmm" },
			{ 17, "mmm-yy" }, { 18, "h:mm AM/PM" }, { 19, "h:mm:ss AM/PM" }, { 20, "h:mm" }, { 21, "h:mm:ss" },
			{ 22, "m/d/yyyy h:mm" }, { 37, "#,##0 ;(#,##0)" }, { 38, "#,##0 ;[Red](#,##0)" }, { 39, "#,##0.00;(#,##0.00)" },
			{ 40, "#,##0.00;[Red](#,##0.00)" }, { 45, "mm:ss" }, { 46, "[h]:mm:ss" }, { 47, "mmss.0" }, { 48, "##0.0E+0" }, { 49, "@" }
		};

		public static string Text(IXLNumberFormat format)
		{
			if (!string.IsNullOrEmpty(format.Format))
				return format.Format;
			string text;
			return BuiltIn.TryGetValue(format.NumberFormatId, out text) ? text : "General";
		}

		public static void Set(IXLNumberFormat target, string format)
		{
			var id = BuiltIn.Where(p => p.Value == format).Select(p => (int?)p.Key).FirstOrDefault();
			if (id != null)
				target.NumberFormatId = id.Value;
			else
				target.Format = format;
		}
	}
}
