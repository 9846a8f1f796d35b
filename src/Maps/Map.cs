/*
 * Toggles a colour-coded map of formulae on the worksheets that hold the current selection. Toggle
 * compares the stored maps with the used ranges of those sheets. If any stored map intersects
 * them, Hide removes it; otherwise Show analyses each used range, highlights the coloured ranges
 * and keeps one Map per sheet in the static _store. While a map is shown, the interior colours of
 * the sheet's conditional formats are saved and cleared, and they are put back when the map is
 * hidden or found invalid. ChangeColor recolours one CellType across every stored map.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MiteFen.Maps
{
	class Map
	{
		private const string Title = "Formula Map";

		public static int Count
		{
			get { return _store.Count; }
		}

		private Excel.Range ExcelRange;
		private FastRange FastRange;
		private List<MappedRange> MappedRanges = new List<MappedRange>();
		private List<StoredFormat> ConditionalFormats = new List<StoredFormat>();

		private static void Show(FastRangeStore areas)
		{
			new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm(null, Title), 3000).
				Run<object>((stop, cancel, progress) =>
				{
					var actionInfo = new LongActionInfo();
					actionInfo.Message = "Analysing formulae...";
					progress.Report(actionInfo);

					// The first progress scale is the total cell area, so sheets of 100 and 50
					// cells give a maximum of 150.
					actionInfo.Maximum = areas.Ranges.Sum(fr => fr.Area);

					var allMaps = new List<List<MappedRange>>();
					var count = 0;

					foreach (var area in areas.Ranges)
					{
						progress.Report(actionInfo);

						var maps = Analyser.Analyse(area, actionInfo, stop, progress);

						count += maps.Count;
						allMaps.Add(maps);
					}

					actionInfo.Message = "Applying colours...";

					// The progress scale switches from cells to mapped ranges for the colouring
					// pass.
					actionInfo.Maximum = count;
					actionInfo.Value = 0;
					progress.Report(actionInfo);

					List<MappedRange> sheetMaps = null;
					var mapArea = Rectangle.Empty;
					Map map = null;

					using (new ExcelState())
					{
						try
						{
							for (var i = 0; i < allMaps.Count; i++)
							{
								sheetMaps = allMaps[i];
								mapArea = Rectangle.Empty;

								map = new Map();
								
								foreach (var mr in sheetMaps)
								{
									// Ranges with an empty colour still advance progress, but they
									// are neither highlighted nor kept in the map.
									if (!mr.Color.IsEmpty)
									{
										Highlighter.Highlight(map, mr.FastRange, mr.Color, stop);

										// mapArea becomes the bounding rectangle of all
										// highlighted ranges: (x1,y1,w2,h2) joined with
										// (x5,y5,w1,h1) gives (x1,y1,w5,h5).
										if (mapArea.IsEmpty)
											mapArea = mr.FastRange.Rectangle;
										else mapArea = Rectangle.Union(mapArea, mr.FastRange.Rectangle);

										map.MappedRanges.Add(mr);

										stop.ThrowIfCancellationRequested();
									}

									// Value is incremented after the test, so progress is reported
									// at the 1st, 11th, 21st range and so on.
									if (actionInfo.Value++ % 10 == 0)
										progress.Report(actionInfo);
								}

								// Only a sheet with at least one highlighted range gets a Map in
								// the store.
								if (!mapArea.IsEmpty)
								{
									map.ExcelRange = new FastRange(mapArea, sheetMaps[0].FastRange).ExcelRange;

									_store.Add(map);
									map.StoreConditionalFormats();
								}

							}
						}
						catch (Exception e)
						{
							// A sheet that failed partway is still stored, so a later Toggle can
							// remove its highlights. Its conditional formats are saved only on
							// cancellation, and the exception is then rethrown.
							if (!mapArea.IsEmpty && sheetMaps != null && map != null && sheetMaps.Count > 0)
							{
								map.ExcelRange = new FastRange(mapArea, sheetMaps[0].FastRange).ExcelRange;
								_store.Add(map);

								if (e is OperationCanceledException)
									map.StoreConditionalFormats();
							}

							throw;
						}
					}

					return null;
				});
		}

		private void StoreConditionalFormats()
		{
			// This walks every format condition on the whole worksheet, not only those inside the
			// map's range.
			foreach (dynamic item in ExcelRange.Worksheet.Cells.FormatConditions)
			{
				var format = new StoredFormat(item);

				if (format.Stored)
					ConditionalFormats.Add(format);
			}
		}

		private void RestoreConditionalFormats()
		{
			foreach (var format in ConditionalFormats)
				format.Dispose();
		}

		private class StoredFormat : IDisposable
		{
			private dynamic _formatCondition;
			private int _colorIndex;
			private double _color;
			public bool Stored { get; private set; }

			/// <summary>
			/// Only conditions whose ColorIndex is an int are saved and cleared. Any exception
			/// leaves Stored false, so Dispose will skip that condition.
			/// </summary>
			public StoredFormat(dynamic formatCondition)
			{
				try
				{
					Excel.Interior interior = formatCondition.Interior;

					_formatCondition = formatCondition;

					if (interior.ColorIndex is int)
					{
						_colorIndex = (int)interior.ColorIndex;
						_color = interior.Color;

						interior.ColorIndex = DBNull.Value;
						Stored = true;
					}
				}
				catch { }
			}

			/// <summary>
			/// Stored is reset at the end, so a second Dispose does nothing. Errors while restoring
			/// are ignored.
			/// </summary>
			public void Dispose()
			{
				if (_formatCondition == null || !Stored)
					return;

				try
				{
					Excel.Interior interior = _formatCondition.Interior;

					interior.ColorIndex = _colorIndex;
					interior.Color = _color;
				}
				catch (Exception) { }

				Stored = false;
			}
		}

		private static void Hide(IEnumerable<Map> maps)
		{
			new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm("Restoring original colours...", Title), 3000).
				Run<object>((stop, cancel, progress) =>
				{
					var actionInfo = new LongActionInfo { Maximum = maps.Sum(m => m.MappedRanges.Count), Value = 0 };

					using (new ExcelState())
					{
						foreach (var map in maps)
						{
							map.RestoreConditionalFormats();

							// The loop walks backwards so that RemoveAt never shifts a range that
							// has not been visited yet. If the loop is cancelled, the map stays
							// stored with its remaining ranges.
							for (var i = map.MappedRanges.Count - 1; i >= 0; i--)
							{
								Highlighter.RemoveHighlight(map, map.MappedRanges[i].FastRange);
								map.MappedRanges.RemoveAt(i);

								stop.ThrowIfCancellationRequested();

								if (actionInfo.Value++ % 10 == 0)
									progress.Report(actionInfo);
							}

							progress.Report(actionInfo);
							_store.Remove(map);
						}
					}

					return null;
				});
		}

		/// <summary>
		/// Holds the maps currently shown; Count reports its size.
		/// </summary>
		private static HashSet<Map> _store = new HashSet<Map>();

		public static void Toggle(Manager manager)
		{
			var selectionStore = FastRangeStore.SelectionAcrossSheets();
			var areas = new FastRangeStore();

			foreach (var selectionRange in selectionStore.Ranges)
			{
				// we need the complete sheet: there may be formulae that are out of the selection range
				var selectionRangeUsedRange = new FastRange(selectionRange.Worksheet.UsedRange);

				areas.Add(selectionRangeUsedRange);
			}

			// Remove maps whose range is no longer valid because they cannot be intersected
			{
				// Rebuilding FastRange from ExcelRange refreshes every map for the intersection
				// test below, and a map that throws here is dropped.
				var invalidMaps = new List<Map>();

				foreach (var map in _store)
					try
					{
						map.FastRange = new FastRange(map.ExcelRange);
					}
					catch { invalidMaps.Add(map); }

				foreach (var map in invalidMaps)
				{
					map.RestoreConditionalFormats();
					Highlighter.RemoveInvalidOwner(map);
					_store.Remove(map);
				}
			}

			var maps = _store.Where(m => areas.IntersectsWith(m.FastRange)).ToList();

			// Only the intersecting maps are hidden. A new map is shown only when none intersect
			// and the licence check passes.
			if (maps.Count > 0)
				Hide(maps);
			else
			{
				if (!manager.LicenceOrNag())
					return;

				Show(areas);
			}
		}

		public static void ChangeColor(CellType type, Color newColor)
		{
			new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm("Re-applying colours...", Title), 3000).
				Run<object>((stop, cancel, progress) =>
				{
					var color = new ExcelColor(newColor);
					var actionInfo = new LongActionInfo { Maximum = _store.Sum(m => m.MappedRanges.Count) };

					// Every stored map is recoloured, whatever the current selection, and this
					// runs without an ExcelState block.
					foreach (var map in _store)
						foreach (var mappedRange in map.MappedRanges)
						{
							if (mappedRange.Type == type)
								Highlighter.ChangeColor(map, mappedRange.FastRange, color);

							stop.ThrowIfCancellationRequested();

							if (actionInfo.Value++ % 10 == 0)
								progress.Report(actionInfo);
						}

					return null;
				});
		}
	}
}
