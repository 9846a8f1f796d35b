// Small stand-in for the Aga.Controls TreeViewAdv library, written from its callers: a control
// showing an ITreeModel as an indented tree with columns, expand/collapse glyphs, column headers
// (resize, reorder, click), scrolling, and multi-selection by mouse and keyboard.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
	public enum BackgroundPaintMode { Default }

	/// <summary>
	/// This stub has only Single and Multi, so a multiple selection may mix nodes of any parents;
	/// the library's TreeSelectionMode also offers MultiSameParent, which limits a multiple
	/// selection to siblings.
	/// </summary>
	public enum TreeSelectionMode { Single, Multi }

	public class TreeNodeAdvMouseEventArgs : MouseEventArgs
	{
		public TreeNodeAdvMouseEventArgs(MouseEventArgs e, TreeNodeAdv node)
			: base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
		{
			Node = node;
		}

		public TreeNodeAdv Node { get; }
		public bool Handled { get; set; }
	}

	public class TreeViewAdv : Control
	{
		const int Indent = 16;
		const int Grip = 4;

		readonly VScrollBar _vScroll = new VScrollBar { Visible = false, TabStop = false };
		readonly HScrollBar _hScroll = new HScrollBar { Visible = false, TabStop = false };
		readonly ToolTip _toolTip = new ToolTip();
		readonly List<TreeNodeAdv> _selection = new List<TreeNodeAdv>();
		readonly List<TreeNodeAdv> _rows = new List<TreeNodeAdv>();
		bool _rowsValid;
		ITreeModel _model;
		TreeNodeAdv _currentNode, _anchor;
		int _firstRow, _hOffset;
		int _updateCount;
		bool _selectionChangedPending;
		BorderStyle _borderStyle = BorderStyle.Fixed3D;
		// Header mouse state: the pressed column, and whether it is being resized or dragged.
		TreeColumn _pressedColumn;
		int _pressX, _pressWidth;
		bool _resizing, _dragging;
		string _shownTip, _search = "";
		DateTime _lastSearchKey;

		public TreeViewAdv()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
			TabStop = true;
			Root = new TreeNodeAdv(this, null, true);
			Columns = new OwnedCollection<TreeColumn>(c => c.Owner = this, Changed);
			NodeControls = new OwnedCollection<NodeControl>(c => c.Parent = this, Changed);
			_vScroll.ValueChanged += (s, e) => { _firstRow = _vScroll.Value; Invalidate(); };
			_hScroll.ValueChanged += (s, e) => { _hOffset = _hScroll.Value; Invalidate(); };
			Controls.Add(_vScroll);
			Controls.Add(_hScroll);
		}

		public event EventHandler SelectionChanged;
		public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseDoubleClick;
		public event EventHandler<TreeColumnEventArgs> ColumnClicked;
		public event EventHandler<DrawEventArgs> DrawControl;

		public Collection<TreeColumn> Columns { get; }
		public Collection<NodeControl> NodeControls { get; }

		/// <summary>The hidden node above the top level.</summary>
		public TreeNodeAdv Root { get; }

		public bool AllowColumnReorder { get; set; }
		public bool UseColumns { get; set; }
		public TreeSelectionMode SelectionMode { get; set; }
		public Color HighlightColorActive { get; set; } = SystemColors.Highlight;
		public Color HighlightColorInactive { get; set; } = SystemColors.InactiveBorder;
		public Color LineColor { get; set; } = SystemColors.ControlDark;
		public Color DragDropMarkColor { get; set; } = Color.Black;
		// Looks only.
		public Color BackColor2 { get; set; }
		public BackgroundPaintMode BackgroundPaintMode { get; set; }
		public bool FullRowSelect { get; set; }
		public bool ShowNodeToolTips { get; set; }
		/// <summary>
		/// This stub stores DefaultToolTipProvider but never reads it, and it takes node tips from
		/// a ToolTip property found on each tag by reflection. The library types this property as
		/// an IToolTipProvider and gets node tips from tool tip providers instead.
		/// </summary>
		public object DefaultToolTipProvider { get; set; }
		public object OnVisibleOverride { get; set; }

		public BorderStyle BorderStyle
		{
			get { return _borderStyle; }
			set { _borderStyle = value; Changed(); }
		}

		public ITreeModel Model
		{
			get { return _model; }
			set
			{
				if (_model == value) return;
				if (_model != null)
				{
					_model.NodesChanged -= ModelNodesChanged;
					_model.NodesInserted -= ModelStructureChanged;
					_model.NodesRemoved -= ModelStructureChanged;
					_model.StructureChanged -= ModelStructureChanged;
				}
				_model = value;
				if (_model != null)
				{
					_model.NodesChanged += ModelNodesChanged;
					_model.NodesInserted += ModelStructureChanged;
					_model.NodesRemoved += ModelStructureChanged;
					_model.StructureChanged += ModelStructureChanged;
				}
				ReadChildren(Root, TreePath.Empty);
				DropDetached();
				RowsChanged();
			}
		}

		public ReadOnlyCollection<TreeNodeAdv> SelectedNodes => _selection.AsReadOnly();

		public TreeNodeAdv SelectedNode
		{
			get { return _selection.Count > 0 ? _selection[0] : null; }
			set
			{
				BeginUpdate();
				try
				{
					foreach (TreeNodeAdv node in _selection.ToList())
					{
						if (node != value) SetSelected(node, false);
					}
					if (value != null)
					{
						SetSelected(value, true);
						CurrentNode = _anchor = value;
						EnsureVisible(value);
					}
				}
				finally
				{
					EndUpdate();
				}
			}
		}

		/// <summary>The node with the keyboard focus.</summary>
		public TreeNodeAdv CurrentNode
		{
			get { return _currentNode; }
			set { _currentNode = value; Invalidate(); }
		}

		public void BeginUpdate()
		{
			_updateCount++;
		}

		public void EndUpdate()
		{
			if (_updateCount > 0 && --_updateCount == 0)
			{
				Changed();
				if (_selectionChangedPending)
				{
					_selectionChangedPending = false;
					SelectionChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public TreeNodeAdv FindNodeByTag(object tag)
		{
			return Find(Root, tag);
		}

		static TreeNodeAdv Find(TreeNodeAdv parent, object tag)
		{
			foreach (TreeNodeAdv node in parent.Nodes)
			{
				TreeNodeAdv found = node.Tag == tag ? node : Find(node, tag);
				if (found != null) return found;
			}
			return null;
		}

		/// <summary>Expands the node's ancestors and scrolls the node into view.</summary>
		public void EnsureVisible(TreeNodeAdv node)
		{
			for (TreeNodeAdv parent = node.Parent; parent != null; parent = parent.Parent)
			{
				parent.IsExpanded = true;
			}
			int row = RowOf(node);
			if (row < 0) return;
			if (row < _firstRow) _firstRow = row;
			else if (row >= _firstRow + PageRows) _firstRow = row - PageRows + 1;
			Changed();
		}

		#region Internals called by nodes, columns and node controls

		internal void Changed()
		{
			// The base constructor may resize the control before this one has made its parts.
			if (NodeControls == null) return;
			if (_updateCount == 0) UpdateScrollBars();
			Invalidate();
		}

		internal void RowsChanged()
		{
			_rowsValid = false;
			// The focus moves out of a collapsed branch to its shown ancestor.
			if (_currentNode != null && RowOf(_currentNode) < 0)
			{
				TreeNodeAdv node = _currentNode;
				while (node != null && RowOf(node) < 0) node = node.Parent;
				_currentNode = node;
			}
			Changed();
		}

		internal void SetSelected(TreeNodeAdv node, bool value)
		{
			if (node.Selected == value) return;
			if (value && SelectionMode == TreeSelectionMode.Single) ClearSelection();
			node.Selected = value;
			if (value) _selection.Add(node);
			else _selection.Remove(node);
			OnSelectionChanged();
		}

		#endregion

		#region Model

		/// <summary>Reads the node's children from the model, keeping the nodes (and their state) of
		/// the model objects it had already.</summary>
		void ReadChildren(TreeNodeAdv parent, TreePath path)
		{
			Dictionary<object, TreeNodeAdv> old = new Dictionary<object, TreeNodeAdv>(ReferenceComparer.Instance);
			foreach (TreeNodeAdv node in parent.Nodes) old[node.Tag] = node;
			parent.Nodes.Clear();
			if (_model != null)
			{
				foreach (object tag in _model.GetChildren(path))
				{
					if (tag == null) continue;
					if (old.TryGetValue(tag, out TreeNodeAdv node)) old.Remove(tag);
					else node = new TreeNodeAdv(this, tag);
					node.Parent = parent;
					parent.Nodes.Add(node);
					TreePath childPath = new TreePath(path, tag);
					node.Leaf = _model.IsLeaf(childPath);
					if (node.Leaf) node.Nodes.Clear();
					else ReadChildren(node, childPath);
				}
			}
			foreach (TreeNodeAdv node in old.Values) node.Parent = null;
		}

		/// <summary>Forgets selected and focused nodes that are no longer in the tree.</summary>
		void DropDetached()
		{
			if (_currentNode != null && !IsAttached(_currentNode)) _currentNode = null;
			if (_anchor != null && !IsAttached(_anchor)) _anchor = null;
			List<TreeNodeAdv> gone = _selection.Where(n => !IsAttached(n)).ToList();
			foreach (TreeNodeAdv node in gone) SetSelected(node, false);
		}

		bool IsAttached(TreeNodeAdv node)
		{
			while (node != null && node != Root) node = node.Parent;
			return node == Root;
		}

		void ModelNodesChanged(object sender, TreeModelEventArgs e)
		{
			// The texts are read from the model objects when drawn.
			Invalidate();
		}

		void ModelStructureChanged(object sender, TreePathEventArgs e)
		{
			TreeNodeAdv node = Root;
			foreach (object tag in e.Path.FullPath)
			{
				node = node.Nodes.FirstOrDefault(n => n.Tag == tag);
				if (node == null) return;
			}
			ReadChildren(node, e.Path);
			DropDetached();
			RowsChanged();
		}

		sealed class ReferenceComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();
			public new bool Equals(object x, object y) => ReferenceEquals(x, y);
			public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
		}

		#endregion

		#region Rows and layout

		List<TreeNodeAdv> Rows
		{
			get
			{
				if (!_rowsValid)
				{
					_rows.Clear();
					AddRows(Root);
					_rowsValid = true;
				}
				return _rows;
			}
		}

		void AddRows(TreeNodeAdv parent)
		{
			foreach (TreeNodeAdv node in parent.Nodes)
			{
				node.Row = _rows.Count;
				_rows.Add(node);
				if (node.IsExpanded && !node.Leaf) AddRows(node);
			}
		}

		/// <summary>The node's row, or -1 when it is not shown.</summary>
		int RowOf(TreeNodeAdv node)
		{
			List<TreeNodeAdv> rows = Rows;
			return node.Row >= 0 && node.Row < rows.Count && rows[node.Row] == node ? node.Row : -1;
		}

		int RowHeight => Math.Max(16, NodeControls.OfType<BaseTextControl>()
			.Select(c => (c.Font ?? Font).Height).DefaultIfEmpty(Font.Height).Max() + 3);

		int HeaderHeight => UseColumns ? Font.Height + 8 : 0;

		int BorderWidth => _borderStyle == BorderStyle.None ? 0 : _borderStyle == BorderStyle.FixedSingle ? 1 : 2;

		/// <summary>The area inside the border and the scroll bars.</summary>
		Rectangle View
		{
			get
			{
				Rectangle r = ClientRectangle;
				r.Inflate(-BorderWidth, -BorderWidth);
				if (_vScroll.Visible) r.Width -= _vScroll.Width;
				if (_hScroll.Visible) r.Height -= _hScroll.Height;
				return r;
			}
		}

		int PageRows => Math.Max(1, (View.Height - HeaderHeight) / RowHeight);

		int ContentWidth => Columns.Sum(c => c.Width);

		void UpdateScrollBars()
		{
			Rectangle r = ClientRectangle;
			r.Inflate(-BorderWidth, -BorderWidth);
			int rows = Rows.Count, rowHeight = RowHeight, width = ContentWidth;
			int vWidth = SystemInformation.VerticalScrollBarWidth, hHeight = SystemInformation.HorizontalScrollBarHeight;
			bool v = false, h = false;
			for (int i = 0; i < 2; i++)
			{
				h = width > r.Width - (v ? vWidth : 0);
				v = rows * rowHeight > r.Height - HeaderHeight - (h ? hHeight : 0);
			}
			int pageRows = Math.Max(1, (r.Height - HeaderHeight - (h ? hHeight : 0)) / rowHeight);
			int viewWidth = Math.Max(1, r.Width - (v ? vWidth : 0));
			int firstRow = v ? Math.Max(0, Math.Min(_firstRow, rows - pageRows)) : 0;
			int hOffset = h ? Math.Max(0, Math.Min(_hOffset, width - viewWidth)) : 0;

			_vScroll.SetBounds(r.Right - vWidth, r.Top, vWidth, Math.Max(0, r.Height - (h ? hHeight : 0)));
			_vScroll.Maximum = Math.Max(0, rows - 1);
			_vScroll.LargeChange = pageRows;
			_vScroll.Value = _firstRow = firstRow;
			_vScroll.Visible = v;
			_hScroll.SetBounds(r.Left, r.Bottom - hHeight, viewWidth, hHeight);
			_hScroll.Maximum = Math.Max(0, width - 1);
			_hScroll.LargeChange = viewWidth;
			_hScroll.SmallChange = 20;
			_hScroll.Value = _hOffset = hOffset;
			_hScroll.Visible = h;
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			Changed();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			Changed();
		}

		#endregion

		#region Painting

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle view = View;
			g.SetClip(view);
			int rowHeight = RowHeight, headerHeight = HeaderHeight;
			List<TreeNodeAdv> rows = Rows;
			using (StringFormat format = new StringFormat(StringFormatFlags.LineLimit))
			{
				format.LineAlignment = StringAlignment.Center;
				int y = view.Top + headerHeight;
				for (int i = _firstRow; i < rows.Count && y < view.Bottom; i++, y += rowHeight)
				{
					DrawRow(g, rows[i], view, y, rowHeight, format);
				}
				if (UseColumns) DrawHeader(g, view, headerHeight, format);
			}
			g.ResetClip();
			if (_borderStyle == BorderStyle.FixedSingle)
				ControlPaint.DrawBorder(g, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
			else if (_borderStyle == BorderStyle.Fixed3D)
				ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.Sunken);
			base.OnPaint(e);
		}

		void DrawRow(Graphics g, TreeNodeAdv node, Rectangle view, int y, int height, StringFormat format)
		{
			Rectangle row = new Rectangle(view.Left, y, view.Width, height);
			bool active = Focused;
			Color textColor = ForeColor;
			if (node.Selected)
			{
				using (SolidBrush brush = new SolidBrush(active ? HighlightColorActive : HighlightColorInactive))
					g.FillRectangle(brush, row);
				if (active) textColor = SystemColors.HighlightText;
			}
			if (node == _currentNode && active) ControlPaint.DrawFocusRectangle(g, row);

			TreeColumn treeColumn = TreeColumnOf();
			int x = view.Left - _hOffset;
			foreach (TreeColumn column in Columns)
			{
				int left = x, right = x + column.Width;
				x = right;
				if (right < view.Left || left > view.Right) continue;
				if (column == treeColumn)
				{
					left += node.Level * Indent;
					if (!node.Leaf) DrawGlyph(g, left, y, height, node.IsExpanded);
					left += Indent;
				}
				// This stub draws only text controls, so any other node control in NodeControls
				// takes no space and shows nothing. The library draws every node control, icons
				// and check boxes included.
				foreach (BaseTextControl control in NodeControls.OfType<BaseTextControl>().Where(c => c.ParentColumn == column))
				{
					DrawEventArgs args = new DrawEventArgs(node, control, control.Font ?? Font);
					DrawControl?.Invoke(this, args);
					Rectangle text = Rectangle.FromLTRB(left + control.LeftMargin, y, right - 2, y + height);
					if (text.Width <= 0) continue;
					format.Alignment = Alignment(control.TextAlign);
					format.Trimming = control.Trimming;
					using (SolidBrush brush = new SolidBrush(textColor))
						g.DrawString(control.GetLabel(node), args.Font, brush, text, format);
				}
			}
		}

		void DrawGlyph(Graphics g, int left, int y, int height, bool expanded)
		{
			int cx = left + Indent / 2, cy = y + height / 2;
			Rectangle box = new Rectangle(cx - 4, cy - 4, 8, 8);
			g.FillRectangle(SystemBrushes.Window, box);
			using (Pen pen = new Pen(LineColor)) g.DrawRectangle(pen, box);
			g.DrawLine(SystemPens.ControlText, cx - 2, cy, cx + 2, cy);
			if (!expanded) g.DrawLine(SystemPens.ControlText, cx, cy - 2, cx, cy + 2);
		}

		void DrawHeader(Graphics g, Rectangle view, int height, StringFormat format)
		{
			Rectangle header = new Rectangle(view.Left, view.Top, view.Width, height);
			g.FillRectangle(SystemBrushes.Control, header);
			format.Trimming = StringTrimming.EllipsisCharacter;
			int x = view.Left - _hOffset;
			foreach (TreeColumn column in Columns)
			{
				Rectangle cell = new Rectangle(x, view.Top, column.Width, height);
				x += column.Width;
				g.DrawLine(SystemPens.ControlDark, cell.Right - 1, cell.Top + 2, cell.Right - 1, cell.Bottom - 3);
				cell.Inflate(-4, 0);
				format.Alignment = Alignment(column.TextAlign);
				g.DrawString(column.Header, Font, SystemBrushes.ControlText, cell, format);
			}
			g.DrawLine(SystemPens.ControlDark, header.Left, header.Bottom - 1, header.Right, header.Bottom - 1);
			if (_dragging)
			{
				using (SolidBrush brush = new SolidBrush(DragDropMarkColor))
					g.FillRectangle(brush, DropMarkX(DropIndex(PointToClient(MousePosition).X)) - 1, view.Top, 3, height);
			}
		}

		static StringAlignment Alignment(HorizontalAlignment align) =>
			align == HorizontalAlignment.Left ? StringAlignment.Near :
			align == HorizontalAlignment.Right ? StringAlignment.Far : StringAlignment.Center;

		/// <summary>The column of the first node control, which holds the indentation and the glyphs.</summary>
		TreeColumn TreeColumnOf() => NodeControls.Count > 0 && NodeControls[0].ParentColumn != null
			? NodeControls[0].ParentColumn : Columns.FirstOrDefault();

		#endregion

		#region Mouse

		TreeColumn ColumnAt(int x, out int left)
		{
			left = View.Left - _hOffset;
			foreach (TreeColumn column in Columns)
			{
				if (x < left + column.Width) return x >= left ? column : null;
				left += column.Width;
			}
			return null;
		}

		/// <summary>The column whose right edge is near x, for resizing.</summary>
		TreeColumn EdgeAt(int x)
		{
			int right = View.Left - _hOffset;
			foreach (TreeColumn column in Columns)
			{
				right += column.Width;
				if (Math.Abs(x - right) <= Grip) return column;
			}
			return null;
		}

		bool InHeader(Point p) => UseColumns && p.Y >= View.Top && p.Y < View.Top + HeaderHeight;

		TreeNodeAdv NodeAt(Point p)
		{
			Rectangle view = View;
			if (!view.Contains(p) || p.Y < view.Top + HeaderHeight) return null;
			int row = (p.Y - view.Top - HeaderHeight) / RowHeight + _firstRow;
			return row < Rows.Count ? Rows[row] : null;
		}

		bool OnGlyph(TreeNodeAdv node, int x)
		{
			if (node.Leaf) return false;
			TreeColumn column = TreeColumnOf();
			int left = View.Left - _hOffset;
			foreach (TreeColumn c in Columns.TakeWhile(c => c != column)) left += c.Width;
			left += node.Level * Indent;
			return x >= left && x < left + Indent;
		}

		int DropIndex(int x)
		{
			TreeColumn column = ColumnAt(x, out _);
			return column != null ? Columns.IndexOf(column) : x < View.Left ? 0 : Columns.Count - 1;
		}

		int DropMarkX(int index)
		{
			int x = View.Left - _hOffset;
			int limit = index > Columns.IndexOf(_pressedColumn) ? index + 1 : index;
			for (int i = 0; i < limit; i++) x += Columns[i].Width;
			return x;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			if (InHeader(e.Location))
			{
				if (e.Button != MouseButtons.Left) return;
				TreeColumn edge = EdgeAt(e.X);
				_resizing = edge != null;
				_pressedColumn = edge ?? ColumnAt(e.X, out _);
				_pressX = e.X;
				_pressWidth = _pressedColumn?.Width ?? 0;
				return;
			}
			TreeNodeAdv node = NodeAt(e.Location);
			if (node == null || e.Clicks > 1) return;
			if (e.Button == MouseButtons.Left && OnGlyph(node, e.X))
			{
				node.IsExpanded = !node.IsExpanded;
				return;
			}
			if (e.Button != MouseButtons.Left && node.Selected) return;
			bool multi = SelectionMode == TreeSelectionMode.Multi && e.Button == MouseButtons.Left;
			CurrentNode = node;
			if (multi && (ModifierKeys & Keys.Shift) != 0 && _anchor != null) SelectRange(_anchor, node);
			else if (multi && (ModifierKeys & Keys.Control) != 0)
			{
				node.IsSelected = !node.IsSelected;
				_anchor = node;
			}
			else SelectedNode = node;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_pressedColumn != null && e.Button == MouseButtons.Left)
			{
				if (_resizing) _pressedColumn.Width = _pressWidth + e.X - _pressX;
				else if (AllowColumnReorder && (_dragging || Math.Abs(e.X - _pressX) > 3))
				{
					_dragging = true;
					Invalidate();
				}
				return;
			}
			bool inHeader = InHeader(e.Location);
			Cursor = inHeader && EdgeAt(e.X) != null ? Cursors.VSplit : Cursors.Default;
			// A node's tip is its Tag's ToolTip property, read by name as the texts are.
			TreeNodeAdv node = inHeader || !ShowNodeToolTips ? null : NodeAt(e.Location);
			string tip = inHeader ? ColumnAt(e.X, out _)?.TooltipText : node?.Tag.GetType().GetProperty("ToolTip")?.GetValue(node.Tag, null) as string;
			if (tip != _shownTip)
			{
				_shownTip = tip;
				if (tip == null) _toolTip.Hide(this);
				else _toolTip.Show(tip, this, e.X, inHeader ? View.Top + HeaderHeight + 2 : e.Y + 20, 5000);
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			_shownTip = null;
			_toolTip.Hide(this);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			TreeColumn column = _pressedColumn;
			_pressedColumn = null;
			if (column == null) return;
			if (_dragging)
			{
				_dragging = false;
				int index = DropIndex(e.X);
				if (index >= 0 && index != Columns.IndexOf(column))
				{
					Columns.Remove(column);
					Columns.Insert(index, column);
				}
				Invalidate();
			}
			else if (!_resizing && InHeader(e.Location) && ColumnAt(e.X, out _) == column)
			{
				ColumnClicked?.Invoke(this, new TreeColumnEventArgs(column));
			}
			_resizing = false;
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			TreeNodeAdv node = e.Button == MouseButtons.Left ? NodeAt(e.Location) : null;
			if (node == null || OnGlyph(node, e.X)) return;
			TreeNodeAdvMouseEventArgs args = new TreeNodeAdvMouseEventArgs(e, node);
			NodeMouseDoubleClick?.Invoke(this, args);
			if (!args.Handled && !node.Leaf) node.IsExpanded = !node.IsExpanded;
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			_firstRow -= e.Delta / 120 * 3;
			Changed();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		#endregion

		#region Keyboard and selection

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
				case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			List<TreeNodeAdv> rows = Rows;
			if (e.Handled || rows.Count == 0) return;
			TreeNodeAdv current = _currentNode ?? rows[0];
			int row = Math.Max(0, RowOf(current)), last = rows.Count - 1;
			TreeNodeAdv target = null;
			switch (e.KeyCode)
			{
				case Keys.Up: target = rows[Math.Max(0, row - 1)]; break;
				case Keys.Down: target = rows[Math.Min(last, row + 1)]; break;
				case Keys.PageUp: target = rows[Math.Max(0, row - PageRows)]; break;
				case Keys.PageDown: target = rows[Math.Min(last, row + PageRows)]; break;
				case Keys.Home: target = rows[0]; break;
				case Keys.End: target = rows[last]; break;
				case Keys.Left:
					if (current.IsExpanded && !current.Leaf) current.Collapse();
					else if (current.Parent != Root) target = current.Parent;
					break;
				case Keys.Right:
					if (!current.Leaf && !current.IsExpanded) current.Expand();
					else if (!current.Leaf && current.Nodes.Count > 0) target = current.Nodes[0];
					break;
				case Keys.Space:
					if (!e.Control || SelectionMode != TreeSelectionMode.Multi) return;
					current.IsSelected = !current.IsSelected;
					_anchor = current;
					break;
				default:
					return;
			}
			e.Handled = true;
			if (target != null) MoveTo(target, e.Shift, e.Control);
		}

		/// <summary>Typing selects the next node whose searchable text starts with the keys typed.</summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			List<TreeNodeAdv> rows = Rows;
			if (e.Handled || char.IsControl(e.KeyChar) || (ModifierKeys & (Keys.Control | Keys.Alt)) != 0 || rows.Count == 0) return;
			if ((DateTime.Now - _lastSearchKey).TotalSeconds > 1) _search = "";
			_lastSearchKey = DateTime.Now;
			_search += e.KeyChar;
			List<BaseTextControl> controls = NodeControls.OfType<BaseTextControl>().Where(c => c.IncrementalSearchEnabled).ToList();
			int start = _currentNode == null ? 0 : Math.Max(0, RowOf(_currentNode));
			for (int i = 0; i < rows.Count; i++)
			{
				TreeNodeAdv node = rows[(start + i) % rows.Count];
				if (controls.Any(c => c.GetLabel(node).StartsWith(_search, StringComparison.CurrentCultureIgnoreCase)))
				{
					MoveTo(node, false, false);
					e.Handled = true;
					return;
				}
			}
		}

		void MoveTo(TreeNodeAdv node, bool shift, bool control)
		{
			bool multi = SelectionMode == TreeSelectionMode.Multi;
			CurrentNode = node;
			if (multi && shift && _anchor != null) SelectRange(_anchor, node);
			else if (!(multi && control)) SelectedNode = node;
			EnsureVisible(node);
		}

		/// <summary>Selects the shown rows from the anchor to the node, the anchor first.</summary>
		void SelectRange(TreeNodeAdv anchor, TreeNodeAdv node)
		{
			int from = RowOf(anchor), to = RowOf(node);
			if (from < 0) from = to;
			BeginUpdate();
			try
			{
				ClearSelection();
				int step = to >= from ? 1 : -1;
				for (int i = from; i != to + step; i += step) SetSelected(Rows[i], true);
			}
			finally
			{
				EndUpdate();
			}
		}

		void ClearSelection()
		{
			if (_selection.Count == 0) return;
			foreach (TreeNodeAdv node in _selection) node.Selected = false;
			_selection.Clear();
			OnSelectionChanged();
		}

		void OnSelectionChanged()
		{
			Invalidate();
			if (_updateCount > 0) _selectionChangedPending = true;
			else SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing) _toolTip.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>A collection that tells the tree of every change and hands each item its owner.</summary>
		sealed class OwnedCollection<T> : Collection<T>
		{
			readonly Action<T> _attach;
			readonly Action _changed;

			public OwnedCollection(Action<T> attach, Action changed)
			{
				_attach = attach;
				_changed = changed;
			}

			protected override void InsertItem(int index, T item)
			{
				base.InsertItem(index, item);
				_attach(item);
				_changed();
			}

			protected override void SetItem(int index, T item)
			{
				base.SetItem(index, item);
				_attach(item);
				_changed();
			}

			protected override void RemoveItem(int index)
			{
				base.RemoveItem(index);
				_changed();
			}

			protected override void ClearItems()
			{
				base.ClearItems();
				_changed();
			}
		}
	}
}
