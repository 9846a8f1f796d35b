/*
 * Keeps a capped list of Excel ranges, skipping any range whose external A1 address matches the
 * newest entry. GoBack steps backward by selecting earlier entries, and _lastIndex remembers where
 * the last GoBack landed so that repeated calls keep walking back.
 */
using System;
using System.Collections.Generic;

namespace MiteFen {
  class History {
    Manager _manager;
    List<Microsoft.Office.Interop.Excel.Range> _ranges = new List<Microsoft.Office.Interop.Excel.Range>(51);
    int _lastIndex = -1;

    public History(Manager manager) {
      _manager = manager;
    }

    public void AddRange(Microsoft.Office.Interop.Excel.Range range) {
      if (range != null) {
        bool equals = false;
        if (_ranges.Count > 0) {
          // If reading an address fails, the ranges count as different, so the new range is still
          // recorded.
          try {
            equals = range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, Type.Missing] == _ranges[_ranges.Count - 1].Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, Type.Missing];
          } catch { }
        }
        if (!equals) {
          _ranges.Add(range);
          if (_ranges.Count > Settings.HistoryLength) {
            _ranges.RemoveAt(0);
          }
        }
      }
    }

    public void GoBack() {
      int i = _ranges.Count - 1;
      if (_lastIndex >= 0) {
        try {
          var selection = GL.ExcelApp.Selection as Microsoft.Office.Interop.Excel.Range;
          if (selection != null && selection.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, Type.Missing] == _ranges[_lastIndex].Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, Type.Missing]) {
            i = _lastIndex;
          }
        } catch {
        }
      }

      // Entries that fail to select are skipped. If none succeed, _lastIndex ends at -1 and the
      // next call starts again from the newest entry.
      while (--i >= 0) {
        if (Helpers.SelectRange(_ranges[i], false)) {
          break;
        }
      }
      _lastIndex = i;
    }
  }
}
