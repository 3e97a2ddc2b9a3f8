/*
 * Works on rings stored as Pt2 arrays whose last vertex implicitly joins the first. It provides
 * the shoelace signed area, the centroid, point containment that counts the boundary as inside,
 * and the bounding box. Contains treats a point on a hole's edge as outside the polygon, because
 * ContainsRing counts it as inside the hole.
 */
using System;

namespace ZenroZo.Cartogram.Core.Geom
{
    internal static class GeomUtil
    {
        /// <summary>Подписанная площадь кольца: положительная — контур против часовой стрелки.</summary>
        public static double SignedArea(Pt2[] ring)
        {
            if (ring == null || ring.Length < 3) return 0;
            double s = 0;
            // Each vertex i is paired with its predecessor j, and j starts at the last vertex, so
            // the closing edge is included. For the unit square (0,0),(1,0),(1,1),(0,1) the sum is
            // 2, giving area 1. The reversed order gives -1.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                s += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
            return s * 0.5;
        }

        public static double Area(Pt2[] ring)
        {
            return Math.Abs(SignedArea(ring));
        }

        /// <summary>Площадный центроид кольца; при нулевой площади — среднее вершин.</summary>
        public static Pt2 Centroid(Pt2[] ring)
        {
            double a = SignedArea(ring);
            // A near-zero area would blow up the division by 6a below, so collinear or degenerate
            // rings fall back to the plain vertex mean.
            if (Math.Abs(a) < 1e-12)
            {
                double sx = 0, sy = 0;
                for (int i = 0; i < ring.Length; i++) { sx += ring[i].X; sy += ring[i].Y; }
                return new Pt2(sx / ring.Length, sy / ring.Length);
            }
            double cx = 0, cy = 0;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                double k = ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
                cx += (ring[j].X + ring[i].X) * k;
                cy += (ring[j].Y + ring[i].Y) * k;
            }
            // For the unit square the sums are cx = 3, cy = 3 and 6a = 6, so the centroid is (0.5,
            // 0.5).
            return new Pt2(cx / (6 * a), cy / (6 * a));
        }

        /// <summary>
        /// Точка внутри кольца (ray casting). Точки на границе считаются частью кольца.
        /// </summary>
        public static bool ContainsRing(Pt2[] ring, Pt2 p)
        {
            if (ring == null || ring.Length < 3) return false;
            // The edge test runs first because the ray-parity count below is not reliable for
            // points lying exactly on an edge.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                if (OnSegment(ring[j], ring[i], p)) return true;

            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                // The strict > comparison counts a vertex shared by two edges only once. It also
                // skips horizontal edges, so the denominator in the next step is never zero.
                bool crosses = (ring[i].Y > p.Y) != (ring[j].Y > p.Y);
                if (!crosses) continue;
                double x = ring[i].X + (p.Y - ring[i].Y) * (ring[j].X - ring[i].X) / (ring[j].Y - ring[i].Y);
                // x is where the edge meets the horizontal line through p. Each crossing to the
                // right of p flips the parity.
                if (p.X < x) inside = !inside;
            }
            return inside;
        }

        /// <summary>Точка внутри полигона с дырками.</summary>
        public static bool Contains(Polygon2 poly, Pt2 p)
        {
            if (!ContainsRing(poly.Outer, p)) return false;
            for (int i = 0; i < poly.Holes.Length; i++)
                if (ContainsRing(poly.Holes[i], p)) return false;
            return true;
        }

        /// <summary>Охватывающий прямоугольник в тех же координатах.</summary>
        public static void Bounds(Pt2[] ring, out double minX, out double minY, out double maxX, out double maxY)
        {
            // For an empty ring the bounds keep these start values, so min ends up greater than
            // max.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            for (int i = 0; i < ring.Length; i++)
            {
                if (ring[i].X < minX) minX = ring[i].X;
                if (ring[i].Y < minY) minY = ring[i].Y;
                if (ring[i].X > maxX) maxX = ring[i].X;
                if (ring[i].Y > maxY) maxY = ring[i].Y;
            }
        }

        private static bool OnSegment(Pt2 a, Pt2 b, Pt2 p)
        {
            // The cross product tests collinearity with an absolute tolerance that is not scaled
            // by segment length. The dot-product bounds then keep p between a and b.
            if (Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) > 1e-9) return false;
            double dot = (p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y);
            if (dot < -1e-9) return false;
            double len2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            return dot <= len2 + 1e-9;
        }
    }
}
