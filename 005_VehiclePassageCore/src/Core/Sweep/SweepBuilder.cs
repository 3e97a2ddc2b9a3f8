/*
 * Builds swept corridors from an ordered sequence of footprints. Bodies and wheels are handled
 * separately: each is hulled pairwise between neighbouring steps, and the hulls are united. An
 * optional clearance band is made by offsetting the united body corridor. Empty input yields three
 * empty lists.
 */
using System.Collections.Generic;
using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Sweep
{
    internal sealed class SweepResult
    {
        public IList<Poly> BodyCorridor = new List<Poly>();
        public IList<Poly> WheelCorridor = new List<Poly>();
        public IList<Poly> ClearanceCorridor = new List<Poly>();
    }

    internal static class SweepBuilder
    {
        public static SweepResult Build(IList<Footprint> footprints, double clearance)
        {
            var result = new SweepResult();
            if (footprints.Count == 0)
            {
                return result;
            }

            result.BodyCorridor = ClipperBridge.Union(HullPairs(footprints, true));
            result.WheelCorridor = ClipperBridge.Union(HullPairs(footprints, false));
            // A clearance at or below 1e-9 counts as none and leaves the clearance corridor empty.
            result.ClearanceCorridor = clearance > 1e-9
                ? ClipperBridge.Offset(result.BodyCorridor, clearance)
                : new List<Poly>();
            return result;
        }

        /// <summary>
        /// Попарные выпуклые оболочки соседних отпечатков: объединение оболочек заметает
        /// всё пространство между двумя положениями (см. §11.3).
        /// </summary>
        private static IList<Poly> HullPairs(IList<Footprint> footprints, bool body)
        {
            var result = new List<Poly>();
            // A single footprint has no motion to sweep, so its polygons are passed on as they
            // are.
            if (footprints.Count == 1)
            {
                result.AddRange(body ? footprints[0].Bodies : footprints[0].Wheels);
                return result;
            }

            for (int i = 0; i < footprints.Count - 1; i++)
            {
                var a = body ? footprints[i].Bodies : footprints[i].Wheels;
                var b = body ? footprints[i + 1].Bodies : footprints[i + 1].Wheels;
                // Polygons are matched by position j. When the counts differ, the extras in the
                // longer list get no hull: 3 bodies followed by 2 give 2 hulls.
                var count = a.Count < b.Count ? a.Count : b.Count;
                for (int j = 0; j < count; j++)
                {
                    result.Add(Hull.OfPair(a[j], b[j]));
                }
            }
            return result;
        }
    }
}
