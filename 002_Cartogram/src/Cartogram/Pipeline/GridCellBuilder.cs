/*
 * Turns world regions into clipped grid cells. Regions and exclusions are moved into the grid's
 * local frame, where cell squares are axis-aligned; the regions are merged, the exclusions
 * subtracted, and the result regrouped into shapes. Every cell square inside the bounding box is
 * intersected with that area, and each resulting piece is split by each cut line in turn. The
 * surviving parts are converted back to world coordinates and tagged with their row and column.
 * Parts with a net area below 1e-9 are dropped, both after intersection and after splitting.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cartogram
{
    /// <summary>Cuts the working area into grid cells, minus exclusions and split along cut lines.</summary>
    internal static class GridCellBuilder
    {
        /// <summary>
        /// Returns an empty list when there are no regions or nothing is left after subtraction.
        /// One cell square can produce several GridCells that share the same row and column.
        /// </summary>
        public static List<GridCell> BuildCells(
            GridFrame grid,
            IList<PolygonWithHoles> regions,
            IList<PolygonWithHoles> subtract,
            IList<Point2D[]> cutLines)
        {
            List<GridCell> cells = new List<GridCell>();
            if (regions == null || regions.Count == 0)
            {
                return cells;
            }

            List<PolygonWithHoles> localRegions = new List<PolygonWithHoles>(regions.Count);
            foreach (PolygonWithHoles region in regions)
            {
                localRegions.Add(grid.ToLocal(region));
            }

            // Overlapping regions are merged by the NonZero rule in the next boolean operation.
            PathsD area = PolygonConverter.ToRegion(localRegions);
            if (subtract != null && subtract.Count > 0)
            {
                List<PolygonWithHoles> localSubtract = new List<PolygonWithHoles>(subtract.Count);
                foreach (PolygonWithHoles region in subtract)
                {
                    localSubtract.Add(grid.ToLocal(region));
                }

                area = PolygonConverter.Difference(area, PolygonConverter.ToRegion(localSubtract));
            }

            List<PolygonWithHoles> shapes = PolygonConverter.SplitToPolygons(area);
            if (shapes.Count == 0)
            {
                return cells;
            }

            // The bounds come from outer rings only, since holes lie within them.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (PolygonWithHoles shape in shapes)
            {
                double shapeMinX, shapeMinY, shapeMaxX, shapeMaxY;
                PolygonMath.GetBounds(shape.Outer, out shapeMinX, out shapeMinY, out shapeMaxX, out shapeMaxY);
                if (shapeMinX < minX)
                {
                    minX = shapeMinX;
                }

                if (shapeMinY < minY)
                {
                    minY = shapeMinY;
                }

                if (shapeMaxX > maxX)
                {
                    maxX = shapeMaxX;
                }

                if (shapeMaxY > maxY)
                {
                    maxY = shapeMaxY;
                }
            }

            // Snaps the bounds outward to whole cells. Example: CellWidth 10, minX −3 and maxX 25
            // give columns −1 to 3; the loop visits −1, 0, 1 and 2, covering x from −10 to 30.
            int firstColumn = (int)Math.Floor(minX / grid.CellWidth);
            int lastColumn = (int)Math.Ceiling(maxX / grid.CellWidth);
            int firstRow = (int)Math.Floor(minY / grid.CellHeight);
            int lastRow = (int)Math.Ceiling(maxY / grid.CellHeight);

            List<Point2D[]> lines = new List<Point2D[]>();
            if (cutLines != null)
            {
                foreach (Point2D[] line in cutLines)
                {
                    if (line != null && line.Length >= 2)
                    {
                        // Cut lines are moved into the local frame so they match the local pieces
                        // they split.
                        lines.Add(grid.ToLocal(line));
                    }
                }
            }

            for (int row = firstRow; row < lastRow; row++)
            {
                for (int column = firstColumn; column < lastColumn; column++)
                {
                    // The cell square is built counterclockwise in local coordinates; its
                    // lower-left corner is (column·CellWidth, row·CellHeight).
                    double x = column * grid.CellWidth;
                    double y = row * grid.CellHeight;
                    PathsD square = new PathsD();
                    PathD ring = new PathD(4);
                    ring.Add(new PointD(x, y));
                    ring.Add(new PointD(x + grid.CellWidth, y));
                    ring.Add(new PointD(x + grid.CellWidth, y + grid.CellHeight));
                    ring.Add(new PointD(x, y + grid.CellHeight));
                    square.Add(ring);
                    // The intersection can leave several separate pieces in one square, for
                    // example where an exclusion cuts it in two.
                    foreach (PolygonWithHoles piece in PolygonConverter.SplitToPolygons(PolygonConverter.Intersection(square, area)))
                    {
                        if (piece.NetArea < 1e-09)
                        {
                            continue;
                        }

                        foreach (PolygonWithHoles part in SplitByLines(piece, lines))
                        {
                            if (part.NetArea < 1e-09)
                            {
                                continue;
                            }

                            // The part goes back to world coordinates before it is stored.
                            cells.Add(new GridCell(grid.ToWorld(part), row, column));
                        }
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Applies the lines one after another, each to every piece produced so far, so the count
        /// can grow with each line. Pieces with holes are passed through unsplit by
        /// PolygonClipper.SplitShape.
        /// </summary>
        private static List<PolygonWithHoles> SplitByLines(PolygonWithHoles shape, List<Point2D[]> lines)
        {
            List<PolygonWithHoles> pieces = new List<PolygonWithHoles>(1);
            pieces.Add(shape);
            if (lines.Count == 0)
            {
                return pieces;
            }

            foreach (Point2D[] line in lines)
            {
                List<PolygonWithHoles> next = new List<PolygonWithHoles>(pieces.Count + 1);
                foreach (PolygonWithHoles piece in pieces)
                {
                    next.AddRange(PolygonClipper.SplitShape(piece, line));
                }

                pieces = next;
            }

            return pieces;
        }
    }
}
