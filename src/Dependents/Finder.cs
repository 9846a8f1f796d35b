/*
 * Searches the open workbooks for the dependents or precedents of the launch sources and returns
 * them as a TreeModel. Start builds a Finder, and Run picks the model's roots. Run then calls
 * FindDependents or FindPrecedents inside an UnhideSheets scope, and afterwards merges the found
 * ranges and hands them to the model. Both searches walk cells through NextCell, which feeds the
 * shared FinderProgressInfo and watches two tokens: stop ends the walk and keeps partial results,
 * while cancel throws. ParseReferences turns formula text into Reference objects, and Resolve
 * binds them to sheet ranges; parsed formulas, defined names and used-range rectangles are cached
 * for the life of one Finder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Rectangle = System.Drawing.Rectangle;

namespace MiteFen.Dependents
{
    /// <summary>
    /// Progress of the finder: Status and its text, cells looked at (Value of Maximum) and results
    /// found so far.
    /// </summary>
    class FinderProgressInfo : ILongActionInfo
    {
        FinderStatus _status;

        public FinderStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                // Message comes from the Description attribute of the enum member, so every
                // FinderStatus value that is assigned needs one; without it the attribute is null
                // and the next line throws a NullReferenceException.
                var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(
                    typeof(FinderStatus).GetField(value.ToString()), typeof(DescriptionAttribute));
                Message = attribute.Description;
            }
        }

        public string Message { get; set; }
        /// <summary>
        /// Value counts the cells visited and Maximum the cells expected; the form turns their
        /// ratio into the bar.
        /// </summary>
        public long Maximum { get; set; }
        public long Value { get; set; }
        public long Found { get; set; }

        public FinderProgressInfo()
        {
            // Goes through the Status setter so that Message is filled from the start.
            Status = FinderStatus.NotStarted;
        }

        public ILongActionInfo Copy()
        {
            // Every field is an enum, a string or a long, so the shallow clone is a snapshot that
            // later changes to this object do not touch.
            return this.MemberwiseClone() as ILongActionInfo;
        }
    }

    /// <summary>
    /// Finds the dependents or the precedents of the launch sources by reading the formulas of the
    /// workbook and taking the references out of their text.
    /// </summary>
    class Finder
    {
        /// <summary>
        /// A reference written in a formula: an optional book and sheet (or first and last sheet of
        /// a 3D reference), then either a rectangle of cells or a defined name.
        /// </summary>
        private class Reference
        {
            /// <summary>
            /// Book and Sheet stay null when the formula writes none, and Resolve then uses the
            /// formula's own workbook and sheet. Name is null for cell references; Rectangle is
            /// then in sheet coordinates, with X the column and Y the row, both counted from 1.
            /// </summary>
            public string Book;
            public string Sheet;
            public string LastSheet;
            public string Name;
            public Rectangle Rectangle;
        }

        /// <summary>
        /// The sheet grid's limits in rows and columns: whole-column and whole-row references span
        /// them, and cell references beyond them are rejected.
        /// </summary>
        const int MaxRows = 1048576;
        const int MaxColumns = 16384;
        /// <summary>
        /// An A1 cell with an optional $ on either part, e.g. $B$7 gives groups B and 7; the next
        /// two patterns match a column alone or a row alone, for A:C and 1:3 ranges.
        /// </summary>
        static readonly Regex CellPattern = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");
        static readonly Regex ColumnPattern = new Regex(@"^\$?([A-Za-z]{1,3})$");
        static readonly Regex RowPattern = new Regex(@"^\$?([0-9]{1,7})$");

        readonly LaunchParams _launchParams;
        readonly CancellationToken _stop;
        /// <summary>
        /// _stop ends the search early and keeps what was found, while _cancel aborts it by
        /// throwing OperationCanceledException from NextCell or Run.
        /// </summary>
        readonly CancellationToken _cancel;
        readonly IProgress<FinderProgressInfo> _progress;
        readonly FinderProgressInfo _info = new FinderProgressInfo();
        readonly Stopwatch _sinceReport = Stopwatch.StartNew();
        /// <summary>
        /// Parsed references keyed by the exact formula text, so a formula repeated on many cells
        /// is parsed only once; the references stay unbound to any sheet until Resolve binds them.
        /// </summary>
        readonly Dictionary<string, List<Reference>> _parsed = new Dictionary<string, List<Reference>>();
        /// <summary>
        /// Areas of defined names keyed by book|sheet|name and compared ignoring case, since the
        /// same name can mean a different range on each sheet.
        /// </summary>
        readonly Dictionary<string, List<FastRange>> _names = new Dictionary<string, List<FastRange>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The used-range rectangle of each sheet, keyed by SheetId and read from the workbook once
        /// per Finder.
        /// </summary>
        readonly Dictionary<int, Rectangle> _usedRectangles = new Dictionary<int, Rectangle>();

        Finder(LaunchParams launchParams, CancellationToken stop, CancellationToken cancel, IProgress<FinderProgressInfo> progress)
        {
            _launchParams = launchParams;
            _stop = stop;
            _cancel = cancel;
            _progress = progress;
        }

        /// <summary>
        /// Runs the whole search on the calling thread. It throws OperationCanceledException on
        /// cancel and returns a model marked Incomplete on stop.
        /// </summary>
        public static TreeModel Start(LaunchParams launchParams, CancellationToken stop, CancellationToken cancel, IProgress<FinderProgressInfo> progress)
        {
            return new Finder(launchParams, stop, cancel, progress).Run();
        }

        TreeModel Run()
        {
            SetStatus(FinderStatus.Preparing);
            // A MultiLaunch brings its own sources and current worksheet; any other launch must be
            // a SelectionLaunch, or the cast throws.
            MultiLaunch multi = _launchParams as MultiLaunch;
            TreeModel model = multi != null
                ? new TreeModel(_launchParams, multi.Sources, multi.CurrentWorksheet)
                : new TreeModel(_launchParams, ((SelectionLaunch)_launchParams).Selection);

            FastRangeStore found = new FastRangeStore();
            // The search runs inside the UnhideSheets scope, which is disposed before the results
            // are processed; its HitProblems flag becomes the model's HiddenSheets note.
            using (UnhideSheets unhide = new UnhideSheets(_cancel))
            {
                model.HiddenSheets = unhide.HitProblems;
                SetStatus(FinderStatus.LookingForCells);
                bool complete = _launchParams.LaunchType == LaunchType.Dependents ? FindDependents(found) : FindPrecedents(found);
                // FindDependents and FindPrecedents return false only when stopped, so Incomplete
                // marks a partial result that is still processed below.
                model.Incomplete = !complete;
            }

            SetStatus(FinderStatus.ProcessingResults);
            // Merging can be cancelled; the check after it keeps a cancel made during the merge
            // from reaching Process.
            found.MergeRanges(_cancel);
            _cancel.ThrowIfCancellationRequested();
            model.Process(found);
            return model;
        }

        /// <summary>
        /// Every formula cell of every searchable sheet of the active workbook that refers to a
        /// source. Returns false when stopped.
        /// </summary>
        bool FindDependents(FastRangeStore found)
        {
            FastRangeStore sources = _launchParams.Sources;
            // A sheet still hidden after UnhideSheets could not be searched.
            List<Worksheet> sheets = GL.ExcelApp.ActiveWorkbook.Worksheets.Cast<Worksheet>()
                .Where(ws => ws.Visible == XlSheetVisibility.xlSheetVisible).ToList();
            // Maximum is the total cell count of the used ranges, matching one NextCell per cell
            // visited below. Example: used ranges of 10×5 and 4×4 cells give 66.
            List<FastRange> usedRanges = sheets.Select(ws => new FastRange(ws.UsedRange)).ToList();
            _info.Maximum = usedRanges.Sum(r => r.Area);

            foreach (FastRange used in usedRanges)
            {
                foreach (FastRangeCell cell in used.Cells(readFormulas: true))
                {
                    if (!NextCell())
                    {
                        return false;
                    }
                    // Resolve yields lazily, so Any stops resolving the formula's references at
                    // the first one that meets a source.
                    if (IsFormula(cell.Formula) && Resolve(cell.Formula, used.Worksheet).Any(r => sources.IntersectsWith(r)))
                    {
                        // Only the formula cell itself is added, never the range it refers to.
                        found.Add(used.SingleCell(cell));
                        _info.Found++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Every range that the sources' formulas refer to, cut to the used range of its sheet.
        /// Returns false when stopped.
        /// </summary>
        bool FindPrecedents(FastRangeStore found)
        {
            // Maximum counts only the source cells inside the used range, while the loop below
            // visits every source cell, so Value can pass Maximum; FinderForm caps the bar.
            _info.Maximum = _launchParams.Sources.Ranges.Sum(r => ClipToUsedRange(r)?.Area ?? 0);
            foreach (FastRange source in _launchParams.Sources.Ranges)
            {
                foreach (FastRangeCell cell in source.Cells(readFormulas: true))
                {
                    if (!NextCell())
                    {
                        return false;
                    }
                    if (IsFormula(cell.Formula))
                    {
                        foreach (FastRange r in Resolve(cell.Formula, source.Worksheet))
                        {
                            FastRange clipped = ClipToUsedRange(r);
                            // A reference outside the used range is dropped. Contains keeps a
                            // range that several formulas point to from being added and counted
                            // twice.
                            if (clipped != null && !found.Contains(clipped))
                            {
                                found.Add(clipped);
                                _info.Found++;
                            }
                        }
                    }
                }
            }
            return true;
        }

        static bool IsFormula(string formula)
        {
            // Cells whose text does not start with '=' hold constants and are skipped.
            return formula != null && formula.StartsWith("=");
        }

        /// <summary>
        /// Counts a cell, throws on cancel and reports progress now and then. False when stopped.
        /// </summary>
        bool NextCell()
        {
            // Cancel throws before stop is checked, so when both are set the cancel takes effect.
            _cancel.ThrowIfCancellationRequested();
            if (_stop.IsCancellationRequested)
            {
                SetStatus(FinderStatus.Stopping);
                return false;
            }
            _info.Value++;
            // Reports at most about once every 100 ms of cell walking; SetStatus reports at once
            // and restarts the same timer.
            if (_sinceReport.ElapsedMilliseconds > 100)
            {
                Report();
            }
            return true;
        }

        void SetStatus(FinderStatus status)
        {
            _info.Status = status;
            Report();
        }

        void Report()
        {
            _sinceReport.Restart();
            // The same _info instance is passed every time; a null progress means nothing is
            // reported.
            _progress?.Report(_info);
        }

        /// <summary>
        /// The part of the range inside its sheet's used range (counted from A1), or null.
        /// </summary>
        FastRange ClipToUsedRange(FastRange range)
        {
            Rectangle used;
            // Read once per sheet and kept for the rest of this search.
            if (!_usedRectangles.TryGetValue(range.SheetId, out used))
            {
                Range u = range.Worksheet.UsedRange;
                // The rectangle starts at A1 and ends at the used range's last cell. A used range
                // C3:E10 gives 3 + 3 - 1 = 5 columns and 3 + 8 - 1 = 10 rows, so X 1, Y 1, width
                // 5, height 10, i.e. A1:E10.
                used = new Rectangle(1, 1, u.Column + u.Columns.Count - 1, u.Row + u.Rows.Count - 1);
                _usedRectangles.Add(range.SheetId, used);
            }
            Rectangle clipped = Rectangle.Intersect(used, range.Rectangle);
            // An empty intersection has zero width or height and gives null, which FindPrecedents
            // counts as area 0 and skips.
            return clipped.Width > 0 && clipped.Height > 0 ? new FastRange(clipped, range) : null;
        }

        /// <summary>
        /// The ranges a formula on the given sheet refers to, defined names replaced by their ranges.
        /// </summary>
        IEnumerable<FastRange> Resolve(string formula, Worksheet worksheet)
        {
            List<Reference> references;
            // Parsing is cached by text, but binding to books and sheets is redone on each call,
            // because the formula's own sheet decides unqualified references.
            if (!_parsed.TryGetValue(formula, out references))
            {
                references = ParseReferences(formula);
                _parsed.Add(formula, references);
            }

            foreach (Reference reference in references)
            {
                // A written book that is not open resolves to nothing, and its reference is
                // skipped.
                Workbook book = reference.Book == null ? (Workbook)worksheet.Parent : FindWorkbook(reference.Book);
                if (book == null)
                {
                    continue;
                }
                foreach (Worksheet sheet in FindSheets(book, reference, worksheet))
                {
                    if (reference.Name == null)
                    {
                        yield return new FastRange(reference.Rectangle, sheet);
                    }
                    else
                    {
                        // A name that is not found, or that is not a range, yields nothing.
                        foreach (FastRange r in NameRanges(book, sheet, reference.Name))
                        {
                            yield return r;
                        }
                    }
                }
            }
        }

        static Workbook FindWorkbook(string name)
        {
            foreach (Workbook wb in GL.ExcelApp.Workbooks)
            {
                // Matched on the workbook's Name, ignoring case; the first match is used.
                if (string.Equals(wb.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return wb;
                }
            }
            return null;
        }

        /// <summary>
        /// The sheet a reference is on: the formula's own sheet when none is written, every sheet
        /// from first to last for a 3D reference, none when the sheet does not exist.
        /// </summary>
        static IEnumerable<Worksheet> FindSheets(Workbook book, Reference reference, Worksheet formulaSheet)
        {
            if (reference.Sheet == null)
            {
                return new[] { formulaSheet };
            }
            List<Worksheet> sheets = book.Worksheets.Cast<Worksheet>().ToList();
            // A sheet named in the reference but missing from the book gives index -1, and the
            // reference then yields no sheets.
            int first = sheets.FindIndex(ws => string.Equals(ws.Name, reference.Sheet, StringComparison.OrdinalIgnoreCase));
            int last = reference.LastSheet == null ? first :
                sheets.FindIndex(ws => string.Equals(ws.Name, reference.LastSheet, StringComparison.OrdinalIgnoreCase));
            if (first < 0 || last < 0)
            {
                return Enumerable.Empty<Worksheet>();
            }
            // Either order is accepted. Sheet4:Sheet2 with indexes 3 and 1 gives GetRange(1, 3):
            // the three sheets from one end to the other, in book order.
            return sheets.GetRange(Math.Min(first, last), Math.Abs(last - first) + 1);
        }

        /// <summary>
        /// The areas of the range a defined name refers to: the sheet's own name first, then the
        /// workbook's. A name that is no range gives none.
        /// </summary>
        List<FastRange> NameRanges(Workbook book, Worksheet sheet, string name)
        {
            // The key includes the sheet because a sheet-level name with the same text can shadow
            // the workbook's name.
            string key = book.Name + "|" + sheet.Name + "|" + name;
            List<FastRange> ranges;
            if (!_names.TryGetValue(key, out ranges))
            {
                ranges = new List<FastRange>();
                Name definedName = null;
                try
                {
                    // Item throws when the sheet has no such name, and the empty catch treats that
                    // as not found.
                    definedName = sheet.Names.Item(name, Type.Missing, Type.Missing);
                }
                catch { }
                if (definedName == null)
                {
                    try
                    {
                        definedName = book.Names.Item(name, Type.Missing, Type.Missing);
                    }
                    catch { }
                    // Another sheet's own name does not count here, only the workbook's.
                    if (definedName != null && !(definedName.Parent is Workbook))
                    {
                        definedName = book.Names.Cast<Name>().FirstOrDefault(n =>
                            n.Parent is Workbook && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
                    }
                }
                try
                {
                    if (definedName != null)
                    {
                        // A name that refers to several areas gives one FastRange per area.
                        // RefersToRange throws for a name that is no range, which leaves the list
                        // empty.
                        foreach (Range area in definedName.RefersToRange.Areas)
                        {
                            ranges.Add(new FastRange(area));
                        }
                    }
                }
                catch { }
                // The result is cached even when empty, so a failed lookup is not repeated for the
                // same key.
                _names.Add(key, ranges);
            }
            return ranges;
        }

        /// <summary>
        /// Takes the references out of formula text (A1 style): cells, ranges, whole columns and
        /// rows, defined names, each with its book and sheet when written. Strings, array constants,
        /// error values, function names and table references are skipped.
        /// </summary>
        private static List<Reference> ParseReferences(string formula)
        {
            List<Reference> references = new List<Reference>();
            // The leading '=' is skipped. Each pass of the loop then either skips one construct or
            // reads one word with its optional prefix. Example: =SUM(Sheet2!A1:B3) reads SUM and
            // drops it as a function name, skips '(', then reads prefix Sheet2 and the word A1:B3.
            // That gives one reference with X 1, Y 1, width 2, height 3.
            int i = formula.StartsWith("=") ? 1 : 0;
            while (i < formula.Length)
            {
                char c = formula[i];
                if (c == '"')
                {
                    // A string literal is jumped over whole, so text inside quotes is never read
                    // as a reference.
                    i = Helpers.FindClosingQuote(formula, i) + 1;
                    continue;
                }
                if (c == '{')
                {
                    // An array constant holds only values, so it is skipped to its closing brace.
                    i = Helpers.FindClosingBracket(formula, i) + 1;
                    continue;
                }
                if (c == '#')
                {
                    // Error values such as #REF! or #N/A
                    for (++i; i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] == '/'); ++i) { }
                    if (i < formula.Length && (formula[i] == '!' || formula[i] == '?')) ++i;
                    continue;
                }

                string prefix = null;
                if (c == '\'')
                {
                    // A quoted prefix, e.g. 'My Sheet'!A1, becomes the prefix with doubled quotes
                    // undone; a quoted part not followed by '!' is skipped.
                    int end = Helpers.FindClosingQuote(formula, i);
                    if (end + 1 >= formula.Length || formula[end + 1] != '!')
                    {
                        i = end + 1;
                        continue;
                    }
                    prefix = formula.Substring(i + 1, end - i - 1).Replace("''", "'");
                    i = end + 2;
                }
                else if (!IsWordChar(c) && c != '[')
                {
                    // Operators, parentheses, commas and spaces are passed over one character at a
                    // time.
                    ++i;
                    continue;
                }

                int next = ReadWord(formula, i);
                // An unquoted prefix ends at '!'. Because ':' is a word character and ReadWord
                // takes a leading bracket, Sheet1:Sheet3!A1 and [Book]Sheet!A1 are read whole as
                // the prefix.
                if (prefix == null && next < formula.Length && formula[next] == '!')
                {
                    prefix = formula.Substring(i, next - i);
                    i = next + 1;
                    next = ReadWord(formula, i);
                }

                // ':' splits the ends of a range, e.g. A1:B2 into A1 and B2.
                string[] parts = formula.Substring(i, next - i).Split(':');
                // When the word is empty, next equals i, and moving on by at least one character
                // keeps the loop from stalling.
                i = Math.Max(next, i + 1);
                // A word followed by '[' names a table; its whole bracketed part is skipped and no
                // reference is added.
                if (next < formula.Length && formula[next] == '[')
                {
                    // Table reference
                    i = Helpers.FindClosingBracket(formula, next) + 1;
                    continue;
                }
                // =A1:INDEX(...) gives parts A1 and INDEX, and only A1 is kept; a lone function
                // name leaves no parts at all.
                if (next < formula.Length && formula[next] == '(')
                {
                    // The last part is a function name
                    Array.Resize(ref parts, parts.Length - 1);
                }

                Rectangle rectangle;
                // Two parts that form a range become one reference. Otherwise each part is tried
                // alone, so A1:MyName gives a cell and a name.
                if (parts.Length == 2 && TryParseRange(parts[0], parts[1], out rectangle))
                {
                    references.Add(NewReference(prefix, rectangle, null));
                }
                else
                {
                    foreach (string part in parts)
                    {
                        if (TryParseCell(part, out rectangle))
                        {
                            references.Add(NewReference(prefix, rectangle, null));
                        }
                        else if (part.Length > 0 && (char.IsLetter(part[0]) || part[0] == '_' || part[0] == '\\'))
                        {
                            // Any other word starting with a letter, '_' or '\' is taken as a
                            // defined name; if it is not defined, NameRanges resolves it to
                            // nothing.
                            references.Add(NewReference(prefix, Rectangle.Empty, part));
                        }
                    }
                }
            }
            return references;
        }

        static bool IsWordChar(char c)
        {
            // '.', '?' and '\' can appear in defined names, '$' in absolute references, and ':' in
            // ranges and 3D sheet spans.
            return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '$' || c == '\\' || c == '?' || c == ':';
        }

        /// <summary>
        /// End of the word starting at i; a book in square brackets at its start is part of it.
        /// </summary>
        static int ReadWord(string formula, int i)
        {
            if (i < formula.Length && formula[i] == '[')
            {
                // The bracketed book name may hold characters that are not word characters.
                i = Helpers.FindClosingBracket(formula, i) + 1;
            }
            while (i < formula.Length && IsWordChar(formula[i]))
            {
                ++i;
            }
            return i;
        }

        /// <summary>
        /// Prefix forms: Sheet, Sheet1:Sheet3, [Book]Sheet, path\[Book]Sheet.
        /// </summary>
        static Reference NewReference(string prefix, Rectangle rectangle, string name)
        {
            Reference reference = new Reference { Rectangle = rectangle, Name = name };
            if (prefix != null)
            {
                // The last ']' ends the book name, so any path before '[' is dropped:
                // path\[B.xlsx]S gives book B.xlsx and sheet S.
                int bracket = prefix.LastIndexOf(']');
                if (bracket >= 0)
                {
                    int open = prefix.LastIndexOf('[', bracket);
                    reference.Book = prefix.Substring(open + 1, bracket - open - 1);
                    prefix = prefix.Substring(bracket + 1);
                }
                string[] sheets = prefix.Split(':');
                reference.Sheet = sheets[0];
                reference.LastSheet = sheets.Length > 1 ? sheets[1] : null;
                // A prefix that names only a book leaves an empty sheet, which becomes null, so
                // FindSheets treats it as no sheet written.
                if (reference.Sheet.Length == 0)
                {
                    reference.Sheet = null;
                }
            }
            return reference;
        }

        static bool TryParseCell(string text, out Rectangle rectangle)
        {
            rectangle = Rectangle.Empty;
            Match m = CellPattern.Match(text);
            if (!m.Success)
            {
                return false;
            }
            int column = ColumnNumber(m.Groups[1].Value);
            int row = int.Parse(m.Groups[2].Value);
            // Past the grid is not a cell. XFE1 gives column 24×676 + 6×26 + 5 = 16385 and is
            // rejected, then falls through to the name test in ParseReferences.
            if (column > MaxColumns || row < 1 || row > MaxRows)
            {
                return false;
            }
            rectangle = new Rectangle(column, row, 1, 1);
            return true;
        }

        /// <summary>
        /// A1:B2 (either corner first), A:C (whole columns) or 1:3 (whole rows).
        /// </summary>
        static bool TryParseRange(string first, string last, out Rectangle rectangle)
        {
            Rectangle a, b;
            if (TryParseCell(first, out a) && TryParseCell(last, out b))
            {
                // The union of the two one-cell rectangles: B3 and A1 give X 1, Y 1, width 2,
                // height 3.
                rectangle = Rectangle.Union(a, b);
                return true;
            }
            Match c1 = ColumnPattern.Match(first), c2 = ColumnPattern.Match(last);
            if (c1.Success && c2.Success)
            {
                int x1 = ColumnNumber(c1.Groups[1].Value), x2 = ColumnNumber(c2.Groups[1].Value);
                // C:A gives X 1, width 3 and all rows.
                rectangle = new Rectangle(Math.Min(x1, x2), 1, Math.Abs(x2 - x1) + 1, MaxRows);
                return Math.Max(x1, x2) <= MaxColumns;
            }
            Match r1 = RowPattern.Match(first), r2 = RowPattern.Match(last);
            if (r1.Success && r2.Success)
            {
                int y1 = int.Parse(r1.Groups[1].Value), y2 = int.Parse(r2.Groups[1].Value);
                rectangle = new Rectangle(1, Math.Min(y1, y2), MaxColumns, Math.Abs(y2 - y1) + 1);
                // A row 0 end, as in 0:3, fails here.
                return Math.Min(y1, y2) >= 1 && Math.Max(y1, y2) <= MaxRows;
            }
            rectangle = Rectangle.Empty;
            return false;
        }

        static int ColumnNumber(string letters)
        {
            int column = 0;
            foreach (char ch in letters.ToUpperInvariant())
            {
                // Base 26 with no zero digit: AB = 1×26 + 2 = 28.
                column = column * 26 + (ch - 'A' + 1);
            }
            return column;
        }
    }
}
