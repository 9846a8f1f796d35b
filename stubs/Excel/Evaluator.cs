// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): Evaluate, as Excel's
// Application.Evaluate and Worksheet.Evaluate do it - a reference gives a Range, an array constant
// or a result of several values a 1-based array, anything else the value ClosedXML calculates (errors
// as Excel's Int32 codes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
	}
}
