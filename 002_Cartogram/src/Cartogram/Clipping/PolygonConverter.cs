using System.Collections.Generic;
using Codes;

namespace Cartogram
{
    /// <summary>Converts between plane polygons and clipping regions and runs the boolean operations.</summary>
    internal static class PolygonConverter
    {
        private const int Decimals = 8;

        public static Ring ToRing(Point2D[] points)
        {
            Ring ring = new Ring(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                ring.Add(new Vertex(points[i].X, points[i].Y));
            }

            return ring;
        }

        private static Ring ToOrientedRing(Point2D[] points, bool counterClockwise)
        {
            Ring ring = ToRing(points);
            if ((PolygonMath.SignedArea(points) >= 0d) != counterClockwise)
            {
                ring.Reverse();
            }

            return ring;
        }

        public static Point2D[] ToPoints(Ring ring)
        {
            Point2D[] points = new Point2D[ring.Count];
            for (int i = 0; i < ring.Count; i++)
            {
                points[i] = new Point2D(ring[i].X, ring[i].Y);
            }

            return points;
        }

        public static Region ToRegion(PolygonWithHoles shape)
        {
            Region region = new Region();
            region.Add(ToOrientedRing(shape.Outer, true));
            for (int i = 0; i < shape.Holes.Length; i++)
            {
                region.Add(ToOrientedRing(shape.Holes[i], false));
            }

            return region;
        }

        public static Region ToRegion(IEnumerable<PolygonWithHoles> shapes)
        {
            Region region = new Region();
            foreach (PolygonWithHoles shape in shapes)
            {
                region.Add(ToOrientedRing(shape.Outer, true));
                for (int i = 0; i < shape.Holes.Length; i++)
                {
                    region.Add(ToOrientedRing(shape.Holes[i], false));
                }
            }

            return region;
        }

        /// <summary>Groups the rings of a region into outer rings with the holes they contain.</summary>
        public static List<PolygonWithHoles> SplitToPolygons(Region region)
        {
            List<Point2D[]> outers = new List<Point2D[]>();
            List<Point2D[]> holes = new List<Point2D[]>();
            foreach (Ring ring in region)
            {
                Point2D[] points = ToPoints(ring);
                if (points.Length >= 3)
                {
                    if (PolygonMath.SignedArea(points) >= 0d)
                    {
                        outers.Add(points);
                    }
                    else
                    {
                        holes.Add(points);
                    }
                }
            }

            List<PolygonWithHoles> result = new List<PolygonWithHoles>(outers.Count);
            List<List<Point2D[]>> holesByOuter = new List<List<Point2D[]>>(outers.Count);
            for (int i = 0; i < outers.Count; i++)
            {
                holesByOuter.Add(new List<Point2D[]>());
            }

            foreach (Point2D[] hole in holes)
            {
                for (int i = 0; i < outers.Count; i++)
                {
                    if (PolygonMath.ContainsPoint(outers[i], hole[0]))
                    {
                        holesByOuter[i].Add(hole);
                        break;
                    }
                }
            }

            for (int i = 0; i < outers.Count; i++)
            {
                result.Add(new PolygonWithHoles(outers[i], holesByOuter[i].ToArray()));
            }

            return result;
        }

        public static Region Union(Region subject, Region clip)
        {
            return RegionOperations.Union(subject, clip, Phase.Start, Decimals);
        }

        public static Region Difference(Region subject, Region clip)
        {
            return RegionOperations.Difference(subject, clip, Phase.Start, Decimals);
        }

        public static Region Intersection(Region subject, Region clip)
        {
            return RegionOperations.Intersect(subject, clip, Phase.Start, Decimals);
        }

        public static Region Simplify(Region region)
        {
            return RegionOperations.Union(region, new Region(), Phase.Start, Decimals);
        }
    }
}
