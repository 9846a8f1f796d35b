// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Sheets, Worksheet and the
// keys sent to a sheet's cell editing (SendKeys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	public partial class Sheets : IEnumerable
	{
		readonly Workbook _workbook;
		readonly Func<List<Worksheet>> _list;

		internal Sheets(Workbook workbook, Func<List<Worksheet>> list)
		{
			_workbook = workbook;
			_list = list;
		}

		public Application Application { get { return _workbook.Application; } }

		public dynamic Parent { get { return _workbook; } }

		public int Count { get { return _list().Count; } }

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public dynamic this[object Index]
		{
			get
			{
				var list = _list();
				Worksheet ws = null;
				if (Index is string name)
					ws = list.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
				else
				{
					int i = Convert.ToInt32(Index);
					if (i >= 1 && i <= list.Count)
						ws = list[i - 1];
				}
				if (ws == null)
					throw Xl.Fail("Subscript out of range");
				return ws;
			}
		}

		public dynamic Item(object Index)
		{
			return this[Index];
		}

		public IEnumerator GetEnumerator()
		{
			return _list().GetEnumerator();
		}

		/// <summary>Adds a new sheet before the active sheet (or Before/After the one given) and activates it.</summary>
		public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
		{
			// Count and Type are ignored here, so exactly one worksheet is added. Excel adds Count
			// sheets of the given Type.
			var app = _workbook.Application;
			Worksheet ws;
			lock (app.SyncRoot)
			{
				var book = _workbook.Book;
				int n = 1;
				while (book.Worksheets.Contains("Sheet" + n))
					n++;
				int position;
				if (Before is Worksheet before)
					position = before.Index;
				else if (After is Worksheet after)
					position = after.Index + 1;
				else
					position = _workbook.ActiveWorksheet.Index;
				ws = _workbook.Wrap(book.Worksheets.Add("Sheet" + n, position));
			}
			ws.Activate();
			return ws;
		}
	}

	public partial class Worksheet
	{
		readonly Workbook _workbook;
		Range _selection;
		Range _activeCell;
		internal string EditText;

		internal Worksheet(Workbook workbook, IXLWorksheet sheet)
		{
			_workbook = workbook;
			Sheet = sheet;
		}

		/// <summary>Host side: the ClosedXML sheet.</summary>
		public IXLWorksheet Sheet { get; private set; }

		internal Workbook Workbook { get { return _workbook; } }

		public Application Application { get { return _workbook.Application; } }

		public dynamic Parent { get { return _workbook; } }

		public string Name
		{
			get { lock (Application.SyncRoot) return Sheet.Name; }
			set
			{
				lock (Application.SyncRoot)
					Sheet.Name = value;
				Application.Notify();
			}
		}

		public int Index
		{
			get { lock (Application.SyncRoot) return Sheet.Position; }
		}

		public XlSheetVisibility Visible
		{
			get
			{
				lock (Application.SyncRoot)
				{
					switch (Sheet.Visibility)
					{
						case XLWorksheetVisibility.Hidden: return XlSheetVisibility.xlSheetHidden;
						case XLWorksheetVisibility.VeryHidden: return XlSheetVisibility.xlSheetVeryHidden;
						default: return XlSheetVisibility.xlSheetVisible;
					}
				}
			}
			set
			{
				lock (Application.SyncRoot)
				{
					var v = value == XlSheetVisibility.xlSheetVisible ? XLWorksheetVisibility.Visible
						: value == XlSheetVisibility.xlSheetVeryHidden ? XLWorksheetVisibility.VeryHidden
						: XLWorksheetVisibility.Hidden;
					if (v != XLWorksheetVisibility.Visible && Sheet.Visibility == XLWorksheetVisibility.Visible)
					{
						var others = _workbook.AllSheets.Where(s => s != this && s.Sheet.Visibility == XLWorksheetVisibility.Visible).ToList();
						// A book keeps at least one visible sheet.
						if (others.Count == 0)
							throw Xl.Fail("Unable to set the Visible property of the Worksheet class");
						_workbook.SelectedSheets.Remove(this);
						if (_workbook._active == this)
						{
							var next = others.FirstOrDefault(s => s.Index > Index) ?? others.Last();
							_workbook._active = next;
							if (_workbook.SelectedSheets.Count == 0)
								_workbook.SelectedSheets.Add(next);
						}
					}
					Sheet.Visibility = v;
				}
				Application.Notify();
			}
		}

		public Range Cells { get { return new Range(this, new List<Area> { Area.Sheet }); } }

		public Range Rows { get { return new Range(this, new List<Area> { Area.Sheet }, RangeMode.Rows); } }

		public Range Columns { get { return new Range(this, new List<Area> { Area.Sheet }, RangeMode.Columns); } }

		/// <summary>Range[Cell1, Cell2]: an address, a name or a table, or the block between two ranges.</summary>
		public RangeIndexer Range
		{
			get { return new RangeIndexer((a, b) => ResolveRange(a, b)); }
		}

		/// <summary>From the first to the last cell holding a value, a formula or a format; A1 for an empty sheet.</summary>
		public Range UsedRange
		{
			get
			{
				lock (Application.SyncRoot)
				{
					var used = Sheet.RangeUsed(XLCellsUsedOptions.All);
					if (used == null)
						return new Range(this, new List<Area> { new Area(1, 1, 1, 1) });
					var a = used.RangeAddress;
					return new Range(this, new List<Area> { new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber) });
				}
			}
		}

		public Names Names { get { return new Names(_workbook, this); } }

		public ListObjects ListObjects { get { return new ListObjects(this); } }

		/// <summary>Host side (and Excel's window): the selected range of this sheet.</summary>
		public Range Selection
		{
			get { return _selection ?? (_selection = new Range(this, new List<Area> { new Area(1, 1, 1, 1) })); }
			set
			{
				lock (Application.SyncRoot)
				{
					_selection = value;
					_activeCell = value == null ? null : value.FirstCell;
				}
				Application.Notify();
			}
		}

		/// <summary>Host side (and Excel's window): the active cell of this sheet.</summary>
		public Range ActiveCell
		{
			get { return _activeCell ?? (_activeCell = Selection.FirstCell); }
			set
			{
				lock (Application.SyncRoot)
					_activeCell = value;
				Application.Notify();
			}
		}

		public void Activate()
		{
			lock (Application.SyncRoot)
			{
				if (Sheet.Visibility != XLWorksheetVisibility.Visible)
					throw Xl.Fail("Activate method of Worksheet class failed");
				_workbook._active = this;
				if (!_workbook.SelectedSheets.Contains(this))
				{
					_workbook.SelectedSheets.Clear();
					_workbook.SelectedSheets.Add(this);
				}
				Application._activeWorkbook = _workbook;
			}
			Application.Notify();
		}

		/// <summary>Selects this sheet, alone or (Replace false) added to the selected sheets.</summary>
		public void Select(object Replace = null)
		{
			bool replace = Replace == null || Replace is System.Reflection.Missing || Convert.ToBoolean(Replace);
			lock (Application.SyncRoot)
			{
				if (Sheet.Visibility != XLWorksheetVisibility.Visible)
					throw Xl.Fail("Select method of Worksheet class failed");
				if (replace)
				{
					_workbook.SelectedSheets.Clear();
					_workbook._active = this;
					Application._activeWorkbook = _workbook;
				}
				if (!_workbook.SelectedSheets.Contains(this))
					_workbook.SelectedSheets.Add(this);
			}
			Application.Notify();
		}

		/// <summary>Evaluates a formula or a reference in the context of this sheet.</summary>
		public dynamic Evaluate(object Name)
		{
			return Evaluator.Evaluate(this, Convert.ToString(Name));
		}

		internal Range ResolveRange(object cell1, object cell2)
		{
			Range r1 = ToRange(cell1);
			if (cell2 == null || cell2 is System.Reflection.Missing)
				return r1;
			Range r2 = ToRange(cell2);
			if (r1.Worksheet != r2.Worksheet)
				throw Xl.Fail("Method 'Range' of object '_Worksheet' failed");
			var all = r1.AreaList.Concat(r2.AreaList).ToList();
			return new Range(r1.Worksheet, new List<Area> { new Area(all.Min(a => a.R1), all.Min(a => a.C1), all.Max(a => a.R2), all.Max(a => a.C2)) });
		}

		Range ToRange(object cell)
		{
			if (cell is Range r)
				return r;
			var text = cell as string;
			if (text == null)
				throw Xl.Fail("Method 'Range' of object '_Worksheet' failed");
			lock (Application.SyncRoot)
			{
				var range = RefParser.Resolve(this, text);
				if (range == null)
					throw Xl.Fail("Method 'Range' of object '_Worksheet' failed");
				return range;
			}
		}
	}

	/// <summary>
	/// Keys sent with SendKeys to the active sheet: {F2} edits the active cell's formula, characters
	/// type into the edit, {ENTER} or ~ enters it, Ctrl+Shift+Enter enters it as an array formula over
	/// the selection, {ESC} drops it, {BS} deletes a character.
	/// </summary>
	internal static partial class KeyInput
	{
		public static void Send(Worksheet ws, string keys)
		{
			bool shift = false, ctrl = false;
			for (int i = 0; i < keys.Length; i++)
			{
				char ch = keys[i];
				string key;
				if (ch == '+') { shift = true; continue; }
				if (ch == '^') { ctrl = true; continue; }
				// '%' is dropped, so the key after it arrives without Alt. SendKeys would hold Alt
				// for that key. Parentheses that group keys under a modifier, as in +(ab), are
				// also not handled: they are typed as plain characters.
				if (ch == '%') continue;
				if (ch == '{')
				{
					int end = keys.IndexOf('}', i + 2);
					if (end < 0)
						end = keys.Length - 1;
					// Braced names that Press does not know, such as {TAB}, arrow keys or a repeat
					// count like {LEFT 3}, do nothing in this stub. SendKeys would send them.
					key = keys.Substring(i + 1, end - i - 1).ToUpperInvariant();
					i = end;
				}
				else if (ch == '~')
					key = "ENTER";
				else
					key = ch.ToString();
				Press(ws, key, shift, ctrl);
				shift = ctrl = false;
			}
		}

		static void Press(Worksheet ws, string key, bool shift, bool ctrl)
		{
			switch (key)
			{
				case "F2":
					ws.EditText = ws.ActiveCell.Formula as string ?? "";
					break;
				case "ESC":
				case "ESCAPE":
					ws.EditText = null;
					break;
				case "BS":
				case "BKSP":
				case "BACKSPACE":
					if (!string.IsNullOrEmpty(ws.EditText))
						ws.EditText = ws.EditText.Substring(0, ws.EditText.Length - 1);
					break;
				// The active cell and the selection stay where they are after Enter. Excel, with
				// its default settings, moves the active cell down one row.
				case "ENTER":
					if (ws.EditText != null)
					{
						string text = ws.EditText;
						ws.EditText = null;
						if (ctrl && shift)
							ws.Selection.FormulaArray = text;
						else
							ws.ActiveCell.Formula = text;
					}
					break;
				default:
					if (key.Length == 1)
						ws.EditText = (ws.EditText ?? "") + (shift ? key.ToUpperInvariant() : key);
					break;
			}
		}
	}
}
