/*
 * Measures the union and intersection areas of the footprints of two TriangleGrid surfaces. Each
 * footprint is built from the mesh's boundary loops; because every loop is forced
 * counterclockwise, a loop around a gap in the mesh is filled in rather than cut out. The loops
 * are merged by a union, regrouped, and the areas are summed from the net areas of the regrouped
 * boolean results.
 */
using System.Collections.Generic;
using Cartogram2;
using Clipper2Lib;

namespace Cartogram
{
    /// <summary>Combined and shared footprint areas of two surfaces.</summary>
    internal static class OverlapMetrics
    {
        public static void MeasureOverlap(TriangleGrid first, TriangleGrid second, out double unionArea, out double intersectionArea)
        {
            List<PolygonWithHoles> firstShapes = LoadFootprint(first);
            List<PolygonWithHoles> secondShapes = LoadFootprint(second);
            unionArea = TotalArea(PolygonConverter.Union(PolygonConverter.ToRegion(firstShapes), PolygonConverter.ToRegion(secondShapes)));
            intersectionArea = TotalArea(PolygonConverter.Intersection(PolygonConverter.ToRegion(firstShapes), PolygonConverter.ToRegion(secondShapes)));
        }

        /// <summary>
        /// Wraps each loop as an outer-only shape, then unions and regroups them, so overlapping
        /// loops count once.
        /// </summary>
        private static List<PolygonWithHoles> LoadFootprint(TriangleGrid grid)
        {
            List<Point2D[]> loops = MeshLoopExtractor.ExtractLoops(grid.GetMesh());
            List<PolygonWithHoles> shapes = new List<PolygonWithHoles>(loops.Count);
            foreach (Point2D[] loop in loops)
            {
                shapes.Add(new PolygonWithHoles(loop));
            }

            return PolygonConverter.SplitToPolygons(PolygonConverter.Simplify(PolygonConverter.ToRegion(shapes)));
        }

        /// <summary>
        /// Sums NetArea over the shapes regrouped from the region, so holes in the result are
        /// subtracted.
        /// </summary>
        private static double TotalArea(PathsD region)
        {
            double total = 0d;
            foreach (PolygonWithHoles shape in PolygonConverter.SplitToPolygons(region))
            {
                total += shape.NetArea;
            }

            return total;
        }
    }
}
