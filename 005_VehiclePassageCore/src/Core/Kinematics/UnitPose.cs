using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>Положение звена: ведущая точка и курс.</summary>
    internal struct UnitPose
    {
        public Vec2 Lead;
        /// <summary>Курс корпуса, радианы, против часовой от оси абсцисс.</summary>
        public double Heading;
        /// <summary>Расстояние вдоль курса от ведущей точки до переднего торца звена.</summary>
        public double LeadOffset;

        public UnitPose(Vec2 lead, double heading, double leadOffset)
        {
            Lead = lead;
            Heading = heading;
            LeadOffset = leadOffset;
        }

        public Vec2 Forward
        {
            get { return Vec2.FromAngle(Heading); }
        }

        public Vec2 FrontEdge
        {
            // The front edge lies LeadOffset ahead of the lead point along the heading.
            get { return Lead + Forward * LeadOffset; }
        }

        /// <summary>
        /// Мировое положение местной точки (X — смещение от переднего торца назад, Y — влево).
        /// </summary>
        public Vec2 ToWorld(Vec2 local)
        {
            Vec2 f = Forward;
            Vec2 l = f.Left();
            // Local X is subtracted because it measures backward: local (2,0) lies 2 m behind the
            // front edge.
            return FrontEdge - f * local.X + l * local.Y;
        }
    }
}
