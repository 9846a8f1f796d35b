// Small stand-in for the Aga.Controls TreeViewAdv library, written from its callers: one node of
// the tree, holding a model object as its Tag.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Aga.Controls.Tree
{
	public class TreeNodeAdv
	{
		internal readonly List<TreeNodeAdv> Nodes = new List<TreeNodeAdv>();
		internal bool Selected;
		internal bool Leaf;
		// Index among the shown rows; valid while the node is shown.
		internal int Row;
		readonly TreeViewAdv _tree;
		bool _expanded;

		internal TreeNodeAdv(TreeViewAdv tree, object tag, bool expanded = false)
		{
			_tree = tree;
			Tag = tag;
			_expanded = expanded;
			Children = Nodes.AsReadOnly();
		}

		public object Tag { get; }

		/// <summary>The parent node; the top-level nodes have the hidden Root as parent.</summary>
		public TreeNodeAdv Parent { get; internal set; }

		public ReadOnlyCollection<TreeNodeAdv> Children { get; }

		internal int Level => Parent == null ? -1 : Parent.Level + 1;

		public bool IsExpanded
		{
			get { return _expanded; }
			set
			{
				if (_expanded != value)
				{
					_expanded = value;
					_tree.RowsChanged();
				}
			}
		}

		public bool IsSelected
		{
			get { return Selected; }
			set { _tree.SetSelected(this, value); }
		}

		public void Expand() => IsExpanded = true;

		public void Collapse() => IsExpanded = false;

		public void ExpandAll() => SetAll(true);

		public void CollapseAll() => SetAll(false);

		void SetAll(bool expanded)
		{
			_tree.BeginUpdate();
			try
			{
				Walk(this, expanded);
			}
			finally
			{
				_tree.EndUpdate();
			}
		}

		static void Walk(TreeNodeAdv node, bool expanded)
		{
			node.IsExpanded = expanded;
			foreach (TreeNodeAdv child in node.Nodes) Walk(child, expanded);
		}
	}
}
