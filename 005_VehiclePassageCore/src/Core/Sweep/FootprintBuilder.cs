/*
 * Turns each simulation state into world-space outlines of every unit body and every wheel. Build
 * pairs link i with state.Poses[i], so the pose list must be indexed like the link list. Links
 * without a unit produce no polygon. Each outline is transformed point by point and set
 * counter-clockwise before it is stored. BuildAll keeps one footprint per state, in state order,
 * which the pairwise sweep of neighbouring footprints depends on.
 */
using System.Collections.Generic;
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Kinematics;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Core.Sweep
{
    internal sealed class Footprint
    {
        public double Station;
        public List<Poly> Bodies = new List<Poly>();
        public List<Poly> Wheels = new List<Poly>();
    }

    internal static class FootprintBuilder
    {
        public static Footprint Build(VehicleState state, IList<ChainLink> links)
        {
            var result = new Footprint { Station = state.Station };
            for (int i = 0; i < links.Count; i++)
            {
                var unit = links[i].Unit;
                if (unit == null)
                {
                    continue;
                }

                // The same index serves links and poses, so a skipped link still uses up its pose
                // slot and later units stay aligned.
                var pose = state.Poses[i];
                result.Bodies.Add(ToWorld(pose, VehicleGeometry.BodyOutline(unit)));

                foreach (var axle in unit.Axles)
                {
                    // Рулевые колёса несут текущим шагом угол поворота, прочие — 0.
                    var steer = axle.Type == AxleType.Steered ? state.SteerAngle : 0.0;
                    // Each axle adds two outlines, one per side through the boolean flag. Wheels
                    // therefore holds twice the axle count of each unit, in unit order.
                    result.Wheels.Add(ToWorld(pose, VehicleGeometry.WheelOutline(axle, true, steer)));
                    result.Wheels.Add(ToWorld(pose, VehicleGeometry.WheelOutline(axle, false, steer)));
                }
            }
            return result;
        }

        public static IList<Footprint> BuildAll(IList<VehicleState> states, IList<ChainLink> links)
        {
            var result = new List<Footprint>(states.Count);
            foreach (var state in states)
            {
                result.Add(Build(state, links));
            }
            return result;
        }

        private static Poly ToWorld(UnitPose pose, IList<Vec2> local)
        {
            var world = new Poly();
            foreach (var point in local)
            {
                world.Points.Add(pose.ToWorld(point));
            }
            // Gives every stored polygon the same winding before the hull and union steps use it.
            world.MakeCounterClockwise();
            return world;
        }
    }
}
