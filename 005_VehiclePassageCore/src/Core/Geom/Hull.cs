/*
 * Computes a convex hull with Andrew's monotone chain. Points are sorted by X then Y, a lower and
 * an upper chain are built by discarding every point that does not make a left turn, and the two
 * chains are joined into one counter-clockwise polygon. OfPair feeds the combined vertices of two
 * polygons into the same routine.
 */
namespace ZenroZo.VehiclePassage.Core.Geom
{
    /// <summary>Выпуклая оболочка: монотонная цепочка Эндрю.</summary>
    internal static class Hull
    {
        public static Poly OfPair(Poly first, Poly second)
        {
            var all = new List<Vec2>(first.Count + second.Count);
            all.AddRange(first.Points);
            all.AddRange(second.Points);
            return Of(all);
        }

        public static Poly Of(List<Vec2> input)
        {
            // Fewer than three points are wrapped as they are, without sorting or removing
            // duplicates.
            if (input.Count < 3)
                return new Poly(input);

            // Sorting a copy leaves the caller's list in its original order.
            List<Vec2> pts = new List<Vec2>(input);
            pts.Sort(delegate(Vec2 a, Vec2 b)
            {
                int c = a.X.CompareTo(b.X);
                return c != 0 ? c : a.Y.CompareTo(b.Y);
            });

            List<Vec2> lower = new List<Vec2>();
            foreach (Vec2 p in pts)
            {
                // A cross product of zero or less means a collinear or clockwise turn, so the
                // middle point is popped. Collinear points therefore never remain on the hull.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0.0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            List<Vec2> upper = new List<Vec2>();
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                Vec2 p = pts[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0.0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so each chain drops
            // one point before joining. For example, the square (0,0),(1,0),(1,1),(0,1) gives
            // lower (0,0),(1,0),(1,1) and upper (1,1),(0,1),(0,0). These join as
            // (0,0),(1,0),(1,1),(0,1).
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return new Poly(lower);
        }

        /// <summary>Векторное произведение (OA x OB); положительно против часовой.</summary>
        private static double Cross(Vec2 o, Vec2 a, Vec2 b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
