global using ClusterList = Enumerations.PolygonsD;
global using PointCluster = Enumerations.PolygonD;
global using ClusterPoint = Enumerations.PointD;
using System.Collections.Generic;
using Clipper2Lib;

namespace Enumerations
{
    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public sealed class PolygonD : List<PointD>
    {
        public PolygonD() { }

        public PolygonD(int capacity) : base(capacity) { }
    }

    public sealed class PolygonsD : List<PolygonD>
    {
    }

    /// <summary>
    /// Polygon clipping by the Clipper2 package: FillMode.None is the even-odd rule, FillMode.First non-zero.
    /// </summary>
    public static class PolygonClipping
    {
        public static PolygonsD Intersection(PolygonsD subject, PolygonsD clip, FillMode fillMode, int precision)
            => From(Clipper.Intersect(To(subject), To(clip), (FillRule)(int)fillMode, precision));

        internal static PathsD To(PolygonsD polygons)
        {
            var paths = new PathsD(polygons.Count);
            foreach (PolygonD polygon in polygons)
                paths.Add(To(polygon));
            return paths;
        }

        internal static PathD To(PolygonD polygon)
        {
            var path = new PathD(polygon.Count);
            foreach (PointD point in polygon)
                path.Add(new Clipper2Lib.PointD(point.X, point.Y));
            return path;
        }

        internal static PolygonsD From(PathsD paths)
        {
            var polygons = new PolygonsD();
            foreach (PathD path in paths)
            {
                var polygon = new PolygonD(path.Count);
                foreach (Clipper2Lib.PointD point in path)
                    polygon.Add(new PointD(point.x, point.y));
                polygons.Add(polygon);
            }
            return polygons;
        }
    }

    public static class Clusterer
    {
        public static PolygonsD Union(PolygonsD subject, PolygonsD? clip, FillMode fillMode, int precision)
            => PolygonClipping.From(Clipper.Union(PolygonClipping.To(subject), clip == null ? new PathsD() : PolygonClipping.To(clip), (FillRule)(int)fillMode, precision));

        public static double Area(PolygonsD polygons) => Clipper.Area(PolygonClipping.To(polygons));

        public static double Area(PolygonD polygon) => Clipper.Area(PolygonClipping.To(polygon));
    }
}
