using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using System.Linq;
using Rectangle = System.Drawing.Rectangle;

namespace MiteFen
{
	/// <summary>
	/// Faster version of Excel.Range
	/// </summary>
	class FastRange : IEquatable<FastRange>
	{
		/// <summary>
		/// A Range can start anywhere in an Excel sheet, this is the offset from 1,1 to the beginning of the range.
		/// </summary>
		private Rectangle _rectangle;

		/// <summary>
		/// X is the column and Y the row, both 1-based as in Excel.
		/// </summary>
		public Rectangle Rectangle { get { return _rectangle; } }

		/// <summary>
		/// We rarely need to read these values. If we do, then we just read them from _worksheet.
		/// Keeping them separately in here is just a performance trick to keep our app light on memory.
		/// </summary>
		private Worksheet _worksheet;

		public Worksheet Worksheet { get { return _worksheet; } }

		private int _sheetId;
		public int SheetId { get { return _sheetId; } }


		private int _bookId;
		public int BookId { get { return _bookId; } }

		public FastRange(Range range)
		{
			if (range == null)
			{
				throw new UnexpectedException("null range");
			}
			_worksheet = range.Worksheet;
			AssignIds();
			_rectangle = new Rectangle(range.Column, range.Row, range.Columns.Count, range.Rows.Count);
		}

		public FastRange(Rectangle rectangle, Worksheet worksheet)
		{
			_rectangle = rectangle;
			_worksheet = worksheet;
			AssignIds();
		}

		public long Area
		{
			// The product of two ints can exceed the int range, so it is widened first.
			get { return (long) _rectangle.Height*_rectangle.Width; }
		}

		/// <summary>
		/// Copies the ids instead of calling AssignIds, so no call into Excel is made when deriving
		/// ranges from an existing one.
		/// </summary>
		public FastRange(Rectangle rectangle, FastRange sameWorksheetRange)
		{
			_rectangle = rectangle;
			_worksheet = sameWorksheetRange._worksheet;
			_sheetId = sameWorksheetRange._sheetId;
			_bookId = sameWorksheetRange._bookId;
		}

		private void AssignIds()
		{
			// Ids depend only on the workbook and sheet names, so renaming either gives the same
			// sheet a different id, and equality, intersection and the size cache all key on that
			// id.
			_bookId = (((Workbook)_worksheet.Parent).Name).GetHashCode();
			_sheetId = -1316910885 + _bookId;

			_sheetId = _sheetId * 514747 + _worksheet.Name.GetHashCode();

		}

		public bool IntersectsWith(FastRange frange)
		{
			return _sheetId == frange._sheetId && _rectangle.IntersectsWith(frange._rectangle);
		}

		public void SplitInTwo(out FastRange range1, out FastRange range2)
		{
			// Splits columns first. Width 5 gives widths 2 and 3. A 1x1 range gives two nulls.
			if (_rectangle.Width > 1)
			{
				range1 = new FastRange(new Rectangle(_rectangle.X, _rectangle.Y, _rectangle.Width / 2, _rectangle.Height), this);
				range2 = new FastRange(new Rectangle(_rectangle.X + _rectangle.Width / 2, _rectangle.Y, _rectangle.Width - _rectangle.Width / 2, _rectangle.Height), this);
			}
			else if (_rectangle.Height > 1)
			{
				range1 = new FastRange(new Rectangle(_rectangle.X, _rectangle.Y, _rectangle.Width, _rectangle.Height / 2), this);
				range2 = new FastRange(new Rectangle(_rectangle.X, _rectangle.Y + _rectangle.Height / 2, _rectangle.Width, _rectangle.Height - _rectangle.Height / 2), this);
			}
			else
			{
				range1 = null;
				range2 = null;
			}
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as FastRange);
		}

