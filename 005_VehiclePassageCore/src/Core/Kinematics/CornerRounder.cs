/*
 * Replaces each sharp interior vertex of an open polyline with two tangent points and sampled arc
 * points between them, so the path keeps a finite turning radius. The first and last points stay
 * fixed. At a vertex the radius shrinks when the tangent points would not fit within half of
 * either adjacent leg. The caller supplies a RoundingReport, which is updated as corners are
 * processed and never reset, so reusing one across calls accumulates totals.
 */
using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>Отчёт о скруглении углов: сколько вершин затронуто и каким радиусом получались дуги.</summary>
    internal sealed class RoundingReport
    {
        /// <summary>
        /// Corners counts the vertices that were rounded, and Reduced counts those among them whose
        /// radius had to shrink. SmallestRadius stays positive infinity when no corner is rounded.
        /// </summary>
        public int Corners;
        public int Reduced;
        /// <summary>Наименьший осуществлённый радиус среди всех скруглённых вершин.</summary>
        public double SmallestRadius = double.PositiveInfinity;
    }

    /// <summary>
    /// Скругляет углы ломаной дугой заданного радиуса — без этого машина проходит каждую вершину
    /// по касательной с нулевым радиусом, что ни одна машина не в состоянии повторить. Если тангенциальный
    /// отступ не помещается в половину соседнего отрезка, радиус в данной вершине сокращается.
    /// </summary>
    internal static class CornerRounder
    {
        public static List<Vec2> Round(IList<Vec2> input, double radius, double sag, RoundingReport report)
        {
            var output = new List<Vec2>();
            // With fewer than three points or a non-positive radius, the method returns a copy of
            // the input and leaves the report untouched.
            if (input.Count < 3 || radius <= 0.0)
            {
                output.AddRange(input);
                return output;
            }

            output.Add(input[0]);
            for (int i = 1; i < input.Count - 1; i++)
            {
                Vec2 previous = input[i - 1];
                Vec2 current = input[i];
                Vec2 next = input[i + 1];

                // turn is the angle between the two legs as seen from the vertex: π for a straight
                // continuation and 0 for a full reversal.
                Vec2 toPrev = (previous - current).Normalized();
                Vec2 toNext = (next - current).Normalized();
                double cos = toPrev.X * toNext.X + toPrev.Y * toNext.Y;
                // Rounding can push the dot product of two unit vectors slightly past ±1, where
                // Acos would return NaN.
                if (cos > 1.0) cos = 1.0; else if (cos < -1.0) cos = -1.0;
                double turn = Math.Acos(cos);

                // Почти прямая линия и почти разворот на месте — не углы.
                if (turn > Math.PI - 1e-6 || turn < 1e-6)
                {
                    output.Add(current);
                    continue;
                }

                report.Corners++;
                // Tangent points lie r / tan(turn/2) from the vertex along each leg. At a right
                // angle tan(π/4)=1, so a 5 m radius needs 5 m. With legs of 6 m and 20 m only 3 m
                // is available, so the radius drops to 3 m and Reduced grows.
                double setback = radius / Math.Tan(turn / 2.0);
                // Limiting the setback to half of the shorter leg keeps the tangent points of this
                // corner and its neighbour from crossing on their shared leg.
                double available = Math.Min(previous.Distance(current), current.Distance(next)) / 2.0;
                double corner = radius;
                if (setback > available)
                {
                    corner = available * Math.Tan(turn / 2.0);
                    setback = available;
                    report.Reduced++;
                }
                if (corner < report.SmallestRadius) report.SmallestRadius = corner;

                Vec2 tangentStart = current + toPrev * setback;
                Vec2 tangentEnd = current + toNext * setback;
                // The sum of the two leg directions points into the corner, and the arc center
                // lies r / sin(turn/2) along it. For a 3 m arc at a right angle, that is about
                // 4.24 m.
                Vec2 bisector = (toPrev + toNext).Normalized();
                double centerDistance = corner / Math.Sin(turn / 2.0);
                Vec2 arcCenter = current + bisector * centerDistance;

                output.Add(tangentStart);
                // AppendArc adds only the points strictly between the tangent points, which are
                // added on either side of the call.
                AppendArc(output, arcCenter, tangentStart, tangentEnd, corner, sag);
                output.Add(tangentEnd);
            }
            output.Add(input[input.Count - 1]);
            return output;
        }

        private static void AppendArc(List<Vec2> target, Vec2 center, Vec2 start, Vec2 end, double radius, double sag)
        {
            double a0 = (start - center).Angle;
            double a1 = (end - center).Angle;
            // The arc spans π − turn, which is always under π, so wrapping delta into ±π takes the
            // short way from start to end.
            double delta = a1 - a0;
            while (delta > Math.PI) delta -= 2.0 * Math.PI;
            while (delta < -Math.PI) delta += 2.0 * Math.PI;
            // From the sagitta relation sag = r(1 − cos(θ/2)), this is the largest step θ whose
            // chord stays within sag of the arc. Capping sag at r/2 limits θ to 120°. For example,
            // r=3 and sag=0.01 give θ≈0.163 rad, so a 90° arc splits into 10 pieces with 9 inner
            // points.
            double maxStep = 2.0 * Math.Acos(Math.Max(0.0, 1.0 - Math.Min(sag, radius * 0.5) / radius));
            // A zero sag gives Acos(1)=0, and this floor keeps the division finite.
            if (maxStep < 1e-4) maxStep = 1e-4;
            int pieces = (int)Math.Ceiling(Math.Abs(delta) / maxStep);
            for (int k = 1; k < pieces; k++)
            {
                double a = a0 + delta * k / pieces;
                target.Add(center + Vec2.FromAngle(a) * radius);
            }
        }
    }
}
