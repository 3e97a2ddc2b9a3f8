/*
 * Validates a vehicle's units before any calculation and returns every problem found as a readable
 * message. Check stops early only when there is no vehicle or no units. Otherwise each unit goes
 * through CheckUnit, which applies the size, overhang and axle rules to every unit. It then
 * applies the leading-unit rules to the first unit and the hitch rules, measured against the unit
 * ahead, to the rest.
 */
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>
    /// Проверка геометрии машины перед расчётом. Найденные нарушения собираются текстом — показать
    /// пользователю одним сообщением важнее, чем падать на первом же сбое внутри решателя.
    /// </summary>
    internal static class VehicleValidation
    {
        /// <summary>Наибольший допустимый угол поворота управляемых колёс, в градусах.</summary>
        public const double MaxAllowedSteerAngleDeg = 60.0;

        /// <summary>Возвращает список нарушений, пустой — если всё в порядке.</summary>
        public static IList<string> Check(Vehicle vehicle)
        {
            var errors = new List<string>();
            if (vehicle == null)
            {
                errors.Add("Машина не задана.");
                return errors;
            }
            // A missing name is recorded, but checking continues.
            if (string.IsNullOrEmpty(vehicle.Name))
                errors.Add("У машины нет названия.");
            if (vehicle.Units == null || vehicle.Units.Count == 0)
            {
                errors.Add("У машины нет ни одного звена.");
                return errors;
            }

            // Errors from all units collect in unit order, so one call reports every problem at
            // once.
            for (int i = 0; i < vehicle.Units.Count; i++)
                CheckUnit(vehicle, i, errors);
            return errors;
        }

        private static void CheckUnit(Vehicle vehicle, int index, List<string> errors)
        {
            VehicleUnit unit = vehicle.Units[index];
            // An unnamed unit is labelled by its 1-based position.
            string where = string.IsNullOrEmpty(unit.Name) ? "Звено " + (index + 1) : unit.Name;

            if (unit.Length <= 0.0) errors.Add(where + ": длина должна быть больше нуля.");
            if (unit.Width <= 0.0) errors.Add(where + ": ширина должна быть больше нуля.");
            if (unit.FrontOverhang < 0.0 || unit.RearOverhang < 0.0)
                errors.Add(where + ": свес не может быть отрицательным.");
            // The sum of the overhangs must be strictly less than the length, so length 10 with
            // overhangs 3 and 7 fails. The check is skipped when the length is not positive,
            // because that is already reported.
            if (unit.Length > 0.0 && unit.FrontOverhang + unit.RearOverhang >= unit.Length)
                errors.Add(where + ": сумма свесов не должна быть больше длины кузова.");

            bool steered = false;
            if (unit.Axles == null || unit.Axles.Count == 0)
                errors.Add(where + ": нет ни одной оси.");
            else
            {
                foreach (Axle axle in unit.Axles)
                {
                    // Each axle is checked separately, so several faulty axles add several
                    // messages. Positions from 0 to Length inclusive are accepted.
                    if (axle.Dist < 0.0 || axle.Dist > unit.Length)
                        errors.Add(where + ": ось вне кузова, положение " + axle.Dist.ToString("F2") + " м.");
                    if (axle.Track <= 0.0) errors.Add(where + ": колея должна быть больше нуля.");
                    if (axle.WheelWidth <= 0.0) errors.Add(where + ": ширина колеса должна быть больше нуля.");
                    if (axle.WheelRadius <= 0.0) errors.Add(where + ": радиус колеса должен быть больше нуля.");
                    if (axle.Type == AxleType.Steered)
                    {
                        steered = true;
                        // The accepted range is above 0 up to and including 60 degrees.
                        if (axle.MaxSteerAngle <= 0.0 || axle.MaxSteerAngle > MaxAllowedSteerAngleDeg)
                            errors.Add(where + ": максимальный угол поворота колёс должен быть в пределах "
                                + "от 0 до " + MaxAllowedSteerAngleDeg.ToString("F0") + " градусов.");
                    }
                }
            }

            if (index == 0)
            {
                if (unit.Hitch != null) errors.Add(where + ": у ведущего звена не может быть сцепки.");
                if (!steered) errors.Add(where + ": у ведущего звена нет управляемой оси.");
                // Wheelbase is checked only when a steered axle exists, so a missing steered axle
                // produces a single message.
                if (steered && VehicleGeometry.Wheelbase(unit) <= 0.0)
                    errors.Add(where + ": управляемая ось должна стоять впереди неуправляемых.");
                // The first unit skips the hitch rules below.
                return;
            }

            if (unit.Hitch == null)
            {
                // Without a hitch there is nothing to measure, so the remaining hitch checks are
                // skipped.
                errors.Add(where + ": у буксируемого звена нет сцепки.");
                return;
            }
            VehicleUnit tractor = vehicle.Units[index - 1];
            Hitch hitch = unit.Hitch;
            // The tractor-side hitch offset is checked against the preceding unit's length.
            if (hitch.OffsetOnTractor < 0.0 || hitch.OffsetOnTractor > tractor.Length)
                errors.Add(where + ": точка сцепки вне предыдущего звена.");
            if (hitch.OffsetOnTrailer < 0.0 || hitch.OffsetOnTrailer > unit.Length)
                errors.Add(where + ": точка сцепки вне этого звена.");
            if (hitch.Kind == HitchKind.Drawbar && hitch.DrawbarLength <= 0.0)
                errors.Add(where + ": длина дышла должна быть больше нуля.");
            // Both 0 and 180 are rejected.
            if (hitch.MaxFoldAngle <= 0.0 || hitch.MaxFoldAngle >= 180.0)
                errors.Add(where + ": предельный угол складывания должен быть в пределах от 0 до 180 градусов.");
            // The towed base must be positive whatever the hitch kind.
            if (VehicleGeometry.TowedBase(unit) <= 0.0)
                errors.Add(where + ": ось звена должна стоять позади точки сцепки.");
        }
    }
}
