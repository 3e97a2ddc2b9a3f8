/*
 * PatternCell and TilePattern describe the repeating block used by the custom scheme. Offsets and
 * the block's Width and Height are counted in padded tile heights, and Rotated swaps a cell's tile
 * length and width. Clone copies the cells one by one. Material pairs a name, matched without
 * case, with the colour value copied into TilePiece.ColorArgb.
 */
using System.Collections.Generic;

namespace App.PaverLayout
{
    public sealed class PatternCell
    {
        public int OffsetX;
        public int OffsetY;
        public bool Rotated;
    }
    public sealed class TilePattern
    {
        public int Width = 4;
        public int Height = 4;
        public List<PatternCell> Cells = [];
        public TilePattern Clone()
        {
            TilePattern copy = new()
            {
                Width = this.Width,
                Height = this.Height
            };
            foreach(PatternCell cell in this.Cells)
            {
                copy.Cells.Add(new PatternCell
                {
                    OffsetX = cell.OffsetX,
                    OffsetY = cell.OffsetY,
                    Rotated = cell.Rotated
                });
            }
            return copy;
        }
    }
    public sealed class Material
    {
        public string Name;
        public int Color;
    }
}
