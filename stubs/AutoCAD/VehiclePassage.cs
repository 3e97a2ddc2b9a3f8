// Stand-in of Civil 3D's alignment and feature line (AeccDbMgd), as Vehicle passage (005) reads them: an alignment's
// name, its station range and the point at a station and offset; a feature line's points by their kind.
// The alignment's geometry is a chain of tangents through its PI points; the feature line has PI points only.
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil
{
    public enum FeatureLinePointType { PIPoint = 1, ElevationPoint = 2, AllPoints = 3 }
}

namespace Autodesk.Civil.DatabaseServices
{
    public partial class Alignment : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        private readonly Polyline _path = new Polyline();

        internal Alignment(string name, double startingStation, IList<Point3d> points)
        {
            Name = name;
            StartingStation = startingStation;
            foreach (var p in points) _path.AddVertexAt(_path.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
        }

        public string Name { get; set; }
        public double StartingStation { get; }
        public double EndingStation => StartingStation + _path.Length;

        /// <summary>The point at a station, moved by the offset to the right of the alignment (left when negative).</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            double dist = station - StartingStation;
            if (dist < -1e-9 || dist > _path.Length + 1e-9) throw new AcException(ErrorStatus.InvalidInput, "Станция вне трассы");
            dist = Math.Max(0, Math.Min(_path.Length, dist));
            Point3d p = _path.GetPointAtDist(dist);
            Vector3d t = _path.GetFirstDerivative(_path.GetParameterAtDistance(dist)).GetNormal();
            easting = p.X + offset * t.Y;
            northing = p.Y - offset * t.X;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, _path.NumberOfVertices).Select(_path.GetPoint3dAt);
        internal override string Describe() => FormattableString.Invariant($"«{Name}» ПК {StartingStation}–{EndingStation}: ") + _path.Describe();
    }

    public partial class FeatureLine : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        private readonly List<Point3d> _points;

        internal FeatureLine(IList<Point3d> points) { _points = points.ToList(); }

        /// <summary>Points of the kind asked for: all its points are PI points, none is an elevation point only.</summary>
        public Point3dCollection GetPoints(FeatureLinePointType type)
            => type == FeatureLinePointType.ElevationPoint ? new Point3dCollection() : new Point3dCollection(_points.ToArray());

        internal override IEnumerable<Point3d> ExtentPoints() => _points;
        internal override string Describe() => string.Join("; ", _points.Select(p => p.ToString()));
    }
}
