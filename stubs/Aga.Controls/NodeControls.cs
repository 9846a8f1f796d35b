// Small stand-in for the Aga.Controls TreeViewAdv library, written from its callers: the node
// controls that draw one text of a node in a column, read by name from the node's Tag.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Aga.Controls.Tree.NodeControls
{
	public abstract class NodeControl
	{
		internal TreeViewAdv Parent;
		TreeColumn _parentColumn;
		int _leftMargin;

		public TreeColumn ParentColumn
		{
			get { return _parentColumn; }
			set { _parentColumn = value; Parent?.Changed(); }
		}

		public int LeftMargin
		{
			get { return _leftMargin; }
			set { _leftMargin = value; Parent?.Changed(); }
		}
	}

	public abstract class BaseTextControl : NodeControl
	{
		readonly Dictionary<Type, PropertyInfo> _properties = new Dictionary<Type, PropertyInfo>();
		HorizontalAlignment _textAlign;
		StringTrimming _trimming;
		Font _font;
		string _dataPropertyName;

		public HorizontalAlignment TextAlign
		{
			get { return _textAlign; }
			set { _textAlign = value; Parent?.Changed(); }
		}

		public StringTrimming Trimming
		{
			get { return _trimming; }
			set { _trimming = value; Parent?.Changed(); }
		}

		/// <summary>The font of the text; null takes the tree's font.</summary>
		public Font Font
		{
			get { return _font; }
			set { _font = value; Parent?.Changed(); }
		}

		/// <summary>The name of the Tag's property whose value is shown.</summary>
		public string DataPropertyName
		{
			get { return _dataPropertyName; }
			set { _dataPropertyName = value; _properties.Clear(); Parent?.Changed(); }
		}

		/// <summary>Typing while the tree has the focus jumps to a node whose text starts so.</summary>
		public bool IncrementalSearchEnabled { get; set; }

		internal string GetLabel(TreeNodeAdv node)
		{
			object tag = node.Tag;
			if (tag == null || string.IsNullOrEmpty(DataPropertyName)) return "";
			Type type = tag.GetType();
			if (!_properties.TryGetValue(type, out PropertyInfo property))
			{
				property = type.GetProperty(DataPropertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				_properties[type] = property;
			}
			return property?.GetValue(tag, null)?.ToString() ?? "";
		}
	}

	public class NodeTextBox : BaseTextControl
	{
	}

	/// <summary>Raised before a node control draws a node: the handler may change the font.</summary>
	public class DrawEventArgs : EventArgs
	{
		public DrawEventArgs(TreeNodeAdv node, NodeControl control, Font font)
		{
			Node = node;
			Control = control;
			Font = font;
		}

		public TreeNodeAdv Node { get; }
		public NodeControl Control { get; }
		public Font Font { get; set; }
	}
}
