using System.Collections.Generic;

namespace ZenroZo.Cartogram.Core.Geom
{
    /// <summary>
    /// Разрезает полигон полилинией, пересекающей его границу, на два куска без дыр.
    /// </summary>
    internal static class PolygonSplitter
    {
        private const double Eps = 1e-9;

        /// <summary>
        /// Разрезать кольцо полилинией. Линия должна пересекать границу кольца как минимум
        /// дважды; иначе возвращается исходное кольцо.
        /// </summary>
        public static List<Pt2[]> SplitByPolyline(Pt2[] ring, Pt2[] line)
        {
            List<Pt2[]> result = new List<Pt2[]>(1);
            if (ring == null || ring.Length < 3 || line == null || line.Length < 2)
            {
                if (ring != null) result.Add(ring);
                return result;
            }

            // Найти ВСЕ пересечения линии с границей кольца.
            List<Hit> hits = Intersections(ring, line);
            // With fewer than two crossings the line cannot cut the ring.
            if (hits.Count < 2)
            {
                result.Add(ring);
                return result;
            }

            // Sorting by line segment and then by the parameter within it orders the hits along
            // the line's direction of travel.
            hits.Sort(delegate(Hit a, Hit b)
            {
                return a.SegIndex == b.SegIndex ? a.SegT.CompareTo(b.SegT) : a.SegIndex.CompareTo(b.SegIndex);
            });

            // Берём первое и последнее пересечение в порядке обхода линии: линия может
            // входить и выходить несколько раз — нам нужны крайние по обходу линии.
            Hit first = hits[0];
            Hit last = hits[hits.Count - 1];

            // The cut follows the line from the first hit to the last, including any line vertices
            // between them.
            List<Pt2> linePath = ChainBetween(line, first, last);
            if (linePath.Count < 2)
            {
                result.Add(ring);
                return result;
            }

            // Кусок 1: путь по линии, затем граница от последнего пересечения к первому.
            // Кусок 2: путь по линии в обратном порядке, затем граница от первого к последнему.
            List<Pt2> sub1 = new List<Pt2>();
            sub1.AddRange(linePath);
            // Each piece closes on itself: the line path ends at last, and the boundary walk
            // returns to first.
            sub1.AddRange(WalkBoundary(ring, last, first));

            List<Pt2> sub2 = new List<Pt2>();
            for (int i = linePath.Count - 1; i >= 0; i--) sub2.Add(linePath[i]);
            sub2.AddRange(WalkBoundary(ring, first, last));

            List<Pt2[]> pieces = new List<Pt2[]>(2);
            AddIfReal(pieces, sub1);
            AddIfReal(pieces, sub2);
            // If either piece collapses to a sliver or to fewer than three points, the cut is
            // rejected and the ring is returned whole.
            if (pieces.Count < 2)
            {
                result.Add(ring);
                return result;
            }
            return pieces;
        }

        /// <summary>
        /// Разрезать полигон. Полигон с дырками не режется и возвращается как есть.
        /// </summary>
        public static List<Polygon2> SplitByPolyline(Polygon2 poly, Pt2[] line)
        {
            List<Polygon2> result = new List<Polygon2>();
            if (poly.Holes.Length != 0)
            {
                result.Add(poly);
                return result;
            }

            List<Pt2[]> rings = SplitByPolyline(poly.Outer, line);
            for (int i = 0; i < rings.Count; i++)
                result.Add(new Polygon2(rings[i]));
            return result;
        }

        private static void AddIfReal(List<Pt2[]> result, List<Pt2> ring)
        {
            // A hit can coincide with a ring vertex that WalkBoundary also emits, so duplicates
            // are dropped before the size checks.
            Pt2[] cleaned = RemoveDuplicates(ring);
            if (cleaned.Length < 3) return;
            if (GeomUtil.Area(cleaned) < Eps) return;
            result.Add(cleaned);
        }

        private static Pt2[] RemoveDuplicates(List<Pt2> pts)
        {
            List<Pt2> r = new List<Pt2>(pts.Count);
            for (int i = 0; i < pts.Count; i++)
                if (r.Count == 0 || !Same(r[r.Count - 1], pts[i])) r.Add(pts[i]);
            // strip closing duplicate if ring returned to its start
            while (r.Count > 1 && Same(r[0], r[r.Count - 1])) r.RemoveAt(r.Count - 1);
            return r.ToArray();
        }