		public bool Equals(FastRange other)
		{
			if (other == null) return false;
			return _rectangle == other._rectangle && _sheetId == other._sheetId;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int code = 22921;
				code = code * 5167 + _rectangle.GetHashCode();
				code = code * 5167 + _sheetId.GetHashCode();
				return code;
			}
		}

		private Range _excelRange;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public Range ExcelRange
		{
			get
			{
				if (_excelRange == null)
				{
					// Failures leave the field null, so this property returns null and retries on
					// the next access.
					try
					{
						_excelRange = Worksheet.Cells[Rectangle.Y, Rectangle.X].Resize[Rectangle.Height, Rectangle.Width];
					}
					catch
					{
					}
				}
				return _excelRange;
			}
		}

		public FastRange Grow(Direction direction)
		{
			// Growing left or up moves the origin back one and widens by one, so the far edge
			// stays put.
			return new FastRange(new Rectangle(_rectangle.X - (direction == Direction.Left ? 1 : 0), _rectangle.Y - (direction == Direction.Up ? 1 : 0), _rectangle.Width + (direction == Direction.Right || direction == Direction.Left ? 1 : 0), _rectangle.Height + (direction == Direction.Down || direction == Direction.Up ? 1 : 0)), this);
		}

		public static void SplitIntersections(FastRange first, FastRange second, out List<FastRange> firstFreeParts, out List<FastRange> secondFreeParts, out FastRange intersection)
		{
			if(!first.IntersectsWith(second))
			{
				throw new UnexpectedException("Ranges must intersect");
			}
			Rectangle rect = Rectangle.Intersect(first.Rectangle, second.Rectangle);
			firstFreeParts = NonIntersectingParts(first.Rectangle, rect).Select(r => new FastRange(r, first)).ToList();
			// Building these from first is consistent, because intersecting ranges share a sheet
			// id.
			secondFreeParts = NonIntersectingParts(second.Rectangle, rect).Select(r => new FastRange(r, first)).ToList();
			intersection = new FastRange(rect, first);
		}

		private static List<Rectangle> NonIntersectingParts(Rectangle me, Rectangle insideMe)
		{
			List<Rectangle> l = new List<Rectangle>();
			if (insideMe.Top > me.Top)
			{
				l.Add(new Rectangle(me.Left, me.Top, me.Width, insideMe.Top - me.Top));
			}
			if (insideMe.Bottom < me.Bottom)
			{
				l.Add(new Rectangle(me.Left, insideMe.Bottom, me.Width, me.Bottom - insideMe.Bottom));
			}
			// Top and bottom bands take the full width, so the side parts only span the
			// intersection's rows and no parts overlap.
			if (insideMe.Right < me.Right)
			{
				l.Add(new Rectangle(insideMe.Right, insideMe.Top, me.Right - insideMe.Right, insideMe.Height));
			}
			if (insideMe.Left > me.Left)
			{
				l.Add(new Rectangle(me.Left, insideMe.Top, insideMe.Left - me.Left, insideMe.Height));
			}
			return l;
		}

		// Worksheet sizes in cells, cached by sheet id.
		private static Dictionary<int, Size> _worksheetSizes;

		/// <summary>
		/// Checks if a range is at the bottom or at the right edge of the worksheet, and can't be grown further in those directions.
		/// </summary>
		public bool TouchesFarEdgesOfWorksheet()
		{
			if(_worksheetSizes == null)
			{
				_worksheetSizes = new Dictionary<int, Size>();
			}
			Size size;
			if
			(
				!_worksheetSizes.ContainsKey(_sheetId)
			)
			{
				size = new Size(_worksheet.Columns.Count, _worksheet.Rows.Count);
				_worksheetSizes.Add(_sheetId, size);
			}
			else
			{
				size = _worksheetSizes[SheetId];
			}
			// Bottom and Right are exclusive, so Bottom - 1 is the last row the range covers.
			return Rectangle.Bottom - 1 == size.Height || Rectangle.Right - 1 == size.Width;
		}


		/// <summary>
		/// Fast Excel range read.
		/// Excel interop doesn't give us access to any memory directly, so to pull values from range we have to call Excel to get content of the cells, which puts a lot of pressure on Excel itself.
		/// Hence, this method collects the values from Excel in blocks of no more than 1000x1000, reading each block with a single call.
		/// </summary>
		public IEnumerable<FastRangeCell> Cells(bool readFormulas = false, bool readValues = false)
		{
			// Limits reading to the used range's far corner, so cells beyond it are not returned.
			Range entireSheetRange = Worksheet.UsedRange;
			Rectangle wholeSheet = new Rectangle(1, 1, entireSheetRange.Column + entireSheetRange.Columns.Count - 1, entireSheetRange.Row + entireSheetRange.Rows.Count - 1);
			Rectangle rect = Rectangle.Intersect(wholeSheet, Rectangle);

			for (int i = 0; i * 1000 < rect.Height; i++)
			{
				for (int j = 0; j * 1000 < rect.Width; j++)
				{
					// Block sizes are 1000 except the last in each direction. For a width of 2500,
					// j runs 0 to 2 with widths 1000, 1000 and 500, since the last gives 1000 -
					// (3000 - 2500).
					Rectangle bounds = new Rectangle(j * 1000, i * 1000, 1000 - Math.Max((j + 1) * 1000 - rect.Width, 0), 1000 - Math.Max((i + 1) * 1000 - rect.Height, 0));
					if (bounds.Height > 1 || bounds.Width > 1) // VBA multirange resize minimum width = 2. We just avoid it
					{
						Range r;

						Array formulas = null;
						Array values = null;
						try
						{
							r = ExcelRange.Cells[bounds.Y + 1, bounds.X + 1].Resize[bounds.Height, bounds.Width];
							if (readFormulas)
							{
								formulas = (Array)r.Formula;
							}
							if (readValues)
							{
								values = (Array)r.Value2;
							}
						}
						catch (Exception ex)
						{
							throw new UnexpectedException(string.Format("Cannot get formula string array from range at position {0},{1} of size {2}x{3}:\n{4}", rect.Y + bounds.Y, rect.X + bounds.X, bounds.Height, bounds.Width, ex.ToString()));
						}

						// ranges are 1-based
						for (int y = 0; y < bounds.Height; y++)
						{
							for (int x = 0; x < bounds.Width; x++)
							{
								FastRangeCell e = new FastRangeCell(bounds.X + x, bounds.Y + y);
								if (readFormulas)
								{
									// Arrays returned by Excel are 1-based, so offset 0,0 is
									// element 1,1.
									e.Formula = (string)formulas.GetValue(y + 1, x + 1);
								}
								if (readValues)
								{
									e.Value = values.GetValue(y + 1, x + 1);
								}
								yield return e;
							}
						}
						// The iterator keeps these locals across yields; clearing them lets a
						// block's arrays be collected before the next block is read.
						formulas = null;
						values = null;
					}
					else
					{
						// handle these cases one by one
						FastRangeCell e = new FastRangeCell(bounds.X, bounds.Y);
						// Formula and Value2 on a single cell return a scalar rather than a 2D
						// array, so a 1x1 block is read on its own path.
						try
						{
							if (readFormulas)
							{
								e.Formula = (string)ExcelRange.Cells[bounds.Y + 1, bounds.X + 1].Formula;
							}
							if (readValues)
							{
								e.Value = ExcelRange.Cells[bounds.Y + 1, bounds.X + 1].Value2;
							}
						}
						catch(Exception ex)
						{
							throw new UnexpectedException(string.Format("Cannot get formula string from range at position {0}, {1}:\n{2}", rect.Y + bounds.Y, rect.X + bounds.X, ex.ToString()));
						}
						yield return e;
					}
				}
			}
		}

		public long CellToIndex(FastRangeCell c)
		{
			// Row-major: with width 4, offset (1,2) maps to 9, and IndexToCell(9) gives back
			// (1,2).
			return (long)c.Offset.Y * Rectangle.Width + c.Offset.X;
		}

		public FastRangeCell IndexToCell(long i)
		{
			return new FastRangeCell((int)(i % Rectangle.Width), (int)(i / Rectangle.Width));
		}

		public FastRange SingleCell(FastRangeCell cell)
		{
			return new FastRange(new Rectangle(Rectangle.X + cell.Offset.X, Rectangle.Y + cell.Offset.Y, 1, 1), this);
		}
		public FastRange SingleCell(long index)
		{
			return SingleCell(IndexToCell(index));
		}
	}
}
