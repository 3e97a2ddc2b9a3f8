using System.Collections.Generic;

namespace Cartogram
{
    /// <summary>Measured values and geometry of one grid cell.</summary>
    internal sealed class CellMetrics
    {
        public double Area;
        public double Overlap;
        public double Length;
        public double Cost;

        public double NetArea
        {
            get { return Area - Overlap; }
        }

        public readonly List<Point2D[]> Rings = new List<Point2D[]>();
        public readonly List<PolygonWithHoles> Inside = new List<PolygonWithHoles>();
        public readonly List<PolygonWithHoles> Outside = new List<PolygonWithHoles>();
    }
}
