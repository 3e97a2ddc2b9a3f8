/*
 * Clips one outline against a set of contours using Clipper2's double-precision paths, converting
 * vectors to Clipper points on the way in and back to vectors on the way out.
 */
using System.Collections.Generic;
using App.PaverLayout;
using Clipper2Lib;
using Enumerations;

namespace Dialogs
{
    /// <summary>
    /// Runs the outer contour and the holes through polygon clipping and returns the
    /// resulting regions that have at least three vertices.
    /// </summary>
    public sealed class PavingRegionBuilder : ILayoutCalculator
    {
        /// <summary>
        /// Number of decimal places Clipper keeps when rounding coordinates internally; 4 means
        /// steps of 0.0001 drawing units.
        /// </summary>
        private const int FixedPointScale = 4;

        public List<List<Vector2>> CalculateLayout(IList<Vector2> points, List<Vector2[]> contours)
        {
            PathsD subject = new PathsD { ToPolygon(points) };
            PathsD clipper = new PathsD();

            foreach (Vector2[] contour in contours)
                clipper.Add(ToPolygon(contour));

            // EvenOdd on the contours treats a point inside two nested contours as outside, so a
            // hole ring inside the outer ring is cut out of the result.
            PathsD solution = Clipper.Intersect(
                subject,
                clipper,
                FillRule.EvenOdd,
                FixedPointScale);

            var regions = new List<List<Vector2>>();

            foreach (PathD polygon in solution)
            {
                // Degenerate results such as slivers collapsed to lines are skipped.
                if (polygon.Count < 3)
                    continue;

                var region = new List<Vector2>(polygon.Count);

                foreach (PointD vertex in polygon)
                    region.Add(new Vector2(vertex.x, vertex.y));

                regions.Add(region);
            }

            return regions;
        }

        private static PathD ToPolygon(IList<Vector2> points)
        {
            PathD polygon = new PathD(points.Count);

            for (int index = 0; index < points.Count; index++)
            {
                polygon.Add(new PointD(
                    points[index].X,
                    points[index].Y));
            }

            return polygon;
        }
    }
}
