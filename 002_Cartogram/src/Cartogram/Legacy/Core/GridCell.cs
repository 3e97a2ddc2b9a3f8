using System.Collections.Generic;

namespace Cartogram2
{
    internal sealed class GridCell
    {
        public int Column;

        public int Row;

        public int Band;

        public double Population;

        public double Area;

        public double Value;

        public double Offset;

        public double Size;

        public double Ratio;

        public Offset2D Position;

        public bool IsEdge;

        public global::Cartogram.PolygonWithHoles Feature;

        public List<global::Cartogram.PolygonWithHoles> Neighbors = new List<global::Cartogram.PolygonWithHoles>();

        public List<global::Cartogram.PolygonWithHoles> Edges = new List<global::Cartogram.PolygonWithHoles>();

        public List<global::Cartogram.Point2D[]> Rings = new List<global::Cartogram.Point2D[]>();
    }
}
