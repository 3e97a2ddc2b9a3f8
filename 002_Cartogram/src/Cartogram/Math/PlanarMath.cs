/*
 * Plane geometry for rings stored as Point2D arrays, closed implicitly, so the first point is not
 * repeated at the end. It provides signed and absolute shoelace area, an area-weighted centroid,
 * point-in-polygon tests for plain rings and for rings with holes, and bounding boxes. The
 * clipping code relies on the sign of SignedArea to tell outer rings from holes. ContainsPoint
 * checks the boundary first, within a 1e-9 tolerance, before it casts a ray.
 */
using System;

namespace Cartogram
{
    /// <summary>Lean plane polygon helpers.</summary>
    internal static class PolygonMath
    {
        /// <summary>Signed shoelace area (positive = counterclockwise).</summary>
        public static double SignedArea(Point2D[] pts)
        {
            // Null rings, and rings with fewer than three points, have zero area.
            if (pts == null || pts.Length < 3)
            {
                return 0;
            }

            double acc = 0;
            int n = pts.Length;
            for (int i = 0; i < n; i++)
            {
                // j is the previous vertex, wrapping around. The unit square
                // (0,0),(1,0),(1,1),(0,1) sums to 2, which gives +1.
                int j = (i + n - 1) % n;
                acc += pts[j].X * pts[i].Y - pts[i].X * pts[j].Y;
            }

            return acc * 0.5;
        }

        /// <summary>Absolute polygon area (shoelace).</summary>
        public static double Area(Point2D[] pts) => System.Math.Abs(SignedArea(pts));

        /// <summary>Signed-area weighted polygon centroid.</summary>
        public static Point2D Centroid(Point2D[] pts)
        {
            double a = SignedArea(pts);
            // Nearly zero-area rings fall back to the plain average of the vertices, to avoid
            // dividing by a near-zero area.
            if (System.Math.Abs(a) < 1e-12)
            {
                double sx = 0, sy = 0;
                foreach (Point2D p in pts)
                {
                    sx += p.X;
                    sy += p.Y;
                }

                return new Point2D(sx / pts.Length, sy / pts.Length);
            }

            double cx = 0, cy = 0;
            int n = pts.Length;
            for (int i = 0; i < n; i++)
            {
                int j = (i + n - 1) % n;
                double cross = pts[j].X * pts[i].Y - pts[i].X * pts[j].Y;
                cx += (pts[j].X + pts[i].X) * cross;
                cy += (pts[j].Y + pts[i].Y) * cross;
            }

            // Dividing by the signed area cancels the orientation, so clockwise and
            // counterclockwise rings give the same centroid.
            return new Point2D(cx / (6 * a), cy / (6 * a));
        }

        /// <summary>Ray-casting point-in-polygon (even-odd; boundary counts as inside).</summary>
        public static bool ContainsPoint(Point2D[] poly, Point2D p)
        {
            // Rings with fewer than three points contain nothing.
            if (poly == null || poly.Length < 3)
            {
                return false;
            }

            int n = poly.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // The boundary pass comes first so that points on an edge count as inside,
                // whatever the ray parity would say.
                if (OnSegment(poly[j], poly[i], p))
                {
                    return true;
                }
            }

            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Counts only edges that straddle the horizontal line through p. The test is
                // half-open, so a vertex lying on that line is counted once. x is where the edge
                // crosses that line, and crossings to the right of p toggle the parity.
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y))
                {
                    double x = poly[i].X + (p.Y - poly[i].Y) * (poly[j].X - poly[i].X) /
                               (poly[j].Y - poly[i].Y);
                    if (p.X < x)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside;
        }

        /// <summary>True when <paramref name="p"/> is inside the outer ring and outside all holes.</summary>
        public static bool ContainsPoint(PolygonWithHoles poly, Point2D p)
        {
            // Inside means within the outer ring and not inside any hole; a point on a hole's
            // boundary therefore counts as outside.
            if (!ContainsPoint(poly.Outer, p))
            {
                return false;
            }

            for (int i = 0; i < poly.Holes.Length; i++)
            {
                if (ContainsPoint(poly.Holes[i], p))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Min/max AABB of a vertex ring.</summary>
        public static void GetBounds(Point2D[] pts, out double minX, out double minY, out double maxX, out double maxY)
        {
            // For an empty array the outputs stay at MaxValue and MinValue, so the minimum is
            // greater than the maximum.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                if (pts[i].X < minX)
                {
                    minX = pts[i].X;
                }

                if (pts[i].Y < minY)
                {
                    minY = pts[i].Y;
                }

                if (pts[i].X > maxX)
                {
                    maxX = pts[i].X;
                }

                if (pts[i].Y > maxY)
                {
                    maxY = pts[i].Y;
                }
            }
        }

        private static bool OnSegment(Point2D a, Point2D b, Point2D p)
        {
            // The collinearity test compares an unscaled cross product against 1e-9, so the
            // tolerance it allows depends on segment length.
            if (System.Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) > 1e-9)
            {
                return false;
            }

            // The projection of p must fall within [0, len²], with a small slack at both ends.
            double dot = (p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y);
            if (dot < -1e-9)
            {
                return false;
            }

            double len2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            return dot <= len2 + 1e-9;
        }
    }
}
