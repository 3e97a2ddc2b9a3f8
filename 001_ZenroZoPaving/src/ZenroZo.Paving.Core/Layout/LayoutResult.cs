/*
 * Output of a layout build: TilePiece is one whole or clipped tile, with its polygon in world
 * coordinates, the lattice row and column used to pick its material, and its measured area and
 * sliver flag. LayoutResult gathers these pieces together with any warnings raised during the
 * build.
 */
using System.Collections.Generic;

namespace App.PaverLayout
{
    public sealed class TilePiece
    {
        public string Id;
        public Vector2[] Polygon;
        public bool IsClipped;
        public int Row;
        public int Column;
        public string MaterialName;
        public int ColorArgb;
        public double Area;
        public bool IsSliver;
    }
    public sealed class LayoutResult
    {
        public double TotalArea;
        public List<TilePiece> Pieces = [];
        public List<Vector2[]> Outlines = [];
        public List<string> Warnings = [];
    }
}
