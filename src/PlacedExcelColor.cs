/*
 * Pairs a range with the color recorded for it.
 */
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen {
	class PlacedExcelColor {
		public FastRange Range;
		public ExcelColor Color;
	}
}
