/*
 * Helpers for a spreadsheet add-in that scan formula text, convert between cell values, error
 * codes and formula literals, and drive Excel selection and window focus. The bracket and quote
 * finders call each other recursively, so nested brackets and quoted text are skipped as single
 * units; FindComma and ContentsOfBrackets build on them to split function arguments. SelectRange,
 * SetArrayFormula and ExcelState share the global Excel application and window handle in GL and
 * temporarily change Excel's state, restoring it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace MiteFen
{
	internal static partial class Helpers
	{
		/// <summary>
		/// Mirrors the operator for swapped operands: a &lt; b holds exactly when b &gt; a. Equals,
		/// NotEquals and any other value come back unchanged.
		/// </summary>
		public static Comparison InverseComparison(Comparison comp)
		{
			if(comp == Comparison.Less) return Comparison.More;
			if(comp == Comparison.LessOrEquals) return Comparison.MoreOrEquals;
			if(comp == Comparison.More) return Comparison.Less;
			if(comp == Comparison.MoreOrEquals) return Comparison.LessOrEquals;
			return comp;
		}

		/// <summary>
		/// Dispatches on the character at openingBracket, which must be '(', '[' or '{'. The result
		/// is the index of the matching closer in formula.
		/// </summary>
		public static int FindClosingBracket(string formula, int openingBracket)
		{
			if(formula[openingBracket] == '(') return FindClosingRegularBracket(formula, openingBracket);
			if(formula[openingBracket] == '[') return FindClosingSquareBracket(formula, openingBracket);
			if(formula[openingBracket] == '{') return FindClosingCurlyBracket(formula, openingBracket);
			throw new UnexpectedException("Invalid call to FindClosingBracket");
		}

		static int FindClosingRegularBracket(string formula, int i)
		{
			// Nested brackets and quoted text are skipped whole by jumping i to their closing
			// index, so a ')' inside "a)b" or inside [x)] is never taken as the match.
			while(++i < formula.Length)
			{
				if(formula[i] == ')') return i;
				if(formula[i] == '(') i = FindClosingRegularBracket(formula, i);
				else if(formula[i] == '[') i = FindClosingSquareBracket(formula, i);
				else if(formula[i] == '{') i = FindClosingCurlyBracket(formula, i);
				else if(formula[i] == '\'' || formula[i] == '"') i = FindClosingQuote(formula, i);
			}
			throw new UnexpectedException("Closing regular bracket not found");
		}

		static int FindClosingCurlyBracket(string formula, int i)
		{
			while(++i < formula.Length)
			{
				if(formula[i] == '}') return i;
				// Only double-quoted text is skipped inside curly brackets. Nested brackets and
				// apostrophes are treated as plain characters.
				if(formula[i] == '"') i = FindClosingQuote(formula, i);
			}
			throw new UnexpectedException("Closing curly bracket not found");
		}

		static int FindClosingSquareBracket(string formula, int i)
		{
			while(++i < formula.Length)
			{
				if(formula[i] == ']') return i;
				else if(formula[i] == '[') i = FindClosingSquareBracket(formula, i);
				else if(formula[i] == '\'') ++i;
			}
			throw new UnexpectedException("Closing square bracket not found");
		}

		public static int FindOneOfCharaters(string formula, string chars, int startIndex)
		{
			// Matching characters are searched only at the top level. Bracketed groups are skipped
			// whole, so searching "A(1,2),B" for "," returns 6.
			for(int i = startIndex; i < formula.Length; ++i)
			{
				if(chars.IndexOf(formula[i]) >= 0) return i;
				else if(formula[i] == '(' || formula[i] == '{' || formula[i] == '[') i = FindClosingBracket(formula, i);
				if(formula[i] == '\'' || formula[i] == '"') i = FindClosingQuote(formula, i);
			}
			return -1;
		}

		public static int FindClosingQuote(string formula, int openingQuote)
		{
			for(int i = openingQuote + 1; i < formula.Length; ++i)
				if(formula[i] == formula[openingQuote])
				{
					// A doubled quote is an escaped quote and is skipped. In 'it''s', the pair at
					// 3 and 4 is passed over, and 6 is returned.
					if(i < formula.Length - 1 && formula[i + 1] == formula[openingQuote])
						++i;
					else return i;
				}
			throw new UnexpectedException("closing quote not found");
		}

		public static int FindComma(string formula, int start)
		{
			for(int i = start; i < formula.Length; ++i)
			{
				switch(formula[i])
				{
					// Quoted text and bracketed groups are jumped over, so separators inside
					// nested calls are ignored.
					case '"':
					case '\'':
						i = FindClosingQuote(formula, i);
						break;
					case '(':
					case '[':
					case '{':
						i = FindClosingBracket(formula, i);
						break;
					// Both comma and semicolon count as argument separators.
					case ',':
					case ';':
						return i;
				}
			}
			// With no separator left, the length is returned so that callers can take the
			// remaining text up to the end.
			return formula.Length;
		}

		public static bool IsNumeric(string stringToTest)
		{
			int result;
			// Only whole numbers in int range pass, so "1.5" and "3000000000" both give false.
			return int.TryParse(stringToTest, out result);
		}

		public static string ContentsOfBrackets(string formula, int openingBracket)
		{
			int closingBracket = FindClosingBracket(formula, openingBracket);
			// Returns the text strictly between the brackets: for "(a,b)" at 0, the closer is at
			// 4, and Substring(1, 3) gives "a,b".
			return formula.Substring(openingBracket + 1, closingBracket - openingBracket - 1);
		}

		public static CVErr CVError(object value)
		{
			// Excel error values arrive as ints. Each listed int maps to one CVErr member. Any
			// other int or non-int value gives None.
			if(value is int)
				switch((int)value)
				{
					case -2146826281: return CVErr.ErrDiv0;
					case -2146826246: return CVErr.ErrNA;
					case -2146826259: return CVErr.ErrName;
					case -2146826288: return CVErr.ErrNull;
					case -2146826252: return CVErr.ErrNum;
					case -2146826265: return CVErr.ErrRef;
					case -2146826273: return CVErr.ErrValue;
				}
			return CVErr.None;
		}

		public static string CVErrorToString(CVErr err)
		{
			switch(err)
			{
				case CVErr.ErrDiv0: return "#DIV/0!";
				case CVErr.ErrNA: return "#N/A";
				case CVErr.ErrName: return "#NAME?";
				case CVErr.ErrNull: return "#NULL!";
				case CVErr.ErrNum: return "#NUM!";
				case CVErr.ErrRef: return "#REF!";
				case CVErr.ErrValue: return "#VALUE!";
				// None has no error text, so it becomes an empty string. CVErrFromString and
				// CVErrorToInt32 below are the inverses of these two mappings.
				default: return "";
			}
		}

		public static CVErr CVErrFromString(string error)
		{
			switch(error)
			{
				case "#DIV/0!": return CVErr.ErrDiv0;
				case "#N/A": return CVErr.ErrNA;
				case "#NAME?": return CVErr.ErrName;
				case "#NULL!": return CVErr.ErrNull;
				case "#NUM!": return CVErr.ErrNum;
				case "#REF!": return CVErr.ErrRef;
				case "#VALUE!": return CVErr.ErrValue;
				default: return CVErr.None;
			}
		}

		public static int CVErrorToInt32(CVErr err)
		{
			switch(err)
			{
				case CVErr.ErrDiv0: return -2146826281;
				case CVErr.ErrNA: return -2146826246;
				case CVErr.ErrName: return -2146826259;
				case CVErr.ErrNull: return -2146826288;
				case CVErr.ErrNum: return -2146826252;
				case CVErr.ErrRef: return -2146826265;
				case CVErr.ErrValue: return -2146826273;
				default: return 0;
			}
		}

		public static double? ValueAsDouble(object v)
		{
			// An empty cell counts as zero.
			if(v == null)
				return 0;
			// Error ints must be checked before the generic int case below, or they would convert
			// to large negative numbers.
			if(v is int && CVError(v) != CVErr.None) return null;
			if(v is double || v is decimal || v is int || v is bool)
				return Convert.ToDouble(v);
			if(v is DateTime)
				return ((DateTime)v).ToOADate();
			// Strings and other types are not numeric, so the result is null.
			return null;
		}

		public static string ValueToFormulaString(object value, bool emptyAsZero)
		{
			if(value == null)
			{
				if(emptyAsZero) return "0";
				// An empty value becomes the empty string literal "" unless emptyAsZero asks for
				// 0.
				return "\"\"";
			}
			if(value is double)
				return ((double)value).ToString(CultureInfo.InvariantCulture);
			if(value is decimal)
				return ((decimal)value).ToString(CultureInfo.InvariantCulture);
			if(value is bool)
				return ((bool)value).ToString(CultureInfo.InvariantCulture);
			if(value is DateTime)
				return ((DateTime)value).ToOADate().ToString(CultureInfo.InvariantCulture);
			// Error ints are written as their error literal, such as #DIV/0!, and must be tested
			// before plain ints.
			if(value is int && CVError(value) != CVErr.None)
				return CVErrorToString(CVError(value));
			if(value is int)
				return ((int)value).ToString(CultureInfo.InvariantCulture);
			// Other values become string literals with embedded quotes doubled: He said "hi" turns
			// into "He said ""hi""".
			return "\"" + (value.ToString()).Replace("\"", "\"\"") + "\"";
		}

		public static string FilterChars(string input, string chars, bool filterInvalid = false, bool escapeAmpersands = true)
		{
			// Windows Forms doesn't escape ampersands automatically
			var sb = new StringBuilder(input.Length);
			bool found = false;
			for(int i = 0; i < input.Length; ++i)
			{
				found = chars.Contains(input[i]);
				// filterInvalid flips the test: false keeps only characters found in chars, and
				// true keeps only characters not in chars.
				if((filterInvalid ? !found : found))
				{
					sb.Append(input[i]);
					// An ampersand that is kept is doubled. FilterChars("a&b", "&ab") returns
					// "a&&b", so a label shows the character instead of a mnemonic underline.
					if(escapeAmpersands && input[i] == '&') sb.Append(input[i]);
				}
			}
			return sb.ToString();
		}

		public static string RangeDisplayLocation(Range range, RangeDisplayOption option)
		{
			if(option == RangeDisplayOption.LocalToSheet)
				return range.get_Address(false, false, XlReferenceStyle.xlA1, false);
			// The external address includes the workbook in brackets, and the sheet part is
			// apostrophe-quoted when needed.
			string location = range.get_Address(false, false, XlReferenceStyle.xlA1, true);
			// Remove [Workbook] prefix
			int bracket = location.IndexOf(']');
			if(bracket >= 0) location = location.Substring(bracket + 1);
			if(option == RangeDisplayOption.ExternalWithDots)
				location = "[..]" + location;
			else if(option == RangeDisplayOption.ExternalWithBookName)
				location = "[" + (range.Worksheet.Parent as Workbook).Name + "]" + location;
			// Restore the leading apostrophe of a quoted sheet name
			if(location.IndexOf('\'') >= 0) location = "'" + location;
			return location;
		}

		/// <summary>
		/// Activates the range's workbook and sheet, then selects the range. Any failure is
		/// swallowed, and the method either returns false or throws a MessageException, as
		/// throwExceptions asks.
		/// </summary>
		public static bool SelectRange(Range target, bool throwExceptions, IWin32Window form = null)
		{
			if(target != null)
				try
				{
					IntPtr oldParent = new IntPtr(0);
					// On Excel 2013 and later, the form is made an owned window of the current
					// Excel window before activation. The Excel handle seen here is kept so a
					// change can be detected afterwards.
					if(GL.Excel2013Plus && form != null)
					{
						oldParent = GL.ExcelWindow.Handle;
						// If window is already a child of Excel, don't touch it; otherwise a blank window appears for a while
						if(WinAPI.GetWindowLong(form.Handle, WinAPI.GWLParameter.GWL_HWNDPARENT) != oldParent)
						{
							WinAPI.SetWindowLong(form.Handle, WinAPI.GWLParameter.GWL_HWNDPARENT, oldParent);
							WinAPI.SetForegroundWindow(form.Handle);
						}
					}
					target.Worksheet.Parent.Activate();
					target.Worksheet.Activate();
					target.Select();
					// If activating another workbook changed GL.ExcelWindow, the form is
					// re-parented to the new Excel window so it stays attached to it.
					if(GL.Excel2013Plus && form != null && oldParent != GL.ExcelWindow.Handle)
					{
						WinAPI.SetWindowLong(form.Handle, WinAPI.GWLParameter.GWL_HWNDPARENT, GL.ExcelWindow.Handle);
						WinAPI.SetForegroundWindow(form.Handle);
					}
					return true;
				}
				catch { }
			if(throwExceptions) throw new MessageException("Cannot select required cell.", form);
			return false;
		}

		public static void SetArrayFormula(Range targetCell, string formula)
		{
			try
			{
				targetCell.FormulaArray = formula;
			}
			catch(System.Runtime.InteropServices.COMException e)
			{
				// For this one COM error, the array formula is entered through the UI instead.
				// Every other COM error propagates.
				if(e.HResult == -2146827284)	// 0x800A03EC
				{
					Range origSelection = GL.ExcelApp.Selection;
					// If the cell is already part of an array, the whole array is selected, since
					// Excel edits an array only as a unit.
					Range rangeToSelect = targetCell.HasArray ? targetCell.CurrentArray : targetCell;
					SelectRange(rangeToSelect, true);
					rangeToSelect.Formula = formula;
					IntPtr origActiveWindow = WinAPI.GetForegroundWindow();
					bool setActiveExcelWindow = origActiveWindow != GL.ExcelWindow.Handle;
					// SendKeys goes to the foreground window, so Excel is brought forward first.
					if(setActiveExcelWindow) WinAPI.SetForegroundWindow(GL.ExcelWindow.Handle);
					// F2 enters edit mode, and Shift+Ctrl+Enter commits the formula as an array
					// formula. DoEvents lets Excel process the keys before the selection and
					// foreground window are restored.
					GL.ExcelApp.SendKeys("{F2}+^{ENTER}");
					System.Windows.Forms.Application.DoEvents();
					SelectRange(origSelection, true);
					if(setActiveExcelWindow) WinAPI.SetForegroundWindow(origActiveWindow);
				}
				else throw;
			}
		}

		public static void ActivateWorksheet(Worksheet worksheet, bool throwExceptions)
		{
			try
			{
				// The workbook is activated before its worksheet so that the sheet activation
				// applies within the active workbook.
				worksheet.Parent.Activate();
				worksheet.Activate();
			}
			catch
			{
				if(throwExceptions) throw new MessageException("Cannot activate required worksheet.");
			}
		}

		public static bool SameCOMObjects(object object1, object object2)
		{
			// Two interop wrappers can refer to the same COM object, so identity is compared on
			// the IUnknown pointers. Each GetIUnknownForObject adds a reference, which is released
			// before returning.
			IntPtr IUnknown1 = Marshal.GetIUnknownForObject(object1);
			IntPtr IUnknown2 = Marshal.GetIUnknownForObject(object2);
			bool result = (IUnknown1 == IUnknown2);
			Marshal.Release(IUnknown1);
			Marshal.Release(IUnknown2);
			return result;
		}

		public static string IntArrayToHexString(IEnumerable<int> a)
		{
			// Writes each int as uppercase hex, joined by ';'. For example, {255, 16} gives
			// "FF;10", and HexStringToIntArray reverses it.
			return String.Join(";", a.Select(i => i.ToString("X")));
		}

		public static int[] HexStringToIntArray(string hex)
		{
			return hex.Split(';').Select(s => Convert.ToInt32(s, 16)).ToArray();
		}

		public static bool VariantEqualsDouble(object variant, double d)
		{
			// Only double and decimal values can match. An int 5 compared with 5.0 gives false.
			return (variant is double || variant is decimal) && (Convert.ToDouble(variant) == d);
		}

		/// <summary>
		/// Scans the numeric cells of every range in the store and returns a single-cell range for
		/// the best one, judged by isSecondBetter(currentBest, candidate).
		/// </summary>
		private static FastRange FindBestCell(FastRangeStore store, Func<double, double, bool> isSecondBetter)
		{
			FastRange bestRange = null;
			double? bestValue = null;
			foreach(var r in store.Ranges)
			{
				FastRangeCell? bestCell = null;
				foreach(var c in r.Cells(false, true))
				{
					// The first cell holding an error is returned at once, ahead of any numeric
					// comparison.
					if(CVError(c.Value) != CVErr.None)
						return r.SingleCell(c);
					if(c.Value is double || c.Value is decimal)
						if(bestValue == null || isSecondBetter(bestValue.Value, Convert.ToDouble(c.Value)))
						{
							bestValue = Convert.ToDouble(c.Value);
							bestCell = c;
						}
				}
				if(bestCell != null) bestRange = r.SingleCell(bestCell.Value);
			}
			// Null when no range held a double or decimal.
			return bestRange;
		}

		public static FastRange FindMaxValueCell(FastRangeStore store)
		{
			return FindBestCell(store, (a, b) => b > a);
		}

		public static FastRange FindMinValueCell(FastRangeStore store)
		{
			return FindBestCell(store, (a, b) => b < a);
		}

		public static void FitOnScreen(ref Rectangle rec, Rectangle excelWindow)
		{
			// to avoid the form to be off the screen
			rec.X -= Math.Min(rec.X - SystemInformation.VirtualScreen.Left, 0);
			// Each edge is clamped to the virtual screen. With the right edge at 1920, X = 1900
			// and Width = 100 overshoot by 80, so X becomes 1820. A negative overshoot leaves X
			// alone.
			rec.X -= Math.Max(rec.X + rec.Width - SystemInformation.VirtualScreen.Right, 0);
			rec.Y -= Math.Min(rec.Y - SystemInformation.VirtualScreen.Top, 0);
			rec.Y -= Math.Max(rec.Y + rec.Height - SystemInformation.VirtualScreen.Bottom, 0);
			// if the form's centre lies in no screen's working area, place it at the top right of the Excel window
			Point midpoint = new Point(rec.X + rec.Width / 2, rec.Y + rec.Height / 2);
			// The virtual screen is the bounding box of all monitors, so a rectangle can still
			// fall between screens of different sizes. That case is caught here by testing the
			// centre point.
			if(!Screen.AllScreens.Any(s => s.WorkingArea.Contains(midpoint)))
			{
				rec.X = excelWindow.Right - rec.Width - 10;
				rec.Y = excelWindow.Top + 10;
			}
		}

		/// <summary>
		/// Maps the comparison operator text to its Comparison value.
		/// </summary>
		public static Dictionary<string, Comparison> ComparisonStrings = new Dictionary<string, Comparison>()
		{
			{"=", Comparison.Equals},
			{">=", Comparison.MoreOrEquals},
			{"<=", Comparison.LessOrEquals},
			{"<", Comparison.Less},
			{">", Comparison.More},
			{"<>", Comparison.NotEquals}
		};

		// returns null for empty or white-space strings
		public static string WhiteSpaceAsNull(this string s)
		{
			return String.IsNullOrWhiteSpace(s) ? null : s;
		}
	}


	// Excel Application state saver
	public class ExcelState : IDisposable
	{
		/// <summary>
		/// Settings captured at construction and put back by Dispose, so the class is meant to be
		/// wrapped in a using block around bulk sheet changes.
		/// </summary>
		private bool _screenUpdating;
		private bool _enableEvents;
		private Range _selection;

		public ExcelState()
		{
			_screenUpdating = GL.ExcelApp.ScreenUpdating;
			_enableEvents = GL.ExcelApp.EnableEvents;
			_selection = GL.ExcelApp.Selection;
			// Screen updating and events are switched off only after the originals are saved.
			GL.ExcelApp.ScreenUpdating = false;
			GL.ExcelApp.EnableEvents = false;
		}

		public void Dispose()
		{
			// The selection is restored while events are still disabled, so the reselection raises
			// no Excel event handlers. The flags are then restored.
			Helpers.SelectRange(_selection, false);
			GL.ExcelApp.EnableEvents = _enableEvents;
			GL.ExcelApp.ScreenUpdating = _screenUpdating;
		}
	}
}