        private static bool Same(Pt2 a, Pt2 b)
        {
            // The tolerance is absolute on each axis, so its effect depends on the scale of the
            // coordinates.
            return System.Math.Abs(a.X - b.X) < Eps && System.Math.Abs(a.Y - b.Y) < Eps;
        }

        private struct Hit
        {
            /// <summary>
            /// EdgeIndex e names the edge from ring[e] to ring[(e+1) % n]. EdgeT and SegT are in
            /// [0,1] within that edge or line segment.
            /// </summary>
            public int EdgeIndex; public double EdgeT;
            public int SegIndex; public double SegT;
            public Pt2 Point;
        }

        /// <summary>
        /// Найти ВСЕ точки пересечения линии с границей кольца. Каждая точка привязана к
        /// индексам (сегмент линии, параметр SegT) и (ребро кольца, параметр EdgeT).
        /// </summary>
        private static List<Hit> Intersections(Pt2[] ring, Pt2[] line)
        {
            var hits = new List<Hit>();
            for (int s = 0; s < line.Length - 1; s++)
            {
                Pt2 p = line[s], q = line[s + 1];
                for (int e = 0; e < ring.Length; e++)
                {
                    // Edge n-1 runs from the last vertex back to ring[0], because rings do not
                    // repeat their first vertex.
                    Pt2 a = ring[e], b = ring[(e + 1) % ring.Length];
                    double t, u;
                    if (!SegmentIntersect(p, q, a, b, out t, out u)) continue;
                    var h = new Hit();
                    h.SegIndex = s; h.SegT = t;
                    h.EdgeIndex = e; h.EdgeT = u;
                    // The point comes from the line parameter t; the edge parameter u gives the
                    // same point up to rounding.
                    h.Point = new Pt2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);
                    hits.Add(h);
                }
            }
            return hits;
        }

        private static bool SegmentIntersect(Pt2 p, Pt2 q, Pt2 a, Pt2 b, out double t, out double u)
        {
            t = u = 0;
            double d = (q.X - p.X) * (b.Y - a.Y) - (q.Y - p.Y) * (b.X - a.X);
            // Parallel and collinear segments report no hit, so a line running along an edge does
            // not cross it.
            if (System.Math.Abs(d) < 1e-15) return false;  // параллельно
            double dx = a.X - p.X, dy = a.Y - p.Y;
            t = (dx * (b.Y - a.Y) - dy * (b.X - a.X)) / d;
            u = (dx * (q.Y - p.Y) - dy * (q.X - p.X)) / d;
            // The slack lets hits at segment ends count. A crossing exactly at a ring vertex can
            // then be reported twice, once for each adjacent edge.
            const double slack = 1.0 + 1e-9;
            return t >= -1e-9 && t <= slack && u >= -1e-9 && u <= slack;
        }

        private static List<Pt2> ChainBetween(Pt2[] line, Hit from, Hit to)
        {
            List<Pt2> result = new List<Pt2>();
            result.Add(from.Point);
            // Adds line vertices from from.SegIndex+1 through to.SegIndex. When both hits lie on
            // one segment, only the two hit points remain.
            for (int s = from.SegIndex + 1; s <= to.SegIndex; s++)
                result.Add(line[s]);
            result.Add(to.Point);
            return result;
        }

        /// <summary>
        /// Обход границы кольца вперёд от ребра from до ребра to.
        /// Возвращает вершины между точками пересечения (без самих точек).
        /// </summary>
        private static List<Pt2> WalkBoundary(Pt2[] ring, Hit from, Hit to)
        {
            List<Pt2> result = new List<Pt2>();
            int n = ring.Length;
            // Starts on from's edge and adds each following vertex until it reaches to's edge.
            // Example: n=4, from edge 1, to edge 3 gives ring[2], ring[3].
            int curr = from.EdgeIndex;

            // Не больше n + 2 шагов.
            int guard = 0;
            while (guard++ <= n + 1)
            {
                bool atToEdge = curr == to.EdgeIndex;
                // When to lies on from's edge ahead of it, no vertex lies between the hits and the
                // walk is empty. Otherwise the walk goes around the whole ring.
                bool onSameEdgeBackwards = atToEdge && to.EdgeT >= from.EdgeT && curr == from.EdgeIndex;

                // На ребре to останавливаемся; на первом шаге — только если to лежит
                // на том же ребре дальше from.
                if (atToEdge && guard > 1 || onSameEdgeBackwards)
                    break;

                int next = (curr + 1) % n;  // forward
                result.Add(ring[next]);
                curr = next;
            }

            return result;
        }
    }
}
