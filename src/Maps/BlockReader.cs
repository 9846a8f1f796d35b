/*
 * Reads R1C1 formula text of worksheet cells in rectangular chunks and caches at most two of them,
 * so reads near one another reuse one bulk read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MiteFen.Maps
{
    internal class BlockReader
    {
        const int MaxBlocks = 2;

        private FastRange _range;
        List<Block> _blocks = new List<Block>();

        public BlockReader(FastRange range)
        {
            // Widen one column left and one row up, unless already at column or row 1, so
            // neighbours of the first column and row can be read.
            Rectangle r = range.Rectangle;
            if (r.X > 1)
            {
                r.X--;
                r.Width++;
            }
            if (r.Y > 1)
            {
                r.Y--;
                r.Height++;
            }
            _range = new FastRange(r, range);
        }

        public string Formula(Point cell)
        {
            // only cells inside the range are read
            if (_range.Rectangle.Contains(cell) == false)
            {
                return null;
            }
            foreach (var block in _blocks)
            {
                if (block.Rectangle.Contains(cell))
                {
                    return block.Formula(cell);
                }
            }
            // When both slots are full, the chunk added earliest is dropped; a hit does not
            // reorder the list.
            if (_blocks.Count == MaxBlocks)
            {
                _blocks.RemoveAt(_blocks.Count - 1);
            }
            _blocks.Insert(0, new Block(cell, _range));
            return _blocks[0].Formula(cell);
        }

        private class Block
        {
            // Maximum number of cells read in one block.
            const int MaxSize = 65536;

            public Rectangle Rectangle { get; private set; }
            Array _formulas;

            public Block(Point cell, FastRange range)
            {
                // A chunk starts at the requested cell and reaches the right edge, capped at
                // MaxSize cells: with 200 columns left, height is 65536/200 = 327 rows, then
                // trimmed to the bottom edge.
                int width = Math.Min(range.Rectangle.Right - cell.X, MaxSize);
                int height = MaxSize / width;

                if (cell.Y + height > range.Rectangle.Bottom)
                {
                    height = range.Rectangle.Bottom - cell.Y;
                }

                Rectangle = new Rectangle(cell.X, cell.Y, width, height);
                // A single-cell FormulaR1C1 is a scalar, not an array, so a 1-based 1x1 array
                // keeps Formula's indexing the same.
                if (height == 1 && width == 1)
                {
                    _formulas = Array.CreateInstance(typeof(string), new int[2] { 1, 1 }, new int[2] { 1, 1 });
                    _formulas.SetValue((string)range.Worksheet.Cells[cell.Y, cell.X].FormulaR1C1, 1, 1);
                }
                else
                {
                    _formulas = range.Worksheet.Cells[cell.Y, cell.X].Resize(height, width).FormulaR1C1;
                }
            }

            public string Formula(Point cell)
            {
                return (string)_formulas.GetValue(cell.Y - Rectangle.Y + 1, cell.X - Rectangle.X + 1);
            }
        }
    }

}
