// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): the shared pieces behind
// them - rectangular areas, Excel's error codes and value forms, A1/R1C1 addresses, and the reading
// of reference text (addresses, names, tables) into ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>A block of cells, rows R1..R2 and columns C1..C2, 1-based and inclusive.</summary>
	internal partial struct Area : IEquatable<Area>
	{
		public const int MaxRow = 1048576;
		public const int MaxColumn = 16384;
		public static readonly Area Sheet = new Area(1, 1, MaxRow, MaxColumn);

		public readonly int R1, C1, R2, C2;

		public Area(int r1, int c1, int r2, int c2)
		{
			R1 = Math.Min(r1, r2);
			R2 = Math.Max(r1, r2);
			C1 = Math.Min(c1, c2);
			C2 = Math.Max(c1, c2);
		}

		public int Rows { get { return R2 - R1 + 1; } }
		public int Columns { get { return C2 - C1 + 1; } }
		public long Cells { get { return (long)Rows * Columns; } }
		public bool IsWholeColumns { get { return R1 == 1 && R2 == MaxRow; } }
		public bool IsWholeRows { get { return C1 == 1 && C2 == MaxColumn; } }
		public bool IsValid { get { return R1 >= 1 && C1 >= 1 && R2 <= MaxRow && C2 <= MaxColumn; } }

		public bool Contains(Area o) { return o.R1 >= R1 && o.R2 <= R2 && o.C1 >= C1 && o.C2 <= C2; }
		public bool Contains(int r, int c) { return r >= R1 && r <= R2 && c >= C1 && c <= C2; }
		public bool Intersects(Area o) { return o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1; }

		public Area? Intersection(Area o)
		{
			if (!Intersects(o))
				return null;
			return new Area(Math.Max(R1, o.R1), Math.Max(C1, o.C1), Math.Min(R2, o.R2), Math.Min(C2, o.C2));
		}

		public bool Equals(Area o) { return R1 == o.R1 && C1 == o.C1 && R2 == o.R2 && C2 == o.C2; }
		public override bool Equals(object obj) { return obj is Area && Equals((Area)obj); }
		public override int GetHashCode() { return ((R1 * 31 + C1) * 31 + R2) * 31 + C2; }

		public IXLRange Of(IXLWorksheet sheet) { return sheet.Range(R1, C1, R2, C2); }

		/// <summary>Drops areas inside another and joins two that together make a rectangle, as Union does.</summary>
		public static List<Area> MergeAdjacent(IEnumerable<Area> input)
		{
			var list = input.ToList();
			bool changed = true;
			while (changed)
			{
				changed = false;
				for (int i = 0; i < list.Count && !changed; i++)
					for (int j = 0; j < list.Count && !changed; j++)
					{
						if (i == j)
							continue;
						Area a = list[i], b = list[j];
						Area? joined = null;
						if (a.Contains(b))
							joined = a;
						else if (a.C1 == b.C1 && a.C2 == b.C2 && a.R2 + 1 >= b.R1 && b.R2 + 1 >= a.R1)
							joined = new Area(Math.Min(a.R1, b.R1), a.C1, Math.Max(a.R2, b.R2), a.C2);
						else if (a.R1 == b.R1 && a.R2 == b.R2 && a.C2 + 1 >= b.C1 && b.C2 + 1 >= a.C1)
							joined = new Area(a.R1, Math.Min(a.C1, b.C1), a.R2, Math.Max(a.C2, b.C2));
						if (joined != null)
						{
							list[Math.Min(i, j)] = joined.Value;
							list.RemoveAt(Math.Max(i, j));
							changed = true;
						}
					}
			}
			return list;
		}

		public static List<Area> Intersect(IEnumerable<Area> a, IEnumerable<Area> b)
		{
			var result = new List<Area>();
			foreach (var x in a)
				foreach (var y in b)
				{
					var i = x.Intersection(y);
					if (i != null)
						result.Add(i.Value);
				}
			return result;
		}
	}

	internal static partial class Xl
	{
		public const int ErrDiv0 = -2146826281;
		public const int ErrNA = -2146826246;
		public const int ErrName = -2146826259;
		public const int ErrNull = -2146826288;
		public const int ErrNum = -2146826252;
		public const int ErrRef = -2146826265;
		public const int ErrValue = -2146826273;

		/// <summary>The error Excel's automation raises (0x800A03EC).</summary>
		public static COMException Fail(string message)
		{
			return new COMException(message, -2146827284);
		}

		public static object ErrorCode(int code) { return code; }

		public static int ErrorCode(XLError e)
		{
			switch (e)
			{
				case XLError.NullValue: return ErrNull;
				case XLError.DivisionByZero: return ErrDiv0;
				case XLError.IncompatibleValue: return ErrValue;
				case XLError.CellReference: return ErrRef;
				case XLError.NameNotRecognized: return ErrName;
				case XLError.NumberInvalid: return ErrNum;
				default: return ErrNA;
			}
		}

		static readonly Dictionary<string, XLError> ErrorTexts = new Dictionary<string, XLError>
		{
			{ "#NULL!", XLError.NullValue }, { "#DIV/0!", XLError.DivisionByZero }, { "#VALUE!", XLError.IncompatibleValue },
			{ "#REF!", XLError.CellReference }, { "#NAME?", XLError.NameNotRecognized }, { "#NUM!", XLError.NumberInvalid },
			{ "#N/A", XLError.NoValueAvailable }
		};

		public static string ErrorText(XLError e)
		{
			return ErrorTexts.First(p => p.Value == e).Key;
		}

		public static bool TryParseError(string text, out XLError e)
		{
			return ErrorTexts.TryGetValue(text.Trim().ToUpperInvariant(), out e);
		}

		public static bool IsMissing(object o)
		{
			return o == null || o is System.Reflection.Missing;
		}

		/// <summary>A cell value as Excel's automation gives it: Value2 keeps dates as serial numbers.</summary>
		public static object ToObject(XLCellValue v, bool value2)
		{
			switch (v.Type)
			{
				case XLDataType.Blank: return null;
				case XLDataType.Boolean: return v.GetBoolean();
				// Numbers come back as double for Value as well as Value2. Excel's Value gives
				// cells with a currency format as Currency, which .NET receives as decimal; only
				// Value2 avoids that.
				case XLDataType.Number: return v.GetNumber();
				case XLDataType.Text: return v.GetText();
				case XLDataType.Error: return ErrorCode(v.GetError());
				case XLDataType.DateTime: return value2 ? (object)v.GetUnifiedNumber() : v.GetDateTime();
				default: return v.GetUnifiedNumber();
			}
		}

		/// <summary>The value of a cell, calculating its formula; the stored result if ClosedXML cannot.</summary>
		public static object CellValue(IXLCell cell, bool value2)
		{
			try
			{
				return ToObject(cell.Value, value2);
			}
			catch (Exception)
			{
				try
				{
					var cached = cell.CachedValue;
					if (!cached.IsBlank)
						return ToObject(cached, value2);
				}
				catch (Exception)
				{
				}
				// When ClosedXML can neither calculate a formula nor read a stored result for it,
				// this stub gives #NAME?, whatever Excel itself would calculate.
				return ErrName;
			}
		}

		/// <summary>Text of a constant as Excel's Formula shows it.</summary>
		public static string ConstantText(XLCellValue v)
		{
			switch (v.Type)
			{
				case XLDataType.Blank: return "";
				case XLDataType.Boolean: return v.GetBoolean() ? "TRUE" : "FALSE";
				case XLDataType.Number: return v.GetNumber().ToString(CultureInfo.InvariantCulture);
				case XLDataType.Text: return v.GetText();
				case XLDataType.Error: return ErrorText(v.GetError());
				case XLDataType.DateTime:
					var d = v.GetDateTime();
					return d.TimeOfDay == TimeSpan.Zero ? d.ToString("M/d/yyyy", CultureInfo.InvariantCulture)
						: d.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
				default: return v.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture);
			}
		}

		public static string FormulaText(IXLCell cell, bool r1c1)
		{
			if (cell.HasFormula)
			{
				string f = Evaluator.WrittenFormula(cell, r1c1) ?? (r1c1 ? cell.FormulaR1C1 : cell.FormulaA1);
				if (f.StartsWith("{") && f.EndsWith("}"))
					f = f.Substring(1, f.Length - 2);
				return f.StartsWith("=") ? f : "=" + f;
			}
			return ConstantText(cell.CachedValue);
		}

		/// <summary>Converts a value given to Value/Value2 into a cell value; text starting with '=' is a formula.</summary>
		public static void SetValue(IXLCell cell, object value)
		{
			if (value is string s)
			{
				SetText(cell, s, false);
				return;
			}
			cell.Style.IncludeQuotePrefix = false;
			if (value == null || value is DBNull || value is System.Reflection.Missing)
				cell.Value = Blank.Value;
			else if (value is bool b)
				cell.Value = b;
			else if (value is DateTime dt)
				cell.Value = dt;
			else if (value is TimeSpan ts)
				cell.Value = ts;
			else
				cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		/// <summary>Enters text as Excel does: a formula, a quoted text, a number, a logical, an error or text.</summary>
		public static void SetText(IXLCell cell, string s, bool r1c1)
		{
			cell.Style.IncludeQuotePrefix = false;
			if (s.Length > 1 && s[0] == '=')
			{
				if (r1c1)
					cell.FormulaR1C1 = s.Substring(1);
				else
					cell.FormulaA1 = s.Substring(1);
				return;
			}
			// Only a plain invariant-culture number becomes a number here. Excel also turns
			// entries such as 50%, 1,000, $5 or a date like 1/2/2020 into numbers, and this stub
			// stores those as text.
			double d;
			XLError e;
			if (s.Length == 0)
				cell.Value = Blank.Value;
			else if (s[0] == '\'')
			{
				cell.Value = s.Substring(1);
				cell.Style.IncludeQuotePrefix = true;
			}
			else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				cell.Value = d;
			else if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase))
				cell.Value = true;
			else if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase))
				cell.Value = false;
			else if (TryParseError(s, out e))
				cell.Value = e;
			else
				cell.Value = s;
		}

		public static string ColumnName(int c)
		{
			var sb = new StringBuilder();
			while (c > 0)
			{
				int m = (c - 1) % 26;
				sb.Insert(0, (char)('A' + m));
				c = (c - 1) / 26;
			}
			return sb.ToString();
		}

		public static int ColumnNumber(string letters)
		{
			int c = 0;
			foreach (char ch in letters.ToUpperInvariant())
				c = c * 26 + (ch - 'A' + 1);
			return c;
		}

		static readonly Regex PlainName = new Regex(@"^[A-Za-z_][A-Za-z0-9_\.]*$");

		/// <summary>A sheet or book name as it appears before '!', quoted when Excel quotes it.</summary>
		public static string QuoteIfNeeded(string name)
		{
			bool plain = PlainName.IsMatch(name) && !RefParser.IsCellReference(name) && !Regex.IsMatch(name, @"^[RrCc]\d*$|^[Rr]\d*[Cc]\d*$");
			return plain ? name : "'" + name.Replace("'", "''") + "'";
		}

		public static string FormatArea(Area a, bool rowAbs, bool colAbs, bool r1c1, int relRow, int relCol)
		{
			if (r1c1)
			{
				Func<int, string> row = r => rowAbs ? "R" + r : (r == relRow ? "R" : "R[" + (r - relRow) + "]");
				Func<int, string> col = c => colAbs ? "C" + c : (c == relCol ? "C" : "C[" + (c - relCol) + "]");
				if (a.IsWholeColumns && !a.IsWholeRows)
					return a.C1 == a.C2 ? col(a.C1) : col(a.C1) + ":" + col(a.C2);
				if (a.IsWholeRows)
					return a.R1 == a.R2 ? row(a.R1) : row(a.R1) + ":" + row(a.R2);
				string first = row(a.R1) + col(a.C1);
				return a.Cells == 1 ? first : first + ":" + row(a.R2) + col(a.C2);
			}
			string rp = rowAbs ? "$" : "", cp = colAbs ? "$" : "";
			if (a.IsWholeColumns && !a.IsWholeRows)
				return cp + ColumnName(a.C1) + ":" + cp + ColumnName(a.C2);
			if (a.IsWholeRows)
				return rp + a.R1 + ":" + rp + a.R2;
			string cell1 = cp + ColumnName(a.C1) + rp + a.R1;
			return a.Cells == 1 ? cell1 : cell1 + ":" + cp + ColumnName(a.C2) + rp + a.R2;
		}
	}

	/// <summary>Reads reference text - addresses, sheet and book prefixes, unions, intersections, defined names and tables - into a Range.</summary>
	internal static partial class RefParser
	{
		static readonly Regex CellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]+)$");
		static readonly Regex ColRef = new Regex(@"^\$?([A-Za-z]{1,3})$");
		static readonly Regex RowRef = new Regex(@"^\$?([0-9]+)$");
		static readonly Regex NameRef = new Regex(@"^[A-Za-z_\\][A-Za-z0-9_\.\\?]*$");
		static readonly Regex TableRef = new Regex(@"^([A-Za-z_\\][A-Za-z0-9_\.\\]*)\[(.*)\]$");

		public static bool IsCellReference(string text)
		{
			var m = CellRef.Match(text);
			return m.Success && Xl.ColumnNumber(m.Groups[1].Value) <= Area.MaxColumn
				&& long.Parse(m.Groups[2].Value) >= 1 && long.Parse(m.Groups[2].Value) <= Area.MaxRow;
		}

		/// <summary>The range the text refers to, or null when it is not a pure reference.</summary>
		public static Range Resolve(Worksheet context, string text)
		{
			return Resolve(context, text, 0);
		}

		static Range Resolve(Worksheet context, string text, int depth)
		{
			if (text == null || depth > 20)
				return null;
			text = text.Trim();
			if (text.StartsWith("="))
				text = text.Substring(1).Trim();
			if (text.Length == 0)
				return null;
			Worksheet sheet = null;
			var areas = new List<Area>();
			foreach (var part in Split(text, ','))
			{
				Worksheet partSheet = null;
				List<Area> partAreas = null;
				foreach (var token in Split(part.Trim(), ' ').Where(t => t.Length > 0))
				{
					var r = ResolveToken(context, token, depth);
					if (r == null)
						return null;
					if (partSheet == null)
					{
						partSheet = r.Worksheet;
						partAreas = r.AreaList.ToList();
					}
					else
					{
						if (partSheet != r.Worksheet)
							return null;
						partAreas = Area.Intersect(partAreas, r.AreaList);
					}
				}
				if (partSheet == null || partAreas.Count == 0)
					return null;
				if (sheet == null)
					sheet = partSheet;
				else if (sheet != partSheet)
					return null;
				areas.AddRange(partAreas);
			}
			return sheet == null ? null : new Range(sheet, areas);
		}

		/// <summary>Splits at a separator outside quotes, brackets and parentheses.</summary>
		public static List<string> Split(string text, char separator)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (ch == '\'' || ch == '"')
				{
					int j = i + 1;
					while (j < text.Length && !(text[j] == ch && (j + 1 >= text.Length || text[j + 1] != ch)))
						j += text[j] == ch ? 2 : 1;
					i = j;
				}
				else if (ch == '(' || ch == '[' || ch == '{')
					depth++;
				else if (ch == ')' || ch == ']' || ch == '}')
					depth--;
				else if (ch == separator && depth == 0)
				{
					parts.Add(text.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(text.Substring(start));
			return parts;
		}

		static Range ResolveToken(Worksheet context, string token, int depth)
		{
			if (token.StartsWith("(") && token.EndsWith(")"))
				return Resolve(context, token.Substring(1, token.Length - 2), depth + 1);
			var app = context.Application;
			Workbook book = context.Workbook;
			Worksheet sheet = null;
			string rest = token;
			int bang = PrefixEnd(token);
			if (bang >= 0)
			{
				string prefix = token.Substring(0, bang);
				rest = token.Substring(bang + 1);
				if (prefix.StartsWith("'") && prefix.EndsWith("'") && prefix.Length >= 2)
					prefix = prefix.Substring(1, prefix.Length - 2).Replace("''", "'");
				string bookName = null;
				if (prefix.StartsWith("["))
				{
					int close = prefix.IndexOf(']');
					if (close < 0)
						return null;
					bookName = prefix.Substring(1, close - 1);
					prefix = prefix.Substring(close + 1);
				}
				else if (prefix.Length > 0 && book.FindSheet(prefix) == null && !prefix.Contains(":"))
				{
					// Book.xlsx!Name: a workbook-level name of another book.
					bookName = prefix;
					prefix = "";
				}
				if (bookName != null)
				{
					book = app.Workbooks.AllBooks.FirstOrDefault(b => string.Equals(b.Name, bookName, StringComparison.OrdinalIgnoreCase));
					if (book == null)
						return null;
				}
				if (prefix.Length > 0)
				{
					sheet = book.FindSheet(prefix);
					if (sheet == null)
						return null;
				}
			}
			Worksheet target = sheet ?? (book == context.Workbook ? context : book.ActiveWorksheet);
			var parts = rest.Split(':');
			if (parts.Length == 2)
			{
				Area? a = null;
				Match m1 = CellRef.Match(parts[0]), m2 = CellRef.Match(parts[1]);
				if (m1.Success && m2.Success)
					a = new Area(int.Parse(m1.Groups[2].Value), Xl.ColumnNumber(m1.Groups[1].Value), int.Parse(m2.Groups[2].Value), Xl.ColumnNumber(m2.Groups[1].Value));
				else if ((m1 = ColRef.Match(parts[0])).Success && (m2 = ColRef.Match(parts[1])).Success)
					a = new Area(1, Xl.ColumnNumber(m1.Groups[1].Value), Area.MaxRow, Xl.ColumnNumber(m2.Groups[1].Value));
				else if ((m1 = RowRef.Match(parts[0])).Success && (m2 = RowRef.Match(parts[1])).Success)
					a = new Area(int.Parse(m1.Groups[1].Value), 1, int.Parse(m2.Groups[1].Value), Area.MaxColumn);
				else if (parts.All(p => !p.Contains("[")))
				{
					// Two references joined by the range operator, such as Name1:Name2 or A1:Name.
					var left = ResolveToken(context, bang >= 0 ? token.Substring(0, bang + 1) + parts[0] : parts[0], depth + 1);
					var right = ResolveToken(context, bang >= 0 ? token.Substring(0, bang + 1) + parts[1] : parts[1], depth + 1);
					if (left == null || right == null || left.Worksheet != right.Worksheet)
						return null;
					var all = left.AreaList.Concat(right.AreaList).ToList();
					return new Range(left.Worksheet, new List<Area> { new Area(all.Min(x => x.R1), all.Min(x => x.C1), all.Max(x => x.R2), all.Max(x => x.C2)) });
				}
				if (a == null || !a.Value.IsValid)
					return null;
				return new Range(target, new List<Area> { a.Value });
			}
			if (parts.Length == 1 && IsCellReference(rest))
			{
				var m = CellRef.Match(rest);
				int r = int.Parse(m.Groups[2].Value), c = Xl.ColumnNumber(m.Groups[1].Value);
				return new Range(target, new List<Area> { new Area(r, c, r, c) });
			}
			var t = TableRef.Match(rest);
			if (t.Success)
				return ResolveTable(book, t.Groups[1].Value, t.Groups[2].Value);
			if (NameRef.IsMatch(rest))
			{
				var name = FindName(book, sheet ?? (book == context.Workbook ? context : null), rest, sheet != null);
				if (name != null)
				{
					string refersTo = name.RefersTo;
					var owner = name.ScopeSheet ?? target;
					return Resolve(owner, refersTo, depth + 1);
				}
				return ResolveTable(book, rest, "");
			}
			return null;
		}

		/// <summary>Index of the '!' ending a sheet or book prefix, or -1.</summary>
		static int PrefixEnd(string token)
		{
			int i = 0;
			if (token.StartsWith("'"))
			{
				i = 1;
				while (i < token.Length)
				{
					if (token[i] == '\'')
					{
						if (i + 1 < token.Length && token[i + 1] == '\'')
						{
							i += 2;
							continue;
						}
						break;
					}
					i++;
				}
				return i + 1 < token.Length && token[i + 1] == '!' ? i + 1 : -1;
			}
			int depth = 0;
			for (; i < token.Length; i++)
			{
				if (token[i] == '[') depth++;
				else if (token[i] == ']') depth--;
				else if (token[i] == '!' && depth == 0) return i;
			}
			return -1;
		}

		/// <summary>A defined name: the sheet's own name first (unless only the sheet's is wanted), then the book's.</summary>
		internal static NameObject FindName(Workbook book, Worksheet sheet, string text, bool sheetOnly)
		{
			IXLDefinedName dn;
			if (sheet != null && sheet.Sheet.DefinedNames.TryGetValue(text, out dn))
				return new NameObject(book, sheet, dn);
			if (sheetOnly)
				return null;
			if (book.Book.DefinedNames.TryGetValue(text, out dn))
				return new NameObject(book, null, dn);
			return null;
		}

		/// <summary>A table name or a structured reference: Table, Table[Column], Table[#All], Table[[#Headers],[A]:[B]].</summary>
		static Range ResolveTable(Workbook book, string tableName, string spec)
		{
			foreach (var ws in book.AllSheets)
			{
				var table = ws.Sheet.Tables.FirstOrDefault(tb => string.Equals(tb.Name, tableName, StringComparison.OrdinalIgnoreCase));
				if (table == null)
					continue;
				var a = table.RangeAddress;
				int top = a.FirstAddress.RowNumber, bottom = a.LastAddress.RowNumber;
				int left = a.FirstAddress.ColumnNumber, right = a.LastAddress.ColumnNumber;
				int headers = table.ShowHeaderRow ? top : -1;
				int totals = table.ShowTotalsRow ? bottom : -1;
				int dataTop = table.ShowHeaderRow ? top + 1 : top, dataBottom = table.ShowTotalsRow ? bottom - 1 : bottom;
				var items = new List<string>();
				spec = spec.Trim();
				if (spec.StartsWith("["))
					items.AddRange(Split(spec, ',').Select(s => s.Trim()));
				else if (spec.Length > 0)
					items.Add("[" + spec + "]");
				int r1 = -1, r2 = -1, c1 = left, c2 = right;
				bool columnGiven = false;
				foreach (var item in items)
				{
					var cols = Split(item, ':').Select(s => s.Trim().TrimStart('[').TrimEnd(']').Replace("'", "")).ToList();
					string first = cols[0];
					if (first.StartsWith("#"))
					{
						int s1, s2;
						switch (first.ToLowerInvariant())
						{
							case "#all": s1 = top; s2 = bottom; break;
							case "#data": s1 = dataTop; s2 = dataBottom; break;
							case "#headers": if (headers < 0) return null; s1 = s2 = headers; break;
							case "#totals": if (totals < 0) return null; s1 = s2 = totals; break;
							default: return null;
						}
						r1 = r1 < 0 ? s1 : Math.Min(r1, s1);
						r2 = r2 < 0 ? s2 : Math.Max(r2, s2);
						continue;
					}
					var indexes = cols.Select(n => table.Fields.FirstOrDefault(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();
					if (indexes.Any(f => f == null))
						return null;
					c1 = left + indexes.Min(f => f.Index);
					c2 = left + indexes.Max(f => f.Index);
					columnGiven = true;
				}
				if (r1 < 0)
				{
					r1 = dataTop;
					r2 = dataBottom;
				}
				if (!columnGiven && items.Count == 0)
				{
					c1 = left;
					c2 = right;
				}
				if (r2 < r1)
					return null;
				return new Range(ws, new List<Area> { new Area(r1, c1, r2, c2) });
			}
			return null;
		}
	}
}
