/*
 * Mutable per-cell results, filled in by the cartogram builders and copied into output cells by
 * TilingEngine. NetVolume is positive when fill exceeds cut. The list fields are fixed references,
 * but callers add their contents.
 */
using System.Collections.Generic;

namespace Cartogram
{
    /// <summary>Measured values and geometry of one grid cell.</summary>
    internal sealed class CellMetrics
    {
        public double FillVolume;
        public double CutVolume;
        public double FillArea;
        public double CutArea;

        public double NetVolume
        {
            get { return FillVolume - CutVolume; }
        }

        public readonly List<Point2D[]> ZeroLines = new List<Point2D[]>();
        public readonly List<PolygonWithHoles> FillParts = new List<PolygonWithHoles>();
        public readonly List<PolygonWithHoles> CutParts = new List<PolygonWithHoles>();
    }
}
