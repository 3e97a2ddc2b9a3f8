/*
 * Runs one full tiling pass. It checks both surfaces, takes each footprint from its mesh boundary
 * loops, and intersects them, narrowed further by the reference regions when any are given, to get
 * the working area. Grid cells are built over that area, passed through
 * PolygonUtil.MergeOverlapping, and each cell is measured by the method that Mode selects.
 * Everything is gathered into a MapRegion: grid parameters, totals, overlap areas, the input rings
 * and lines, and height samples taken at grid nodes inside the area and at cell corners. It keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using Cartogram.Sampling;
using Cartogram2;
using Clipper2Lib;
using Resources;

namespace Cartogram
{
    /// <summary>
    /// Runs a tiling: working area from both surfaces, grid cells, per-cell measurement and height samples.
    /// </summary>
    internal static class TilingEngine
    {
        /// <summary>
        /// Throws ArgumentException when either surface is missing, and InvalidOperationException
        /// when either footprint or the working area comes out empty.
        /// </summary>
        public static MapRegion RunTiling(TilingRequest request)
        {
            if (request.FirstShape == null)
            {
                throw new ArgumentException(StringTable.GetString404());
            }

            if (request.SecondShape == null)
            {
                throw new ArgumentException(StringTable.GetString405());
            }

            // Reference regions count only when the list is non-empty; an empty list behaves like
            // none.
            bool hasReference = request.ReferenceRegions != null && request.ReferenceRegions.Count > 0;
            List<PolygonWithHoles> first = LoadFootprint(MeshLoopExtractor.ExtractLoops(request.FirstShape.GetMesh()));
            List<PolygonWithHoles> second = LoadFootprint(MeshLoopExtractor.ExtractLoops(request.SecondShape.GetMesh()));
            if (first.Count == 0 || second.Count == 0)
            {
                throw new InvalidOperationException(StringTable.GetString406());
            }

            // The working area is where both surfaces exist; the reference regions can only shrink
            // it further.
            PathsD combined = PolygonConverter.Intersection(PolygonConverter.ToRegion(first), PolygonConverter.ToRegion(second));
            List<PolygonWithHoles> area = PolygonConverter.SplitToPolygons(hasReference
                ? PolygonConverter.Intersection(combined, PolygonConverter.ToRegion(request.ReferenceRegions))
                : combined);
            if (area.Count == 0)
            {
                // The message depends on whether the reference regions took part in the clipping.
                throw new InvalidOperationException(hasReference ? StringTable.GetString408() : StringTable.GetString407());
            }

            // Sums the net area of each reference region on its own; it is compared below with the
            // area actually covered.
            double referenceArea = 0d;
            if (hasReference)
            {
                foreach (PolygonWithHoles region in request.ReferenceRegions)
                {
                    referenceArea += region.NetArea;
                }
            }

            double coveredArea = 0d;
            foreach (PolygonWithHoles shape in area)
            {
                coveredArea += shape.NetArea;
            }

            // BuildCells is given the area in world coordinates and moves it into the grid frame
            // itself.
            List<GridCell> cells = GridCellBuilder.BuildCells(request.Grid, area, request.SubtractRegions, request.CutLines);
            double cellArea = request.Grid.CellWidth * request.Grid.CellHeight;
            // The count before merging is kept so that the number of cells lost in merging can be
            // reported.
            int builtCount = cells.Count;
            // Passes the full nominal cell area and MinFillRatio; the drop in count across this
            // call becomes DiscardedCells.
            cells = PolygonUtil.MergeOverlapping(cells, cellArea, request.MinFillRatio);
            // One sampler serves the Primary mode and the default mode. The Secondary mode works
            // from the two surfaces directly.
            DifferenceSampler sampler = new DifferenceSampler(request.FirstShape, request.SecondShape, request.Precision);

            MapRegion result = new MapRegion();
            result.Name = request.Title;
            result.SoilName = request.Notes;
            result.OriginX = request.Grid.Origin.X;
            result.OriginY = request.Grid.Origin.Y;
            result.CellWidth = request.Grid.CellWidth;
            result.CellHeight = request.Grid.CellHeight;
            result.Rotation = request.Grid.Angle;
            result.Method = request.Mode;
            result.RoundDigits = request.Precision;
            result.MergeThreshold = request.MinFillRatio;
            // Reference area not covered by the working area, floored at zero; it is 0 when there
            // is no reference. Example: reference 100 and covered 92.5 give 7.5.
            result.UncoveredArea = hasReference ? Math.Max(0d, referenceArea - coveredArea) : 0d;
            result.DiscardedCells = Math.Max(0, builtCount - cells.Count);

            double unionArea, intersectionArea;
            // Overlap is measured on the full footprints, regardless of the reference regions,
            // exclusions or cells.
            OverlapMetrics.MeasureOverlap(request.FirstShape, request.SecondShape, out unionArea, out intersectionArea);
            result.UnionArea = unionArea;
            result.IntersectionArea = intersectionArea;

            // Only outer rings of the reference and subtract regions are copied; their holes are
            // not.
            if (hasReference)
            {
                foreach (PolygonWithHoles region in request.ReferenceRegions)
                {
                    result.OuterRings.Add(region.Outer);
                }
            }

            if (request.SubtractRegions != null)
            {
                foreach (PolygonWithHoles region in request.SubtractRegions)
                {
                    result.InnerRings.Add(region.Outer);
                }
            }

            if (request.CutLines != null)
            {
                foreach (Point2D[] line in request.CutLines)
                {
                    result.FeatureLines.Add(line);
                }
            }

            // Ranks are looked up by each cell's index in the merged list, so the dictionary needs
            // a key for every index; ranks[i] throws KeyNotFoundException if one is missing.
            Dictionary<int, int> ranks = RankMapper.ComputeRanks(cells);
            for (int i = 0; i < cells.Count; i++)
            {
                GridCell cell = cells[i];
                CellMetrics metrics;
                // Any Mode other than Primary or Secondary falls through to the split cartogram.
                switch (request.Mode)
                {
                    case Channel.Primary:
                        metrics = UniformCartogram.BuildUniformCartogram(cell.Shape, sampler);
                        break;
                    case Channel.Secondary:
                        metrics = CartogramBuilder.BuildCartogram(cell.Shape, request.FirstShape, request.SecondShape, request.Precision);
                        break;
                    default:
                        metrics = CartogramSplitter.BuildSplitCartogram(cell.Shape, sampler);
                        break;
                }

                Cartogram2.GridCell mapCell = new Cartogram2.GridCell();
                mapCell.CellNumber = ranks[i];
                mapCell.ColumnIndex = cell.Column;
                mapCell.RowIndex = cell.Row;
                mapCell.Shape = cell.Shape;
                mapCell.FillVolume = metrics.FillVolume;
                mapCell.CutVolume = metrics.CutVolume;
                mapCell.FillArea = metrics.FillArea;
                mapCell.CutArea = metrics.CutArea;
                mapCell.FillParts = metrics.FillParts;
                mapCell.CutParts = metrics.CutParts;
                mapCell.ZeroLines = metrics.ZeroLines;
                result.Cells.Add(mapCell);
                // Totals are running sums of the per-cell values, with no rounding here.
                result.TotalFillVolume += metrics.FillVolume;
                result.TotalCutVolume += metrics.CutVolume;
                result.TotalFillArea += metrics.FillArea;
                result.TotalCutArea += metrics.CutArea;
            }

            // Sampling runs last, because corner samples come from the final cell shapes stored in
            // result.Cells.
            AddSamplePoints(result, request, area);
            return result;
        }

        /// <summary>Samples both surface heights at grid nodes inside the area and at cell corners.</summary>
        private static void AddSamplePoints(MapRegion result, TilingRequest request, IList<PolygonWithHoles> area)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (PolygonWithHoles shape in area)
            {
                double shapeMinX, shapeMinY, shapeMaxX, shapeMaxY;
                // The area is held in world coordinates, so each shape is moved into the grid
                // frame before its bounds are taken.
                PolygonMath.GetBounds(request.Grid.ToLocal(shape).Outer, out shapeMinX, out shapeMinY, out shapeMaxX, out shapeMaxY);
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

            // Snaps the bounds the same way BuildCells does, but the loops below include both
            // ends, because nodes sit on both edges of the cell range. Columns −1 to 3 give five
            // node columns.
            int firstColumn = (int)Math.Floor(minX / request.Grid.CellWidth);
            int lastColumn = (int)Math.Ceiling(maxX / request.Grid.CellWidth);
            int firstRow = (int)Math.Floor(minY / request.Grid.CellHeight);
            int lastRow = (int)Math.Ceiling(maxY / request.Grid.CellHeight);
            // The area pieces are merged again so the inside test runs over combined shapes.
            List<PolygonWithHoles> merged = PolygonConverter.SplitToPolygons(PolygonConverter.ToRegion(area));
            // Every size scales with the smaller cell side. Cells of 10×20 give a step of 10,
            // buckets of 2, a node tolerance of 0.2, a corner tolerance of 0.5 and a search radius
            // of 2.5.
            double step = Math.Min(request.Grid.CellWidth, request.Grid.CellHeight);
            SampleGrid samples = new SampleGrid(step * 0.2);
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    // A grid node is the local point (column·CellWidth, row·CellHeight) converted
                    // to world coordinates.
                    Point2D point = request.Grid.ToWorld(new Point2D(column * request.Grid.CellWidth, row * request.Grid.CellHeight));
                    bool inside = false;
                    foreach (PolygonWithHoles shape in merged)
                    {
                        // Nodes on an outer boundary count as inside; nodes inside or on a hole do
                        // not.
                        if (PolygonMath.ContainsPoint(shape, point))
                        {
                            inside = true;
                            break;
                        }
                    }

                    if (inside)
                    {
                        samples.AddSample(point, step * 0.02);
                    }
                }
            }

            // Corners are added after the nodes, so a corner within its tolerance of a node is
            // skipped. Hole rings supply corners too.
            foreach (Cartogram2.GridCell cell in result.Cells)
            {
                AddCorners(samples, cell.Shape.Outer, step);
                for (int i = 0; i < cell.Shape.Holes.Length; i++)
                {
                    AddCorners(samples, cell.Shape.Holes[i], step);
                }
            }

            double searchRadius = step * 0.25;
            foreach (Point2D point in samples.Points)
            {
                MapBounds sample = new MapBounds();
                sample.X = point.X;
                sample.Y = point.Y;
                double firstHeight, secondHeight;
                // A sample gets heights only when both surfaces find one within the search radius;
                // otherwise it is still added, with HasElevations not set.
                if (request.FirstShape.TryFindNearestHeight(point.X, point.Y, searchRadius, out firstHeight)
                    && request.SecondShape.TryFindNearestHeight(point.X, point.Y, searchRadius, out secondHeight))
                {
                    // A negative Precision, which is the default of −1, leaves heights unrounded.
                    if (request.Precision >= 0)
                    {
                        firstHeight = Math.Round(firstHeight, request.Precision);
                        secondHeight = Math.Round(secondHeight, request.Precision);
                    }

                    sample.FactElevation = firstHeight;
                    sample.ProjectElevation = secondHeight;
                    sample.HasElevations = true;
                }

                result.Nodes.Add(sample);
            }
        }

        /// <summary>
        /// Adds only those vertices of a ring where the direction turns noticeably, so vertices
        /// lying in a straight run add nothing.
        /// </summary>
        private static void AddCorners(SampleGrid samples, Point2D[] ring, double step)
        {
            if (ring == null || ring.Length < 3)
            {
                return;
            }

            for (int i = 0; i < ring.Length; i++)
            {
                Point2D point = ring[i];
                Point2D previous, next;
                if (TryGetNeighbour(ring, i, -1, out previous)
                    && TryGetNeighbour(ring, i, 1, out next)
                    && IsCorner(previous, point, next))
                {
                    samples.AddSample(point, step * 0.05);
                }
            }
        }

        /// <summary>Nearest vertex in the given direction that is distinct from the vertex at <paramref name="index"/>.</summary>
        private static bool TryGetNeighbour(Point2D[] ring, int index, int direction, out Point2D neighbour)
        {
            Point2D origin = ring[index];
            for (int offset = 1; offset < ring.Length; offset++)
            {
                // The double modulo keeps negative offsets in range. Index 0, direction −1 and
                // offset 1 on a five-point ring gives ((−1 % 5) + 5) % 5 = 4.
                int candidate = ((index + direction * offset) % ring.Length + ring.Length) % ring.Length;
                double dx = ring[candidate].X - origin.X;
                double dy = ring[candidate].Y - origin.Y;
                // Skips neighbours closer than 1e-9, since a repeated point has no direction. If
                // every vertex coincides, the method returns false.
                if (dx * dx + dy * dy > 1e-18)
                {
                    neighbour = ring[candidate];
                    return true;
                }
            }

            neighbour = origin;
            return false;
        }

        /// <summary>
        /// Compares the cosine of the angle between the incoming and outgoing directions with
        /// 0.985, roughly a 10-degree turn. A right angle gives a cosine of 0 and counts as a
        /// corner; a straight continuation gives 1 and does not.
        /// </summary>
        private static bool IsCorner(Point2D previous, Point2D point, Point2D next)
        {
            double inX = point.X - previous.X;
            double inY = point.Y - previous.Y;
            double outX = next.X - point.X;
            double outY = next.Y - point.Y;
            double inLength = Math.Sqrt(inX * inX + inY * inY);
            double outLength = Math.Sqrt(outX * outX + outY * outY);
            if (inLength < 1e-09 || outLength < 1e-09)
            {
                return false;
            }

            return (inX * outX + inY * outY) / (inLength * outLength) < 0.985;
        }

        /// <summary>
        /// Wraps each loop as an outer-only shape, then unions and regroups them. OverlapMetrics
        /// builds its footprints in the same way.
        /// </summary>
        private static List<PolygonWithHoles> LoadFootprint(List<Point2D[]> loops)
        {
            List<PolygonWithHoles> shapes = new List<PolygonWithHoles>(loops.Count);
            foreach (Point2D[] loop in loops)
            {
                shapes.Add(new PolygonWithHoles(loop));
            }

            return PolygonConverter.SplitToPolygons(PolygonConverter.Simplify(PolygonConverter.ToRegion(shapes)));
        }

        /// <summary>Point set that ignores points closer than a tolerance to an existing one.</summary>
        private sealed class SampleGrid
        {
            /// <summary>
            /// Bucket side length, floored at 1e-9 to avoid dividing by zero in AddSample.
            /// </summary>
            private readonly double cellSize;
            /// <summary>
            /// Points grouped by bucket key, so a lookup scans only nearby points.
            /// </summary>
            private readonly Dictionary<long, List<Point2D>> buckets = new Dictionary<long, List<Point2D>>();
            /// <summary>
            /// Accepted points in the order they were added; this is the order the samples are
            /// emitted in.
            /// </summary>
            private readonly List<Point2D> points = new List<Point2D>();

            public SampleGrid(double cellSize)
            {
                this.cellSize = cellSize < 1e-09 ? 1e-09 : cellSize;
            }

            public List<Point2D> Points
            {
                get { return points; }
            }

            public void AddSample(Point2D point, double tolerance)
            {
                // Capping the tolerance at the bucket size ensures that any point within tolerance
                // lies in the 3×3 block of buckets scanned below.
                if (tolerance > cellSize)
                {
                    tolerance = cellSize;
                }

                int x = (int)Math.Floor(point.X / cellSize);
                int y = (int)Math.Floor(point.Y / cellSize);
                // Scans the point's own bucket and its eight neighbours; the first existing point
                // within tolerance rejects the new one.
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        List<Point2D> bucket;
                        if (buckets.TryGetValue(Key(x + dx, y + dy), out bucket))
                        {
                            for (int i = 0; i < bucket.Count; i++)
                            {
                                double ex = bucket[i].X - point.X;
                                double ey = bucket[i].Y - point.Y;
                                if (ex * ex + ey * ey <= tolerance * tolerance)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }

                long key = Key(x, y);
                List<Point2D> target;
                if (!buckets.TryGetValue(key, out target))
                {
                    target = new List<Point2D>(4);
                    buckets[key] = target;
                }

                target.Add(point);
                points.Add(point);
            }

            private static long Key(int x, int y)
            {
                // Puts x in the high 32 bits and y, zero-extended, in the low 32 bits. The low
                // bits of the shifted x are zero, so XOR works like OR and each pair gets its own
                // key. (1, −1) gives 0x00000001FFFFFFFF.
                return (long)x << 32 ^ (uint)y;
            }
        }
    }
}
