/*
 * Shows a search result model in a multi-select tree with a range column and a count column.
 * Selecting nodes highlights their areas, the areas of everything below them and the model's root
 * areas, and puts a single item's range on the sheet. Shortcut keys and double-click first try to
 * expand the tree and otherwise open a further explorer through Manager. SaveSettings and
 * ReadSettings store the size, the position and the column widths, order and alignment under the
 * registry settings key.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;

namespace MiteFen.Dependents
{
	/// <summary>
	/// Shows the finder's TreeModel: the sources and the ranges found, grouped by sheet, with
	/// counts.
	/// </summary>
	internal class ResultsForm : SelectorForm
	{
		TreeModel _model;
		LaunchParams _launchParams;
		/// <summary>
		/// Columns in designer order, kept apart from the tree's display order so that saved
		/// settings can name each column by a fixed index.
		/// </summary>
		System.Collections.ObjectModel.Collection<TreeColumn> _columns =
			new System.Collections.ObjectModel.Collection<TreeColumn>();

		public ResultsForm(Manager manager, SelectorForm parent, TreeModel model, LaunchParams launchParams)
			: base(manager, parent, launchParams)
		{
			InitializeComponent();

			// Designer order, which the "ResultsColumn" + i widths and the alignment bits follow.
			foreach (TreeColumn column in _treeView.Columns) _columns.Add(column);

			_model = model;
			_launchParams = launchParams;
			Text = "Lormevia Explorer: " + (launchParams.LaunchType == LaunchType.Precedents ? "Precedents" : "Dependents");

			List<string> notes = new List<string>();
			if (model.Incomplete)
			{
				notes.Add("Search stopped: the list is incomplete.");
			}
			if (model.HiddenSheets)
			{
				notes.Add("Hidden sheets could not be searched.");
			}
			// Notes are joined on one line, and the label is hidden when there are none.
			_labelNote.Text = string.Join(" ", notes);
			_labelNote.Visible = notes.Count > 0;

			_treeView.Model = model;
			// The root node is selected and expanded first; FindNodeByTag has to find it, or the
			// Expand call below fails on a null node.
			_treeView.SelectedNode = _treeView.FindNodeByTag(model.RootItem);
			_treeView.SelectedNode.Expand();
			// Parents come before their children, so a node exists when it is expanded.
			foreach (TreeItem item in TreeHelpers.DeepListVertical<TreeItem>(model.RootItem, false))
			{
				// Restores the expansion stored on each item.
				if (item.Expanded)
				{
					_treeView.FindNodeByTag(item)?.Expand();
				}
			}
		}

		Command OwnCommand
		{
			// The command of this form's own kind, used when a key or a double-click asks for the
			// same kind of search.
			get { return _launchParams.LaunchType == LaunchType.Precedents ? Command.ExplorePrecedents : Command.ExploreDependents; }
		}

		private void Results_Load(object sender, EventArgs e)
		{
			ActiveControl = _treeView;
		}

		private void _buttonOK_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void _treeView_SelectionChanged(object sender, EventArgs e)
		{
			// A selected item shows its own areas and those of every item below it.
			HashSet<ColoredRange> highlightAreas = _treeView.SelectedNodes
				.SelectMany(node => TreeHelpers.DeepListVertical<TreeItem>(node.Tag as TreeItem, true))
				.SelectMany(item => item.HighlightAreas)
				.ToHashSet();

			// Root areas are added whatever is selected, so they stay highlighted; the set drops
			// duplicates by range and colour.
			foreach (ColoredRange range in _model.RootHighlightAreas)
			{
				highlightAreas.Add(range);
			}

			HighlightRanges(highlightAreas);

			if (_treeView.SelectedNode != null)
			{
				TreeItem item = _treeView.SelectedNode.Tag as TreeItem;
				// Only an item with a Range is selected on the sheet; for other items only the
				// highlights change.
				if (item.Range != null)
				{
					Helpers.SelectRange(item.Range, true, this);
				}
			}
		}

		private void _treeView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Modifiers != Keys.None)
			{
				if (Settings.KeyMatchesShortcut(e, Settings.ShortcutPrecedents))
				{
					// ExpandTree runs first, and only for this form's own kind; the child form
					// opens only when it returns false.
					e.Handled = (OwnCommand == Command.ExplorePrecedents && ExpandTree(_treeView, _model.RootItem, _model.MultiRootSources)) ||
						OpenChildForm(Command.ExplorePrecedents);
				}
				else if (Settings.KeyMatchesShortcut(e, Settings.ShortcutDependents))
				{
					e.Handled = (OwnCommand == Command.ExploreDependents && ExpandTree(_treeView, _model.RootItem, _model.MultiRootSources)) ||
						OpenChildForm(Command.ExploreDependents);
				}
				else if (Settings.KeyMatchesShortcut(e, Settings.ShortcutGoBack))
				{
					// Gives focus back to the spreadsheet window.
					WinAPI.SetForegroundWindow(GL.ExcelWindow.Handle);
					e.Handled = true;
				}
			}
		}

		private void _treeView_NodeMouseDoubleClick(object sender, TreeNodeAdvMouseEventArgs e)
		{
			if (e.Node != null)
			{
				e.Handled = ExpandTree(_treeView, _model.RootItem, _model.MultiRootSources) || OpenChildForm(OwnCommand);
			}
		}

		/// <summary>
		/// Opens a further explorer: from the selection on the sheet for one item, a MultiLaunch
		/// for several.
		/// </summary>
		bool OpenChildForm(Command command)
		{
			if (_treeView.SelectedNode == null)
			{
				return false;
			}

			// Several selected items become one MultiLaunch of their FastRanges. Items without a
			// FastRange are left out, and if none remain nothing opens.
			if (_treeView.SelectedNodes.Count > 1)
			{
				FastRangeStore rangeList = new FastRangeStore();
				foreach (TreeNodeAdv node in _treeView.SelectedNodes)
				{
					TreeItem item = node.Tag as TreeItem;
					if (item.FastRange != null)
					{
						rangeList.Add(item.FastRange);
					}
				}

				if (rangeList.Count > 0)
				{
					LaunchType launchType = command == Command.ExplorePrecedents ? LaunchType.Precedents : LaunchType.Dependents;
					Manager.ExecuteCommand(command, this, new MultiLaunch(launchType, rangeList, _model.CurrentWorksheet));
					return true;
				}
			}
			else if ((_treeView.SelectedNode.Tag as TreeItem).Range != null)
			{
				// This path needs a Range on the item, the same range SelectionChanged selects on
				// the sheet; unlike the MultiLaunch path it passes no launch params.
				Manager.ExecuteCommand(command, this, null);
				return true;
			}

			return false;
		}

		private void _treeView_DrawControl(object sender, DrawEventArgs e)
		{
			if ((e.Node.Tag as TreeItem).IsSource)
			{
				e.Font = new Font(e.Font, FontStyle.Bold);
			}
		}

		/// <summary>
		/// Gives the change of the form width to the first column.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			if (_columns.Count > 0)
			{
				// OldSize is the size before this resize: widening the form from 300 to 350 adds
				// 50 to the first column and leaves the others as they are.
				_columns[0].Width += Width - OldSize.Width;
			}

			base.OnResize(e);
		}

		/// <summary>
		/// Toggles the alignment of any column other than the first one.
		/// </summary>
		private void _treeView_ColumnClicked(object sender, TreeColumnEventArgs e)
		{
			if (e.Column != _columns[0])
			{
				e.Column.TextAlign = e.Column.TextAlign == HorizontalAlignment.Left ?
					HorizontalAlignment.Right : HorizontalAlignment.Left;

				// Single needs exactly one node control per column; setting its alignment keeps
				// the cell text in line with the header.
				if (_treeView.NodeControls.Single(nc => nc.ParentColumn == e.Column) is BaseTextControl baseTextControl)
				{
					baseTextControl.TextAlign = e.Column.TextAlign;
				}
			}
		}

		protected override void SaveSettings(bool saveLocation)
		{
			Rectangle excelRect = WinAPI.GetWindowRectangle(new IntPtr(GL.ExcelApp.Hwnd));
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				if (saveLocation)
				{
					// Relative to the spreadsheet window's right edge and top, as ExplorerForm.
					key.SetValue("ResultsX", DesktopLocation.X - excelRect.Right);
					key.SetValue("ResultsY", DesktopLocation.Y - excelRect.Top);
				}

				key.SetValue("ResultsWidth", Width);
				key.SetValue("ResultsHeight", Height);

				// order[display index] holds the designer index. If Count is dragged before Range,
				// Range (0) sits at index 1 and Count (1) at 0, so the saved string is "1.0".
				string[] order = new string[_columns.Count];
				int alignment = 0;
				for (int i = 0; i < _columns.Count; i++)
				{
					key.SetValue("ResultsColumn" + i, _columns[i].Width);
					order[_treeView.Columns.IndexOf(_columns[i])] = i.ToString();
					if (i > 0)
					{
						// Bit i-1 holds column i, with 1 for right; the first column's alignment
						// is never stored.
						alignment |= (_columns[i].TextAlign == HorizontalAlignment.Left ? 0 : 1) << (i - 1);
					}
				}
				key.SetValue("ResultsColumnOrder", string.Join(".", order));
				key.SetValue("ResultsColumnAlignment", alignment);
			}
		}

		protected override void ReadSettings()
		{
			Rectangle excelRect = WinAPI.GetWindowRectangle(new IntPtr(GL.ExcelApp.Hwnd));
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				int width = (int)key.GetValue("ResultsWidth", Width);
				int height = (int)key.GetValue("ResultsHeight", Height);
				// Saved offsets are added back to the spreadsheet window's current right edge and
				// top, so the form follows that window; FitOnScreen then moves the bounds onto a
				// screen.
				int x = (int)key.GetValue("ResultsX", 0) + excelRect.Right;
				int y = (int)key.GetValue("ResultsY", 10) + excelRect.Top;

				Rectangle newBounds = new Rectangle(x, y, width, height);
				Helpers.FitOnScreen(ref newBounds, excelRect);
				DesktopBounds = newBounds;

				// With nothing saved, the empty string splits into one part, which does not match
				// the two columns, so the designer order stays.
				string[] order = (key.GetValue("ResultsColumnOrder", "") as string).Split('.');
				// The default 0b1 sets bit 0, the Count column, to right, as in the designer.
				int alignment = (int)key.GetValue("ResultsColumnAlignment", 0b1);
				bool reorder = order.Length == _columns.Count;
				if (reorder)
				{
					_treeView.Columns.Clear();
				}

				for (int i = 0; i < _columns.Count; i++)
				{
					_columns[i].Width = (int)key.GetValue("ResultsColumn" + i, _columns[i].Width);
					if (i > 0)
					{
						_columns[i].TextAlign = (alignment & (1 << (i - 1))) == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
					}

					if (reorder)
					{
						// Columns are added back in the saved display order: "1.0" adds Count,
						// then Range.
						_treeView.Columns.Add(_columns[Convert.ToInt32(order[i])]);
					}
				}

				foreach (NodeControl nc in _treeView.NodeControls)
				{
					// Node controls take their column's alignment, so after loading the cells
					// match the headers.
					if (nc is BaseTextControl baseTextControl)
					{
						baseTextControl.TextAlign = nc.ParentColumn.TextAlign;
					}
				}
			}
		}

		private System.ComponentModel.IContainer components = null;
		private Button _buttonOK;
		private Label _labelNote;
		private TreeViewAdv _treeView;
		private TreeColumn _columnRange;
		private TreeColumn _columnCount;
		private NodeTextBox _range;
		private NodeTextBox _count;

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
			this._buttonOK = new Button();
			this._labelNote = new Label();
			this._treeView = new TreeViewAdv();
			this._columnRange = new TreeColumn();
			this._columnCount = new TreeColumn();
			this._range = new NodeTextBox();
			this._count = new NodeTextBox();
			this.SuspendLayout();
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonOK.DialogResult = DialogResult.Cancel;
			this._buttonOK.Location = new Point(203, 263);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new Size(85, 25);
			this._buttonOK.TabIndex = 1;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			this._buttonOK.Click += new EventHandler(this._buttonOK_Click);
			// 
			// _labelNote
			// 
			this._labelNote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this._labelNote.ForeColor = Color.DarkRed;
			this._labelNote.Location = new Point(5, 260);
			this._labelNote.Name = "_labelNote";
			this._labelNote.Size = new Size(192, 30);
			this._labelNote.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// _treeView
			// 
			this._treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this._treeView.BackColor = SystemColors.Window;
			this._treeView.Columns.Add(this._columnRange);
			this._treeView.Columns.Add(this._columnCount);
			this._treeView.DefaultToolTipProvider = null;
			this._treeView.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
			this._treeView.FullRowSelect = true;
			this._treeView.Location = new Point(5, 12);
			this._treeView.Model = null;
			this._treeView.Name = "_treeView";
			this._treeView.NodeControls.Add(this._range);
			this._treeView.NodeControls.Add(this._count);
			this._treeView.SelectedNode = null;
			this._treeView.SelectionMode = TreeSelectionMode.Multi;
			this._treeView.ShowNodeToolTips = true;
			this._treeView.Size = new Size(283, 245);
			this._treeView.TabIndex = 0;
			this._treeView.UseColumns = true;
			this._treeView.NodeMouseDoubleClick += new EventHandler<TreeNodeAdvMouseEventArgs>(this._treeView_NodeMouseDoubleClick);
			this._treeView.ColumnClicked += new EventHandler<TreeColumnEventArgs>(this._treeView_ColumnClicked);
			this._treeView.SelectionChanged += new EventHandler(this._treeView_SelectionChanged);
			this._treeView.DrawControl += new EventHandler<DrawEventArgs>(this._treeView_DrawControl);
			this._treeView.KeyDown += new KeyEventHandler(this._treeView_KeyDown);
			// 
			// _columnRange
			// 
			this._columnRange.Header = "Range";
			this._columnRange.MinColumnWidth = 30;
			this._columnRange.SortOrder = SortOrder.None;
			this._columnRange.TooltipText = null;
			this._columnRange.Width = 200;
			// 
			// _columnCount
			// 
			this._columnCount.Header = "Count";
			this._columnCount.SortOrder = SortOrder.None;
			this._columnCount.TextAlign = HorizontalAlignment.Right;
			this._columnCount.TooltipText = "Click to change alignment";
			this._columnCount.Width = 60;
			// 
			// _range
			// 
			this._range.DataPropertyName = "Display";
			this._range.IncrementalSearchEnabled = true;
			this._range.LeftMargin = 0;
			this._range.ParentColumn = this._columnRange;
			this._range.Trimming = StringTrimming.EllipsisCharacter;
			// 
			// _count
			// 
			this._count.DataPropertyName = "DisplayCount";
			this._count.LeftMargin = 2;
			this._count.ParentColumn = this._columnCount;
			this._count.TextAlign = HorizontalAlignment.Right;
			this._count.Trimming = StringTrimming.EllipsisCharacter;
			// 
			// ResultsForm
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.CancelButton = this._buttonOK;
			this.ClientSize = new Size(293, 293);
			this.Controls.Add(this._labelNote);
			this.Controls.Add(this._treeView);
			this.Controls.Add(this._buttonOK);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new Size(220, 117);
			this.Name = "ResultsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "Lormevia Explorer";
			this.Load += new EventHandler(this.Results_Load);
			this.ResumeLayout(false);
		}
	}
}
