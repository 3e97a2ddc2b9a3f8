/*
 * Heading helpers that report failure instead of returning a meaningless angle for NaN, infinite
 * or coincident points.
 */
namespace App.PaverLayout
{
    public static class AngleMath
    {
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>Angle of the direction from one point to another, in radians.</summary>
        public static bool TryAngleBetween(Vector2 from, Vector2 to, out double headingRadians)
        {
            headingRadians = 0;
            if (!IsFinite(from.X) || !IsFinite(from.Y)
                || !IsFinite(to.X) || !IsFinite(to.Y))
                return false;

            // Differences are checked again because subtracting two finite values of huge size can
            // overflow to infinity.
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            if (!IsFinite(dx) || !IsFinite(dy)
                || System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) < 1e-9)
                return false;

            // Result lies in -π..π; from (0,0) to (-1,0) it gives π.
            headingRadians = System.Math.Atan2(dy, dx);
            return true;
        }
    }
}
