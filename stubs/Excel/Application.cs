// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): the Application object.
// Cells are kept in ClosedXML workbooks; every ClosedXML access is made under SyncRoot, because the
// add-in calls in from worker threads while the host window paints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	public partial class Application
	{
		/// <summary>Host side: lock taken around every access to the ClosedXML model.</summary>
		public readonly object SyncRoot = new object();

		/// <summary>Host side: raised after values, fills, selection, sheets or visibility change.</summary>
		public event EventHandler Changed;

		/// <summary>Host side: key (OnKey syntax) to macro name.</summary>
		public Dictionary<string, string> KeyBindings { get; } = new Dictionary<string, string>();

		/// <summary>Host side: the window handle of the host window, 0 when there is none.</summary>
		public int Hwnd { get; set; }

		bool _screenUpdating = true;
		bool _changePending;
		internal int NewBookCount;
		internal Workbook _activeWorkbook;

		public Application()
		{
			Workbooks = new Workbooks(this);
			AutoCorrect = new AutoCorrect();
			Calculation = XlCalculation.xlCalculationAutomatic;
			EnableEvents = true;
		}

		public Workbooks Workbooks { get; private set; }

		public Workbook ActiveWorkbook { get { return _activeWorkbook; } }

		public dynamic ActiveSheet { get { return _activeWorkbook?.ActiveSheet; } }

		internal Worksheet ActiveWorksheet { get { return _activeWorkbook?.ActiveWorksheet; } }

		public dynamic Selection { get { return ActiveWorksheet?.Selection; } }

		public Range ActiveCell { get { return ActiveWorksheet?.ActiveCell; } }

		public Window ActiveWindow { get { return _activeWorkbook == null ? null : new Window(_activeWorkbook); } }

		public XlCalculation Calculation { get; set; }

		public bool EnableEvents { get; set; }

		public AutoCorrect AutoCorrect { get; private set; }

		public bool ScreenUpdating
		{
			get { return _screenUpdating; }
			set
			{
				_screenUpdating = value;
				if (value && _changePending)
					Notify();
			}
		}

		public string Version { get { return "16.0"; } }

		public int Build { get { return typeof(Application).Assembly.GetName().Version.Build; } }

		public string Path { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'); } }

		/// <summary>Range[Cell1, Cell2] in the context of the active sheet.</summary>
		public RangeIndexer Range
		{
			get
			{
				return new RangeIndexer((a, b) =>
				{
					var ws = ActiveWorksheet;
					if (ws == null)
						throw Xl.Fail("No active sheet");
					return ws.ResolveRange(a, b);
				});
			}
		}

		public Range Union(Range Arg1, Range Arg2, params object[] args)
		{
			var all = new List<Range> { Arg1, Arg2 };
			if (args != null)
				all.AddRange(args.OfType<Range>());
			if (all.Any(r => r == null))
				throw Xl.Fail("Union needs ranges");
			var ws = all[0].Worksheet;
			if (all.Any(r => r.Worksheet != ws))
				throw Xl.Fail("Method 'Union' of object '_Application' failed");
			var areas = new List<Area>();
			foreach (var r in all)
				areas.AddRange(r.AreaList);
			return new Range(ws, Area.MergeAdjacent(areas));
		}

		/// <summary>Evaluates a formula or a reference in the context of the active sheet.</summary>
		public dynamic Evaluate(object Name)
		{
			var ws = ActiveWorksheet;
			if (ws == null)
				return Xl.ErrorCode(Xl.ErrName);
			return ws.Evaluate(Name);
		}

		/// <summary>Runs a macro "Book.xlam!Proc" or "Proc" of an open workbook's VBA module.</summary>
		public dynamic Run(object Macro, params object[] args)
		{
			string macro = Convert.ToString(Macro);
			string book = null, proc = macro;
			int bang = macro.LastIndexOf('!');
			if (bang >= 0)
			{
				book = macro.Substring(0, bang).Trim('\'');
				proc = macro.Substring(bang + 1);
			}
			Workbook wb;
			if (book != null)
				wb = Workbooks.AllBooks.FirstOrDefault(w => string.Equals(w.Name, book, StringComparison.OrdinalIgnoreCase));
			else
				wb = Workbooks.AllBooks.FirstOrDefault(w => w.Module != null);
			if (wb == null || wb.Module == null)
				throw Xl.Fail("Cannot run the macro '" + macro + "'. The macro may not be available in this workbook or all macros may be disabled.");
			var actual = (args ?? new object[0]).Where(a => !(a is System.Reflection.Missing)).ToArray();
			return wb.Module.Invoke(proc, actual);
		}

		/// <summary>Binds a key to a macro; an empty procedure (or none) releases the key.</summary>
		public void OnKey(string Key, object Procedure = null)
		{
			string proc = Procedure as string;
			lock (SyncRoot)
			{
				if (string.IsNullOrEmpty(proc))
					KeyBindings.Remove(Key);
				else
					KeyBindings[Key] = proc;
			}
		}

		/// <summary>Keys sent to the active cell's editing, as Excel's window receives them.</summary>
		public void SendKeys(object Keys, object Wait = null)
		{
			var ws = ActiveWorksheet;
			if (ws != null)
				KeyInput.Send(ws, Convert.ToString(Keys));
		}

		/// <summary>Raises Changed, or keeps it for later while screen updating is off.</summary>
		internal void Notify()
		{
			if (!_screenUpdating)
			{
				_changePending = true;
				return;
			}
			_changePending = false;
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	public partial class AutoCorrect
	{
		public bool AutoFillFormulasInLists { get; set; } = true;
	}

	public partial class Window
	{
		readonly Workbook _workbook;

		internal Window(Workbook workbook)
		{
			_workbook = workbook;
		}

		public Sheets SelectedSheets
		{
			get { return new Sheets(_workbook, () => _workbook.SelectedSheets.ToList()); }
		}
	}
}
