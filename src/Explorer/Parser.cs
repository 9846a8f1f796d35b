using Aga.Controls.Tree;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MiteFen.Explorer
{
    /// <summary>
    /// Root class for the formula parser
    /// </summary>
    class Parser : ITreeModel
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // parsed cell context
        Workbook _workbook;
        Worksheet _worksheet;
        Range _rootCell;
        Range _rootArray;
        Element _rootElement;
        CellState _cellState;
        string _formula;

        /// <summary>
        /// Root element of the parser tree
        /// </summary>
        public Element RootElement
        {
            get { return _rootElement; }
        }

        /// <summary>
        /// List of deep children of the root element
        /// </summary>
        public List<Element> DeepList
        {
            get { return _deepList; }
        }

        /// <summary>
        /// Gets the Excel Workbook of the parsed formula
        /// </summary>
        public Workbook ExcelWorkbook
        {
            get { return _workbook; }
        }

        /// <summary>
        /// Gets the Excel Worksheet of the parsed formula
        /// </summary>
        public Worksheet ExcelWorksheet
        {
            get { return _worksheet; }
        }

        /// <summary>
        /// Gets the root cell/array of the parsed formula
        /// </summary>
        public Range RootRange
        {
            // For an array formula the whole array range is reported, not just the clicked cell.
            get { return _rootArray ?? _rootCell; }
        }

        /// <summary>
        /// Gets the formula of the root cell (or the root array)
        /// </summary>
        public string Formula
        {
            get { return _formula; }
        }

        /// <summary>
        /// Gets a value indicating whether the parsed formula is an array formula
        /// </summary>
        public bool IsArrayFormula
        {
            get { return _rootArray != null; }
        }

        /// <summary>
        /// Gets a value indicating whether the parsed formula is a string literal
        /// </summary>
        public bool IsText { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the parsed formula is a single cell array formula
        /// </summary>
        public bool IsSingleCellArrayFormula { get; private set; }

        /// <summary>
        /// Gets the stop cancellation token
        /// </summary>
        public CancellationToken StopToken { get; private set; }

        /// <summary>
        /// Gets the cancel cancellation token (Hard stop)
        /// </summary>
        public CancellationToken CancelToken { get; private set; }

        // internal collections
        List<Element> _rootList = new List<Element>();
        List<Element> _deepList = new List<Element>();
        Dictionary<string, Name> _definedNames = new Dictionary<string, Name>();


        /// <summary>
        /// Initializes a new instance of the <see cref="Parser" /> class.
        /// </summary>
        /// <param name="cell">Target cell</param>
        /// <param name="stopToken">Stop cancellation token</param>
        /// <param name="cancelToken">Cancel cancellation token</param>
        public Parser(Range cell, CancellationToken stopToken, CancellationToken cancelToken)
        {
            _rootCell = cell;
            StopToken = stopToken;
            CancelToken = cancelToken;

            // Check if the parsed cell has array
            if (cell.HasArray.GetType() == typeof(bool) && cell.HasArray)
            {
                try
                {
                    _rootArray = cell.CurrentArray;

                    // Check if the array is a single cell
                    IsSingleCellArrayFormula = _rootArray.Rows.CountLarge == 1 && _rootArray.Columns.CountLarge == 1;
                }
                catch
                {
                    // If CurrentArray cannot be read, the cell itself is treated as a one-cell
                    // array, so later writes still go through SetArrayFormula.
                    _rootArray = cell;
                    IsSingleCellArrayFormula = true;
                }
            }

            _worksheet = cell.Worksheet;
            _workbook = _worksheet.Parent as Workbook;

            try
            {
                _formula = cell.Formula;
                // The formula counts as text when the cell has a prefix character, is formatted as
                // "@", is blank, or does not start with '='.
                IsText = !string.IsNullOrEmpty(cell.PrefixCharacter) || cell.NumberFormat == "@" ||
                   string.IsNullOrWhiteSpace(_formula) || _formula[0] != '=';
            }
            catch
            {
                // Any failure reading the formula or its properties ends here with a message meant
                // for the user.
                throw new MessageException("Cannot get the cell's formula. This may be due to sheet protection.");
            }
            log.InfoFormat("Exploring formula: {0}", _formula);

            // Save the cell properties
            _cellState = new CellState(this);

            // Create the root element
            _rootElement = new Element(this, null, _formula, true, 0);

            // Call the PreProcess function from the root element
            _rootElement.PreProcess();

            // Add the root element to the tree root list
            _rootList.Add(_rootElement);

            // Flaten the children tree to a list
            _deepList = TreeHelpers.DeepListVertical<Element>(_rootElement, false).ToList();
        }

        /// <summary>
        /// Parsing the formula tree
        /// </summary>
        public void Process()
        {
            // The cell state is restored even if processing throws, because in-cell evaluations
            // leave the temporary formula in place. NodesChanged fires only when processing
            // succeeds.
            try
            {
                // Call the Process function from the root element
                _rootElement.Process();

                // Evaluate high level functions results
                _rootElement.PostProcess();
            }
            finally
            {
                // Restore the current state of the cell
                _cellState.Restore();
            }

            // Fire the change event
            OnNodesChanged(new TreeModelEventArgs(TreePath.Empty, new object[] { _rootElement }));
        }

        /// <summary>
        /// Returns the valid defined Name BY searching in the Worksheet's names, the Workbook's names and
        /// finally in the form "Workbook.xlsx!Name" where Workbook.xlsx is the referred workbook
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public Name GetDefinedName(string formula)
        {
            Name name = null;
            // The cache is keyed by the raw argument, with any '=' still in place, and it also
            // stores null results, so a lookup that failed is never repeated.
            if (_definedNames.ContainsKey(formula))
            {
                // Reference was checked
                name = _definedNames[formula];
            }
            else
            {
                // This is a new reference - check it

                // Strip the = sign from the begining if exists
                string strName = formula.Substring(formula[0] == '=' ? 1 : 0);

                // Must be a valid reference and not refer to a worksheet/workbook
                bool isExternal = Helpers.FindOneOfCharaters(formula, "!", 0) > 0;

                // Any '$' marks a cell reference rather than a name, so no lookup is done and null
                // is cached.
                if (Helpers.FindOneOfCharaters(formula, "$", 0) < 0)
                {
                    // First search in the Worksheet's names
                    if (!isExternal)
                    {
                        try
                        {
                            name = _rootCell.Worksheet.Names.Item(strName, Type.Missing, Type.Missing);
                        }
                        catch { }
                    }

                    // Next in the Workbook's names
                    if (name == null)
                    {
                        try
                        {
							name = _workbook.Names.Item(strName, Type.Missing, Type.Missing);
						}
						catch { }

						// Must be at the workbook level
						if (name != null && !isExternal && !(name.Parent is Workbook))
						{
							name = null;
							foreach (Name n in _workbook.Names)
							{
								if (n.Name == strName && n.Parent is Workbook)
								{
									name = n;
									break;
								}
							}
						}
                    }
                }

                // Keep even if no name was found
                _definedNames.Add(formula, name);
            }
            return name;
        }

        /// <summary>
        /// Check if argument is valid table name
        /// </summary>
        /// <param name="name">Name to check</param>
        /// <returns></returns>
        public bool IsTableName(string name)
        {
            try
            {
                // An argument that does not resolve throws, and the catch below turns that into
                // false.
                Range testRange = GL.ExcelApp.Range[name];

                // This is true only when the argument resolves to a range inside a table whose
                // name matches it, ignoring case. A cell with no table gives a null name and so
                // false.
                return name.Equals(testRange.ListObject?.Name, StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Evaluate value of formula by using generic extended cell version compensate for the cell's original values and formula
        /// </summary>
        /// <param name="formula">Formula to evaluate</param>
        /// <param name="fastEvaluation">Forced fast evaluation</param>
        /// <param name="isConstantNumber">Verify if the forumla is a constant number</param>
        /// <param name="unevaluatedArray">Out parameter indicating if a range result was not evaluated</param>
        /// <param name="takeSameRowColumnValue">See note for EvaluateValueFromRange</param>
        /// <returns></returns>
        public object EvaluateFormula(string formula, bool fastEvaluation, bool isConstantNumber, out bool unevaluatedArray, bool takeSameRowColumnValue)
        {
            unevaluatedArray = false;

            object evaluated = null;

            // True only when evaluation in the same cell
            bool preciseEvaluation = Settings.PreciseEvaluation && !fastEvaluation;

            if (preciseEvaluation)
            {
                // Save only records the state on its first call before a Restore, so repeated
                // evaluations keep the original formula and settings rather than temporary ones.
                _cellState.Save();

                // A formula written into a cell must start with '=', or Excel stores it as a
                // constant.
                if (formula[0] != '=')
                    formula = "=" + formula;

                try
                {
                    // Switching to General keeps a "@" format from storing the written formula as
                    // text. A failure here is ignored, and the format is put back by Restore.
                    _rootCell.NumberFormat = "General";
                }
                catch { }

                try
                {
                    if (IsArrayFormula)
                        Helpers.SetArrayFormula(_rootCell, formula);
                    else
                        _rootCell.Formula = formula;
                }
                catch
                {
                    // Quick save failed - evaluate without saving the original formula
                    preciseEvaluation = false;
                }

                if (preciseEvaluation)
                {
                    evaluated = _rootCell.Value;
                }
                else
                {
                    Settings.PreciseEvaluation = false;
                }

                // No finally here. The state is restored in Process
            }

            if (!preciseEvaluation)
            {
                bool isDouble = false;
                double dValue = 0;

                // Constant numbers are parsed with the invariant culture, so "1.5" is read the
                // same way under any locale and Evaluate is not called.
                if (isConstantNumber)
                    isDouble = double.TryParse(formula, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);

                if (isDouble)
                {
                    // Instead of calling the dll
                    evaluated = dValue;
                }
                else
                {
                    evaluated = GL.ExcelApp.Evaluate(formula);
                }

                // Evaluate returns a Range for reference formulas, and it is reduced to a value
                // here the way Excel would in a single cell.
                if (evaluated is Range)
                {
                    Range rng = (Range)evaluated;

                    // rng is passed by ref so it can be narrowed to the single intersected cell.
                    evaluated = EvaluateValueFromRange(ref rng, out unevaluatedArray, takeSameRowColumnValue);
                }
            }

            return evaluated;
        }

        /// <summary>
        /// Evaluate a range value with regards to cells inside or out of its range.
        /// 
        /// 1. When the same row exists or the formula is in an array inside of the current range = The value of the range
        /// 2. When a single row or columns range is not inside where the formula is or its array range = error
        /// 
        /// This method partially simulates Excel behavor, but is not 100% accurate with respect to the
        /// implicit intersection operator.
        /// For example:
        /// =INDEX(A1:C3,1) contain expanded the array when in Excel evaluates the intersection operator
        /// =+A1:C3 evaluates an implicit intersection including row or column in the same range reference,
        /// </summary>
        /// <param name="range">Range to evaluate</param>
        /// <param name="unevaluatedArray">Indicates an unevaluated array</param>
        /// <param name="takeSameRowColumnValue">Take single row/column from range</param>
        /// <returns></returns>
        public object EvaluateValueFromRange(ref Range range, out bool unevaluatedArray, bool takeSameRowColumnValue)
        {
            unevaluatedArray = false;

            // A single cell needs no intersection and its value is returned as it is.
            if (range.Columns.Count == 1 && range.Rows.Count == 1)
                return range.Value;

            if (takeSameRowColumnValue)
            {
                // This is an implicit intersection on the root cell's row. For example, with range
                // B3:B10 and the root in row 5, Cells[5-3+1 = 3, 1] gives B5.
                if (range.Columns.Count == 1 && _rootCell.Row >= range.Row && _rootCell.Row <= range.Row + range.Rows.Count - 1)
                {
                    // Single column
                    range = range.Cells[_rootCell.Row - range.Row + 1, 1];
                    return range.Value;

                }
                else if (range.Rows.Count == 1 && _rootCell.Column >= range.Column && _rootCell.Column <= range.Column + range.Columns.Count - 1)
                {
                    // Single row
                    range = range.Cells[1, _rootCell.Column - range.Column + 1];
                    return range.Value;
                }

                // This will be used by all further conditions to indicate a missing cell
                return Helpers.CVErrorToInt32(CVErr.ErrValue);
            }
            else
            {
                // Array was not evaluated - return errors or do not evalate - Should be deduced in code
                unevaluatedArray = true;
                return null;
            }
        }

        #region ITreeModel

        /// <summary>
        /// Gets the children elements of an element by children path
        /// </summary>
        /// <param name="treePath">Path to the elment in the parsed tree</param>
        /// <returns></returns>
        public IEnumerable GetChildren(TreePath treePath) 
        {
            // An empty path is the top level, which always holds just the root element.
            if (treePath.IsEmpty())
                return _rootList;
            return (treePath.LastNode as Element).Children;
        }

        /// <summary>
        /// Determines whether the specified tree path is leaf.
        /// </summary>
        /// <param name="treePath">Tree path.</param>
        /// <returns>
        /// 	<c>true</c> if the specified tree path is leaf; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLeaf(TreePath treePath)
        {
            // LastNode must be an Element here, since a null cast would throw.
            return (treePath.LastNode as Element).Children.Count == 0;
        }

        /// <summary>
        /// Occurs when [nodes changed].
        /// </summary>
        public event EventHandler<TreeModelEventArgs> NodesChanged;

        /// <summary>
        /// Raises the NodesChanged event.
        /// </summary>
        /// <param name="args">The <see cref="Aga.Controls.Tree.TreeModelEventArgs"/> instance containing the event data.</param>
        protected void OnNodesChanged(TreeModelEventArgs args)
        {
            if (NodesChanged != null)
                NodesChanged.Invoke(this, args);
        }

        #pragma warning disable
        /// <summary>
        /// Occurs when [nodes inserted].
        /// </summary>
        public event EventHandler<TreeModelEventArgs> NodesInserted;
        /// <summary>
        /// Occurs when [nodes removed].
        /// </summary>
        public event EventHandler<TreeModelEventArgs> NodesRemoved;
        /// <summary>
        /// Occurs when [structure changed].
        /// </summary>
        public event EventHandler<TreePathEventArgs> StructureChanged;

        /// <summary>
        /// Raises the StructureChanged event.
        /// </summary>
        /// <param name="args">The <see cref="Aga.Controls.Tree.TreeModelEventArgs"/> instance containing the event data.</param>
        protected void OnStructureChanged(TreePathEventArgs args)
        {
            if (StructureChanged != null)
                StructureChanged.Invoke(this, args);
        }
        #pragma warning restore

        #endregion ITreeModel

        /// <summary>
        /// Saves and restores the root cell and the application settings around an in-cell evaluation
        /// </summary>
        private class CellState
        {
            Parser _owner;
            string _formula;
            string _numberFormat;
            bool _screenUpdating;
            bool _enableEvents;
            bool _saved;
            bool _autoFillFormulasInLists;
            XlCalculation _calculation;

            /// <summary>
            /// Initializes a new instance of the <see cref="CellState" /> class.
            /// </summary>
            /// <param name="owner">Owning parser</param>
            public CellState(Parser owner)
            {
                _owner = owner;
                _saved = false;
            }

            /// <summary>
            /// Saves the current state once, until it is restored
            /// </summary>
            public void Save()
            {
                // Settings are captured before they are changed, so Restore returns the user's own
                // values rather than the forced ones.
                if (!_saved)
                {
                    _calculation = GL.ExcelApp.Calculation;
                    // Manual calculation keeps each temporary formula write from recalculating the
                    // whole workbook.
                    GL.ExcelApp.Calculation = XlCalculation.xlCalculationManual;

                    _screenUpdating = GL.ExcelApp.ScreenUpdating;
                    // Turning off screen updating keeps the temporary formulas from being shown in
                    // the cell.
                    GL.ExcelApp.ScreenUpdating = false;

                    _autoFillFormulasInLists = GL.ExcelApp.AutoCorrect.AutoFillFormulasInLists;
                    // With autofill off, writing a formula into a table column does not spread it
                    // to the other rows of the table.
                    GL.ExcelApp.AutoCorrect.AutoFillFormulasInLists = false;

                    _enableEvents = GL.ExcelApp.EnableEvents;
                    // Events are disabled so workbook event handlers do not react to the temporary
                    // writes.
                    GL.ExcelApp.EnableEvents = false;

                    _formula = _owner._rootCell.Formula;
                    _numberFormat = _owner._rootCell.NumberFormat as string;

                    _saved = true;
                }
            }

            /// <summary>
            /// Restores the saved state
            /// </summary>
            public void Restore()
            {
                if (_saved)
                {
                    // Calculation mode is restored before the formula is written back, so in
                    // automatic mode the restored formula is recalculated.
                    GL.ExcelApp.Calculation = _calculation;

                    // Restore the original formula
                    if (_owner._rootCell.Formula != _formula)
                    {
                        if (_owner.IsArrayFormula)
                            Helpers.SetArrayFormula(_owner._rootCell, _formula);
                        else
                            _owner._rootCell.Formula = _formula;
                    }

                    // Restore the original number format
                    string numberFormat = _owner._rootCell.NumberFormat as string;
                    // NumberFormat is not a string, giving null, when the cells of a range have
                    // mixed formats. In that case it is left alone.
                    if (numberFormat != _numberFormat && numberFormat != null && _numberFormat != null)
                        _owner._rootCell.NumberFormat = _numberFormat;

                    GL.ExcelApp.ScreenUpdating = _screenUpdating;
                    GL.ExcelApp.AutoCorrect.AutoFillFormulasInLists = _autoFillFormulasInLists;
                    GL.ExcelApp.EnableEvents = _enableEvents;

                    // Clearing the flag lets the next Save capture a fresh state.
                    _saved = false;
                }
            }
        }
    }
}
