// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): defined names of book and
// sheet scope (Names, Name) and tables (ListObjects, ListObject), kept by ClosedXML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>A book's names (its own and, as "Sheet!Name", those of its sheets) or one sheet's names.</summary>
	public partial class Names : IEnumerable
	{
		readonly Workbook _workbook;
		readonly Worksheet _sheet;

		internal Names(Workbook workbook, Worksheet sheet)
		{
			_workbook = workbook;
			_sheet = sheet;
		}

		object Sync { get { return _workbook.Application.SyncRoot; } }

		List<NameObject> List()
		{
			lock (Sync)
			{
				if (_sheet != null)
					return _sheet.Sheet.DefinedNames.Select(n => new NameObject(_workbook, _sheet, n)).ToList();
				// Numbers count the book's own names first, then each sheet's names in sheet
				// order. Excel's Names collection is in alphabetical order instead, so Item(n) can
				// give a different name here than in Excel.
				var list = _workbook.Book.DefinedNames.Select(n => new NameObject(_workbook, null, n)).ToList();
				foreach (var ws in _workbook.AllSheets)
					list.AddRange(ws.Sheet.DefinedNames.Select(n => new NameObject(_workbook, ws, n)));
				return list;
			}
		}

		public int Count { get { return List().Count; } }

		public Application Application { get { return _workbook.Application; } }

		public dynamic Parent { get { return (object)_sheet ?? _workbook; } }

		public IEnumerator GetEnumerator()
		{
			return List().GetEnumerator();
		}

		/// <summary>A name by its number, its text ("Name" or "Sheet!Name"), or what it refers to.</summary>
		public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
		{
			var list = List();
			NameObject found = null;
			object key = !Xl.IsMissing(Index) ? Index : IndexLocal;
			if (key is string text)
			{
				found = list.FirstOrDefault(n => string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase));
				if (found == null)
				{
					// A plain name finds the active sheet's own name before the book's.
					var active = _workbook.ActiveWorksheet;
					found = list.FirstOrDefault(n => n.ScopeSheet == active && string.Equals(n.LocalName, text, StringComparison.OrdinalIgnoreCase))
						?? list.FirstOrDefault(n => string.Equals(n.LocalName, text, StringComparison.OrdinalIgnoreCase));
				}
			}
			else if (!Xl.IsMissing(key))
			{
				int i = Convert.ToInt32(key);
				if (i >= 1 && i <= list.Count)
					found = list[i - 1];
			}
			else if (!Xl.IsMissing(RefersTo))
				found = list.FirstOrDefault(n => string.Equals(n.RefersTo, Convert.ToString(RefersTo), StringComparison.OrdinalIgnoreCase));
			if (found == null)
				throw Xl.Fail("Invalid name");
			return found;
		}

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public Name this[object Index] { get { return Item(Index); } }

		/// <summary>Adds a name for a reference or a formula ("=Sheet1!$A$1", "=0.05"), in this book's or this sheet's scope.</summary>
		public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
			object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null,
			object RefersToR1C1Local = null)
		{
			// In this stub, MacroType, ShortcutKey, Category, CategoryLocal, RefersToR1C1 and
			// RefersToR1C1Local are ignored. Excel, by contrast, takes the reference from
			// RefersToR1C1 when RefersTo is not given.
			string name = Convert.ToString(!Xl.IsMissing(Name) ? Name : NameLocal);
			object target = !Xl.IsMissing(RefersTo) ? RefersTo : RefersToLocal;
			string formula = target is Range r ? "=" + r.get_Address(External: true).Replace("[" + _workbook.Name + "]", "") : Convert.ToString(target, System.Globalization.CultureInfo.InvariantCulture);
			formula = formula.StartsWith("=") ? formula.Substring(1) : formula;
			NameObject result;
			lock (Sync)
			{
				var names = _sheet != null ? _sheet.Sheet.DefinedNames : _workbook.Book.DefinedNames;
				var dn = names.Add(name, formula);
				if (!Xl.IsMissing(Visible))
					dn.Visible = Convert.ToBoolean(Visible);
				result = new NameObject(_workbook, _sheet, dn);
			}
			_workbook.Application.Notify();
			return result;
		}
	}

	/// <summary>A defined name (an interface, as in Excel's interop, so it can have a member called Name).</summary>
	public partial interface Name
	{
		string Name { get; }
		Application Application { get; }
		dynamic Parent { get; }
		string RefersTo { get; }
		dynamic Value { get; }
		bool Visible { get; }
		Range RefersToRange { get; }
	}

	internal partial class NameObject : Name
	{
		readonly Workbook _workbook;
		readonly IXLDefinedName _name;

		internal NameObject(Workbook workbook, Worksheet scopeSheet, IXLDefinedName name)
		{
			_workbook = workbook;
			ScopeSheet = scopeSheet;
			_name = name;
		}

		internal Worksheet ScopeSheet { get; private set; }

		object Sync { get { return _workbook.Application.SyncRoot; } }

		internal string LocalName { get { lock (Sync) return _name.Name; } }

		/// <summary>"Name" for a book's name, "Sheet1!Name" for a sheet's.</summary>
		public string Name
		{
			get { return ScopeSheet == null ? LocalName : Xl.QuoteIfNeeded(ScopeSheet.Name) + "!" + LocalName; }
		}

		public Application Application { get { return _workbook.Application; } }

		/// <summary>The sheet for a sheet's name, else the workbook.</summary>
		public dynamic Parent { get { return (object)ScopeSheet ?? _workbook; } }

		public string RefersTo
		{
			get
			{
				lock (Sync)
				{
					string f = _name.RefersTo ?? "";
					return f.StartsWith("=") ? f : "=" + f;
				}
			}
		}

		public dynamic Value { get { return RefersTo; } }

		public bool Visible
		{
			get { lock (Sync) return _name.Visible; }
		}

		/// <summary>The range the name refers to; fails for a name that is not a reference.</summary>
		public Range RefersToRange
		{
			get
			{
				lock (Sync)
				{
					var context = ScopeSheet ?? _workbook.ActiveWorksheet;
					var range = RefParser.Resolve(context, RefersTo);
					if (range == null)
						throw Xl.Fail("Application-defined or object-defined error");
					return range;
				}
			}
		}

		public override string ToString()
		{
			return RefersTo;
		}
	}

	public partial class ListObjects : IEnumerable
	{
		readonly Worksheet _sheet;

		internal ListObjects(Worksheet sheet)
		{
			_sheet = sheet;
		}

		List<ListObject> List()
		{
			lock (_sheet.Application.SyncRoot)
				return _sheet.Sheet.Tables.Select(t => new ListObject(_sheet, t)).ToList();
		}

		public int Count { get { return List().Count; } }

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public ListObject this[object Index]
		{
			get
			{
				var list = List();
				var found = Index is string name ? list.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
					: Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= list.Count ? list[Convert.ToInt32(Index) - 1] : null;
				if (found == null)
					throw Xl.Fail("Subscript out of range");
				return found;
			}
		}

		public ListObject Item(object Index)
		{
			return this[Index];
		}

		public IEnumerator GetEnumerator()
		{
			return List().GetEnumerator();
		}

		/// <summary>Makes a table of a range whose first row holds the headers.</summary>
		public ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null,
			XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null)
		{
			// SourceType, LinkSource, XlListObjectHasHeaders, Destination and TableStyleName are
			// ignored in this stub, so the first row always becomes the header row and no style is
			// applied. Excel, by contrast, treats the range as having no headers when xlNo is
			// passed and applies the style given in TableStyleName.
			var range = Source as Range;
			if (range == null || range.Worksheet != _sheet)
				throw Xl.Fail("Add method of ListObjects class failed");
			ListObject result;
			lock (_sheet.Application.SyncRoot)
			{
				var table = range.First.Of(_sheet.Sheet).CreateTable();
				result = new ListObject(_sheet, table);
			}
			_sheet.Application.Notify();
			return result;
		}
	}

	public partial class ListObject
	{
		readonly Worksheet _sheet;
		readonly IXLTable _table;

		internal ListObject(Worksheet sheet, IXLTable table)
		{
			_sheet = sheet;
			_table = table;
		}

		object Sync { get { return _sheet.Application.SyncRoot; } }

		public string Name
		{
			get { lock (Sync) return _table.Name; }
			set
			{
				lock (Sync)
					_table.Name = value;
				_sheet.Application.Notify();
			}
		}

		public dynamic Parent { get { return _sheet; } }

		Range Block(Func<IXLRangeAddress> address)
		{
			lock (Sync)
			{
				var a = address();
				if (a == null)
					return null;
				return new Range(_sheet, new List<Area> { new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber) });
			}
		}

		public Range Range { get { return Block(() => _table.RangeAddress); } }

		public Range DataBodyRange { get { return Block(() => _table.DataRange?.RangeAddress); } }
	}
}
