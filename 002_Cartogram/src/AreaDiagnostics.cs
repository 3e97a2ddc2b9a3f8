/*
 * Measures how far the footprints of two triangulated surfaces overlap. Each surface's boundary
 * rings are merged into non-overlapping polygons and converted to Clipper paths. The two path sets
 * are then intersected and unioned, and the net area of each result is summed.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Tin;

namespace ZenroZo.Cartogram.Core.Calc
{
    /// <summary>
    /// Area diagnostics: intersection and union areas of the fact and project surface boundaries.
    /// </summary>
    internal static class AreaDiagnostics
    {
        public static void Compute(TinIndex fact, TinIndex project, out double intersection, out double union)
        {
            var fp = Boundary(fact);
            var pp = Boundary(project);
            var fPaths = ClipperBridge.ToPaths(fp);
            var pPaths = ClipperBridge.ToPaths(pp);

            // Areas are in squared mesh units. If the surfaces do not overlap, the intersection is
            // 0 and the union equals the sum of both footprint areas.
            intersection = Area(ClipperBridge.Intersect(fPaths, pPaths));
            union = Area(ClipperBridge.Union(fPaths, pPaths));
        }

        private static List<Polygon2> Boundary(TinIndex index)
        {
            List<Pt2[]> rings = TinBoundary.Build(index.Mesh);
            var polys = new List<Polygon2>(rings.Count);
            foreach (Pt2[] r in rings) polys.Add(new Polygon2(r));
            // Merge overlapping rings so the area is not counted twice.
            return ClipperBridge.ToPolygons(ClipperBridge.Union(ClipperBridge.ToPaths(polys)));
        }

        private static double Area(Clipper2Lib.PathsD paths)
        {
            double total = 0;
            // ToPolygons skips paths with fewer than 3 points and holes that lie inside no outer
            // ring, so those add nothing to the total.
            foreach (Polygon2 p in ClipperBridge.ToPolygons(paths)) total += p.Area;
            return total;
        }
    }
}
