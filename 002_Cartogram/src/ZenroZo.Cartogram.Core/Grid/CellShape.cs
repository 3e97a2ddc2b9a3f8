using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Grid
{
    /// <summary>Grid cell already clipped to the corridor. Column and Row are the grid indices.</summary>
    internal sealed class CellShape
    {
        public readonly Polygon2 Poly;
        public readonly int Column;
        public readonly int Row;

        /// <summary>
        /// Column and Row stay the grid indices even after merging, because a merged cell takes its
        /// host's indices.
        /// </summary>
        public CellShape(Polygon2 poly, int column, int row)
        {
            Poly = poly;
            Column = column;
            Row = row;
        }
    }
}
