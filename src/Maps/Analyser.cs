/*
 * Splits a worksheet range into rectangles whose cells all share one CellType, judging each cell
 * by its formula text and the text of its left and upper neighbours as read through a BlockReader.
 * Analyse first gathers horizontal runs of equal type row by row. It then walks those runs
 * bottom-up, stacking each run onto an identical run directly above it. It returns the surviving
 * rectangles in row-major order of their top-left corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MiteFen.Maps
{
    /// <summary>
    /// Analyses a range of cells to find consecutive regions that
    /// all have the same cell type.
    /// </summary>
    internal static class Analyser
    {
        /// <summary>
        /// A run of cells of one type; Rectangle is a field, not a property, so Width and Height
        /// can be grown in place through the reference held in blocks.
        /// </summary>
        class Block
        {
            public Rectangle Rectangle;
            public CellType Type;
            public Block(Rectangle rectangle, CellType type)
            {
                Rectangle = rectangle;
                Type = type;
            }			
        }

        public static List<MappedRange> Analyse(
            FastRange range, 
            ILongActionInfo info,
            CancellationToken ct,
            IProgress<ILongActionInfo> progress)
        {
            var reader = new BlockReader(range);
            var blocks = new List<Block>();
            var blockIndex = new Dictionary<Point, int>();

            // Phase one: the first cell of each row opens a run, and each later cell either widens
            // it or closes it, recording the run's top-left corner in blockIndex with its position
            // in blocks.
            for (int r = range.Rectangle.Top; r < range.Rectangle.Bottom; r++)
            {
                var cell = new Point(range.Rectangle.Left, r);
                var block = new Block(new Rectangle(cell, new Size(1, 1)), GetCellType(cell, reader));
                for (int c = range.Rectangle.Left + 1; c < range.Rectangle.Right; c++)
                {
                    cell = new Point(c, r);
                    var type = GetCellType(cell, reader);
                    if (type == block.Type)
                    {
                        ++block.Rectangle.Width;
                    }
                    else
                    {
                        blockIndex.Add(block.Rectangle.Location, blocks.Count);
                        blocks.Add(block);
                        block = new Block(new Rectangle(cell, new Size(1, 1)), type);
                    }

                    // info.Value counts every cell, so counts 0, 4096, 8192 and so on trigger a
                    // cancellation check and a progress report.
                    if (info.Value++ % 4096 == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        progress.Report(info);
                    }
                }
                // The last run of each row is only closed here, after the column loop.
                blockIndex.Add(block.Rectangle.Location, blocks.Count);
                blocks.Add(block);

                if (info.Value++ % 4096 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    progress.Report(info);
                }
            }

            progress.Report(info);

            // Walking backwards merges lower rows first, so heights accumulate: for matching runs
            // in rows 5, 6 and 7, row 6 first gets height 2 and row 5 then gets height 3. A merged
            // block stays in blocks but leaves blockIndex, which is how survivors are told apart.
            for (int i = blocks.Count - 1; i >= 0; --i)
            {
                var block = blocks[i];
                var above = new Point(block.Rectangle.X, block.Rectangle.Y - 1);
                if (blockIndex.ContainsKey(above))
                {
                    var aboveBlock = blocks[blockIndex[above]];
                    if (aboveBlock.Type == block.Type && aboveBlock.Rectangle.Width == block.Rectangle.Width)
                    {
                        aboveBlock.Rectangle.Height = block.Rectangle.Height + 1;
                        blockIndex.Remove(block.Rectangle.Location);
                    }
                }
                ct.ThrowIfCancellationRequested();
            }

            List<MappedRange> mappedRanges = new List<MappedRange>(blocks.Count);
            // Both branches yield survivors in ascending list order; when few survive among very
            // many blocks, sorting the remaining indices costs less than probing the index once
            // per block.
            if (blockIndex.Count < 100000 && blocks.Count > 1000000)
            {
                var pos = blockIndex.Values.ToList();
                pos.Sort();
                foreach (var i in pos)
                {
                    mappedRanges.Add(new MappedRange(new FastRange(blocks[i].Rectangle, range), blocks[i].Type));
                }
            }
            else
            {
                for (int i = 0; i < blocks.Count; ++i)
                {
                    if (blockIndex.ContainsKey(blocks[i].Rectangle.Location))
                    {
                        mappedRanges.Add(new MappedRange(new FastRange(blocks[i].Rectangle, range), blocks[i].Type));
                    }
                }
            }
            return mappedRanges;
        }

        /// <summary>
        /// Get the cell type for a single cell in a worksheet.
        /// </summary>
        /// <param name="cell">Position of the cell, column in X and row in Y.</param>
        /// <param name="reader">Reader supplying the formulas of the range.</param>
        private static CellType GetCellType(Point cell, BlockReader reader)
        {
            // A cell outside the reader's area comes back as null and counts as Empty.
            string formula = reader.Formula(cell);

            if (string.IsNullOrEmpty(formula))
            {
                return CellType.Empty;
            }
            else if (formula[0] != '=')
            {
                // A constant that parses as an invariant-culture number, or that
                // Helpers.CVErrFromString maps to an error value, is a Number; any other constant
                // is Text.
                Double dummy;
                if (Double.TryParse(formula, NumberStyles.Float, CultureInfo.InvariantCulture, out dummy) || Helpers.CVErrFromString(formula) != CVErr.None)
                {
                    return CellType.Number;
                }
                else
                {
                    return CellType.Text;
                }
            }
            else
            {
                // Text is in R1C1 form, where a formula filled across or down keeps identical
                // text, so an ordinal match with a neighbour marks a copy; a neighbour outside the
                // reader's area is null and never matches.
                string up = reader.Formula(new Point(cell.X, cell.Y - 1));
                string left = reader.Formula(new Point(cell.X - 1, cell.Y));

                if (String.CompareOrdinal(formula, left) == 0 && String.CompareOrdinal(formula, up) == 0)
                {
                    return CellType.FormulaCopiedDownAndAcross;
                }
                else if (String.CompareOrdinal(formula, left) == 0)
                {
                    return CellType.FormulaCopiedAcross;
                }
                else if (String.CompareOrdinal(formula, up) == 0)
                {
                    return CellType.FormulaCopiedDown;
                }
                else
                {
                    return CellType.UniqueFormula;
                }
            }
        }


    }

}
