/*
 * Base window for tree-view explorers that show and highlight cell ranges on the sheet. Open
 * instances are tracked in a static list: Load adds each form and positions it diagonally from the
 * last open one, and FormClosed removes it, clears its highlights and returns focus to the parent
 * form or Excel. Highlights are kept as a set of colored ranges and updated by applying only the
 * difference from the previous set. Subclasses supply settings persistence and use ExpandTree for
 * toggling a root node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using log4net;
using System.Drawing;
using Aga.Controls.Tree;

namespace MiteFen
{
	internal partial class SelectorForm : Form
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Forms that are currently between Load and FormClosed, in opening order.
		/// GetByLaunchParams searches only these.
		/// </summary>
		private static List<SelectorForm> VisibleExplorers = new List<SelectorForm>();

		[Obsolete("Designer only", true)]
		private SelectorForm()
		{
		}

		public SelectorForm(Manager manager, SelectorForm parent, LaunchParams launchParams)
		{
			Manager = manager;
			Parent = parent;
			this.Load += new System.EventHandler(this.SelectorForm_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SelectorForm_FormClosed);
			this.Activated += new System.EventHandler(this.SelectorForm_Activated);
			_launchParams = launchParams;
		}

		private void SelectorForm_Load(object sender, EventArgs e)
		{
			ReadSettings();
			// Only the first form opened while no other is visible keeps its own position, and
			// only that form later saves its location.
			_firstVisible = VisibleExplorers.Count == 0;
			if (!_firstVisible)
			{
				SelectorForm last = VisibleExplorers[VisibleExplorers.Count - 1];
				int lastX = last.DesktopLocation.X;
				Rectangle rec = WinAPI.GetWindowRectangle(new IntPtr(GL.ExcelApp.Hwnd));
				// The cascade continues in the direction the last form lies from Excel's window,
				// and reverses when the next 18-pixel step would leave the virtual screen. For
				// example, a last form at X = 1800 and a form 200 wide on a 1920 screen flip to
				// the left.
				int direction = lastX < rec.X ? -1 : 1;
				if ((lastX + 18 + Width > SystemInformation.VirtualScreen.Right && direction > 0) ||
					(lastX - 18 < SystemInformation.VirtualScreen.Left && direction < 0))
					direction = -direction;
				DesktopLocation = Point.Add(last.DesktopLocation, new Size(18 * direction, 18));
			}
			VisibleExplorers.Add(this);
		}

		public static SelectorForm GetByLaunchParams(LaunchParams launchParams)
		{
			foreach (SelectorForm f in VisibleExplorers)
				if (f._launchParams.Equals(launchParams))
					return f;
			return null;
		}

		private void SelectorForm_Activated(object sender, EventArgs e)
		{
			// Highlights are re-raised only when another explorer or a map could have drawn over
			// them.
			if (VisibleExplorers.Count > 1 || Maps.Map.Count > 0)
				MoveHighlightToTop();
		}

		/// <summary>
		/// Handles OnResizeBegin event and remembers the size.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnResizeBegin(EventArgs e)
		{
			OldSize = Size;
			base.OnResizeBegin(e);
		}

		/// <summary>
		/// Handles OnResize event and remembers the size.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			OldSize = Size;
		}

		private void SelectorForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			VisibleExplorers.Remove(this);
			// Passing null removes every highlight this form drew.
			HighlightRanges(null);
			SaveSettings(_firstVisible);
			if (Parent != null)
			{
				Parent.Activate();
				return;
			}
			else
			{
				WinAPI.SetForegroundWindow(new IntPtr(GL.ExcelApp.Hwnd));
				return;
			}
		}

		protected void HighlightRanges(HashSet<ColoredRange> coloredRanges)
		{
			if (Settings.HighlightCells)
			{
				if (coloredRanges == null)
					coloredRanges = new HashSet<ColoredRange>();
				// Only the difference from the current highlights is applied. Ranges in both sets
				// are left untouched.
				var toRemove = _highlightedRanges.Except(coloredRanges).ToHashSet();
				var toAdd = coloredRanges.Except(_highlightedRanges).ToHashSet();
				var la = new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm("Highlighting cells on sheet...", null), 2000);
				la.Run<object>(
					(stop, cancel, progress) =>
					{
						foreach (var r in toRemove)
							Highlighter.RemoveHighlight(this, r.FastRange);
						foreach (var r in toAdd)
							Highlighter.Highlight(this, r.FastRange, r.Color, stop);
						return null;
					});
				_highlightedRanges = coloredRanges;
			}
			else
			{
				// With highlighting switched off, any leftover highlights are removed and none are
				// drawn.
				foreach (var r in _highlightedRanges)
					Highlighter.RemoveHighlight(this, r.FastRange);
				_highlightedRanges = new HashSet<ColoredRange>();
			}
		}

		private void MoveHighlightToTop()
		{
			// If the setting was switched off while highlights remain, HighlightRanges takes its
			// removal branch instead.
			if (!Settings.HighlightCells && _highlightedRanges.Count > 0)
			{
				HighlightRanges(_highlightedRanges);
				return;
			}
			foreach (var r in _highlightedRanges)
				Highlighter.MoveToTop(this, r.FastRange);
		}

		private HashSet<ColoredRange> _highlightedRanges = new HashSet<ColoredRange>();
		protected Manager Manager { get; private set; }
		protected SelectorForm Parent { get; private set; }
		protected Size OldSize { get; set; }
		private LaunchParams _launchParams;
		bool _firstVisible;
		bool _rootExpanded = false;

		// If exactly one node is selected and it's our root node, expand it; if it's already expanded, resume initial state,
		// in which it shows one level of subnodes.
		protected bool ExpandTree(TreeViewAdv treeView, object root, object collapse = null)
		{
			if (treeView.SelectedNodes.Count != 1 || treeView.SelectedNode.Tag != root)
				return false;
			// Each call alternates between fully expanding the root, optionally keeping the
			// collapse node folded, and collapsing back to one level. A true result means the call
			// was handled as a root toggle.
			if (!_rootExpanded)
			{
				treeView.SelectedNode.ExpandAll();
				if (collapse != null)
				{
					var node = treeView.FindNodeByTag(collapse);
					node?.Collapse();
				}
				_rootExpanded = true;
			}
			else if (treeView.SelectedNode.IsExpanded)
			{
				treeView.SelectedNode.CollapseAll();
				treeView.SelectedNode.Expand();
				_rootExpanded = false;
			}
			return true;
		}

		protected virtual void ReadSettings()
		{
		}

		protected virtual void SaveSettings(bool saveLocation)
		{
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Name = "SelectorForm";
			this.Activated += new System.EventHandler(this.SelectorForm_Activated);
			this.ResumeLayout(false);
		}
	}
}
