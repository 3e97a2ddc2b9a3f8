/*
 * Converts polygons in meters to Clipper's integer paths and back, so union, offset and overlap
 * tests run on whole thousandths of a meter while callers work with doubles. Each Clipper
 * operation takes the same route: ToPath scales and rounds every point, a Clipper2 call does the
 * work, and FromPaths scales back and keeps only results with at least three points. Distance adds
 * a double-precision vertex-to-edge search after the overlap test.
 */
using ClipperPath = Clipper2Lib.Path64;
using ClipperPaths = Clipper2Lib.Paths64;
using ClipperPoint = Clipper2Lib.Point64;

namespace ZenroZo.VehiclePassage.Core.Geom
{
    /// <summary>Вся целочисленная арифметика Clipper скрыта здесь; наружу — метры.</summary>
    internal static class ClipperBridge
    {
        /// <summary>
        /// Meters are multiplied by this before rounding to long, so coordinates resolve to 0.001
        /// m. For example, 12.3456 m becomes 12346 and comes back as 12.346 m.
        /// </summary>
        public const double Scale = 1000.0;

        public static IList<Poly> Union(IList<Poly> polygons)
        {
            // An empty input skips Clipper and yields a new empty list. With NonZero fill,
            // overlapping rings merge into one outline.
            if (polygons.Count == 0)
                return new List<Poly>();
            ClipperPaths subjects = new ClipperPaths();
            foreach (Poly polygon in polygons)
                subjects.Add(ToPath(polygon));
            return FromPaths(Clipper2Lib.Clipper.Union(subjects, Clipper2Lib.FillRule.NonZero));
        }

        public static IList<Poly> Offset(IList<Poly> polygons, double delta)
        {
            // With no polygons, or a delta within 1e-9 of zero, the caller's own list is returned
            // rather than a new one. Otherwise delta is in meters, and a positive value grows the
            // shapes while a negative one shrinks them.
            if (polygons.Count == 0 || Math.Abs(delta) < 1e-9)
                return polygons;
            ClipperPaths subjects = new ClipperPaths();
            foreach (Poly polygon in polygons)
                subjects.Add(ToPath(polygon));
            // Скруглённые углы: контур смещения не порождает острых выступов.
            ClipperPaths result = Clipper2Lib.Clipper.InflatePaths(
                subjects, delta * Scale, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon, 2.0, 0.0);
            return FromPaths(result);
        }

        /// <summary>
        /// Расстояние между набором многоугольников и препятствием; ноль, если они пересекаются.
        /// </summary>
        public static double Distance(IList<Poly> polygons, Poly obstacle)
        {
            // Overlap is checked first against every polygon. The vertex-to-edge search below
            // measures only boundaries, so it would report a positive gap for an obstacle lying
            // wholly inside a polygon.
            foreach (Poly polygon in polygons)
                if (Intersects(polygon, obstacle))
                    return 0.0;

            // When shapes do not overlap, the closest pair of boundary points includes a vertex of
            // one of them. Checking each vertex of one shape against each edge of the other, in
            // both directions, therefore finds the gap. With no polygons, best stays at MaxValue
            // and the method returns infinity.
            double best = double.MaxValue;
            foreach (Poly polygon in polygons)
                foreach (Vec2 vertex in obstacle.Points)
                    best = Math.Min(best, DistanceToBoundary(polygon, vertex));
            foreach (Poly polygon in polygons)
                foreach (Vec2 vertex in polygon.Points)
                    best = Math.Min(best, DistanceToBoundary(obstacle, vertex));
            return best == double.MaxValue ? double.PositiveInfinity : best;
        }

        private static bool Intersects(Poly a, Poly b)
        {
            ClipperPaths subject = new ClipperPaths();
            subject.Add(ToPath(a));
            ClipperPaths clip = new ClipperPaths();
            clip.Add(ToPath(b));
            // Any non-empty intersection result counts as overlap. The test runs on rounded
            // integer coordinates, so it has the 0.001 m resolution.
            return Clipper2Lib.Clipper.Intersect(subject, clip, Clipper2Lib.FillRule.NonZero).Count > 0;
        }

        private static double DistanceToBoundary(Poly polygon, Vec2 probe)
        {
            double best = double.MaxValue;
            // j trails i by one and starts at the last point, so the closing edge from the last
            // vertex back to the first is included. An empty polygon leaves MaxValue.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i, i++)
                best = Math.Min(best, DistanceToSegment(probe, polygon.Points[j], polygon.Points[i]));
            return best;
        }

        public static double DistanceToSegment(Vec2 probe, Vec2 a, Vec2 b)
        {
            Vec2 seg = b - a;
            double len2 = seg.X * seg.X + seg.Y * seg.Y;
            // A segment of near-zero length is treated as the single point a, which avoids
            // dividing by zero.
            if (len2 < 1e-18)
                return probe.Distance(a);
            // t is the probe's projection onto the segment as a fraction of its length, clamped to
            // the ends. For example, a=(0,0), b=(2,0) and probe (3,1) give t=1.5, which clamps to
            // 1, so the distance is √2 to (2,0).
            double t = ((probe.X - a.X) * seg.X + (probe.Y - a.Y) * seg.Y) / len2;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            return probe.Distance(a + seg * t);
        }

        private static ClipperPath ToPath(Poly polygon)
        {
            ClipperPath path = new ClipperPath();
            foreach (Vec2 p in polygon.Points)
                path.Add(new ClipperPoint((long)Math.Round(p.X * Scale), (long)Math.Round(p.Y * Scale)));
            return path;
        }

        private static IList<Poly> FromPaths(ClipperPaths paths)
        {
            var result = new List<Poly>();
            foreach (ClipperPath path in paths)
            {
                Poly poly = new Poly();
                foreach (ClipperPoint p in path)
                    poly.Points.Add(new Vec2(p.X / Scale, p.Y / Scale));
                // Paths with fewer than three points enclose no area and are dropped.
                if (poly.Count >= 3)
                    result.Add(poly);
            }
            return result;
        }
    }
}
