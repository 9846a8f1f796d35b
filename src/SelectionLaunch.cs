/*
 * Builds launch parameters from Excel's current selection and throws when there is none. For
 * precedents it decides whether the selection counts as a single cell.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen {
	class SelectionLaunch : LaunchParams {
		#region Properties

		public Excel.Range Selection { get; private set; }

		#endregion
		public SelectionLaunch(LaunchType launchType) {
			LaunchType = launchType;
			Selection = GL.ExcelApp.Selection;
			if (Selection == null) {
				throw new MessageException("No cells selected.");
			}
			if (launchType == LaunchType.Precedents) {
				Excel.Range activeCell = GL.ExcelApp.ActiveCell;
				Excel.Range activeCellArray = null;
				try {
					// The type check and empty catch leave activeCellArray null unless HasArray
					// reads as true.
					if (activeCell.HasArray.GetType() == typeof(bool) && activeCell.HasArray) {
						activeCellArray = activeCell.CurrentArray;
					}
				}
				catch {
				}
				// A single cell, or a selection that is exactly one merged area, counts as one
				// cell.
				SingleCellPrecendents = Selection.CountLarge == 1 ||
					Selection.Cells[1, 1].MergeArea.Address == Selection.Address;
				if (!SingleCellPrecendents && activeCellArray != null) {
					FastRange fr = new FastRange(activeCellArray);
					FastRangeStore frs = new FastRangeStore(Selection);
					// A selection lying wholly inside the active cell's array formula range also
					// counts as single.
					SingleCellPrecendents = frs.Ranges.All(sr => fr.Rectangle.Contains(sr.Rectangle));
				}
				if(SingleCellPrecendents && activeCellArray != null) {
					// The whole array then becomes the source instead of the selected part.
					Selection = activeCellArray;
				}
			}
			Sources = new FastRangeStore(Selection);
		}
	}
}
