using System.Collections.Generic;

namespace MiteFen
{
	/// <summary>
	/// A node of a results tree: what it shows, the range it stands for and its children.
	/// </summary>
	internal class TreeItem : ITreeItem<TreeItem>
	{
		public string Display { get; set; }
		public string DisplayCount { get; set; }
		public string ToolTip { get; set; }
		public bool Expanded { get; set; }
		public bool IsSource { get; set; }
		public Microsoft.Office.Interop.Excel.Range Range { get; set; }
		public FastRange FastRange { get; set; }
		public int Count { get; set; }
		public List<ColoredRange> HighlightAreas { get; private set; } = new List<ColoredRange>();
		public List<TreeItem> Children { get; private set; } = new List<TreeItem>();
		public TreeItem Parent { get; set; }

		IList<TreeItem> ITreeItem<TreeItem>.Children
		{
			get { return Children; }
		}
	}

	internal static class TreeHelpers
	{
		/// <summary>
		/// The nodes below root, each followed by its own descendants (depth first), with the root
		/// first when includeRoot is set.
		/// </summary>
		public static IEnumerable<T> DeepListVertical<T>(T root, bool includeRoot) where T : class, ITreeItem<T>
		{
			if (includeRoot)
				yield return root;
			foreach (T child in root.Children)
				foreach (T item in DeepListVertical(child, true))
					yield return item;
		}
	}
}
