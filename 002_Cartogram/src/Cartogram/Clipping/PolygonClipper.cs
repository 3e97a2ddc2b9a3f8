/*
 * Splits a simple ring into two rings along a polyline. It finds every crossing between a line
 * segment and a polygon edge, orders the crossings along the line, and uses only the first and the
 * last as cut points. The stretch of line between those two points becomes a seam that both pieces
 * share. One piece runs the seam forward and then the ring from the last crossing back to the
 * first; the other runs the seam backward and then the ring from the first crossing to the last.
 * Pieces are cleaned and must keep a real area, and unless both survive, the input polygon is
 * returned unchanged.
 */
using System;
using System.Collections.Generic;

namespace Cartogram
{
    /// <summary>Splits a polygon in two along a polyline that crosses it.</summary>
    internal static class PolygonClipper
    {
        /// <summary>
        /// Shared tolerance, used three ways: as the distance under which two points count as the
        /// same, as the slack on segment parameters, and as the smallest piece area that is kept.
        /// </summary>
        private const double Epsilon = 1e-09;

        /// <summary>
        /// Returns exactly two rings on success; in every other case it returns a list holding only
        /// the input polygon, or an empty list when the polygon is null.
        /// </summary>
        public static List<Point2D[]> SplitPolygon(Point2D[] polygon, Point2D[] line)
        {
            List<Point2D[]> result = new List<Point2D[]>(1);
            // Too few vertices or line points cannot form a cut, so the input is handed back as
            // the only piece.
            if (polygon == null || polygon.Length < 3 || line == null || line.Length < 2)
            {
                if (polygon != null)
                {
                    result.Add(polygon);
                }

                return result;
            }

            List<CrossingPoint> crossings = FindCrossings(polygon, line);
            // A line that misses the ring, or touches it at one point, cannot divide it.
            if (crossings.Count < 2)
            {
                result.Add(polygon);
                return result;
            }

            // Orders the crossings by their position along the polyline: first by segment index,
            // then by the parameter t within the segment. For example, (segment 0, t 0.8) sorts
            // before (segment 2, t 0.1).
            crossings.Sort((a, b) => a.LineEdge != b.LineEdge
                ? a.LineEdge.CompareTo(b.LineEdge)
                : a.LineParam.CompareTo(b.LineParam));
            CrossingPoint first = crossings[0];
            CrossingPoint last = crossings[crossings.Count - 1];
            // Crossings that lie between the first and the last are not used as cut points; the
            // seam simply follows the line vertices between the two ends.
            List<Point2D> cut = LinePath(line, first, last);
            if (cut.Count < 2)
            {
                result.Add(polygon);
                return result;
            }

            // Left piece: the seam from the first crossing to the last, then the ring vertices
            // from the end of the last crossing's edge up to the start of the first crossing's
            // edge. The ring closes back to the first crossing on its own.
            List<Point2D> left = new List<Point2D>();
            left.AddRange(cut);
            left.AddRange(RingPath(polygon, last, first));
            List<Point2D> right = new List<Point2D>();
            // Right piece: the seam reversed, then the ring walked the other way round, from the
            // first crossing's edge to the last crossing's edge, which gives the complementary
            // part.
            for (int i = cut.Count - 1; i >= 0; i--)
            {
                right.Add(cut[i]);
            }

            right.AddRange(RingPath(polygon, first, last));
            List<Point2D[]> pieces = new List<Point2D[]>(2);
            AddPiece(pieces, left);
            AddPiece(pieces, right);
            // If either side collapsed to a sliver, a one-sided split would lose area, so the
            // original ring is kept instead.
            if (pieces.Count < 2)
            {
                result.Add(polygon);
                return result;
            }

            return pieces;
        }

        /// <summary>Splits a shape without holes along a line; shapes with holes are returned unchanged.</summary>
        public static List<PolygonWithHoles> SplitShape(PolygonWithHoles shape, Point2D[] line)
        {
            List<PolygonWithHoles> result = new List<PolygonWithHoles>();
            if (shape.Holes.Length != 0)
            {
                result.Add(shape);
                return result;
            }

            foreach (Point2D[] piece in SplitPolygon(shape.Outer, line))
            {
                result.Add(new PolygonWithHoles(piece));
            }

            return result;
        }

        /// <summary>
        /// Adds a piece only if, after cleaning, it still has at least three points and an absolute
        /// area of at least Epsilon.
        /// </summary>
        private static void AddPiece(List<Point2D[]> pieces, List<Point2D> points)
        {
            Point2D[] ring = Clean(points);
            if (ring.Length < 3)
            {
                return;
            }

            if (PolygonMath.Area(ring) < Epsilon)
            {
                return;
            }

            pieces.Add(ring);
        }

        /// <summary>
        /// Removes consecutive near-duplicate points, then trailing points that repeat the first
        /// one. For example, [A, A, B, C, A] becomes [A, B, C].
        /// </summary>
        private static Point2D[] Clean(List<Point2D> points)
        {
            List<Point2D> result = new List<Point2D>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                if (result.Count <= 0 || !SamePoint(result[result.Count - 1], points[i]))
                {
                    result.Add(points[i]);
                }
            }

