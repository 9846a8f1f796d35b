/*
 * Turns the text of a cell formula into a tree of elements and finds, for each element, its range
 * and its value. PreProcess works top-down. It strips outer brackets, splits the text at its
 * loosest-binding operators or into function arguments, classifies single operands and resolves
 * their ranges. Process then evaluates each node through the shared Parser. PostProcess works
 * bottom-up and, for a few known functions, finds the cell the result came from and keeps it as an
 * extra child. The three passes must run in that order: Process needs the ranges set by
 * PreProcess, and PostProcess needs the values set by Process. Every node reads the root's cell,
 * sheet, cancel and stop tokens from the one Parser.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Rectangle = System.Drawing.Rectangle;

namespace MiteFen.Explorer
{
    /// <summary>
    /// Node of the parsed formula tree: a function with its arguments, an operator expression with its
    /// operands, a reference, defined name, table, constant or text, or a cell found by PostProcess
    /// </summary>
    class Element : ITreeItem<Element>
    {
        /// <summary>
        /// Failed evaluations and failed result searches are logged here as warnings; neither stops
        /// the walk over the tree.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Unknown stays on an operand that matches no pattern and no defined name. Result is only
        /// created by PostProcess, and both Process and the PostProcess recursion skip it.
        /// </summary>
        enum Kind { Unknown, Formula, Expression, RangeExpression, Function, Reference, DefinedName, Table, Constant, Text, Result }

        /// <summary>
        /// Start and End are offsets into _text, with End exclusive; the intersection token has
        /// Start equal to End.
        /// </summary>
        struct Token
        {
            public int Start, End;
            public string Op;       // null for an operand
            /// <summary>
            /// False for operands, prefix signs and the trailing percent, which all take a single
            /// operand.
            /// </summary>
            public bool Binary;
        }

        /// <summary>
        /// Matches forms like $AB$12 (Cell), whole columns like A:C (Column) and whole rows like
        /// 1:5 (Row).
        /// </summary>
        const string Cell = @"\$?[A-Za-z]{1,3}\$?\d+", Column = @"\$?[A-Za-z]{1,3}", Row = @"\$?\d+";
        // Optional sheet/book prefix, then a cell, an area, whole columns or whole rows
        static readonly Regex ReferencePattern = new Regex(@"^(('([^']|'')+'|[^'!\s()]+)!)?(" +
            Cell + "(:" + Cell + ")?|" + Column + ":" + Column + "|" + Row + ":" + Row + @"|#REF!)$");
        /// <summary>
        /// A letter, underscore or backslash, then word characters or dots, so prefixed names such
        /// as _xlfn.CONCAT also match.
        /// </summary>
        static readonly Regex FunctionName = new Regex(@"^[A-Za-z_\\][\w.]*$");
        /// <summary>
        /// Matches number text up to an exponent letter, such as "1.5E", so ScanOperand keeps the
        /// sign of 1.5E+3 inside the number.
        /// </summary>
        static readonly Regex MantissaWithExponent = new Regex(@"^\d*\.?\d+[Ee]$");
        /// <summary>
        /// Error literals are taken whole by ScanOperand because several contain operator
        /// characters, such as '/' in #N/A and #DIV/0!.
        /// </summary>
        static readonly string[] Errors = { "#N/A", "#DIV/0!", "#NAME?", "#NULL!", "#NUM!", "#REF!", "#VALUE!", "#SPILL!", "#CALC!", "#GETTING_DATA" };
        /// <summary>
        /// Characters that start an operator token; Tokenize widens one to a longer comparison
        /// operator where one matches.
        /// </summary>
        const string OperatorChars = "+-*/^&=<>,;:%";
        /// <summary>
        /// MaxArrayCells caps how many cells of a range taken whole are read for display;
        /// MaxDisplayItems caps the items DisplayValue writes.
        /// </summary>
        const int MaxArrayCells = 10000, MaxDisplayItems = 30;

        Parser _parser;
        string _text;
        Kind _kind;
        /// <summary>
        /// Label shown beside the element, such as the argument name or "+ operand".
        /// </summary>
        string _info;
        ExcelFunction _function;
        /// <summary>
        /// Count of arguments written in the call; it tells an argument left out from one written
        /// but empty.
        /// </summary>
        int _argumentCount;
        FunctionArgument _argument;
        /// <summary>
        /// Stays -1 for elements that are not function arguments, so Argument(i) only finds
        /// arguments.
        /// </summary>
        int _argumentIndex = -1;
        FunctionArgumentType _context;
        /// <summary>
        /// Set in Classify only when the whole operand parses as an invariant-culture number;
        /// passed on to EvaluateFormula.
        /// </summary>
        bool _isConstantNumber;
        Range _range;
        /// <summary>
        /// One FastRange per area of _range, or null when the element has no range.
        /// </summary>
        List<FastRange> _areas;
        string _location = "";
        object _value;
        /// <summary>
        /// Stays false until Process runs, and is cleared again when evaluation fails or an array
        /// value is not read; DisplayValue then shows "".
        /// </summary>
        bool _evaluated;

        public Element(Parser parser, Element parent, string text, bool isExplicit, int position)
        {
            _parser = parser;
            Parent = parent;
            // A null text becomes "", so StartsWith, Substring and LengthInRoot work on it.
            _text = text ?? "";
            IsExplicit = isExplicit;
            PositionInRoot = position;
            // Operands take the context of their parent; function arguments get their own in PreProcess
            _context = parent != null ? parent._context :
                (parser.IsArrayFormula ? FunctionArgumentType.Array : FunctionArgumentType.SingleValue);
        }

        public Element Parent { get; private set; }
        public IList<Element> Children { get; } = new List<Element>();
        /// <summary>
        /// Set only through SetRange: for the root, references, tables, range-backed defined names,
        /// non-root range expressions and result elements.
        /// </summary>
        public Range Range { get { return _range; } }
        public bool IsExplicit { get; private set; }
        public int PositionInRoot { get; private set; }
        public int LengthInRoot { get { return _text.Length; } }
        public bool IsRangeExpressionRange { get { return _kind == Kind.RangeExpression; } }
        public bool IsFunction { get { return _kind == Kind.Function; } }
        public bool IsDefinedName { get { return _kind == Kind.DefinedName; } }
        /// <summary>
        /// Set only by PostProcess, on the argument of IF or CHOOSE that was taken.
        /// </summary>
        public bool DisplayBold { get; private set; }

        /// <summary>
        /// The nearest element (itself or an ancestor) that is written in the formula text
        /// </summary>
        public Element ExplicitElement
        {
            // Walks up until it reaches a written element, or stops at the root, which is returned
            // even when it is implicit.
            get { return IsExplicit || Parent == null ? this : Parent.ExplicitElement; }
        }

        /// <summary>
        /// The root cell in the root colour, then every referenced range below this element in the precedents colour
        /// </summary>
        public List<ColoredRange> HighlightAreas
        {
            get
            {
                // Pre-order: this element's own areas first, then each child's list in child
                // order.
                List<ColoredRange> areas = new List<ColoredRange>();
                if (_areas != null)
                    areas.AddRange(_areas.Select(a => new ColoredRange(a, Parent == null ? Settings.HighlightColorRoot : Settings.HighlightColorPrecedents)));
                // Only the root's own areas take the root colour; the areas of every other node,
                // implicit ones included, take the precedents colour.
                foreach (Element child in Children)
                    areas.AddRange(child.HighlightAreas);
                return areas;
            }
        }

        public string DisplayElement { get { return _text; } }
        public string DisplayInfo { get { return _info ?? ""; } }
        public string DisplayLocation { get { return _location; } }

        public string DisplayValue
        {
            get
            {
                // An element not yet processed, or whose value could not be read, shows nothing
                // rather than a stale value.
                if (!_evaluated) return "";
                // An empty cell reads as "" where text is expected and as 0 elsewhere
                bool textContext = (_argument != null && _argument.TextContext) || (Parent == null && _parser.IsText);
                Array array = _value as Array;
                if (array == null) return FormatValue(_value, textContext);
                // Arrays are shown as array constants, rows separated by ';'
                StringBuilder sb = new StringBuilder("{");
                // A one-dimensional array is shown as a single row, and the columns come from the
                // last dimension. For example, a 3 by 4 array gives rows 3 and columns 4.
                int rows = array.Rank == 1 ? 1 : array.GetLength(0), columns = array.GetLength(array.Rank - 1), count = 0;
                // count runs across rows, so display stops after 30 items in all. A 10 by 5 array
                // shows its first six rows (30 items), and the check below then adds ",...".
                for (int r = 0; r < rows && count < MaxDisplayItems; r++)
                {
                    if (r > 0) sb.Append(';');
                    for (int c = 0; c < columns && count < MaxDisplayItems; c++, count++)
                    {
                        if (c > 0) sb.Append(',');
                        // Indexes from each dimension's lower bound, so 1-based arrays from Excel
                        // and 0-based arrays are read alike.
                        sb.Append(FormatValue(array.Rank == 1 ? array.GetValue(array.GetLowerBound(0) + c) :
                            array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c), textContext));
                    }
                }
                // Marks that items were left out; a 2 by 2 array gives count 4, equal to its
                // Length, so it gets no marker.
                if (count < array.Length) sb.Append(",...");
                return sb.Append('}').ToString();
            }
        }

        static string FormatValue(object value, bool textContext)
        {
            // Booleans are written in Excel's spelling rather than .NET's "True"/"False".
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            // A date is shown as its OLE Automation serial number, the day number Excel stores.
            if (value is DateTime) value = ((DateTime)value).ToOADate();
            // Ints that CVError reads as an error stay ints; any other int becomes a double, so it
            // is rounded and formatted like a number.
            if (value is int && Helpers.CVError(value) == CVErr.None) value = (double)(int)value;
            // Rounds half away from zero to Settings.RoundingPrecision digits; with 2 digits,
            // 0.125 becomes 0.13.
            if (value is double || value is decimal)
                value = Math.Round(Convert.ToDouble(value), Settings.RoundingPrecision, MidpointRounding.AwayFromZero);
            return Helpers.ValueToFormulaString(value, !textContext);
        }

        #region PreProcess

        /// <summary>
        /// Splits the text of the element into its child elements
        /// </summary>
        public void PreProcess()
        {
            // Cancellation throws and abandons the whole parse; the softer StopToken is only
            // checked in Process and PostProcess.
            _parser.CancelToken.ThrowIfCancellationRequested();

            if (Parent == null)
            {
                // The root's areas must be set before any descendant runs SetRange, which compares
                // its own sheet and book against root._areas[0].
                SetRange(_parser.RootRange);
                _info = _parser.IsText ? "text" : _parser.IsArrayFormula ? "array formula" : "formula";
                // A cell holding text gets no children, and its kind stays Text.
                if (_parser.IsText)
                {
                    _kind = Kind.Text;
                    return;
                }
            }

            // Skip the '=' of a formula, the spaces and the brackets around the whole text
            int start = _text.StartsWith("=") ? 1 : 0, end = _text.Length;
            // Trimming before the bracket test lets "= ( A1+B1 )" lose its brackets as well.
            Trim(ref start, ref end);
            // Brackets are only stripped when the '(' at start closes at the last character.
            // "((A1))" loses both pairs, but "(A1)+(B1)" keeps its brackets because the first one
            // closes early.
            while (start < end && _text[start] == '(' && Helpers.FindClosingBracket(_text, start) == end - 1)
            {
                start++;
                end--;
                Trim(ref start, ref end);
            }

            List<Token> tokens = Tokenize(start, end);
            // Any binary operator means the text is split into operands; otherwise it is a sign, a
            // percent or a single operand.
            if (tokens.Any(t => t.Binary))
            {
                // Split at the operators that bind least; each part is an operand
                int level = tokens.Where(t => t.Binary).Min(t => Precedence(t.Op));
                // Precedence 6 and above are the union, intersection and range operators, so a
                // text whose loosest operator is one of them is a reference expression. "A1:B2 C3"
                // has level 7; "A1+B1" has level 1.
                _kind = level >= Precedence(",") ? Kind.RangeExpression : Kind.Expression;
                // first is the token index where the current operand begins, and op is the
                // operator before it (null for the first operand).
                int first = 0;
                string op = null;
                // The loop runs one step past the last token, so the final operand is closed at i
                // == tokens.Count.
                for (int i = 0; i <= tokens.Count; i++)
                {
                    // Every operator of the loosest level splits the text. "1+2-3" yields three
                    // children: "operand", "+ operand" and "- operand".
                    if (i == tokens.Count || (tokens[i].Binary && Precedence(tokens[i].Op) == level))
                    {
                        // The operand spans from its first token's start to the end of the token
                        // just before the splitting operator.
                        AddChild(tokens[first].Start, tokens[i - 1].End, OperandInfo(op));
                        if (i < tokens.Count)
                        {
                            // Remembers the operator so the next operand's label names it, and the
                            // next operand starts after it.
                            op = tokens[i].Op;
                            first = i + 1;
                        }
                    }
                }
                // Children get the Array context before their own PreProcess, since they are taken
                // whole as references.
                if (_kind == Kind.RangeExpression)
                {
                    // The operands of a range operator are references, taken whole
                    foreach (Element child in Children)
                        child._context = FunctionArgumentType.Array;
                    // The root keeps its own cell; any other range expression has its range found
                    // by Excel evaluating the text, and no range is kept when that gives none.
                    if (Parent != null)
                        SetRange(Evaluate(_text));
                }
            }
            else if (tokens.Count > 1 && tokens[0].Op != null)
            {
                // Prefix sign
                _kind = Kind.Expression;
                // The child runs from the token after the sign to the end, so "-A1" gets child
                // "A1". In "--A1" the second '-' is also a sign, so the child "-A1" is split
                // again.
                AddChild(tokens[1].Start, end, OperandInfo(tokens[0].Op));
            }
            else if (tokens.Count > 1 && tokens[tokens.Count - 1].Op == "%")
            {
                // The child ends at the operand before the percent, so "A1%" gets child "A1" with
                // label "% operand".
                _kind = Kind.Expression;
                AddChild(start, tokens[tokens.Count - 2].End, OperandInfo("%"));
            }
            else if (tokens.Count == 1)
            {
                // A lone root operand that is not a function call becomes a child, so the root's
                // range stays its own cell while the child gets the operand's range. A root
                // function call is classified directly.
                if (Parent == null && FunctionBracket(start, end) < 0)
                {
                    // The root keeps its own cell: a single operand becomes its only child
                    _kind = Kind.Formula;
                    AddChild(start, end, null);
                }
                else
                {
                    Classify(start, end);
                }
            }

            // Children are preprocessed after the loop, so the contexts set above, and a defined
            // name's refers-to child, are in place first.
            foreach (Element child in Children)
                child.PreProcess();
        }

        /// <summary>
        /// Sets the kind of a single operand and its range, and splits a function into its arguments
        /// </summary>
        void Classify(int start, int end)
        {
            // An operand reaching Classify is non-empty, since AddChild drops blank spans and a
            // blank root text gives no tokens.
            string text = _text.Substring(start, end - start);
            double number;
            bool boolean;
            int bracket = FunctionBracket(start, end);

            if (bracket >= 0)
            {
                _kind = Kind.Function;
                // Name matching is case-insensitive because the name is upper-cased before lookup.
                string name = _text.Substring(start, bracket - start).ToUpperInvariant();
                // Removes each listed prefix that is present, so "_xlfn.XLOOKUP" is looked up as
                // "XLOOKUP".
                foreach (string prefix in new[] { "_XLFN.", "_XLWS.", "_XLUDF." })
                    if (name.StartsWith(prefix)) name = name.Substring(prefix.Length);
                _function = ExcelFunction.GetFunction(name);

                // The argument text excludes the brackets, so offset 0 in it is bracket + 1 in
                // _text.
                string arguments = Helpers.ContentsOfBrackets(_text, bracket);
                // -1 stands for a separator before the first argument. Each next comma is searched
                // after the previous one until a position at or past the end closes the last
                // argument. "A1,B1" gives -1, 2 and then a position at or past 5, so two
                // arguments; "SUM()" gives none.
                List<int> commas = new List<int> { -1 };
                if (arguments.Trim().Length > 0)
                    while (commas[commas.Count - 1] < arguments.Length)
                        commas.Add(Helpers.FindComma(arguments, commas[commas.Count - 1] + 1));
                _argumentCount = commas.Count - 1;

                for (int index = 0; index < _argumentCount; index++)
                {
                    // The argument definition depends on both index and count, so functions with
                    // repeating argument groups get the right one.
                    FunctionArgument argument = _function.GetArgument(index, _argumentCount);
                    // Argument index runs from just after separator index to separator index+1,
                    // shifted by bracket + 1. An empty argument makes AddChild return null, so
                    // Argument(index) is null for it.
                    Element child = AddChild(bracket + 2 + commas[index], bracket + 1 + commas[index + 1], argument.Name);
                    if (child != null)
                    {
                        child._argument = argument;
                        child._argumentIndex = index;
                        // Inherited arguments take the function's own context; others take the
                        // type their definition declares.
                        child._context = argument.Type == FunctionArgumentType.Inherited ? _context : argument.Type;
                    }
                }
            }
            else if (text[0] == '"')
            {
                // A quoted literal; it has no range and no children.
                _kind = Kind.Text;
            }
            else if (text[0] == '{' || Helpers.CVErrFromString(text.ToUpperInvariant()) != CVErr.None || bool.TryParse(text, out boolean) ||
                (_isConstantNumber = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
            {
                // Array constants, error literals, TRUE/FALSE in any case and invariant-culture
                // numbers such as 1E5. Because || short-circuits, _isConstantNumber is only
                // assigned when the earlier tests fail, and it stays false otherwise.
                _kind = Kind.Constant;
            }
            else if (ReferencePattern.IsMatch(text))
            {
                // A sheet name is added quoted, with any quote inside it doubled, so that Excel
                // resolves the reference on the formula's own sheet.
                _kind = Kind.Reference;
                // A reference without a sheet is on the sheet of the formula
                SetRange(ResolveRange(text.Contains('!') ? text : "'" + _parser.ExcelWorksheet.Name.Replace("'", "''") + "'!" + text));
            }
            else if ((!text.Contains('!') && text.IndexOf('[') == 0) || (text.IndexOf('[') > 0 && _parser.IsTableName(text.Substring(0, text.IndexOf('[')))) || _parser.IsTableName(text))
            {
                // Covers structured references that start with '[' and have no '!', a known table
                // name followed by '[', or a bare table name.
                _kind = Kind.Table;
                SetRange(ResolveRange(text));
            }
            else
            {
                Name name = _parser.GetDefinedName(text);
                // Text that is not a defined name keeps the Unknown kind and gets no range.
                if (name == null)
                    return;
                _kind = Kind.DefinedName;
                try
                {
                    // If reading the range fails, the catch leaves _range null, and the name is
                    // then treated as a formula or constant.
                    SetRange(name.RefersToRange);
                }
                catch { }
                // A name for a formula or a constant shows what it refers to
                if (_range == null)
                    Children.Add(new Element(_parser, this, name.RefersTo as string, false, PositionInRoot) { _info = "refers to" });
            }
        }

        /// <summary>
        /// Splits the text from start to end into operands and operators
        /// </summary>
        List<Token> Tokenize(int start, int end)
        {
            List<Token> tokens = new List<Token>();
            // Starting with expectOperand true makes a leading + or - a sign.
            bool expectOperand = true;
            int i = start;
            while (i < end)
            {
                char c = _text[i];
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace is skipped but leaves expectOperand as it was, which is how the
                    // intersection check below sees a space between two operands.
                    i++;
                }
                else if (OperatorChars.IndexOf(c) >= 0)
                {
                    // Takes the longest key of Helpers.ComparisonStrings that appears at i, so
                    // "<=" wins over "<"; failing that, the single character is the operator.
                    string op = Helpers.ComparisonStrings.Keys
                        .Where(k => string.CompareOrdinal(_text, i, k, 0, k.Length) == 0)
                        .OrderByDescending(k => k.Length).FirstOrDefault() ?? c.ToString();
                    // A sign where an operand is expected, and the percent after one, take a single operand
                    bool binary = !(expectOperand && (op == "+" || op == "-")) && op != "%";
                    // ';' is stored as ',', so both separators act as the union operator with the
                    // same precedence.
                    tokens.Add(new Token { Start = i, End = i + op.Length, Op = op == ";" ? "," : op, Binary = binary });
                    // After '%' a binary operator may follow, so an operand is not expected; after
                    // any other operator it is.
                    expectOperand = op != "%";
                    i += op.Length;
                }
                else
                {
                    // Two operands apart by spaces only: the intersection operator
                    if (!expectOperand)
                        tokens.Add(new Token { Start = i, End = i, Op = " ", Binary = true });
                    // The zero-width intersection token, when added, sits at the start of this
                    // operand, as in "A1:B5 B2:C3".
                    int operandEnd = ScanOperand(_text, i);
                    tokens.Add(new Token { Start = i, End = operandEnd });
                    // After an operand, a following + or - is read as binary.
                    expectOperand = false;
                    i = operandEnd;
                }
            }
            return tokens;
        }

        /// <summary>
        /// Returns the end of the operand starting at i: text, array constant, brackets, error, or a word
        /// (number, reference, name, function call, structured reference)
        /// </summary>
        static int ScanOperand(string text, int i)
        {
            // A text literal runs through its closing quote, so operator characters inside it are
            // skipped.
            if (text[i] == '"')
                return Helpers.FindClosingQuote(text, i) + 1;
            // Array constants and bracketed subexpressions are taken whole; PreProcess later
            // removes the brackets of the latter.
            if (text[i] == '{' || text[i] == '(')
                return Helpers.FindClosingBracket(text, i) + 1;
            // Error literals are compared case-insensitively.
            string error = Errors.FirstOrDefault(e => string.Compare(text, i, e, 0, e.Length, true, CultureInfo.InvariantCulture) == 0);
            if (error != null)
                return i + error.Length;

            int j = i;
            while (j < text.Length)
            {
                char c = text[j];
                // A quoted sheet name is skipped whole, so spaces or '!' inside it do not end the
                // operand.
                if (c == '\'')
                    j = Helpers.FindClosingQuote(text, j) + 1;
                else if (c == '[')
                    j = Helpers.FindClosingBracket(text, j) + 1;
                else if (c == '(')
                    return Helpers.FindClosingBracket(text, j) + 1;
                else if ((c == '+' || c == '-') && MantissaWithExponent.IsMatch(text.Substring(i, j - i)))
                    j++;
                else if (OperatorChars.IndexOf(c) >= 0 || "{}\")".IndexOf(c) >= 0 || char.IsWhiteSpace(c))
                    break;
                else
                    j++;
            }
            // Two plain references joined by ':' are one reference (A1:B3, A:C, 1:5, Sheet1!A1:B3)
            if (j + 1 < text.Length && text[j] == ':' && "({\"".IndexOf(text[j + 1]) < 0 && !char.IsWhiteSpace(text[j + 1]))
            {
                // Scans what follows ':' and keeps both halves as one operand only if the joined
                // text matches ReferencePattern. In "A1:INDEX(...)" the match fails, so ':' is
                // left as the range operator.
                int k = ScanOperand(text, j + 1);
                if (ReferencePattern.IsMatch(text.Substring(i, k - i)))
                    return k;
            }
            return j;
        }

        /// <summary>
        /// Higher binds tighter. The reference operators (range 8, intersection 7, union 6) bind
        /// above ^, * /, + - and &amp;, and any other operator is a comparison at -1.
        /// </summary>
        static int Precedence(string op)
        {
            switch (op)
            {
                case ":": return 8;
                case " ": return 7;
                case ",": return 6;
                case "^": return 3;
                case "*": case "/": return 2;
                case "+": case "-": return 1;
                case "&": return 0;
                default: return -1;    // comparisons
            }
        }

        static string OperandInfo(string op)
        {
            // Labels a split operand by the operator before it: null gives "operand", a space
            // "intersection", a comma "union", and others, e.g. "*", give "* operand".
            return op == null ? "operand" : op == " " ? "intersection" : op == "," ? "union" : op + " operand";
        }

        /// <summary>
        /// The position of the opening bracket when the text from start to end is a function call, else -1
        /// </summary>
        int FunctionBracket(int start, int end)
        {
            // Only the first '(' is tried; the text before it must be a name and the bracket must
            // close at the last character. "SUM(A1)+1" and "SUM(A1)*(B1)" both give -1.
            int bracket = _text.IndexOf('(', start, end - start);
            if (bracket > start && _text[end - 1] == ')' && FunctionName.IsMatch(_text.Substring(start, bracket - start)) &&
                Helpers.FindClosingBracket(_text, bracket) == end - 1)
                return bracket;
            return -1;
        }

        void Trim(ref int start, ref int end)
        {
            while (start < end && char.IsWhiteSpace(_text[start])) start++;
            while (end > start && char.IsWhiteSpace(_text[end - 1])) end--;
        }

        Element AddChild(int start, int end, string info)
        {
            // Trims before testing, so a blank argument such as the middle one in "IF(A1,,B1)"
            // gives no child.
            Trim(ref start, ref end);
            if (start >= end)
                return null;
            // The child inherits IsExplicit and has its position shifted by start, so positions
            // stay relative to the root text.
            Element child = new Element(_parser, this, _text.Substring(start, end - start), IsExplicit, PositionInRoot + start) { _info = info };
            Children.Add(child);
            return child;
        }

        static Range ResolveRange(string reference)
        {
            try
            {
                // Application.Range accepts a reference string; any failure, such as an unknown
                // sheet, becomes null.
                return GL.ExcelApp.Range[reference];
            }
            catch
            {
                return null;
            }
        }

        static Range Evaluate(string expression)
        {
            try
            {
                // Keeps only Range results; other values and failures give null.
                return GL.ExcelApp.Evaluate(expression) as Range;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the range with its areas and its location shown relative to the root's sheet and book
        /// </summary>
        void SetRange(Range range)
        {
            _range = range;
            // Clearing first means a null range wipes the areas and location left from an earlier
            // call.
            _areas = null;
            _location = "";
            if (range == null)
                return;
            _areas = new FastRangeStore(range).Ranges.ToList();
            Element root = this;
            while (root.Parent != null) root = root.Parent;
            // Only the first area of each range is compared to choose how the location is written.
            FastRange own = _areas[0], rootArea = root._areas[0];
            // The same sheet as the root shows a sheet-local address, the same book a book-local
            // one, and anything else includes the book name.
            _location = Helpers.RangeDisplayLocation(range,
                own.SheetId == rootArea.SheetId ? RangeDisplayOption.LocalToSheet :
                own.BookId == rootArea.BookId ? RangeDisplayOption.LocalToBook : RangeDisplayOption.ExternalWithBookName);
        }

        #endregion PreProcess

        #region Process

        /// <summary>
        /// Evaluates this element and its children
        /// </summary>
        public void Process()
        {
            // Cancellation throws. StopToken instead returns quietly and leaves this element and
            // all below it unevaluated.
            _parser.CancelToken.ThrowIfCancellationRequested();
            if (_parser.StopToken.IsCancellationRequested)
                return;

            try
            {
                // Set before evaluating so that the paths that do not touch it count as evaluated;
                // EvaluateValue may clear it.
                _evaluated = true;
                _value = EvaluateValue();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any failure other than cancellation leaves the element blank and moves on to its
                // children.
                log.Warn("Cannot evaluate " + _text, ex);
                _value = null;
                _evaluated = false;
            }

            // Result children are skipped because PostProcess gives them their value.
            foreach (Element child in Children)
                if (child._kind != Kind.Result)
                    child.Process();
        }

        object EvaluateValue()
        {
            // For the root, EvaluateValue returns the value of its own cell, not a re-evaluation
            // of the formula.
            bool unevaluatedArray;
            // A single value is taken from a range by its row or column only where one value is expected
            bool takeSameRowColumnValue = _context == FunctionArgumentType.SingleValue;

            // The root shows the value of its own cell
            if (Parent == null)
                return _parser.RootRange.Value;

            if (_range != null)
            {
                Range range = _range;
                // The parser may hand back a different range through ref, and the size check below
                // uses that one.
                object value = _parser.EvaluateValueFromRange(ref range, out unevaluatedArray, takeSameRowColumnValue);
                // The cell count is multiplied as long because a whole-sheet range has 1048576 ×
                // 16384 cells, which overflows int. A 200 × 60 range (12000 cells) exceeds
                // MaxArrayCells and is not read.
                if (unevaluatedArray)
                {
                    // The values of a range taken whole are shown unless there are too many
                    _evaluated = (long)range.Rows.Count * range.Columns.Count <= MaxArrayCells;
                    value = _evaluated ? range.Value : null;
                }
                return value;
            }

            // Constants need no cell; an array result would be reduced in the cell unless the function gives one value
            bool fastEvaluation = _kind == Kind.Constant || _kind == Kind.Text || _kind == Kind.Unknown || _kind == Kind.Table ||
                _kind == Kind.Reference || _kind == Kind.RangeExpression ||
                (_context != FunctionArgumentType.SingleValue && !(_function != null && _function.IsSingleValueFunction));
            // Elements without a range are evaluated as formula text by the parser; an array it
            // does not evaluate leaves _evaluated false.
            object result = _parser.EvaluateFormula(_text, fastEvaluation, _isConstantNumber, out unevaluatedArray, takeSameRowColumnValue);
            _evaluated = !unevaluatedArray;
            return result;
        }

        #endregion Process

        #region PostProcess

        /// <summary>
        /// Shows the results of high level functions: the cell a lookup, a criteria function or MAX/MIN took, and
        /// the branch IF/CHOOSE used
        /// </summary>
        public void PostProcess()
        {
            // Children are handled first, so nested functions have their results before this
            // function looks at its arguments.
            foreach (Element child in Children)
                if (child._kind != Kind.Result)
                    child.PostProcess();

            // Only function elements get a result cell; a stop request skips this and leaves the
            // earlier result child in place.
            if (_kind != Kind.Function || _parser.StopToken.IsCancellationRequested)
                return;
            _parser.CancelToken.ThrowIfCancellationRequested();

            // Functions not in the switch leave cell null, so any earlier result child is removed
            // below.
            FastRange cell = null;
            string info = "matched cell";
            foreach (Element child in Children)
                child.DisplayBold = false;

            // Nothing to show for an error or an array result
            if (_evaluated && Helpers.CVError(_value) == CVErr.None && !(_value is Array))
            {
                // An error value, an array value or an unevaluated function skips the search, and
                // any result child is dropped.
                try
                {
                    switch (_function.Name)
                    {
                        case "IF":
                            // A non-zero test bolds argument 1 and zero bolds argument 2; a test
                            // that does not read as a number bolds nothing.
                            double? test = Argument(0) == null ? null : Helpers.ValueAsDouble(Argument(0)._value);
                            if (test != null)
                                Bold(test.Value != 0 ? 1 : 2);
                            break;
                        case "CHOOSE":
                            // The index is truncated, so 2.7 bolds argument 2; an index below 1 or
                            // non-numeric bolds nothing.
                            double? index = Argument(0) == null ? null : Helpers.ValueAsDouble(Argument(0)._value);
                            if (index >= 1)
                                Bold((int)index.Value);
                            break;
                        case "VLOOKUP":
                        case "HLOOKUP":
                            cell = FindLookupCell(_function.Name == "VLOOKUP");
                            break;
                        case "MATCH":
                            cell = FindMatchCell();
                            break;
                        case "COUNTIF":
                        case "SUMIF":
                        case "AVERAGEIF":
                        case "COUNTIFS":
                            // COUNTIF, SUMIF, AVERAGEIF and COUNTIFS have their range/criteria
                            // pairs from argument 0. For SUMIF (range, criteria, sum_range) only
                            // the pair 0, 1 is used.
                            cell = FindCriteriaCell(0);
                            break;
                        case "SUMIFS":
                        case "AVERAGEIFS":
                        case "MAXIFS":
                        case "MINIFS":
                            // These take their first argument as the summed or compared range, so
                            // the criteria pairs start at argument 1.
                            cell = FindCriteriaCell(1);
                            break;
                        case "MAX":
                        case "MIN":
                            cell = FindMaxMinCell(_function.Name == "MAX");
                            info = _function.Name == "MAX" ? "max cell" : "min cell";
                            break;
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    log.Warn("Cannot find the result of " + _text, ex);
                    cell = null;
                }
            }

            // The result element is kept between evaluations, so the tree keeps its node
            Element result = Children.FirstOrDefault(c => c._kind == Kind.Result);
            // A cell without an Excel range counts as no result, and the old result element is
            // removed.
            Range resultRange = cell == null ? null : cell.ExcelRange;
            if (resultRange == null)
            {
                if (result != null)
                    Children.Remove(result);
                return;
            }
            if (result == null)
            {
                // The result element is implicit and shares the function's position, with empty
                // text until info is set below.
                result = new Element(_parser, this, "", false, PositionInRoot) { _kind = Kind.Result };
                Children.Add(result);
            }
            result._info = "result";
            result._text = info;
            result.SetRange(resultRange);
            result._value = resultRange.Value;
            result._evaluated = true;
        }

        /// <summary>
        /// Finds the child written at that argument position; a blank or missing argument gives
        /// null.
        /// </summary>
        Element Argument(int index)
        {
            return Children.FirstOrDefault(c => c._argumentIndex == index);
        }

        /// <summary>
        /// A missing argument, such as a CHOOSE index beyond the written choices, is ignored.
        /// </summary>
        void Bold(int index)
        {
            Element argument = Argument(index);
            if (argument != null)
                argument.DisplayBold = true;
        }

        /// <summary>
        /// The cell that VLOOKUP/HLOOKUP returned: the matched key in the first column/row, moved to the
        /// column/row asked for
        /// </summary>
        FastRange FindLookupCell(bool vertical)
        {
            Element lookup = Argument(0), table = Argument(1);
            // Holds col_index_num or row_index_num; fractions are truncated below.
            double? offset = Argument(2) == null ? null : Helpers.ValueAsDouble(Argument(2)._value);
            // range_lookup (set on the line below) counts as approximate when fewer than 4
            // arguments are written. Written but blank counts as exact. A value ValueAsDouble
            // cannot read also counts as approximate, since null differs from 0.
            if (lookup == null || table == null || table._areas == null || offset == null || offset < 1)
                return null;
            // range_lookup left out is TRUE; written but empty (or an empty cell) is FALSE
            bool approximate = _argumentCount < 4 || (Argument(3) != null && Helpers.ValueAsDouble(Argument(3)._value) != 0);

            // Only the first area of the table is searched.
            FastRange area = table._areas[0];
            Rectangle r = area.Rectangle;
            // The keys are the table's first column for VLOOKUP or its first row for HLOOKUP,
            // within the same sheet as the area.
            FastRange keys = new FastRange(vertical ? new Rectangle(r.X, r.Y, 1, r.Height) : new Rectangle(r.X, r.Y, r.Width, 1), area);
            FastRange key = FindKey(keys, lookup._value, MatchCriteria.MatchStyle.BoolensAsNumbersAndStringsAsZero, approximate, false);
            if (key == null)
                return null;
            // An offset of 3 gives i = 2, the third column (or row) of the table counted from its
            // first.
            int i = (int)offset.Value - 1;
            FastRange cell = new FastRange(new Rectangle(vertical ? r.X + i : key.Rectangle.X, vertical ? key.Rectangle.Y : r.Y + i, 1, 1), area);
            // The cell must hold the value the function gave
            object value = cell.ExcelRange == null ? null : cell.ExcelRange.Value2;
            // Values are compared as numbers when both read as numbers, and with Equals otherwise,
            // so a duplicate key giving another value yields no cell.
            double? a = Helpers.ValueAsDouble(value), b = Helpers.ValueAsDouble(_value);
            return (a != null && b != null ? a == b : Equals(value, _value)) ? cell : null;
        }

        /// <summary>
        /// The cell of lookup_array whose position MATCH returned
        /// </summary>
        FastRange FindMatchCell()
        {
            Element lookup = Argument(0), array = Argument(1);
            if (lookup == null || array == null || array._areas == null)
                return null;
            // match_type omitted counts as 1; written but blank counts as 0; otherwise its numeric
            // value is used, and a non-numeric value matches neither branch below.
            double? matchType = _argumentCount < 3 ? 1 : Argument(2) == null ? 0 : Helpers.ValueAsDouble(Argument(2)._value);
            FastRange area = array._areas[0];
            // A one-column area is searched down its rows; any other area is searched along its
            // columns.
            bool vertical = area.Rectangle.Width == 1;
            // Type 0 looks for an exact match; any other type is approximate, descending for a
            // negative type.
            FastRange cell = matchType == 0 ?
                FindKey(area, lookup._value, MatchCriteria.MatchStyle.Regular, false, false) :
                FindKey(area, lookup._value, MatchCriteria.MatchStyle.BoolensAsNumbersAndStringsAsZero, true, matchType < 0);
            if (cell == null)
                return null;
            // The 1-based position: an area from row 5 with the match in row 7 gives 3, which must
            // equal MATCH's result.
            int position = vertical ? cell.Rectangle.Y - area.Rectangle.Y + 1 : cell.Rectangle.X - area.Rectangle.X + 1;
            return Helpers.VariantEqualsDouble(_value, position) ? cell : null;
        }

        /// <summary>
        /// Finds a lookup value in a row or column of keys: the first equal key, or for sorted keys the one
        /// before the first key beyond the value (the last key when none is beyond it)
        /// </summary>
        FastRange FindKey(FastRange keys, object value, MatchCriteria.MatchStyle style, bool approximate, bool descending)
        {
            // An exact search returns the first cell meeting the criteria, or null.
            if (!approximate)
                return new FastRangeStore(keys).FindMatchingCell(new MatchCriteria(value, style));

            // For ascending keys the search is for the first key greater than the value; for
            // descending keys the comparison is inverted.
            Comparison beyond = descending ? Helpers.InverseComparison(Comparison.More) : Comparison.More;
            FastRange next = new FastRangeStore(keys).FindMatchingCell(new MatchCriteria(value, style, beyond));
            Rectangle r = keys.Rectangle;
            bool vertical = r.Width == 1;
            int last;
            if (next != null)
            {
                // The key just before the first one beyond the value is the match.
                last = vertical ? next.Rectangle.Y - 1 : next.Rectangle.X - 1;
            }
            else
            {
                // No key is beyond the value, so the last key is taken, cut off at the used range.
                // Keys from row 1 with a used range of 20 rows starting at row 1 give
                // min(r.Bottom, 21) - 1 = 20.
                Range used = keys.Worksheet.UsedRange;
                last = vertical ? Math.Min(r.Bottom, used.Row + used.Rows.Count) - 1 : Math.Min(r.Right, used.Column + used.Columns.Count) - 1;
            }
            // If the first key is already beyond the value, there is no match.
            if (last < (vertical ? r.Y : r.X))
                return null;
            return new FastRange(vertical ? new Rectangle(r.X, last, 1, 1) : new Rectangle(last, r.Y, 1, 1), keys);
        }

        /// <summary>
        /// The first cell of the first criteria range that meets all the criteria of a COUNTIF/SUMIF/...IFS function
        /// </summary>
        FastRange FindCriteriaCell(int first)
        {
            List<FastRange> areas = new List<FastRange>();
            List<MatchCriteria> criteria = new List<MatchCriteria>();
            // Arguments are read in pairs from first; a trailing unpaired argument is ignored.
            for (int k = first; k + 1 < _argumentCount; k += 2)
            {
                Element range = Argument(k), condition = Argument(k + 1);
                // A pair with no range or no written criteria stops the search.
                if (range == null || range._areas == null || condition == null)
                    return null;
                areas.Add(range._areas[0]);
                criteria.Add(new MatchCriteria(condition._value, MatchCriteria.MatchStyle.Regular));
            }
            if (areas.Count == 0 || criteria.Any(c => !c.IsValid))
                return null;

            // Search on after a cell that fails the other criteria: the rest of its row, then the rows below
            Stack<Rectangle> pending = new Stack<Rectangle>();
            // The search starts over the whole first criteria range; each area not yet searched
            // waits on the stack.
            pending.Push(areas[0].Rectangle);
            while (pending.Count > 0)
            {
                _parser.CancelToken.ThrowIfCancellationRequested();
                Rectangle rect = pending.Pop();
                // Empty rectangles come from failures in the last column or last row.
                if (rect.Width <= 0 || rect.Height <= 0)
                    continue;
                FastRange cell = new FastRangeStore(new FastRange(rect, areas[0])).FindMatchingCell(criteria[0]);
                if (cell == null)
                    continue;
                Rectangle c = cell.Rectangle;
                // The offset of the cell within the first range points to the same relative cell
                // of every other range.
                int dx = c.X - areas[0].Rectangle.X, dy = c.Y - areas[0].Rectangle.Y;
                bool all = true;
                for (int k = 1; k < areas.Count && all; k++)
                {
                    Range other = new FastRange(new Rectangle(areas[k].Rectangle.X + dx, areas[k].Rectangle.Y + dy, 1, 1), areas[k]).ExcelRange;
                    // Each other range must meet its own criteria at that relative cell.
                    all = other != null && criteria[k].IsMatch(other.Value2);
                }
                if (all)
                    return cell;
                // The rows below are pushed first and the rest of the row last, so the row is
                // searched first. In a rectangle at X 1, Y 1, 3 wide and 10 high, a failure at X
                // 2, Y 4 pushes rows 5 to 10, then the single cell X 3, Y 4.
                pending.Push(new Rectangle(rect.X, c.Y + 1, rect.Width, rect.Bottom - c.Y - 1));
                pending.Push(new Rectangle(c.X + 1, c.Y, rect.Right - c.X - 1, 1));
            }
            return null;
        }

        /// <summary>
        /// The cell of the referenced ranges that MAX/MIN took
        /// </summary>
        FastRange FindMaxMinCell(bool max)
        {
            FastRangeStore store = new FastRangeStore();
            // Only arguments with ranges count; a result child from an earlier run is left out.
            foreach (Element argument in Children)
                if (argument._areas != null && argument._kind != Kind.Result)
                    foreach (FastRange area in argument._areas)
                        store.Add(area);
            if (store.Count == 0)
                return null;
            FastRange cell = max ? Helpers.FindMaxValueCell(store) : Helpers.FindMinValueCell(store);
            // A constant argument may have given the result instead
            if (cell == null || cell.ExcelRange == null || !Helpers.VariantEqualsDouble(cell.ExcelRange.Value2, Helpers.ValueAsDouble(_value) ?? double.NaN))
                return null;
            // The cell is returned only when its value equals the function's result, so a constant
            // argument that won gives no cell.
            return cell;
        }

        #endregion PostProcess
    }
}
