/*
 * Keeps a static map from FastRange pieces to ColorLayers objects, each built from a piece's
 * original color, onto which owner-tagged ColorLayer entries are added and applied. Highlight
 * first splits the new range, and any stored range it overlaps, until each new piece either equals
 * a stored key or overlaps none. It then adds the layer to existing keys or creates entries by
 * reading the sheet's underlying colors. MoveToTop, ChangeColor and RemoveHighlight forward the
 * owner and range to every overlapping key's layers together with that key's ExcelRange. The two
 * removal methods drop keys whose layers become empty.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace MiteFen
{
    static class Highlighter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lookups such as ContainsKey rely on FastRange's equality through the dictionary's
        /// default comparer, since split pieces are new objects that must match stored keys.
        /// </summary>
        private static Dictionary<FastRange, ColorLayers> _store = new Dictionary<FastRange, ColorLayers>();

        public static void Highlight(object owner, FastRange range, Color color, CancellationToken ct)
        {
            var newColor = new ColorLayer(owner, range, new ExcelColor(color));

            // Starts as the whole range. EnsureNonIntersection replaces entries with their split
            // pieces in place.
            List<FastRange> newRanges = new List<FastRange>() { range };

            EnsureNonIntersection(newRanges, ct);

            foreach (var rng in newRanges)
            {
                AddNonIntersectingRange(rng, newColor, ct);
            }
        }

        public static void MoveToTop(object owner, FastRange range)
        {
            foreach (var kvp in _store)
            {
                if (range.IntersectsWith(kvp.Key))
                {
                    kvp.Value.MoveToTop(owner, range, kvp.Key.ExcelRange);
                }
            }
        }

        public static void ChangeColor(object owner, FastRange range, ExcelColor newColor)
        {
            foreach (var kvp in _store)
            {
                if (range.IntersectsWith(kvp.Key))
                {
                    kvp.Value.ChangeColor(owner, range, kvp.Key.ExcelRange, newColor);
                }
            }
        }

        public static void RemoveHighlight(object owner, FastRange range)
        {
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws InvalidOperationException.
            List<FastRange> removeTheseKeys = new List<FastRange>();
            foreach (var kvp in _store)
            {
                if (range.IntersectsWith(kvp.Key))
                {
                    kvp.Value.Remove(owner, range, kvp.Key.ExcelRange);
                    if (kvp.Value.IsEmpty)
                    {
                        removeTheseKeys.Add(kvp.Key);
                    }
                }
            }

            foreach (var key in removeTheseKeys)
            {
                _store.Remove(key);
            }
        }

        public static void RemoveInvalidOwner(object owner)
        {
            List<FastRange> removeTheseKeys = new List<FastRange>();
            foreach (var kvp in _store)
            {
                kvp.Value.RemoveOwner(owner);

                if (kvp.Value.IsEmpty)
                {
                    removeTheseKeys.Add(kvp.Key);
                }
            }

            foreach (var key in removeTheseKeys)
            {
                _store.Remove(key);
            }
        }

        private static void EnsureNonIntersection(List<FastRange> newRanges, CancellationToken ct)
        {
            // Repeats full passes until one pass splits nothing, since each split can produce
            // pieces that overlap yet another stored key.
            bool allDone;
            do
            {
                allDone = true;
                // iterate backwards, so we can remove + add items
                for (int i = newRanges.Count - 1; i >= 0; i--)
                {
                    // there's no point in examining when it's very much the same range
                    if (!_store.ContainsKey(newRanges[i]))
                    {
                        var firstIntersector = _store.Keys.FirstOrDefault(fr => fr.IntersectsWith(newRanges[i]));

                        // there might be multiple ranges intersecting with a new range
                        // we can't split multiple ranges at once, so we take the first & split that
                        // then the whole while loop repeats

                        if (firstIntersector != null)
                        {
                            // The piece is replaced by its split parts plus the intersection part.
                            // When the stored range was split, that intersection is now itself a
                            // key, so the ContainsKey check skips it on later passes.
                            SplitExistingRange(firstIntersector, newRanges[i], out List<FastRange> newRangeSplit);
                            newRanges.RemoveAt(i);
                            newRanges.AddRange(newRangeSplit);

                            allDone = false;

                            // Cancelling here leaves in _store any stored ranges already split,
                            // still holding their layers.
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }

            } while (!allDone);
        }

        private static void SplitExistingRange(FastRange existingRange, FastRange newRange, out List<FastRange> newRangeSplit)
        {
            FastRange.SplitIntersections(existingRange, newRange, out List<FastRange> existingRangeSplit, out newRangeSplit, out FastRange lastIntersectionPart);

            // A stored range is replaced only if parts of it lie outside the intersection. Those
            // outer parts get clones of its layers, and the intersection keeps the original
            // object.
            if (existingRangeSplit.Count > 0)
            {
                // the new range's color applies to all splits, so don't split that
                var oldValue = _store[existingRange];
                _store.Remove(existingRange);

                foreach (var splitRange in existingRangeSplit)
                    _store.Add(splitRange, oldValue.Clone());
                _store.Add(lastIntersectionPart, oldValue);
            }

            // The intersection part is added to the new pieces whether or not the stored range was
            // split.
            newRangeSplit.Add(lastIntersectionPart);
        }

        private static void AddNonIntersectingRange(FastRange range, ColorLayer newColor, CancellationToken ct)
        {
            // A piece that equals a stored key only gets the new layer added onto the existing
            // layers.
            if (_store.ContainsKey(range))
            {
                _store[range].AddAndApply(newColor, range.ExcelRange);
                return;
            }

            // A piece without an ExcelRange is skipped without storing anything.
            if (range.ExcelRange == null)
                return;

            // we apply the new color to all parts of this range, but don't apply it to itself, combine all old ranges
            // to create new highlight range + set the newColor to it
            // + create a new highlight range for the remaining of range (that wasn't intersecting) + set the old/underlying color to it

            List<PlacedExcelColor> toBeApplied = new List<PlacedExcelColor>()
            {
                new PlacedExcelColor() { Range=range }
            };

            // Works through a list of pieces. index advances only once the current piece's
            // original color reads as valid; otherwise the slot is narrowed and retried, with any
            // remainder appended for later.
            int index = 0;
            do
            {
                var current = toBeApplied[index];
                // no color given => get it
                if (current.Color == null || !current.Color.IsValid)
                {
                    current.Color = new ExcelColor(current.Range.ExcelRange);

                    if (current.Color.IsValid)
                    {
                        index++;
                    }
                    else
                    {

                        // case PE-343
                        var rng = current.Range;
                        // A piece reaching the worksheet's far edges is first cut to its part
                        // inside UsedRange, with the parts outside queued as separate pieces,
                        // before any halving.
                        if (rng.TouchesFarEdgesOfWorksheet())
                        {
                            FastRange usedRng = new FastRange(rng.Worksheet.UsedRange);

                            if (rng.IntersectsWith(usedRng))
                            {
                                FastRange.SplitIntersections(rng, usedRng, out List<FastRange> usedRngSplit, out List<FastRange> usedStuff, out FastRange intersectingPart);
                                // if the original one wasn't equal to the intersecting part
                                if (!rng.Equals(intersectingPart))
                                {
                                    toBeApplied[index].Range = intersectingPart;
                                    toBeApplied.AddRange(usedRngSplit.Select(rf => new PlacedExcelColor() { Range = rf }));
                                    // Jumps to the loop condition with index unchanged, so the
                                    // same slot is read again with the narrower range, skipping
                                    // the cancellation check this time.
                                    continue;
                                }
                            }
                        }

                        // e.g. columns A:B => after 18k rows, it's not usable anymore
                        if (rng.Area > 1000000)
                            return;

                        rng.SplitInTwo(out FastRange splitFront, out FastRange splitLast);

                        // If halving yields no pair, the whole range is abandoned with a warning
                        // and nothing is stored.
                        if (splitFront == null || splitLast == null)
                        {
                            log.Warn("Failed to identify original colour of a range - skipped highlighting it");
                            return;
                        }

                        // The front half takes the current slot, so it is read next, and the back
                        // half is queued at the end.
                        toBeApplied[index].Range = splitFront;
                        toBeApplied.Add(new PlacedExcelColor() { Range = splitLast });
                    }

                    ct.ThrowIfCancellationRequested();
                }

            } while (index < toBeApplied.Count);

            // Reached only when every piece has a valid color. Each piece gets its own ColorLayers
            // seeded with its original color before the new layer is applied and stored.
            foreach (var placedExcelColor in toBeApplied)
            {
                ColorLayers colorLayer = new ColorLayers(placedExcelColor.Color);
                colorLayer.AddAndApply(newColor, placedExcelColor.Range.ExcelRange);
                _store.Add(placedExcelColor.Range, colorLayer);
            }
        }
    }

    class LongActionInfo : ILongActionInfo
    {
        public string Message { get; set; }
        public long Maximum { get; set; }
        public long Value { get; set; }

        public ILongActionInfo Copy()
        {
            // A shallow copy. The three properties are a string and two longs, so the copy and the
            // original share nothing mutable.
            return this.MemberwiseClone() as ILongActionInfo;
        }
    }
}
