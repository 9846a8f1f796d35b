using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using log4net;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace MiteFen
    {
    /// <summary>
    /// Holds FastRanges grouped by sheet, with no duplicate rectangle on a sheet. Count is the
    /// total over all sheets.
    /// </summary>
    class FastRangeStore : IEquatable<FastRangeStore>
        {
        #region Private Data

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The outer key is the sheet id and the inner key is the rectangle, so each rectangle
        /// occurs at most once per sheet.
        /// </summary>
        private Dictionary<int, Dictionary<Rectangle, FastRange>> _store = new 
                        Dictionary<int, Dictionary<Rectangle, FastRange>>();

        #endregion


        public FastRangeStore()
            {
            }
        public FastRangeStore(Range excelRange)
            {
            Add(excelRange);
            }
        /// <summary>
        /// Create a FastRangeStore initialized to the currently selected range, including updating it
        /// to match the currently selected sheets, so the returned ranges may refer to other
        /// sheets.
        /// </summary>
        /// <remarks>
        /// It's a shortcut to be used mainly in interactive mode.
        /// In general you should create FastRangeStore(Range excelRange) and then use
        /// the ExcelSheetsStore class to manage other sheets.
        /// </remarks>
        /// <returns></returns>
        public static FastRangeStore SelectionAcrossSheets()
            {
            // The selection can be something other than a Range, such as a shape, and then the
            // cast gives null.
            var selection = GL.ExcelApp.Selection as Range;
            if (selection == null)
                throw new MessageException("A cell or a range of cells must be selected");
            // Only the rectangles of the active selection's areas are reused, placed on each
            // selected worksheet.
            var range = new FastRangeStore(selection);
            var result = new FastRangeStore();
            // Add ranges (but not sheets) from current sheet
            foreach (object selectedSheet in GL.ExcelApp.ActiveWindow.SelectedSheets)
                {
                var sheet = selectedSheet as Worksheet;
                if (sheet != null)      // Can happen near a chart sheet. See #569
                    foreach (var r in range.Ranges)
                        result.Add(new FastRange(r.Rectangle, sheet));
                }
            // Every selected sheet may be a non-worksheet, which leaves the result empty.
            if (result.Count == 0)
                throw new MessageException("A cell or a range of cells must be selected");
            return result;
            }
        public FastRangeStore(IEnumerable<FastRange> ranges)
            {
            foreach (var range in ranges)
                Add(range);
            }
        public FastRangeStore(FastRange range)
            {
            Add(range);
            }
        public int Count { get; private set; }
        public void Add(FastRange range)
            {
            Dictionary<Rectangle, FastRange> rectangles;
            if (_store.ContainsKey(range.SheetId))
                rectangles = _store[range.SheetId];
            else
                {
                rectangles = new Dictionary<Rectangle, FastRange>();
                _store.Add(range.SheetId, rectangles);
                }
            // A rectangle already stored for the same sheet is ignored: the first FastRange is
            // kept and Count is unchanged.
            if (!rectangles.ContainsKey(range.Rectangle))
                {
                rectangles.Add(range.Rectangle, range);
                ++Count;
                }
            }
        public void Add(Range excelRange)
            {
            // Each area of a multi-area range becomes a separate FastRange.
            foreach (Range r in excelRange.Areas)
                Add(new FastRange(r));
            }
        /// <summary>
        /// Adds the elements of the specified FastRangeStore to the current FastRangeStore. The new ranges
        /// must be in the same Workbook.
        /// </summary>
        public void Add(FastRangeStore otherStore)
            {
            foreach (FastRange fastRange in otherStore.Ranges)
                Add(fastRange);
            }
        public IEnumerable<int> SheetIds
            {
            get
                {
                return _store.Keys;
                }
            }
        public int SheetCount
            {
            get
                {
                return _store.Count;
                }
            }
        public Worksheet GetWorksheetById(int sheetId)
            {
            if (!_store.ContainsKey(sheetId))
                return null;
            return _store[sheetId].FirstOrDefault().Value.Worksheet;
            }
        public IEnumerable<FastRange> RangesOnSheet(int sheetId)
            {
            // Returns null, not an empty sequence, for a sheet with no ranges.
            if (!_store.ContainsKey(sheetId))
                return null;
            return _store[sheetId].Values;
            }
        public int CountOnSheet(int sheetId)
            {
            if (!_store.ContainsKey(sheetId))
                return 0;
            return _store[sheetId].Count;
            }
        public IEnumerable<FastRange> Ranges
            {
            get
                {
                // Lazy iterator: changing the store while it is enumerated throws.
                foreach (var dict in _store.Values)
                    foreach (var fastRange in dict.Values)
                        yield return fastRange;
                }
            }

        /// <summary>
        /// Equality defined as having the same FastRanges, considered as a multi-set.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(FastRangeStore other)
            {
            // Reference comparison, since the class defines no == operator.
            if (this == other)  
                return true;
            // Test size first as quick way to avoid equality testing two sets
            //    that have different elements
            if (null == other  ||  this.Count != other.Count)
                return false;
            // Because neither store holds duplicates, equal counts and containment of every range
            // mean the two hold the same set. Containment compares only the sheet id and the
            // rectangle.
            foreach (var range in Ranges)
                if (!other.Contains(range)) 
                    return false;
            return true;
            }

        /// <summary>
        /// See <see cref="Equals(FastRangeStore)"/>
        /// </summary>
        public override bool Equals(object obj)
            {
            return Equals(obj as FastRangeStore);
            }
        public override int GetHashCode()
            {
            // Summing the hashes makes the result independent of dictionary enumeration order.
            // Overflow wraps in the default unchecked context.
            int result = 0;
            foreach (var range in Ranges)
                result += range.GetHashCode();
            return result;
            }
        public Range UnionRange(CancellationToken cancel, TimeSpan? timeout = new TimeSpan?())
            {
            // Returns null for an empty store and for ranges on more than one sheet, because Union
            // works only within one sheet.
            if (_store.Count != 1)
                return null;
            var dict = _store.Values.First();

            // The default timeout is null, meaning no time limit, and then no stopwatch is
            // started.
            Stopwatch watch = null;
            if (timeout != null)
                watch = Stopwatch.StartNew();

            var ranges = new List<Range>(dict.Count);
            int count = 0;
            foreach (var p in dict.Values)
                {
                ranges.Add(p.ExcelRange);
                // While the ranges are collected, elapsed time is checked only every 100 ranges.
                if (timeout != null)
                    if (++count % 100 == 0 && watch.Elapsed > timeout)
                        throw new TimeoutException();
                cancel.ThrowIfCancellationRequested();
                }
            // args is reused across groups. All ten slots are overwritten each time, and the
            // unused ones are set to Missing.
            object[] args = new object[10];
            // Each pass unions groups of up to 10 ranges. Example: 250 ranges become 25, then 3,
            // then 1.
            while (ranges.Count > 1)
                {
                var newRanges = new List<Range>();
                for (int rangeIndex = 0; rangeIndex < ranges.Count; rangeIndex += 10)
                    {
                    // No LINQ here for type safety and possible performance
                    for (int i = 0; i < 10; ++i)
                        if (rangeIndex + i < ranges.Count)
                            args[i] = ranges[rangeIndex + i];
                        else
                            args[i] = Missing.Value;
                    // We don't use params array because Union() may be slowly aggregating each time called
                    if (args[1] is Missing)
                        newRanges.Add(args[0] as Range);
                    else
                        newRanges.Add(GL.ExcelApp.Union(args[0] as Range, args[1] as Range,
                            args[2],
                            args[3],
                            args[4],
                            args[5],
                            args[6],
                            args[7],
                            args[8],
                            args[9],
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing,
                            Type.Missing
                        ));
                    cancel.ThrowIfCancellationRequested();
                    if (timeout != null)
                        if (watch.Elapsed > timeout)
                            throw new TimeoutException();
                    }
                ranges = newRanges;
                }
            // The list is empty here only if the single sheet holds no ranges.
            if (ranges.Count != 0)
                return ranges[0];
            return null;
            }

        /// <summary>
        /// Tests whether the same column, row and sheet are already in this store
        /// </summary>
        public bool Contains(FastRange range)
            {
            if (!_store.ContainsKey(range.SheetId))
                return false;
            return _store[range.SheetId].ContainsKey(range.Rectangle);
            }
        public bool IntersectsWith(FastRange range)
            {
            if (!_store.ContainsKey(range.SheetId))
                return false;
            // Linear scan over all rectangles on that sheet.
            return _store[range.SheetId].Any((p) => p.Key.IntersectsWith(range.Rectangle));
            }
        public bool IntersectsWith(FastRangeStore other)
            {
            return other.Ranges.Any((or) => IntersectsWith(or));
            }

        /// <summary>
        /// Merges adjacent ranges until no more ranges can be merged
        /// </summary>
        public void MergeRanges(CancellationToken cancellationToken)
            {
            // For each sheet...
            var rectanglesToRemove = new HashSet<Rectangle>();
            var rectanglesProcessed = new HashSet<Rectangle>();
            var replacements = new List<FastRange>();
            // Horizontal growth is tried first, so vertical growth then needs a whole row of tiles
            // as wide as the grown range.
            Direction[] directions = { Direction.Right, Direction.Left, Direction.Down, Direction.Up };
            foreach (var sheetRanges in _store.Values)
                {
                rectanglesToRemove.Clear();
                replacements.Clear();
                int originalCount = sheetRanges.Count;
                // For each range...
                foreach (var pair in sheetRanges)
                    {
                    var range = pair.Value;
                    // Ranges already absorbed into another range are not used as seeds. The
                    // direction loop below is the body of this if.
                    if (!rectanglesToRemove.Contains(range.Rectangle))
                    // Try to grow in each Direction
                    foreach (var direction in directions)
                        // While we could grow this way...
                        while (true)
                            {
                            // Find the adjacent parts to check
                            int numAdjacentRanges;
                            int left,
                                top,
                                xAdvance,
                                yAdvance;
                            if (direction == Direction.Right || direction == Direction.Left)
                                {
                                xAdvance = 0;
                                yAdvance = pair.Value.Rectangle.Height;
                                // Sideways growth needs whole tiles along the current height, so a
                                // height that is not a multiple of the seed's height stops this
                                // direction.
                                if (range.Rectangle.Height % yAdvance > 0)  // Irregular shape?
                                    break;
                                numAdjacentRanges = range.Rectangle.Height / yAdvance;
                                left = direction == Direction.Left
                                            ? range.Rectangle.Left - pair.Value.Rectangle.Width
                                            : range.Rectangle.Right;
                                top = range.Rectangle.Top;
                                }
                            else
                                {
                                yAdvance = 0;
                                xAdvance = pair.Value.Rectangle.Width;
                                if (range.Rectangle.Width % xAdvance > 0)  // Irregular shape?
                                    break;
                                numAdjacentRanges = range.Rectangle.Width / xAdvance;
                                left = range.Rectangle.Left;
                                top = direction == Direction.Up
                                            ? range.Rectangle.Top - pair.Value.Rectangle.Height
                                            : range.Rectangle.Bottom;
                                }
                            if (left == 0  ||  top == 0)    // Hit worksheet boundary? 
                                break;
                            rectanglesProcessed.Clear();
                            Rectangle newRectangle;
                            bool foundAll = true;
                            // A growth step is all-or-nothing: every tile along the edge must
                            // exist and not be absorbed yet, otherwise this direction stops and
                            // nothing from this step is committed.
                            for (int i = 0; i < numAdjacentRanges; ++i)
                                {
                                // Tiles have the seed's size. Example: a 1x1 seed grown right to
                                // width 3 can grow down only if the three 1x1 tiles directly below
                                // it are all stored.
                                newRectangle = new Rectangle(left + xAdvance * i,
                                                            top + yAdvance * i,
                                                            pair.Value.Rectangle.Width,
                                                            pair.Value.Rectangle.Height);
                                if (   !sheetRanges.ContainsKey(newRectangle)
                                    || rectanglesToRemove.Contains(newRectangle))
                                    {
                                    foundAll = false;
                                    break;
                                    }
                                rectanglesProcessed.Add(newRectangle);
                                }
                            // Check whether we found all directionally adjacent ranges
                            if (!foundAll)
                                break;
                            // Grow the range in the given Direction...
                            rectanglesToRemove.UnionWith(rectanglesProcessed);
                            // The seed's own rectangle is marked for removal only on its first
                            // growth. Its grown replacement is added after the enumeration.
                            if (range.Rectangle == pair.Key)
                                rectanglesToRemove.Add(range.Rectangle);
                            // Adjacent ranges found, so it is currently growing
                            range = range.Grow(direction);
                            }
                    // Cancellation is checked once per seed, after all its growth.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only ranges that grew get a replacement, stored under their new rectangle.
                    if (range.Rectangle != pair.Key)
                        replacements.Add(range);
                    }
                // Removals and replacements are applied only after the enumeration of sheetRanges
                // ends, because changing a Dictionary while enumerating it throws
                // InvalidOperationException.
                foreach (var rect in rectanglesToRemove)
                    sheetRanges.Remove(rect);
                foreach (var range in replacements)
                    sheetRanges[range.Rectangle] = range;
                // Add is not used here, so Count is corrected by the net change on this sheet.
                this.Count += sheetRanges.Count - originalCount;
                }
            }

        /// <summary>
        /// All cells in the given ranges are compared to a matching criteria until one matches.
        /// A FastRange representing that matching cell is returned. If nothing matched, null
        /// is returned.
        /// The ranges aren't merged, so the returned range may be smaller than one of the given
        /// ranges. For example, if a range was "$5:$10" and the 5th cell matched, the returned
        /// range would be "$5:$5".
        /// </summary>
        public FastRange FindMatchingCell(Explorer.MatchCriteria criteria)
            {
            // Ranges are searched in dictionary enumeration order, not sheet or address order, so
            // with several matches the result depends on that order.
            foreach (var fastRange in Ranges)
                foreach (var cell in fastRange.Cells(readValues: true))
                    {
                    if (criteria.IsMatch(cell.Value))
                        // We found a match...
                        return fastRange.SingleCell(cell);
                    }
            return null;
            }
        }
    }
