/*
 * Immutable space point that can be projected onto Point2D for geometry that works in the plane.
 */
namespace Cartogram
{
    /// <summary>Immutable space point.</summary>
    internal struct Point3D
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Drops the height.</summary>
        public Point2D ToPoint2D()
        {
            return new Point2D(X, Y);
        }
    }
}
