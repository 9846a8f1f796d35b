/*
 * Temporarily makes the active workbook's non-visible worksheets visible and records each one's
 * previous visibility so that Dispose can put it back. The constructor does the unhiding, so the
 * object is meant to be held for the span of work that needs the sheets showing. A sheet whose
 * visibility cannot be changed sets HitProblems and is left out of the restore list.
 */
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace MiteFen.Dependents {
	class UnhideSheets : IDisposable {
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Each pair holds the sheet's original visibility with the sheet, and Dispose applies them
		/// in the order they were unhidden.
		/// </summary>
		readonly List<Tuple<XlSheetVisibility, Worksheet>> _unhidden = new List<Tuple<XlSheetVisibility, Worksheet>>();

		public bool HitProblems { get; private set; }

		public UnhideSheets(CancellationToken ct) {
			foreach (Worksheet ws in GL.ExcelApp.ActiveWorkbook.Worksheets) {
				// A cancel partway leaves no object to dispose, so the sheets unhidden so far are
				// hidden again before the throw.
				if (ct.IsCancellationRequested) {
					Dispose();
				}
				ct.ThrowIfCancellationRequested();
				var original = ws.Visible;
				if (original != XlSheetVisibility.xlSheetVisible) {
					try {
						ws.Visible = XlSheetVisibility.xlSheetVisible;
						_unhidden.Add(new Tuple<XlSheetVisibility, Worksheet>(original, ws));
					}
					catch {
						// A sheet that failed here is not recorded, so Dispose never touches it.
						HitProblems = true;
					}
				}
			}
		}

		public void Dispose() {
			foreach (var i in _unhidden) {
				try {
					// A failure is only logged, so the remaining sheets are still restored.
					i.Item2.Visible = i.Item1;
				} catch (Exception ex) {
					log.Error("Exception while rehiding sheets", ex);
				}
			}
		}
	}
}
