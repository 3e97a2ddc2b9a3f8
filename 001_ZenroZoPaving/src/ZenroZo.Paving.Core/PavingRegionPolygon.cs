using System.Collections.Generic;
using App.PaverLayout;
using Enumerations;

namespace Dialogs
{
    /// <summary>
    /// Runs the outer contour and the holes through polygon clipping and returns the
    /// resulting regions that have at least three vertices.
    /// </summary>
    public sealed class PavingRegionBuilder : ILayoutCalculator
    {
        private const int FixedPointScale = 4;

        public List<List<Vector2>> CalculateLayout(IList<Vector2> points, List<Vector2[]> contours)
        {
            PolygonsD subject = new PolygonsD { ToPolygon(points) };
            PolygonsD clipper = new PolygonsD();

            foreach (Vector2[] contour in contours)
                clipper.Add(ToPolygon(contour));

            PolygonsD solution = PolygonClipping.Intersection(
                subject,
                clipper,
                FillMode.None,
                FixedPointScale);

            var regions = new List<List<Vector2>>();

            foreach (PolygonD polygon in solution)
            {
                if (polygon.Count < 3)
                    continue;

                var region = new List<Vector2>(polygon.Count);

                foreach (PointD vertex in polygon)
                    region.Add(new Vector2(vertex.X, vertex.Y));

                regions.Add(region);
            }

            return regions;
        }

        private static PolygonD ToPolygon(IList<Vector2> points)
        {
            PolygonD polygon = new PolygonD(points.Count);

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
