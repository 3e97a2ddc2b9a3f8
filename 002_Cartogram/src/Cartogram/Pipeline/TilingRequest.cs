/*
 * Mutable set of inputs for TilingEngine.RunTiling. Both surfaces are required, while reference
 * regions, exclusions and cut lines may be left null. Precision −1 disables rounding, and
 * MinFillRatio goes to cell merging.
 */
using System.Collections.Generic;
using Cartogram2;
using Resources;

namespace Cartogram
{
    /// <summary>Inputs for a tiling run.</summary>
    internal sealed class TilingRequest
    {
        public TriangleGrid FirstShape;
        public TriangleGrid SecondShape;
        public GridFrame Grid;
        public IList<PolygonWithHoles> ReferenceRegions;
        public IList<PolygonWithHoles> SubtractRegions;
        public IList<Point2D[]> CutLines;
        public Channel Mode;
        public int Precision = -1;
        public double MinFillRatio = 0.25;
        /// <summary>
        /// Title becomes the result's Name and Notes its SoilName; both defaults come from the
        /// string table.
        /// </summary>
        public string Title = StringTable.GetString48();
        public string Notes = StringTable.GetString7();
    }
}
