using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>
    /// Одно звено сборки для расчёта: машина, либо виртуальное дышло. Дышло не существует как
    /// отдельная машина, поэтому вводится в цепь промежуточным звеном без кузова.
    /// </summary>
    internal sealed class ChainLink
    {
        public VehicleUnit Unit;
        /// <summary>От ведущей точки до начала этого звена вдоль курса.</summary>
        public double LeadOffset;
        /// <summary>База звена для тракторной задачи: от ведущей точки до оси звена.</summary>
        public double BaseLength;
        /// <summary>Смещение сцепки этого звена назад от его переднего торца; в хвосте цепи всегда ноль.</summary>
        public double HitchOnThis;
        /// <summary>Предельный угол складывания относительно предыдущего звена, в градусах.</summary>
        public double MaxFoldAngleDeg;
        public bool IsVirtualDrawbar;
    }

    /// <summary>Разбивает состав машин на цепь расчётных звеньев, в которой каждая пара двигается независимо.</summary>
    internal static class KinematicChain
    {
        /// <summary>
        /// A null or empty vehicle gives an empty chain. Hitch is read without a null check, so
        /// every towed unit must have one, as VehicleValidation.Check requires.
        /// </summary>
        public static IList<ChainLink> Build(Vehicle vehicle, LeadPoint leadPoint)
        {
            var chain = new List<ChainLink>();
            if (vehicle == null || vehicle.Units.Count == 0)
                return chain;

            VehicleUnit tractor = vehicle.Units[0];
            // With a front-axle lead the reference point is the steered axle; otherwise it is the
            // equivalent axle.
            double leadOffset = leadPoint == LeadPoint.FrontAxle
                ? VehicleGeometry.SteeredAxleDist(tractor)
                : VehicleGeometry.EquivalentAxleDist(tractor);
            chain.Add(new ChainLink
            {
                Unit = tractor,
                LeadOffset = leadOffset,
                BaseLength = leadPoint == LeadPoint.FrontAxle
                    ? VehicleGeometry.EquivalentAxleDist(tractor) - VehicleGeometry.SteeredAxleDist(tractor)
                    : 0.0,
                MaxFoldAngleDeg = 0.0,
            });

            for (int i = 1; i < vehicle.Units.Count; i++)
            {
                VehicleUnit unit = vehicle.Units[i];
                Hitch hitch = unit.Hitch;
                // The hitch offset belongs to the link ahead, so it is written there once the next
                // unit is known. The last link keeps zero.
                chain[chain.Count - 1].HitchOnThis = hitch.OffsetOnTractor;

                // A drawbar becomes a bodiless link whose lead is the tractor's hitch point. Its
                // tail, DrawbarLength behind, is where the trailer's lead point ends up. The
                // drawbar link and the trailer link get the same fold limit.
                if (hitch.Kind == HitchKind.Drawbar)
                {
                    chain.Add(new ChainLink
                    {
                        Unit = null,
                        LeadOffset = 0.0,
                        BaseLength = hitch.DrawbarLength,
                        HitchOnThis = hitch.DrawbarLength,
                        MaxFoldAngleDeg = hitch.MaxFoldAngle,
                        IsVirtualDrawbar = true,
                    });
                }

                chain.Add(new ChainLink
                {
                    Unit = unit,
                    LeadOffset = hitch.OffsetOnTrailer,
                    BaseLength = VehicleGeometry.TowedBase(unit),
                    MaxFoldAngleDeg = hitch.MaxFoldAngle,
                });
            }
            return chain;
        }
    }
}
