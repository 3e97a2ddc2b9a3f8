/*
 * Bridges Point2D rings and Clipper2 PathD/PathsD values, and wraps the library's boolean
 * operations. Regions are built with outer rings counterclockwise and holes clockwise, so under
 * the NonZero fill rule holes become gaps and overlapping outers merge. Results are turned back
 * into outer-with-holes shapes by sorting rings on the sign of their area and assigning each hole
 * to an outer that contains it. Every operation passes the same rounding precision.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace Cartogram
{
    /// <summary>Converts between plane polygons and clipping regions and runs the boolean operations.</summary>
    internal static class PolygonConverter
    {
        /// <summary>
        /// Number of decimal places that Clipper2's double-precision operations keep in their
        /// results.
        /// </summary>
        private const int Decimals = 8;

        public static PathD ToRing(Point2D[] points)
        {
            PathD ring = new PathD(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                ring.Add(new PointD(points[i].X, points[i].Y));
            }

            return ring;
        }

        /// <summary>
        /// Returns a new PathD, reversed when its orientation does not match the one requested; the
        /// input array is left as it is. A zero-area ring counts as counterclockwise.
        /// </summary>
        private static PathD ToOrientedRing(Point2D[] points, bool counterClockwise)
        {
            PathD ring = ToRing(points);
            if ((PolygonMath.SignedArea(points) >= 0d) != counterClockwise)
            {
                ring.Reverse();
            }

            return ring;
        }

        public static Point2D[] ToPoints(PathD ring)
        {
            Point2D[] points = new Point2D[ring.Count];
            for (int i = 0; i < ring.Count; i++)
            {
                points[i] = new Point2D(ring[i].x, ring[i].y);
            }

            return points;
        }

        /// <summary>
        /// Outer ring is forced counterclockwise and holes clockwise, so that NonZero filling
        /// subtracts the holes.
        /// </summary>
        public static PathsD ToRegion(PolygonWithHoles shape)
        {
            PathsD region = new PathsD();
            region.Add(ToOrientedRing(shape.Outer, true));
            for (int i = 0; i < shape.Holes.Length; i++)
            {
                region.Add(ToOrientedRing(shape.Holes[i], false));
            }

            return region;
        }

        /// <summary>
        /// Puts all shapes into one PathsD; overlapping outer rings are merged only by the later
        /// boolean operation that uses this region.
        /// </summary>
        public static PathsD ToRegion(IEnumerable<PolygonWithHoles> shapes)
        {
            PathsD region = new PathsD();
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
        public static List<PolygonWithHoles> SplitToPolygons(PathsD region)
        {
            List<Point2D[]> outers = new List<Point2D[]>();
            List<Point2D[]> holes = new List<Point2D[]>();
            foreach (PathD ring in region)
            {
                Point2D[] points = ToPoints(ring);
                // Rings with fewer than three points are dropped.
                if (points.Length >= 3)
                {
                    // Zero or positive signed area counts as an outer ring; negative counts as a
                    // hole.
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

            // Each hole goes to the first outer, in list order, that contains the hole's first
            // vertex. A hole that no outer contains is dropped.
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

        public static PathsD Union(PathsD subject, PathsD clip)
        {
            return Clipper.Union(subject, clip, FillRule.NonZero, Decimals);
        }

        public static PathsD Difference(PathsD subject, PathsD clip)
        {
            return Clipper.Difference(subject, clip, FillRule.NonZero, Decimals);
        }

        public static PathsD Intersection(PathsD subject, PathsD clip)
        {
            return Clipper.Intersect(subject, clip, FillRule.NonZero, Decimals);
        }

        /// <summary>
        /// Union with an empty clip merges overlapping rings and normalises orientation, giving a
        /// NonZero-filled region.
        /// </summary>
        public static PathsD Simplify(PathsD region)
        {
            return Clipper.Union(region, new PathsD(), FillRule.NonZero, Decimals);
        }
    }
}
