// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Workbooks and Workbook, each
// workbook kept in a ClosedXML XLWorkbook (a .xlam add-in holds a VBA module instead).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	public partial class Workbooks : IEnumerable
	{
		readonly Application _app;
		readonly List<Workbook> _books = new List<Workbook>();

		internal Workbooks(Application app)
		{
			_app = app;
		}

		/// <summary>Open books and add-ins; only the books are counted and enumerated, as in Excel.</summary>
		internal List<Workbook> AllBooks { get { return _books; } }

		List<Workbook> Visible { get { return _books.Where(b => !b.IsAddin).ToList(); } }

		public Application Application { get { return _app; } }

		public int Count { get { return Visible.Count; } }

		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public Workbook this[object Index]
		{
			get
			{
				if (Index is string name)
				{
					var wb = _books.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
					if (wb == null)
						throw Xl.Fail("Subscript out of range");
					return wb;
				}
				int i = Convert.ToInt32(Index);
				var visible = Visible;
				if (i < 1 || i > visible.Count)
					throw Xl.Fail("Subscript out of range");
				return visible[i - 1];
			}
		}

		public Workbook Item(object Index)
		{
			return this[Index];
		}

		public IEnumerator GetEnumerator()
		{
			return Visible.GetEnumerator();
		}

		/// <summary>A new book with one sheet, Sheet1, which becomes the active book.</summary>
		public Workbook Add(object Template = null)
		{
			Workbook wb;
			lock (_app.SyncRoot)
			{
				var book = new XLWorkbook();
				book.Worksheets.Add("Sheet1");
				wb = new Workbook(_app, book, "Book" + (++_app.NewBookCount), null);
				_books.Add(wb);
				_app._activeWorkbook = wb;
			}
			_app.Notify();
			return wb;
		}

		/// <summary>Opens a .xlsx book through ClosedXML, or a .xlam add-in (the text of a VBA module).</summary>
		public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
			object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
			object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
			object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
		{
			string path = System.IO.Path.GetFullPath(Filename);
			if (!File.Exists(path))
				throw Xl.Fail("'" + Filename + "' could not be found.");
			string name = System.IO.Path.GetFileName(path);
			var open = _books.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
			if (open != null)
				return open;
			Workbook wb;
			if (string.Equals(System.IO.Path.GetExtension(path), ".xlam", StringComparison.OrdinalIgnoreCase))
			{
				lock (_app.SyncRoot)
				{
					var book = new XLWorkbook();
					book.Worksheets.Add("Sheet1");
					wb = new Workbook(_app, book, name, path) { IsAddin = true };
					_books.Add(wb);
				}
				wb.Module = ExcelStub.VbaModule.Load(_app, path);
				return wb;
			}
			lock (_app.SyncRoot)
			{
				var book = new XLWorkbook(path);
				if (book.Worksheets.Count == 0)
					book.Worksheets.Add("Sheet1");
				wb = new Workbook(_app, book, name, path);
				// Formulas read from the file get the same calculable form as formulas written later.
				foreach (var sheet in book.Worksheets)
					foreach (var cell in sheet.CellsUsed(c => c.HasFormula))
						Evaluator.Prepare(wb.Wrap(sheet), cell);
				_books.Add(wb);
				_app._activeWorkbook = wb;
			}
			_app.Notify();
			return wb;
		}
	}

	public partial class Workbook
	{
		readonly Application _app;
		readonly Dictionary<IXLWorksheet, Worksheet> _sheets = new Dictionary<IXLWorksheet, Worksheet>();
		internal Worksheet _active;

		/// <summary>Host side: the ClosedXML book that holds the cells.</summary>
		public XLWorkbook Book { get; private set; }

		/// <summary>Host side: true for a .xlam add-in, which shows no sheets.</summary>
		public bool IsAddin { get; internal set; }

		/// <summary>Host side: the VBA module of an add-in.</summary>
		public ExcelStub.VbaModule Module { get; set; }

		/// <summary>Host side: the sheets selected in the window (the active one among them).</summary>
		public List<Worksheet> SelectedSheets { get; private set; }

		internal Workbook(Application app, XLWorkbook book, string name, string fullName)
		{
			_app = app;
			Book = book;
			Name = name;
			FullName = fullName ?? name;
			Path = fullName == null ? "" : System.IO.Path.GetDirectoryName(fullName);
			var first = book.Worksheets.FirstOrDefault(s => s.TabActive && s.Visibility == XLWorksheetVisibility.Visible)
				?? book.Worksheets.FirstOrDefault(s => s.Visibility == XLWorksheetVisibility.Visible)
				?? book.Worksheets.First();
			_active = Wrap(first);
			SelectedSheets = new List<Worksheet> { _active };
		}

		public Application Application { get { return _app; } }

		public dynamic Parent { get { return _app; } }

		public string Name { get; private set; }

		public string FullName { get; private set; }

		public string Path { get; private set; }

		public Sheets Worksheets { get { return new Sheets(this, () => AllSheets); } }

		public Sheets Sheets { get { return Worksheets; } }

		public Names Names { get { return new Names(this, null); } }

		public dynamic ActiveSheet { get { return _active; } }

		internal Worksheet ActiveWorksheet { get { return _active; } }

		public void Activate()
		{
			lock (_app.SyncRoot)
				_app._activeWorkbook = this;
			_app.Notify();
		}

		internal List<Worksheet> AllSheets
		{
			get
			{
				lock (_app.SyncRoot)
					return Book.Worksheets.OrderBy(s => s.Position).Select(Wrap).ToList();
			}
		}

		internal Worksheet Wrap(IXLWorksheet sheet)
		{
			lock (_app.SyncRoot)
			{
				Worksheet ws;
				if (!_sheets.TryGetValue(sheet, out ws))
				{
					ws = new Worksheet(this, sheet);
					_sheets.Add(sheet, ws);
				}
				return ws;
			}
		}

		internal Worksheet FindSheet(string name)
		{
			lock (_app.SyncRoot)
			{
				IXLWorksheet sheet;
				return Book.Worksheets.TryGetWorksheet(name, out sheet) ? Wrap(sheet) : null;
			}
		}
	}
}
