/*
 * One grid cell of a cartogram: its number, column and row position, fill and cut volumes and
 * areas, centroid, label placement, polygon shape, the polygon pieces split into fill and cut
 * parts, and zero-line polylines. The three lists start out empty rather than null.
 */
using System.Collections.Generic;

namespace Cartogram2
{
    internal sealed class GridCell
    {
        public int CellNumber;

        public int ColumnIndex;

        public int RowIndex;

        public double FillVolume;

        public double CutVolume;

        public double FillArea;

        public double CutArea;

        public double CentroidX;

        public double CentroidY;

        public Offset2D LabelOffset;

        public bool IsLabelHidden;

        public global::Cartogram.PolygonWithHoles Shape;

        public List<global::Cartogram.PolygonWithHoles> FillParts = new List<global::Cartogram.PolygonWithHoles>();

        public List<global::Cartogram.PolygonWithHoles> CutParts = new List<global::Cartogram.PolygonWithHoles>();

        public List<global::Cartogram.Point2D[]> ZeroLines = new List<global::Cartogram.Point2D[]>();
    }
}
