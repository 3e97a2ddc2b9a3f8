using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>
    /// Тракторная задача в плоскости. Тянущая точка проходит по ломаной, ведомая точка сохраняет
    /// постоянное расстояние до неё — это и есть одно кинематическое звено.
    ///
    /// Внутреннее дробление держит сдвиг тянущей точки за один внутренний шаг не выше заданной доли базы.
    /// </summary>
    internal static class Tractrix
    {
        /// <summary>
        /// Each substep moves the pulling point by at most 5% of the base.
        /// </summary>
        public const double MaxAdvancePerBase = 0.05;

        /// <summary>Число внутренних шагов для одного обобщённого смещения тянущей точки.</summary>
        public static int RecommendedSubSteps(double advance, double baseLength)
        {
            if (baseLength <= 1e-9)
                return 1;
            // For base 8 m and advance 1 m, 1/(0.05·8)=2.5, which rounds up to 3 substeps.
            int n = (int)Math.Ceiling(advance / (MaxAdvancePerBase * baseLength));
            return n < 1 ? 1 : n;
        }

        /// <summary>
        /// Курс ведомой точки после шага тянущей точки к целевому положению. Метод средней точки
        /// по пройденному пути; subSteps задаёт число внутренних шагов.
        /// </summary>
        public static double Step(Vec2 from, Vec2 to, double heading, double baseLength, int subSteps)
        {
            Vec2 disp = to - from;
            double advance = disp.Length;
            // With no movement or a near-zero base, the heading is returned unchanged.
            if (advance < 1e-12 || baseLength <= 1e-9)
                return heading;

            // The pulling point is taken to move along the straight chord, so the chord direction
            // stays fixed for all substeps.
            double chordAngle = disp.Angle;
            int n = subSteps < 1 ? 1 : subSteps;
            double h = advance / n;
            double psi = heading;
            for (int i = 0; i < n; i++)
            {
                // dψ/ds = sin(chord − ψ)/base: the follower turns toward the pulling direction,
                // and faster with a shorter base.
                double sin1 = Math.Sin(chordAngle - psi) / baseLength;
                double midPsi = psi + sin1 * h / 2.0;
                double sin2 = Math.Sin(chordAngle - midPsi) / baseLength;
                psi = psi + sin2 * h;
            }
            // The heading is not wrapped, so callers compare headings through AngleDifference.
            return psi;
        }

        /// <summary>Шаг тянущей точки с автоматически выбранным дроблением.</summary>
        public static double Step(Vec2 from, Vec2 to, double heading, double baseLength)
        {
            double advance = (to - from).Length;
            int sub = RecommendedSubSteps(advance, baseLength);
            return Step(from, to, heading, baseLength, sub);
        }

        /// <summary>Кратчайшая разность курсов — угол складывания, знак от первого курса ко второму.</summary>
        public static double AngleDifference(double a, double b)
        {
            // The result lies in [-π, π]. For a=170° and b=−170°, the result is −20°.
            double d = a - b;
            while (d > Math.PI) d -= 2.0 * Math.PI;
            while (d < -Math.PI) d += 2.0 * Math.PI;
            return d;
        }
    }
}
