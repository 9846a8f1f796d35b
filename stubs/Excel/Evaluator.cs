// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Evaluate, as Excel's
// Application.Evaluate and Worksheet.Evaluate do it - a reference gives a Range, an array constant
// or a result of several values a 1-based array, anything else the value ClosedXML calculates (errors
// as Excel's Int32 codes). What ClosedXML does not calculate (CHOOSE, an intersection, a bare table
// name) it is given in a form it does, in Evaluate and in cells; a cell keeps the formula as written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	internal static partial class Evaluator
	{
		public static object Evaluate(Worksheet ws, string text)
		{
			lock (ws.Application.SyncRoot)
			{
				text = (text ?? "").Trim();
				if (text.StartsWith("="))
					text = text.Substring(1).Trim();
				if (text.Length == 0)
					return Xl.ErrValue;
				var range = RefParser.Resolve(ws, text);
				if (range != null)
					return range;
				if (text.StartsWith("{") && text.EndsWith("}") && RefParser.Split(text.Substring(1, text.Length - 2), '{').Count == 1)
				{
					var constant = ArrayConstant(text.Substring(1, text.Length - 2));
					if (constant != null)
						return constant;
				}
				try
				{
					text = Calculable(ws, text);
					var cell = ws.ActiveCell;
					string context = Xl.ColumnName(cell.Column) + cell.Row;
					var value = ws.Sheet.Evaluate(text, context);
					return ArrayResult(ws.Sheet, text, context) ?? Xl.ToObject(value, true);
				}
				catch (Exception)
				{
					return Xl.ErrName;
				}
			}
		}

		/// <summary>
		/// Evaluate calculates as an array formula does: a result of several values comes back as a
		/// 1-based array, read element by element through INDEX; null for a single value.
		/// </summary>
		static Array ArrayResult(IXLWorksheet sheet, string text, string context)
		{
			try
			{
				return ArrayValues(sheet, text, context);
			}
			catch (Exception)
			{
				return null;
			}
		}

		static Array ArrayValues(IXLWorksheet sheet, string text, string context)
		{
			var rows = sheet.Evaluate("ROWS((" + text + "))", context);
			var cols = sheet.Evaluate("COLUMNS((" + text + "))", context);
			if (!rows.IsNumber || !cols.IsNumber)
				return null;
			int height = (int)rows.GetNumber(), width = (int)cols.GetNumber();
			if (height * width <= 1 || height * width > 100000)
				return null;
			var result = Array.CreateInstance(typeof(object), new[] { height, width }, new[] { 1, 1 });
			for (int r = 1; r <= height; r++)
				for (int c = 1; c <= width; c++)
					result.SetValue(Xl.ToObject(sheet.Evaluate("INDEX((" + text + ")," + r + "," + c + ")", context), true), r, c);
			return result;
		}

		/// <summary>{1,2;3,4}: a 1-based two-dimensional array (a single row too, which keeps Mono away from 1-D arrays not based at 0).</summary>
		static Array ArrayConstant(string inner)
		{
			var rows = RefParser.Split(inner, ';').Select(r => RefParser.Split(r, ',').Select(Constant).ToList()).ToList();
			int width = rows[0].Count;
			if (rows.Any(r => r.Count != width) || rows.Any(r => r.Any(v => v is Exception)))
				return null;
			var result = Array.CreateInstance(typeof(object), new[] { rows.Count, width }, new[] { 1, 1 });
			for (int r = 0; r < rows.Count; r++)
				for (int c = 0; c < width; c++)
					result.SetValue(rows[r][c], r + 1, c + 1);
			return result;
		}

		static object Constant(string text)
		{
			text = text.Trim();
			double d;
			XLError e;
			if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
				return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return d;
			if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase))
				return false;
			if (Xl.TryParseError(text, out e))
				return Xl.ErrorCode(e);
			return new FormatException(text);
		}

		/// <summary>Per sheet, by cell: the A1 text the cell holds for ClosedXML, and the formula as written in A1 and R1C1.</summary>
		static readonly ConditionalWeakTable<IXLWorksheet, Dictionary<(int, int), string[]>> Written = new ConditionalWeakTable<IXLWorksheet, Dictionary<(int, int), string[]>>();

		/// <summary>After a cell is written: a formula ClosedXML cannot calculate is held in the form it can, the written text kept.</summary>
		internal static void Prepare(Worksheet ws, IXLCell cell)
		{
			var written = Written.GetOrCreateValue(cell.Worksheet);
			var key = (cell.Address.RowNumber, cell.Address.ColumnNumber);
			written.Remove(key);
			if (!cell.HasFormula || cell.HasArrayFormula)
				return;
			string a1 = cell.FormulaA1, calculable = Calculable(ws, a1);
			if (calculable == a1)
				return;
			string r1c1 = cell.FormulaR1C1;
			cell.FormulaA1 = calculable;
			written[key] = new[] { cell.FormulaA1, a1, r1c1 };
		}

		/// <summary>The formula as written for a cell that holds another form of it, else null.</summary>
		internal static string WrittenFormula(IXLCell cell, bool r1c1)
		{
			Dictionary<(int, int), string[]> written;
			string[] f;
			if (Written.TryGetValue(cell.Worksheet, out written) && written.TryGetValue((cell.Address.RowNumber, cell.Address.ColumnNumber), out f) && f[0] == cell.FormulaA1)
				return r1c1 ? f[2] : f[1];
			return null;
		}

		static readonly Regex ErrorLiteral = new Regex(@"\G#(N/A|GETTING_DATA|[A-Za-z0-9/]+[!?])");

		/// <summary>
		/// A1 formula text as ClosedXML calculates it the way Excel does: CHOOSE(i,v1,...,vn) as nested IFs
		/// (i truncated, #VALUE! out of range), references with a space between them (an intersection) as
		/// the address they share (#NULL! for none), a bare table name as its data body.
		/// </summary>
		internal static string Calculable(Worksheet ws, string text)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < text.Length;)
			{
				int end = TokenEnd(text, i);
				if (end == i)
				{
					var error = ErrorLiteral.Match(text, i);
					int next = error.Success ? i + error.Length : text[i] == '"' ? Skip(text, i) : i + 1;
					sb.Append(text, i, next - i);
					i = next;
					continue;
				}
				if (end < text.Length && text[end] == '(')
				{
					int close = end + 1, depth = 1;
					while (close < text.Length && (depth += text[close] == '(' ? 1 : text[close] == ')' ? -1 : 0) > 0)
						close = Skip(text, close);
					if (close < text.Length && string.Equals(text.Substring(i, end - i), "CHOOSE", StringComparison.OrdinalIgnoreCase))
					{
						var args = RefParser.Split(text.Substring(end + 1, close - end - 1), ',').Select(a => Calculable(ws, a)).ToList();
						string result = "#VALUE!";
						for (int k = args.Count - 1; k >= 1; k--)
							result = "IF(TRUNC(" + args[0] + ")=" + k + "," + args[k] + "," + result + ")";
						sb.Append(result);
						i = close + 1;
						continue;
					}
					sb.Append(text, i, end - i);
					i = end;
					continue;
				}
				var tokens = new List<string> { text.Substring(i, end - i) };
				for (int k = end; k < text.Length && text[k] == ' ';)
				{
					while (k < text.Length && text[k] == ' ')
						k++;
					int e = TokenEnd(text, k);
					if (e == k || e < text.Length && text[e] == '(')
						break;
					tokens.Add(text.Substring(k, e - k));
					k = end = e;
				}
				sb.Append(tokens.Count > 1 ? Intersection(ws, tokens) : IsTable(ws, tokens[0]) ? tokens[0] + "[#Data]" : tokens[0]);
				i = end;
			}
			return sb.ToString();
		}

		/// <summary>End of a name, number or reference (quoted sheet names and brackets included) starting at i; i if none does.</summary>
		static int TokenEnd(string text, int i)
		{
			while (i < text.Length && (char.IsLetterOrDigit(text[i]) || "_.$:!\\?'[".IndexOf(text[i]) >= 0))
				i = Skip(text, i);
			return i;
		}

		/// <summary>Past a quoted text or sheet name, or a bracketed part (where ' escapes the next character); else past one character.</summary>
		static int Skip(string text, int i)
		{
			char ch = text[i];
			int j = i + 1, depth = 1;
			if (ch == '"' || ch == '\'')
			{
				while (j < text.Length && !(text[j] == ch && (j + 1 >= text.Length || text[j + 1] != ch)))
					j += text[j] == ch ? 2 : 1;
				return Math.Min(j + 1, text.Length);
			}
			if (ch != '[')
				return j;
			for (; j < text.Length && depth > 0; j++)
				if (text[j] == '\'')
					j++;
				else
					depth += text[j] == '[' ? 1 : text[j] == ']' ? -1 : 0;
			return Math.Min(j, text.Length);
		}

		static string Intersection(Worksheet ws, List<string> tokens)
		{
			var range = RefParser.Resolve(ws, string.Join(" ", tokens));
			if (range == null)
				return tokens.All(t => RefParser.Resolve(ws, t) != null) ? "#NULL!" : "#NAME?";
			string prefix = range.Worksheet == ws ? "" : Xl.QuoteIfNeeded(range.Worksheet.Name) + "!";
			string address = string.Join(",", range.AreaList.Select(a => prefix + Xl.FormatArea(a, true, true, false, 1, 1)));
			return range.AreaList.Count > 1 ? "(" + address + ")" : address;
		}

		static bool IsTable(Worksheet ws, string token)
		{
			return (char.IsLetter(token[0]) || token[0] == '_') && token.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.')
				&& !RefParser.IsCellReference(token) && RefParser.FindName(ws.Workbook, ws, token, false) == null
				&& ws.Workbook.AllSheets.Any(s => s.Sheet.Tables.Any(t => string.Equals(t.Name, token, StringComparison.OrdinalIgnoreCase)));
		}
	}
}
