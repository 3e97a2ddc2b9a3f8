/*
 * Samples a curve, given as a function from distance to point, by recursive bisection. An interval
 * is split when its midpoint strays more than sag from the chord. Points come out in order of
 * distance, with both ends included.
 */
using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>
    /// Разбивает кривую на куски так, чтобы стрелка прогиба — расстояние от середины хорды до самой
    /// кривой — не превышала заданной величины.
    /// </summary>
    internal static class CurveDensifier
    {
        /// <summary>
        /// This caps the recursion, so one call yields at most 2^14 = 16384 pieces.
        /// </summary>
        public const int MaxDepth = 14;

        public static List<Vec2> Sample(Func<double, Vec2> pointAtDist, double length, double sag)
        {
            var result = new List<Vec2>();
            if (length <= 0.0) return result;
            // A zero or negative sag falls back to 0.010.
            if (sag <= 0.0) sag = 0.010;

            result.Add(pointAtDist(0.0));
            Subdivide(pointAtDist, 0.0, length, sag, 0, result);
            result.Add(pointAtDist(length));
            return result;
        }

        private static void Subdivide(Func<double, Vec2> pointAtDist, double from, double to,
            double sag, int depth, List<Vec2> target)
        {
            if (depth >= MaxDepth)
                return;
            double mid = (from + to) / 2.0;
            Vec2 a = pointAtDist(from);
            Vec2 b = pointAtDist(to);
            Vec2 c = pointAtDist(mid);
            Vec2 chordMid = a + (b - a) * 0.5;
            // Only the midpoint is tested, so an interval whose midpoint lies on its chord is kept
            // whole.
            if (c.Distance(chordMid) <= sag)
                return;
            Subdivide(pointAtDist, from, mid, sag, depth + 1, target);
            target.Add(c);
            Subdivide(pointAtDist, mid, to, sag, depth + 1, target);
        }
    }
}
