/*
 * Simulates a chain of links moving along a centerline and produces one VehicleState per station.
 * Run keeps a heading and a lead point for every link in two arrays that it updates in place. At
 * each station the first link moves to the path point, and then each following link is dragged
 * through Tractrix.Step by the freshly moved hitch of the link ahead, so links must be processed
 * front to back. MakeState then derives the fold angles between neighbours and the steer angle of
 * the first link.
 */
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>Состояние состава на одной станции пути.</summary>
    internal sealed class VehicleState
    {
        /// <summary>
        /// Distance along the centerline at which this state was computed.
        /// </summary>
        public double Station;
        /// <summary>Положение каждого звена относительно земли.</summary>
        public UnitPose[] Poses;
        /// <summary>Угол рулевой оси ведущего звена, радианы.</summary>
        public double SteerAngle;
        /// <summary>Угол между предыдущим звеном и этим звеном, радианы; у ведущего — ноль.</summary>
        public double[] FoldAngles;
    }

    /// <summary>
    /// Расчёт проезда. Каждое звено отрабатывается отдельно: ведущее — с учётом выбранной
    /// ведущей точки (передняя управляющая ось либо середина приведённой оси тягача), прицеп —
    /// как обычный псевдо-трицикл с тянущей сцепкой. Каждое следующее звено цепляется за
    /// предыдущее тем же расчётом, что и прицеп.
    /// </summary>
    internal static class PassageSolver
    {
        public static IList<VehicleState> Run(ICenterline path, IList<double> stations, IList<ChainLink> links,
            LeadPoint leadPoint, double preRun)
        {
            var result = new List<VehicleState>();
            if (links.Count == 0 || stations.Count == 0)
                return result;

            int n = links.Count;
            var headings = new double[n];
            var leads = new Vec2[n];
            // Every link starts with the path heading at the first station, and each is placed at
            // the hitch of the link ahead, so the simulation begins with the chain straight.
            double initialHeading = path.HeadingAt(stations[0]);
            for (int i = 0; i < n; i++)
                headings[i] = initialHeading;
            leads[0] = path.PointAt(stations[0]);
            for (int i = 1; i < n; i++)
                leads[i] = HitchWorld(links, headings, leads, i - 1);

            UnitPose[] poses = MakePoses(links, headings, leads);
            result.Add(MakeState(stations[0], poses, links, headings, path, leadPoint));

            for (int s = 1; s < stations.Count; s++)
            {
                double station = stations[s];
                Vec2 target = path.PointAt(station);

                // Ведущее звено: при передней ведущей точке курс тянется за ней по тракторной задаче,
                // иначе берётся прямо с пути.
                if (leadPoint == LeadPoint.FrontAxle && links[0].BaseLength > 1e-9)
                    headings[0] = Tractrix.Step(leads[0], target, headings[0], links[0].BaseLength);
                else
                    headings[0] = ContinuousHeading(headings[0], path.HeadingAt(station));
                leads[0] = target;

                for (int i = 1; i < n; i++)
                {
                    // headings[i-1] and leads[i-1] already hold this station's values, so the
                    // hitch is where the link ahead now stands.
                    Vec2 hitch = HitchWorld(links, headings, leads, i - 1);
                    headings[i] = Tractrix.Step(leads[i], hitch, headings[i], links[i].BaseLength);
                    leads[i] = hitch;
                }

                poses = MakePoses(links, headings, leads);
                result.Add(MakeState(station, poses, links, headings, path, leadPoint));
            }

            // Отбрасываем разгонный участок до станции preRun.
            if (preRun > 0.0)
            {
                var trimmed = new List<VehicleState>();
                foreach (VehicleState state in result)
                    if (state.Station >= preRun)
                        trimmed.Add(state);
                if (trimmed.Count > 0)
                    return trimmed;
            }
            return result;
        }

        /// <summary>Мировая точка сцепки звена.</summary>
        private static Vec2 HitchWorld(IList<ChainLink> links, double[] headings, Vec2[] leads, int index)
        {
            // The hitch lies HitchOnThis back from the front edge, and the front edge lies
            // LeadOffset ahead of the lead point. For example, offsets of 1.2 and 5 put the hitch
            // 3.8 behind the lead point along the heading.
            var pose = new UnitPose(leads[index], headings[index], links[index].LeadOffset);
            return pose.ToWorld(new Vec2(links[index].HitchOnThis, 0.0));
        }

        private static UnitPose[] MakePoses(IList<ChainLink> links, double[] headings, Vec2[] leads)
        {
            var poses = new UnitPose[links.Count];
            for (int i = 0; i < links.Count; i++)
                poses[i] = new UnitPose(leads[i], headings[i], links[i].LeadOffset);
            return poses;
        }

        private static VehicleState MakeState(double station, UnitPose[] poses, IList<ChainLink> links,
            double[] headings, ICenterline path, LeadPoint leadPoint)
        {
            var folds = new double[links.Count];
            // folds[0] stays zero. Each other entry is the previous link's heading minus this
            // link's heading, wrapped to within ±π.
            for (int i = 1; i < links.Count; i++)
                folds[i] = Tractrix.AngleDifference(headings[i - 1], headings[i]);
            return new VehicleState
            {
                Station = station,
                Poses = poses,
                SteerAngle = Steer(links, headings, path, station, leadPoint),
                FoldAngles = folds,
            };
        }

        private static double Steer(IList<ChainLink> links, double[] headings, ICenterline path,
            double station, LeadPoint leadPoint)
        {
            // For a front lead point, the steer angle is how far the path direction differs from
            // the body heading. Otherwise it follows atan(wheelbase × curvature); for example,
            // wheelbase 4 and curvature 0.1 give about 0.381 rad.
            if (leadPoint == LeadPoint.FrontAxle)
                return Tractrix.AngleDifference(path.HeadingAt(station), headings[0]);
            // A first link without a unit yields zero steer.
            VehicleUnit tractor = links[0].Unit;
            return tractor == null ? 0.0 : Math.Atan(VehicleGeometry.Wheelbase(tractor) * path.CurvatureAt(station));
        }

        private static double ContinuousHeading(double previous, double raw)
        {
            return previous + Tractrix.AngleDifference(raw, previous);
        }
    }
}
