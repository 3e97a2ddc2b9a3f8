using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace ZenroZo.Cartogram.Core.Geom
{
    /// <summary>
    /// Мост Pt2/Polygon2 ↔ Clipper2 (PathD/PathsD).
    /// </summary>
    internal static class ClipperBridge
    {
        // Число десятичных знаков точности для операций Clipper2.
        private const int Precision = 8;

        /// <summary>
        /// Copies vertices in their given order without touching orientation. Input to the boolean
        /// ops goes through ToOrientedPath instead.
        /// </summary>
        public static PathD ToPath(Pt2[] ring)
        {
            PathD p = new PathD(ring.Length);
            for (int i = 0; i < ring.Length; i++) p.Add(new PointD(ring[i].X, ring[i].Y));
            return p;
        }

        // Clipper boolean ops (Intersect / Difference / Union) require winding consistent
        // with the fill rule: outers positive (CCW in x-right y-up), holes negative (CW).
        // Normalize at the boundary so every caller can keep its own orientation rules.
        private static PathD ToOrientedPath(Pt2[] ring, bool positive)
        {
            PathD p = ToPath(ring);
            // A zero-area ring counts as counter-clockwise, so it is never reversed when it is
            // used as an outer.
            bool ccw = GeomUtil.SignedArea(ring) >= 0;
            if (ccw != positive) p.Reverse();
            return p;
        }

        public static Pt2[] ToRing(PathD path)
        {
            Pt2[] r = new Pt2[path.Count];
            for (int i = 0; i < path.Count; i++) r[i] = new Pt2(path[i].x, path[i].y);
            return r;
        }

        public static PathsD ToPaths(Polygon2 poly)
        {
            PathsD ps = new PathsD();
            ps.Add(ToOrientedPath(poly.Outer, true));
            for (int i = 0; i < poly.Holes.Length; i++) ps.Add(ToOrientedPath(poly.Holes[i], false));
            return ps;
        }

        /// <summary>
        /// All polygons go into one PathsD. Under NonZero, overlapping outers merge rather than
        /// cancel, since all of them are positive.
        /// </summary>
        public static PathsD ToPaths(IEnumerable<Polygon2> polys)
        {
            PathsD ps = new PathsD();
            foreach (Polygon2 poly in polys)
            {
                ps.Add(ToOrientedPath(poly.Outer, true));
                for (int i = 0; i < poly.Holes.Length; i++)
                    ps.Add(ToOrientedPath(poly.Holes[i], false));
            }
            return ps;
        }

        /// <summary>
        /// Восстановить полигоны из Clipper-результата. Clipper возвращает внешние контуры и
        /// дырки в одном списке — их различает знак площади. Привязываем дырку к первому
        /// внешнему контуру, содержащему её вершину; дырка вне всех контуров игнорируется.
        /// </summary>
        public static List<Polygon2> ToPolygons(PathsD paths)
        {
            List<Pt2[]> outers = new List<Pt2[]>();
            List<Pt2[]> holes = new List<Pt2[]>();
            foreach (PathD path in paths)
            {
                Pt2[] ring = ToRing(path);
                // A path with fewer than three points encloses no area, so it is skipped.
                if (ring.Length < 3) continue;
                // A ring with zero area lands among the outers, not the holes.
                if (GeomUtil.SignedArea(ring) >= 0) outers.Add(ring);
                else holes.Add(ring);
            }
            List<Polygon2> polys = new List<Polygon2>(outers.Count);
            List<List<Pt2[]>> bins = new List<List<Pt2[]>>(outers.Count);
            for (int i = 0; i < outers.Count; i++) bins.Add(new List<Pt2[]>());
            foreach (Pt2[] h in holes)
            {
                for (int i = 0; i < outers.Count; i++)
                    if (GeomUtil.ContainsRing(outers[i], h[0])) { bins[i].Add(h); break; }
            }
            for (int i = 0; i < outers.Count; i++)
                polys.Add(new Polygon2(outers[i], bins[i].ToArray()));
            return polys;
        }

        public static PathsD Intersect(PathsD subject, PathsD clip)
        {
            // Precision 8 makes Clipper round coordinates to 1e-8, so detail below that scale is
            // lost in the results.
            return Clipper.Intersect(subject, clip, FillRule.NonZero, Precision);
        }

        public static PathsD Difference(PathsD subject, PathsD clip)
        {
            return Clipper.Difference(subject, clip, FillRule.NonZero, Precision);
        }

        public static PathsD Union(PathsD subject, PathsD clip)
        {
            return Clipper.Union(subject, clip, FillRule.NonZero, Precision);
        }

        public static PathsD Union(PathsD subject)
        {
            // A null clip makes this a self-union, which merges overlaps among the subject's own
            // paths.
            return Clipper.Union(subject, null, FillRule.NonZero, Precision);
        }
    }
}
