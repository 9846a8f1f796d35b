// Small stand-in for the Aga.Controls TreeViewAdv library, written from its callers: a column of
// the tree, with its header, width and alignment.
using System;
using System.Windows.Forms;

namespace Aga.Controls.Tree
{
	public class TreeColumn
	{
		internal TreeViewAdv Owner;
		string _header = "";
		int _width = 50;
		int _minWidth;
		HorizontalAlignment _textAlign;

		public string Header
		{
			get { return _header; }
			set { _header = value ?? ""; Owner?.Changed(); }
		}

		public int Width
		{
			get { return _width; }
			set { _width = Math.Max(value, _minWidth); Owner?.Changed(); }
		}

		public int MinColumnWidth
		{
			get { return _minWidth; }
			set { _minWidth = Math.Max(0, value); Width = _width; }
		}

		public HorizontalAlignment TextAlign
		{
			get { return _textAlign; }
			set { _textAlign = value; Owner?.Changed(); }
		}

		/// <summary>Shown when the mouse rests on the header.</summary>
		public string TooltipText { get; set; }

		public SortOrder SortOrder { get; set; }
	}

	public class TreeColumnEventArgs : EventArgs
	{
		public TreeColumnEventArgs(TreeColumn column)
		{
			Column = column;
		}

		public TreeColumn Column { get; }
	}
}
