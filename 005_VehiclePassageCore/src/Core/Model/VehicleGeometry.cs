using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>
    /// Геометрия звена в его местной системе: X — назад от переднего торца, Y — влево (как UnitPose.ToWorld).
    /// </summary>
    internal static class VehicleGeometry
    {
        /// <summary>Положение управляемой оси (среднее управляемых); 0, если их нет.</summary>
        public static double SteeredAxleDist(VehicleUnit unit)
        {
            var steered = unit.Axles.Where(a => a.Type == AxleType.Steered).ToList();
            return steered.Count == 0 ? 0.0 : steered.Average(a => a.Dist);
        }

        /// <summary>Положение приведённой неповоротной оси (среднее неуправляемых); при их отсутствии — всех осей.</summary>
        public static double EquivalentAxleDist(VehicleUnit unit)
        {
            var fixedAxles = unit.Axles.Where(a => a.Type == AxleType.Fixed).ToList();
            if (fixedAxles.Count == 0) fixedAxles = unit.Axles;
            return fixedAxles.Count == 0 ? 0.0 : fixedAxles.Average(a => a.Dist);
        }

        /// <summary>База ведущего звена: от управляемой оси до приведённой.</summary>
        public static double Wheelbase(VehicleUnit unit) => EquivalentAxleDist(unit) - SteeredAxleDist(unit);

        /// <summary>База буксируемого звена: от точки сцепки до приведённой оси.</summary>
        public static double TowedBase(VehicleUnit unit)
            => EquivalentAxleDist(unit) - (unit.Hitch == null ? 0.0 : unit.Hitch.OffsetOnTrailer);

        /// <summary>
        /// Наименьший радиус, который описывает середина управляемой оси при наибольшем угле поворота:
        /// база / sin(угол). Без управляемой оси — бесконечность.
        /// </summary>
        public static double MinTurnRadius(VehicleUnit unit)
        {
            var steered = unit.Axles.Where(a => a.Type == AxleType.Steered).ToList();
            double wheelbase = Wheelbase(unit);
            if (steered.Count == 0 || wheelbase <= 0.0) return double.PositiveInfinity;
            double angle = steered.Max(a => a.MaxSteerAngle) * Math.PI / 180.0;
            return angle <= 0.0 ? double.PositiveInfinity : wheelbase / Math.Sin(angle);
        }

        /// <summary>Длина состава от переднего торца первого звена до заднего торца последнего.</summary>
        public static double OverallLength(Vehicle vehicle)
        {
            double offset = 0.0, front = 0.0, rear = 0.0;
            for (int i = 0; i < vehicle.Units.Count; i++)
            {
                VehicleUnit unit = vehicle.Units[i];
                if (i > 0 && unit.Hitch != null)
                    offset += unit.Hitch.OffsetOnTractor - unit.Hitch.OffsetOnTrailer
                        + (unit.Hitch.Kind == HitchKind.Drawbar ? unit.Hitch.DrawbarLength : 0.0);
                front = Math.Min(front, offset);
                rear = Math.Max(rear, offset + unit.Length);
            }
            return rear - front;
        }

        /// <summary>Контур кузова.</summary>
        public static IList<Vec2> BodyOutline(VehicleUnit unit)
        {
            double h = unit.Width / 2.0;
            return new List<Vec2> { new Vec2(0, -h), new Vec2(unit.Length, -h), new Vec2(unit.Length, h), new Vec2(0, h) };
        }

        /// <summary>Контур колеса оси (левого или правого), повёрнутого на угол steer (рад, + — влево).</summary>
        public static IList<Vec2> WheelOutline(Axle axle, bool left, double steer)
        {
            var center = new Vec2(axle.Dist, (left ? 1 : -1) * axle.Track / 2.0);
            double r = axle.WheelRadius, w = axle.WheelWidth / 2.0;
            double cos = Math.Cos(steer), sin = Math.Sin(steer);
            var result = new List<Vec2>();
            foreach (var c in new[] { new Vec2(-r, -w), new Vec2(r, -w), new Vec2(r, w), new Vec2(-r, w) })
                result.Add(center + new Vec2(c.X * cos + c.Y * sin, -c.X * sin + c.Y * cos));
            return result;
        }
    }
}
