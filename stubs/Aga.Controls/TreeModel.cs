// Small stand-in for the Aga.Controls TreeViewAdv library, written from its callers: the model
// side (ITreeModel, TreePath and the model's event arguments).
using System;
using System.Collections;

namespace Aga.Controls.Tree
{
	/// <summary>The data a TreeViewAdv shows: children and leaf test by path, and change events.</summary>
	public interface ITreeModel
	{
		IEnumerable GetChildren(TreePath treePath);
		bool IsLeaf(TreePath treePath);
		event EventHandler<TreeModelEventArgs> NodesChanged;
		event EventHandler<TreeModelEventArgs> NodesInserted;
		event EventHandler<TreeModelEventArgs> NodesRemoved;
		event EventHandler<TreePathEventArgs> StructureChanged;
	}

	/// <summary>The model objects from the top level down to one node; empty for the top level.</summary>
	public class TreePath
	{
		public static readonly TreePath Empty = new TreePath(new object[0]);

		public TreePath(object[] path)
		{
			FullPath = path;
		}

		public TreePath(TreePath parent, object node)
		{
			FullPath = new object[parent.FullPath.Length + 1];
			parent.FullPath.CopyTo(FullPath, 0);
			FullPath[FullPath.Length - 1] = node;
		}

		public object[] FullPath { get; }

		public object LastNode => FullPath.Length > 0 ? FullPath[FullPath.Length - 1] : null;

		public bool IsEmpty() => FullPath.Length == 0;
	}

	public class TreePathEventArgs : EventArgs
	{
		public TreePathEventArgs(TreePath path)
		{
			Path = path ?? TreePath.Empty;
		}

		public TreePath Path { get; }
	}

	public class TreeModelEventArgs : TreePathEventArgs
	{
		public TreeModelEventArgs(TreePath parent, object[] children) : base(parent)
		{
			Children = children;
		}

		public object[] Children { get; }
	}
}
