/*
 * Chooses which simulation steps to keep, returning their indices in ascending order. The first
 * step is always kept, and the last is kept whenever there is more than one step. A step in
 * between is kept when the station has advanced by stepByLength, or the lead unit's heading has
 * turned by stepByAngleDeg, since the last kept step.
 */
using System.Collections.Generic;
using ZenroZo.VehiclePassage.Core.Kinematics;

namespace ZenroZo.VehiclePassage.Core.Sweep
{
    /// <summary>
    /// Прореживание шагов симуляции как опция, а не как основа расчёта
    /// (см. §7 и пример 6 в §16.3).
    /// </summary>
    internal static class FootprintPicker
    {
        public static IList<int> Pick(IList<VehicleState> states, double stepByLength, double stepByAngleDeg)
        {
            var result = new List<int>();
            if (states.Count == 0)
            {
                return result;
            }

            result.Add(0);
            var lastStation = states[0].Station;
            var lastHeading = states[0].Poses[0].Heading;
            // Converts degrees to radians. A limit of zero or below switches off the angle test,
            // and stepByLength of zero or below switches off the length test; with both off, only
            // the first and last steps remain.
            var angleLimit = stepByAngleDeg * System.Math.PI / 180.0;

            // The loop stops short of the last index, which is appended below, so it is never
            // added twice. Example: stations 0,1,2,3,4 with stepByLength 2 and no angle limit give
            // indices 0, 2 and 4.
            for (int i = 1; i < states.Count - 1; i++)
            {
                var dStation = states[i].Station - lastStation;
                var dHeading = System.Math.Abs(Tractrix.AngleDifference(states[i].Poses[0].Heading, lastHeading));
                var byLength = stepByLength > 0 && dStation >= stepByLength;
                var byAngle = angleLimit > 0 && dHeading >= angleLimit;
                if (byLength || byAngle)
                {
                    result.Add(i);
                    lastStation = states[i].Station;
                    lastHeading = states[i].Poses[0].Heading;
                }
            }

            if (states.Count > 1)
            {
                result.Add(states.Count - 1);
            }
            return result;
        }
    }
}
