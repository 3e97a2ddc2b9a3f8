/*
 * Builds station lists along a centerline, each starting at 0 and ending at the path length.
 * Sample sizes each step so the heading turns by about angleStepDeg, clamped between minStep and
 * maxStep. SampleUniform uses a fixed step.
 */
namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>Выборка станций вдоль пути: шаг привязан к допуску и быстрее всего меняющейся кривизне.</summary>
    internal static class PathSampler
    {
        public static IList<double> Sample(ICenterline path, double angleStepDeg, double minStep, double maxStep)
        {
            if (minStep <= 0.0) minStep = 0.01;
            if (maxStep < minStep) maxStep = minStep;
            double maxAngle = angleStepDeg * Math.PI / 180.0;

            var result = new List<double> { 0.0 };
            double s = 0.0;
            while (s < path.Length)
            {
                double kappa = Math.Abs(path.CurvatureAt(s));
                // For example, 2° and curvature 0.1 give 0.0349 / 0.1 ≈ 0.35 before clamping, and
                // a straight stretch gets maxStep.
                double step = kappa < 1e-9 ? maxStep : maxAngle / kappa;
                if (step < minStep) step = minStep;
                else if (step > maxStep) step = maxStep;
                s += step;
                // The end is appended separately, so the last gap can be shorter than minStep.
                if (s >= path.Length)
                    break;
                result.Add(s);
            }
            result.Add(path.Length);
            return result;
        }

        public static IList<double> SampleUniform(ICenterline path, double step)
        {
            if (step <= 0.0) step = 1.0;
            var result = new List<double>();
            for (double s = 0.0; s < path.Length; s += step)
                result.Add(s);
            result.Add(path.Length);
            return result;
        }
    }
}