            // Duplicates like these appear when a crossing falls exactly on a polygon vertex, or
            // when a ring repeats its first point at the end.
            while (result.Count > 1 && SamePoint(result[0], result[result.Count - 1]))
            {
                result.RemoveAt(result.Count - 1);
            }

            return result.ToArray();
        }

        private static bool SamePoint(Point2D a, Point2D b)
        {
            return Math.Abs(a.X - b.X) < Epsilon && Math.Abs(a.Y - b.Y) < Epsilon;
        }

        /// <summary>
        /// Tests every line segment against every polygon edge, with edge j running from vertex j
        /// to vertex j+1 and wrapping at the end. Because the parameters allow slack at both ends,
        /// a crossing at a shared vertex can be recorded twice, once for each adjacent edge.
        /// </summary>
        private static List<CrossingPoint> FindCrossings(Point2D[] polygon, Point2D[] line)
        {
            List<CrossingPoint> crossings = new List<CrossingPoint>();
            for (int i = 0; i < line.Length - 1; i++)
            {
                Point2D a = line[i];
                Point2D b = line[i + 1];
                for (int j = 0; j < polygon.Length; j++)
                {
                    Point2D c = polygon[j];
                    Point2D d = polygon[(j + 1) % polygon.Length];
                    double t, u;
                    if (TryIntersect(a, b, c, d, out t, out u))
                    {
                        CrossingPoint crossing = default(CrossingPoint);
                        crossing.LineEdge = i;
                        crossing.LineParam = t;
                        crossing.PolygonEdge = j;
                        crossing.PolygonParam = u;
                        // The crossing point is rebuilt from the line parameter t, so it lies on
                        // the line segment.
                        crossing.Point = new Point2D(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                        crossings.Add(crossing);
                    }
                }
            }

            return crossings;
        }

        /// <summary>
        /// Solves a + t·(b−a) = c + u·(d−c) using 2D cross products. Example: a=(0,0), b=(2,0),
        /// c=(1,−1), d=(1,1) gives denominator 4 and t = u = 0.5. Parallel or collinear pairs give
        /// a near-zero denominator and report no crossing, so edges that overlap the line are not
        /// cut points.
        /// </summary>
        private static bool TryIntersect(Point2D a, Point2D b, Point2D c, Point2D d, out double t, out double u)
        {
            t = u = 0d;
            double rx = b.X - a.X;
            double ry = b.Y - a.Y;
            double sx = d.X - c.X;
            double sy = d.Y - c.Y;
            double denominator = rx * sy - ry * sx;
            if (Math.Abs(denominator) < 1e-15)
            {
                return false;
            }

            double qx = c.X - a.X;
            double qy = c.Y - a.Y;
            t = (qx * sy - qy * sx) / denominator;
            u = (qx * ry - qy * rx) / denominator;
            // Both parameters must fall within [0, 1], widened by about 1e-9 at each end, so that
            // hits exactly at segment ends are still counted.
            return t >= -Epsilon && t <= 1.000000001 && u >= -Epsilon && u <= 1.000000001;
        }

        /// <summary>
        /// Builds the from point, then each line vertex after from's segment up to and including
        /// the start vertex of to's segment, then the to point. Example: from on segment 1 and to
        /// on segment 3 gives from, line[2], line[3], to. When both are on the same segment, only
        /// the two points are returned.
        /// </summary>
        private static List<Point2D> LinePath(Point2D[] line, CrossingPoint from, CrossingPoint to)
        {
            List<Point2D> path = new List<Point2D>();
            path.Add(from.Point);
            for (int i = from.LineEdge + 1; i <= to.LineEdge; i++)
            {
                path.Add(line[i]);
            }

            path.Add(to.Point);
            return path;
        }

        /// <summary>
        /// Walks the ring forward from from's edge, appending the end vertex of each edge, and
        /// stops on reaching to's edge. The walk is capped at Length + 2 iterations.
        /// </summary>
        private static List<Point2D> RingPath(Point2D[] polygon, CrossingPoint from, CrossingPoint to)
        {
            List<Point2D> path = new List<Point2D>();
            int edge = from.PolygonEdge;
            int step = 0;
            while (step++ <= polygon.Length + 1)
            {
                bool onTarget = edge == to.PolygonEdge;
                // The walk may stop at once only when both crossings share an edge and to lies
                // ahead of from on it. For example, u = 0.3 then 0.7 on edge 2 gives an empty
                // path, while 0.3 then 0.2 walks the whole ring and adds all n vertices.
                bool sameEdgeAhead = onTarget && to.PolygonParam >= from.PolygonParam && edge == from.PolygonEdge;
                if (onTarget && (step > 1 || sameEdgeAhead))
                {
                    break;
                }

                int next = (edge + 1) % polygon.Length;
                path.Add(polygon[next]);
                edge = next;
            }

            return path;
        }

        /// <summary>
        /// Records where a crossing sits on both shapes: the edge index and parameter on the
        /// polygon and on the line, plus the crossing point itself.
        /// </summary>
        private struct CrossingPoint
        {
            public int PolygonEdge;
            public double PolygonParam;
            public int LineEdge;
            public double LineParam;
            public Point2D Point;
        }
    }
}
