// Stand-in of AutoCAD's Autodesk.AutoCAD.Geometry (acdbmgd): points, vectors, matrices and collections.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Tolerance
    {
        public static Tolerance Global { get; } = new Tolerance(1e-10, 1e-10);
        /// <summary>
        /// The equalVector argument is dropped and no EqualVector property exists, unlike AutoCAD's
        /// Tolerance, which keeps both values.
        /// </summary>
        public Tolerance(double equalVector, double equalPoint) { EqualPoint = equalPoint; }
        public double EqualPoint { get; }
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public override string ToString() => $"({X},{Y})";
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public partial struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() => Length == 0 ? this : this / Length;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector3d operator *(Vector3d v, double k) => new Vector3d(v.X * k, v.Y * k, v.Z * k);
        public static Vector3d operator /(Vector3d v, double k) => new Vector3d(v.X / k, v.Y / k, v.Z / k);
    }

    /// <summary>Affine 4x4 matrix, row-major; points are columns.</summary>
    public partial struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(null);
        public double this[int row, int column] => M[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double k, Point3d c) =>
            new Matrix3d(new double[] { k, 0, 0, c.X * (1 - k), 0, k, 0, c.Y * (1 - k), 0, 0, k, c.Z * (1 - k), 0, 0, 0, 1 });

        /// <summary>Rotation about an axis through a point (Rodrigues).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1
            };
            var rot = new Matrix3d(r);
            var moved = rot.Apply(center);
            return Displacement(center - moved) * rot;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(
                m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
    }

    public partial struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public partial class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(int capacity) : base(capacity) { }
        public Point2dCollection(Point2d[] points) : base(points) { }
    }

    public partial class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public partial class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(int capacity) : base(capacity) { }
        public DoubleCollection(double[] values) : base(values) { }
    }

    public partial class IntegerCollection : List<int>
    {
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Interval
    {
        public Interval(double lower, double upper, double tolerance) { LowerBound = lower; UpperBound = upper; }
        public double LowerBound { get; }
        public double UpperBound { get; }
    }

    public partial class PointOnCurve2d
    {
        public PointOnCurve2d(Point2d point) { Point = point; }
        public Point2d Point { get; }
    }

    public abstract partial class Curve2d
    {
        public abstract Point2d StartPoint { get; }
        public abstract Point2d EndPoint { get; }
        public Interval GetInterval() => new Interval(0, 1, 0);
        internal abstract Point2d At(double t);

        /// <summary>
        /// approxEps is ignored: the range is cut into steps of at most 0.05 in parameter, so 0 to
        /// 1 gives 20 steps and 21 points, while AutoCAD spaces samples by the given approximation
        /// tolerance.
        /// </summary>
        public PointOnCurve2d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(toParameter - fromParameter) / 0.05));
            var pts = new PointOnCurve2d[n + 1];
            for (int i = 0; i <= n; i++) pts[i] = new PointOnCurve2d(At(fromParameter + (toParameter - fromParameter) * i / n));
            return pts;
        }
    }

    public partial class LineSegment2d : Curve2d
    {
        public LineSegment2d(Point2d start, Point2d end) { _s = start; _e = end; }
        private readonly Point2d _s, _e;
        public override Point2d StartPoint => _s;
        public override Point2d EndPoint => _e;
        internal override Point2d At(double t) => new Point2d(_s.X + (_e.X - _s.X) * t, _s.Y + (_e.Y - _s.Y) * t);
    }

    public partial class Curve2dCollection : List<Curve2d>
    {
    }
}
