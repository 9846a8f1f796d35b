/*
 * Shows a parsed formula as a multi-column tree above its formula text and keeps the tree, the
 * text and the sheet selection in step. Selecting tree nodes highlights their ranges, underlines
 * their spans in the rich text box and selects the range on the sheet. Placing the caret in the
 * text selects the innermost explicit element at that spot. _handleEvents mutes the handlers while
 * the form changes selection or formatting itself, and _insideTextBoxChange tells the tree handler
 * to keep the caret. Window placement, splitter, column widths, order and alignments are stored in
 * and read back from the registry key GL.RegistryKeySettings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using log4net;
using Microsoft.Win32;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;

namespace MiteFen.Explorer
{
	internal class ExplorerForm : SelectorForm
	{
		/// <summary>
		/// Defines a range of characters for formula text formatting.
		/// </summary>
		struct SelectionPart
		{
			/// <summary>
			/// Start and Length are character offsets into the formula text; a Length of 0
			/// underlines nothing, which is what the root element gets.
			/// </summary>
			public int Start;
			public int Length;
		}

		Parser _parser;

		/// <summary>
		/// Stays false until the constructor has loaded the text and check box, and is cleared
		/// while HighlighFormula moves the selection, so handlers skip changes the form makes
		/// itself.
		/// </summary>
		bool _handleEvents;
		/// <summary>
		/// Set while the caret handler is selecting nodes, so the tree handler asks HighlighFormula
		/// to restore the caret rather than collapse it.
		/// </summary>
		bool _insideTextBoxChange;
		/// <summary>
		/// Holds the columns in designer order whatever order the user drags them into; its indexes
		/// name the registry values.
		/// </summary>
		System.Collections.ObjectModel.Collection<Aga.Controls.Tree.TreeColumn> _columns =
			new System.Collections.ObjectModel.Collection<Aga.Controls.Tree.TreeColumn>();

		static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public ExplorerForm(Manager manager, SelectorForm parent, LaunchParams launchParams, Parser parser)
			: base(manager, parent, launchParams)
		{
			InitializeComponent();

			// Copied before ReadSettings can clear and refill _treeView.Columns in a stored order.
			foreach (TreeColumn column in _treeView.Columns) _columns.Add(column);

			_parser = parser;
			_textBox.Text = parser.Formula;
			_preciseBox.Checked = Settings.PreciseEvaluation;

			_handleEvents = true;

			_treeView.Model = parser;
			_treeView.SelectedNode = _treeView.FindNodeByTag(parser.RootElement);
			
			_treeView.SelectedNode.Expand();
		}

		private void Explorer_Load(object sender, EventArgs e)
		{
			ActiveControl = _treeView;
		}

		private void _buttonOK_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void _treeView_SelectionChanged(object sender, EventArgs e)
		{
			if (!_handleEvents) return;

			// The set drops ranges shared by several selected nodes; the root's areas are always
			// added, so they stay shown whatever is selected.
			HashSet<ColoredRange> highlightAreas = _treeView.SelectedNodes
				.SelectMany(node => (node.Tag as Element).HighlightAreas)
				.ToHashSet();

			foreach (ColoredRange range in _parser.RootElement.HighlightAreas)
			{
				highlightAreas.Add(range);
			}

			HighlightRanges(highlightAreas);

			List<SelectionPart> selectionParts = _treeView.SelectedNodes
				.Select(node =>
				{
					// A node with no parent is the root, and its span is given length 0 so the
					// whole formula is not underlined.
					Element element = (node.Tag as Element).ExplicitElement;
					return new SelectionPart
					{
						Start = element.PositionInRoot,
						Length = element.Parent == null ? 0 : element.LengthInRoot
					};
				})
				.ToList();
			HighlighFormula(selectionParts, _insideTextBoxChange);

			SelectOnSheet();
		}

		/// <summary>
		/// Selects the range of the selected element on the sheet.
		/// </summary>
		void SelectOnSheet()
		{
			if (_treeView.SelectedNode != null)
			{
				Element element = _treeView.SelectedNode.Tag as Element;

				// With no range on the element, the active cell is selected instead.
				if (element.Range != null)
				{
					Helpers.SelectRange(element.Range, true, this);
				}
				else
				{
					Helpers.SelectRange(GL.ExcelApp.ActiveCell, true, this);
				}
			}
		}

		private void _textBox_SelectionChanged(object sender, EventArgs e)
		{
			// Only a bare caret is handled; a caret-selected span of text is ignored.
			if (_handleEvents && _textBox.SelectionLength == 0)
			{
				int position = _textBox.SelectionStart;
				Element element = null;

				// Position 0 maps to the root and the end of the text to the last entry of
				// DeepList.
				if (position == 0)
				{
					element = _parser.RootElement;
				}
				else if (position == _textBox.Text.Length)
				{
					element = _parser.DeepList[_parser.DeepList.Count - 1];
				}
				else
				{
					// Keeps the shortest explicit element whose span contains the caret, ends
					// included; e.g. spans 1–11 (length 10) and 5–10 (length 5) both contain 6,
					// and the length-5 one wins. On equal lengths the first found stays.
					foreach (Element elm in _parser.DeepList)
					{
						if (elm.IsExplicit && elm.PositionInRoot <= position && elm.PositionInRoot + elm.LengthInRoot >= position)
						{
							if (element == null || element.LengthInRoot > elm.LengthInRoot)
							{
								element = elm;
							}
						}
					}
				}

				if (element != null)
				{
					// Climbs out of range-expression parents unless one of their children is a
					// function or defined name, so a caret inside part of a range selects the
					// whole range.
					while (element.Parent != null &&
						element.Parent.IsRangeExpressionRange &&
						!element.Parent.Children.Any(c => c.IsFunction || c.IsDefinedName))
					{
						element = element.Parent;
					}

					_insideTextBoxChange = true;
					try
					{
						TreeNodeAdv node = _treeView.FindNodeByTag(element);
						// Ctrl adds to the current selection, so the first child of Root, the top
						// node, is deselected first to keep it out of a multi-selection.
						if (ModifierKeys.HasFlag(Keys.Control) && element.Parent != null)
						{
							if (_treeView.Root.Children[0].IsSelected)
							{
								_treeView.Root.Children[0].IsSelected = false;
							}

							// When the node or an ancestor is already selected, focus moves to
							// that node and the sheet is reselected instead of adding a nested
							// node.
							TreeNodeAdv selectedSelfOrParent = SelectedSelfOrParent(node);
							if (selectedSelfOrParent == null)
							{
								_treeView.BeginUpdate();
								try
								{
									node.IsSelected = true;
									_treeView.CurrentNode = node;
									_treeView.EnsureVisible(node);
								}
								finally
								{
									_treeView.EndUpdate();
								}
							}
							else
							{
								_treeView.CurrentNode = selectedSelfOrParent;
								_treeView.EnsureVisible(selectedSelfOrParent);

								SelectOnSheet();
							}
						}
						else
						{
							// Without Ctrl the node replaces the whole selection.
							_treeView.SelectedNode = node;
						}
					}
					finally
					{
						_insideTextBoxChange = false;
					}
				}
			}
		}

		/// <summary>
		/// Returns the node itself or its nearest selected ancestor, or null if none of them is selected.
		/// </summary>
		/// <param name="node">The node to start from.</param>
		/// <returns>The first selected node, or null.</returns>
		TreeNodeAdv SelectedSelfOrParent(TreeNodeAdv node)
		{
			if (node.IsSelected)
			{
				return node;
			}
			else if (node.Parent == null)
			{
				return null;
			}
			else
			{
				return SelectedSelfOrParent(node.Parent);
			}
		}

		/// <param name="parts">Parts of the formula text to highlight.</param>
		void HighlighFormula(List<SelectionPart> parts, bool restoreSelection)
		{
			int initialStart = _textBox.SelectionStart;
			int initialLength = _textBox.SelectionLength;

			// Without this the SelectionStart and SelectionLength changes below would re-enter
			// _textBox_SelectionChanged.
			_handleEvents = false;
			try
			{
				// The text is redrawn once window updates are unlocked at the end
				WinAPI.LockWindowUpdate(_textBox.Handle);

				Font font = _textBox.Font;

				// The whole text is reset to black regular before each part is painted, so
				// underlines from an earlier selection are cleared.
				_textBox.SelectionStart = 0;
				_textBox.SelectionLength = _textBox.Text.Length;

				_textBox.SelectionColor = Color.Black;
				_textBox.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Regular);

				// Set the new colours
				foreach (SelectionPart part in parts)
				{
					_textBox.SelectionStart = part.Start;
					_textBox.SelectionLength = part.Length;

					_textBox.SelectionColor = Color.Blue;
					_textBox.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Underline);
				}

				if (restoreSelection)
				{
					_textBox.SelectionStart = initialStart;
					_textBox.SelectionLength = initialLength;
				}
				else
				{
					// Collapses the selection at the start of the last painted part, or at 0 when
					// there are no parts.
					_textBox.SelectionLength = 0;
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged; the finally block still re-enables events and unlocks
				// drawing.
				log.Warn("Exception while formatting formula string", ex);
			}
			finally
			{
				_handleEvents = true;
				WinAPI.LockWindowUpdate(IntPtr.Zero);
			}
		}

		protected override void SaveSettings(bool saveLocation)
		{
			Rectangle excelRect = WinAPI.GetWindowRectangle(new IntPtr(GL.ExcelApp.Hwnd));
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				if (saveLocation)
				{
					// X is stored relative to the right edge and Y to the top of the window from
					// GL.ExcelApp.Hwnd, so the form reopens in the same place beside it.
					key.SetValue("X", DesktopLocation.X - excelRect.Right);
					key.SetValue("Y", DesktopLocation.Y - excelRect.Top);
				}

				key.SetValue("Width", Width);
				key.SetValue("Height", Height);
				key.SetValue("Splitter", _split.SplitterDistance);

				string[] order = new string[_columns.Count];
				int alignment = 0;
				for (int i = 0; i < _columns.Count; i++)
				{
					key.SetValue("Column" + i, _columns[i].Width);
					order[_treeView.Columns.IndexOf(_columns[i])] = i.ToString();
					// Bit i-1 is set when column i is not left-aligned; the designer setup (Info
					// left, Value and Location right) gives 0b110, the default ReadSettings uses.
					if (i > 0)
					{
						// Column 0 is always left-aligned
						alignment |= (_columns[i].TextAlign == HorizontalAlignment.Left ? 0 : 1) << (i - 1);
					}
				}
				key.SetValue("ColumnOrder", string.Join(".", order));
				key.SetValue("ColumnAlignment", alignment);
			}
		}

		protected override void ReadSettings()
		{
			Rectangle excelRect = WinAPI.GetWindowRectangle(new IntPtr(GL.ExcelApp.Hwnd));
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				int width = (int)key.GetValue("Width", Width);
				int height = (int)key.GetValue("Height", Height);
				int x = (int)key.GetValue("X", 0) + excelRect.Right;
				// Without stored values the form sits at the right edge of that window, 10 pixels
				// below its top.
				int y = (int)key.GetValue("Y", 10) + excelRect.Top;

				Rectangle newBounds = new Rectangle(x, y, width, height);
				// The bounds go through Helpers.FitOnScreen by reference before being applied.
				Helpers.FitOnScreen(ref newBounds, excelRect);
				DesktopBounds = newBounds;
				_split.SplitterDistance = (int)key.GetValue("Splitter", _split.SplitterDistance);

				string[] order = (key.GetValue("ColumnOrder", "") as string).Split('.');
				int alignment = (int)key.GetValue("ColumnAlignment", 0b110);
				// The stored order is used only when it has one entry per column; an empty value
				// splits into a single entry, so with several columns the designer order stays.
				bool reorder = order.Length == _columns.Count;
				if (reorder)
				{
					_treeView.Columns.Clear();
				}

				for (int i = 0; i < _columns.Count; i++)
				{
					_columns[i].Width = (int)key.GetValue("Column" + i, _columns[i].Width);
					if (i > 0)
					{
						// Column 0 is always left-aligned
						_columns[i].TextAlign = (alignment & (1 << (i - 1))) == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
					}

					if (reorder)
					{
						// order[i] names the designer column shown at position i, so adding them
						// in turn rebuilds the saved order.
						_treeView.Columns.Add(_columns[Convert.ToInt32(order[i])]);
					}
				}

				// Apply the column alignment to the node controls
				foreach (NodeControl nc in _treeView.NodeControls)
				{
					if (nc is Aga.Controls.Tree.NodeControls.BaseTextControl baseTextControl)
					{
						baseTextControl.TextAlign = nc.ParentColumn.TextAlign;
					}
				}
			}
		}

		private void _preciseBox_CheckedChanged(object sender, EventArgs e)
		{
			if (_handleEvents)
			{
				Settings.PreciseEvaluation = _preciseBox.Checked;
				_treeView.SelectedNode = _treeView.FindNodeByTag(_parser.RootElement);

				// Refresh the values of the whole tree for the new precision
				_parser.Process();

				if (Settings.PreciseEvaluation != _preciseBox.Checked)
				{
					// If the parser decided it cannot use precise evaluation for this formula, the check
					// box is updated to match.
					_handleEvents = false;
					_preciseBox.Checked = Settings.PreciseEvaluation;
					_handleEvents = true;
				}
			}
		}

		private void _treeView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Modifiers != Keys.None)
			{
				if (Settings.KeyMatchesShortcut(e,Settings.ShortcutPrecedents))
				{
					// OpenChildForm runs only when ExpandTree returns false.
					e.Handled = ExpandTree(_treeView, _parser.RootElement) ||
						OpenChildForm(Command.ExplorePrecedents);
				}
				else if (Settings.KeyMatchesShortcut(e, Settings.ShortcutDependents))
				{
					e.Handled = OpenChildForm(Command.ExploreDependents);
				}
				else if (Settings.KeyMatchesShortcut(e, Settings.ShortcutGoBack))
				{
					WinAPI.SetForegroundWindow(GL.ExcelWindow.Handle);
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Opens a child explorer form for the selected elements.
		/// </summary>
		/// <param name="command">ExplorePrecedents or ExploreDependents.</param>
		bool OpenChildForm(Command command)
		{
			if (_treeView.SelectedNode != null)
			{
				Element element = _treeView.SelectedNode.Tag as Element;

				// With several nodes selected, only those with a range are collected; if none has
				// one, nothing opens and false is returned.
				if (_treeView.SelectedNodes.Count > 1)
				{
					FastRangeStore rangeList = new FastRangeStore();
					foreach (TreeNodeAdv node in _treeView.SelectedNodes)
					{
						Element elem = node.Tag as Element;
						if (elem.Range != null)
						{
							rangeList.Add(new FastRange(elem.Range));
						}
					}

					if (rangeList.Count > 0)
					{
						LaunchType launchType = command == Command.ExplorePrecedents ? LaunchType.Precedents : LaunchType.Dependents;
						FastRange rootRange = new FastRange(_parser.RootRange);
						MultiLaunch multi = new MultiLaunch(launchType, rangeList, rootRange);
						Manager.ExecuteCommand(command, this, multi);

						return true;
					}
				}
				else if (element.Range != null)
				{
					// A single root element opens dependents but not precedents.
					if (element.Parent != null || command == Command.ExploreDependents)
					{
						Manager.ExecuteCommand(command, this, null);
						return true;
					}
				}
			}

			return false;
		}

		private void _treeView_DrawControl(object sender, Aga.Controls.Tree.NodeControls.DrawEventArgs e)
		{
			if ((e.Node.Tag as Element).DisplayBold)
			{
				e.Font = new Font(e.Font, FontStyle.Bold);
			}
		}

		private void _treeView_NodeMouseDoubleClick(object sender, Aga.Controls.Tree.TreeNodeAdvMouseEventArgs e)
		{
			if (e.Node != null)
			{
				e.Handled = ExpandTree(_treeView, _parser.RootElement) ||
					OpenChildForm(Command.ExplorePrecedents);
			}
		}

		/// <summary>
		/// Gives the change of the form width to the first column.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			if (_columns.Count > 0)
			{
				// The first column takes the full width change; widening the form by 40 pixels
				// widens it by 40.
				_columns[0].Width += Width - OldSize.Width;
			}

			base.OnResize(e);
		}

		/// <summary>
		/// Toggles the alignment of any column other than the first one.
		/// </summary>
		private void _treeView_ColumnClicked(object sender, TreeColumnEventArgs e)
		{
			// The first column keeps its alignment, matching the saved bitmask, which has no bit
			// for column 0.
			if (e.Column != _columns[0])
			{
				e.Column.TextAlign = e.Column.TextAlign == HorizontalAlignment.Left ?
					HorizontalAlignment.Right : HorizontalAlignment.Left;

				// Single throws unless exactly one node control belongs to the clicked column;
				// each designer column has one.
				if (_treeView.NodeControls.Single(nc => nc.ParentColumn == e.Column) is Aga.Controls.Tree.NodeControls.BaseTextControl baseTextControl)
				{
					baseTextControl.TextAlign = e.Column.TextAlign;
				}
			}
		}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button _buttonOK;
		private Aga.Controls.Tree.TreeColumn _columnElement;
		private Aga.Controls.Tree.TreeColumn _columnLocation;
		private Aga.Controls.Tree.TreeColumn _columnValue;
		private Aga.Controls.Tree.NodeControls.NodeTextBox _element;
		private Aga.Controls.Tree.NodeControls.NodeTextBox _location;
		private Aga.Controls.Tree.NodeControls.NodeTextBox _value;
		private System.Windows.Forms.SplitContainer _split;
		private Aga.Controls.Tree.TreeViewAdv _treeView;
		private System.Windows.Forms.CheckBox _preciseBox;
		private Aga.Controls.Tree.TreeColumn _columnInfo;
		private Aga.Controls.Tree.NodeControls.NodeTextBox _info;
		private System.Windows.Forms.RichTextBox _textBox;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._buttonOK = new System.Windows.Forms.Button();
			this._split = new System.Windows.Forms.SplitContainer();
			this._treeView = new Aga.Controls.Tree.TreeViewAdv();
			this._columnElement = new Aga.Controls.Tree.TreeColumn();
			this._columnInfo = new Aga.Controls.Tree.TreeColumn();
			this._columnValue = new Aga.Controls.Tree.TreeColumn();
			this._columnLocation = new Aga.Controls.Tree.TreeColumn();
			this._element = new Aga.Controls.Tree.NodeControls.NodeTextBox();
			this._info = new Aga.Controls.Tree.NodeControls.NodeTextBox();
			this._location = new Aga.Controls.Tree.NodeControls.NodeTextBox();
			this._value = new Aga.Controls.Tree.NodeControls.NodeTextBox();
			this._textBox = new System.Windows.Forms.RichTextBox();
			this._preciseBox = new System.Windows.Forms.CheckBox();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			((System.ComponentModel.ISupportInitialize)(this._split)).BeginInit();
			this._split.Panel1.SuspendLayout();
			this._split.Panel2.SuspendLayout();
			this._split.SuspendLayout();
			this.SuspendLayout();
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._buttonOK.Location = new System.Drawing.Point(428, 263);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new System.Drawing.Size(85, 25);
			this._buttonOK.TabIndex = 2;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			this._buttonOK.Click += new System.EventHandler(this._buttonOK_Click);
			// 
			// _split
			// 
			this._split.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this._split.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._split.Location = new System.Drawing.Point(5, 12);
			this._split.Name = "_split";
			this._split.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// _split.Panel1
			// 
			this._split.Panel1.Controls.Add(this._treeView);
			// 
			// _split.Panel2
			// 
			this._split.Panel2.Controls.Add(this._textBox);
			this._split.Size = new System.Drawing.Size(508, 245);
			this._split.SplitterDistance = 173;
			this._split.TabIndex = 0;
			this._split.TabStop = false;
			// 
			// _treeView
			// 
			this._treeView.AllowColumnReorder = true;
			this._treeView.BackColor = System.Drawing.SystemColors.Window;
			this._treeView.BackColor2 = System.Drawing.SystemColors.Window;
			this._treeView.BackgroundPaintMode = Aga.Controls.Tree.BackgroundPaintMode.Default;
			this._treeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._treeView.CausesValidation = false;
			this._treeView.Columns.Add(this._columnElement);
			this._treeView.Columns.Add(this._columnInfo);
			this._treeView.Columns.Add(this._columnValue);
			this._treeView.Columns.Add(this._columnLocation);
			this._treeView.DefaultToolTipProvider = null;
			this._treeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._treeView.DragDropMarkColor = System.Drawing.Color.Black;
			this._treeView.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this._treeView.FullRowSelect = true;
			this._treeView.HighlightColorActive = System.Drawing.SystemColors.Highlight;
			this._treeView.HighlightColorInactive = System.Drawing.SystemColors.ButtonFace;
			this._treeView.LineColor = System.Drawing.SystemColors.ControlDark;
			this._treeView.Location = new System.Drawing.Point(0, 0);
			this._treeView.Model = null;
			this._treeView.Name = "_treeView";
			this._treeView.NodeControls.Add(this._element);
			this._treeView.NodeControls.Add(this._info);
			this._treeView.NodeControls.Add(this._location);
			this._treeView.NodeControls.Add(this._value);
			this._treeView.OnVisibleOverride = null;
			this._treeView.SelectedNode = null;
			this._treeView.SelectionMode = Aga.Controls.Tree.TreeSelectionMode.Multi;
			this._treeView.ShowNodeToolTips = true;
			this._treeView.Size = new System.Drawing.Size(506, 171);
			this._treeView.TabIndex = 0;
			this._treeView.UseColumns = true;
			this._treeView.NodeMouseDoubleClick += new System.EventHandler<Aga.Controls.Tree.TreeNodeAdvMouseEventArgs>(this._treeView_NodeMouseDoubleClick);
			this._treeView.ColumnClicked += new System.EventHandler<Aga.Controls.Tree.TreeColumnEventArgs>(this._treeView_ColumnClicked);
			this._treeView.SelectionChanged += new System.EventHandler(this._treeView_SelectionChanged);
			this._treeView.DrawControl += new System.EventHandler<Aga.Controls.Tree.NodeControls.DrawEventArgs>(this._treeView_DrawControl);
			this._treeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this._treeView_KeyDown);
			// 
			// _columnElement
			// 
			this._columnElement.Header = "Element";
			this._columnElement.MinColumnWidth = 30;
			this._columnElement.SortOrder = System.Windows.Forms.SortOrder.None;
			this._columnElement.TooltipText = null;
			this._columnElement.Width = 180;
			// 
			// _columnInfo
			// 
			this._columnInfo.Header = "Info";
			this._columnInfo.SortOrder = System.Windows.Forms.SortOrder.None;
			this._columnInfo.TooltipText = "Click to change alignment";
			this._columnInfo.Width = 100;
			// 
			// _columnValue
			// 
			this._columnValue.Header = "Value";
			this._columnValue.SortOrder = System.Windows.Forms.SortOrder.None;
			this._columnValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._columnValue.TooltipText = "Click to change alignment";
			this._columnValue.Width = 120;
			// 
			// _columnLocation
			// 
			this._columnLocation.Header = "Location";
			this._columnLocation.SortOrder = System.Windows.Forms.SortOrder.None;
			this._columnLocation.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._columnLocation.TooltipText = "Click to change alignment";
			this._columnLocation.Width = 100;
			// 
			// _element
			// 
			this._element.DataPropertyName = "DisplayElement";
			this._element.IncrementalSearchEnabled = true;
			this._element.LeftMargin = 0;
			this._element.ParentColumn = this._columnElement;
			this._element.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			// 
			// _info
			// 
			this._info.DataPropertyName = "DisplayInfo";
			this._info.IncrementalSearchEnabled = true;
			this._info.LeftMargin = 3;
			this._info.ParentColumn = this._columnInfo;
			this._info.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			// 
			// _location
			// 
			this._location.DataPropertyName = "DisplayLocation";
			this._location.IncrementalSearchEnabled = true;
			this._location.LeftMargin = 2;
			this._location.ParentColumn = this._columnLocation;
			this._location.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._location.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			// 
			// _value
			// 
			this._value.DataPropertyName = "DisplayValue";
			this._value.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this._value.IncrementalSearchEnabled = true;
			this._value.LeftMargin = 2;
			this._value.ParentColumn = this._columnValue;
			this._value.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._value.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
			// 
			// _textBox
			// 
			this._textBox.BackColor = System.Drawing.SystemColors.Window;
			this._textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._textBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._textBox.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this._textBox.Location = new System.Drawing.Point(0, 0);
			this._textBox.Name = "_textBox";
			this._textBox.ReadOnly = true;
			this._textBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this._textBox.Size = new System.Drawing.Size(506, 66);
			this._textBox.TabIndex = 1;
			this._textBox.Text = "";
			this._textBox.SelectionChanged += new System.EventHandler(this._textBox_SelectionChanged);
			this._textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this._treeView_KeyDown);
			// 
			// _preciseBox
			// 
			this._preciseBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._preciseBox.AutoSize = true;
			this._preciseBox.Location = new System.Drawing.Point(5, 268);
			this._preciseBox.Name = "_preciseBox";
			this._preciseBox.Size = new System.Drawing.Size(113, 17);
			this._preciseBox.TabIndex = 1;
			this._preciseBox.Text = "&Precise evaluation";
			this._preciseBox.UseVisualStyleBackColor = true;
			this._preciseBox.CheckedChanged += new System.EventHandler(this._preciseBox_CheckedChanged);
			// 
			// ExplorerForm
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.CancelButton = this._buttonOK;
			this.ClientSize = new System.Drawing.Size(518, 293);
			this.Controls.Add(this._preciseBox);
			this.Controls.Add(this._split);
			this.Controls.Add(this._buttonOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(220, 117);
			this.Name = "ExplorerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Lormevia Explorer";
			this.Load += new System.EventHandler(this.Explorer_Load);
			this._split.Panel1.ResumeLayout(false);
			this._split.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this._split)).EndInit();
			this._split.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
