/*
 * Represents a centerline as a polyline with cumulative stations. The constructor drops
 * consecutive repeated points, accumulates segment lengths and stores a signed curvature for each
 * vertex. Every query calls Locate to find the segment and fraction for a station. Position and
 * curvature are interpolated linearly, while heading stays constant along each segment.
 */
using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics
{
    /// <summary>Ось, заданная ломаной из точек; кривизна — по вершинам, между ними линейная.</summary>
    internal sealed class PolylineCenterline : ICenterline
    {
        private readonly List<Vec2> _points;
        private readonly double[] _stations;
        private readonly double[] _curvature;

        public PolylineCenterline(IList<Vec2> points)
        {
            _points = new List<Vec2>();
            foreach (Vec2 point in points)
            {
                // Only a point within 1e-9 of the previously kept point is dropped; a repeat
                // further back in the list is kept.
                if (_points.Count == 0 || _points[_points.Count - 1].Distance(point) > 1e-9)
                    _points.Add(point);
            }
            if (_points.Count < 2)
                throw new ArgumentException("В пути меньше двух различных точек.");

            // Each entry is the cumulative distance from the first point; for example,
            // (0,0),(3,0),(3,4) give 0, 3 and 7.
            _stations = new double[_points.Count];
            for (int i = 1; i < _points.Count; i++)
                _stations[i] = _stations[i - 1] + _points[i - 1].Distance(_points[i]);

            _curvature = new double[_points.Count];
            for (int i = 1; i < _points.Count - 1; i++)
                _curvature[i] = Menger(_points[i - 1], _points[i], _points[i + 1]);
            // The end vertices copy their neighbour's curvature, so with only two points both stay
            // 0.
            _curvature[0] = _curvature.Length > 1 ? _curvature[1] : 0.0;
            _curvature[_curvature.Length - 1] =
                _curvature.Length > 1 ? _curvature[_curvature.Length - 2] : 0.0;
        }

        public double Length
        {
            get { return _stations[_stations.Length - 1]; }
        }

        public IList<Vec2> Points
        {
            get { return _points; }
        }

        public Vec2 PointAt(double station)
        {
            int i;
            double t = Locate(station, out i);
            return _points[i] + (_points[i + 1] - _points[i]) * t;
        }

        public double HeadingAt(double station)
        {
            int i;
            Locate(station, out i);
            // At a vertex, Locate chooses the segment that starts there, so the heading switches
            // to the next segment exactly at the vertex.
            return (_points[i + 1] - _points[i]).Angle;
        }

        public double CurvatureAt(double station)
        {
            int i;
            double t = Locate(station, out i);
            return _curvature[i] * (1.0 - t) + _curvature[i + 1] * t;
        }

        /// <summary>Возвращает индекс отрезка и долю от его начала; при выходе за пределы — крайние отрезки.</summary>
        private double Locate(double station, out int index)
        {
            // Stations outside the path clamp to the first or last point, so nothing is
            // extrapolated.
            if (station <= 0.0)
            {
                index = 0;
                return 0.0;
            }
            if (station >= Length)
            {
                index = _points.Count - 2;
                return 1.0;
            }
            int lo = 0;
            int hi = _stations.Length - 1;
            // The binary search keeps _stations[lo] ≤ station < _stations[hi] until the two
            // indices are adjacent.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (_stations[mid] <= station) lo = mid; else hi = mid;
            }
            index = lo;
            double segment = _stations[lo + 1] - _stations[lo];
            return segment < 1e-12 ? 0.0 : (station - _stations[lo]) / segment;
        }

        /// <summary>
        /// Кривизна в вершине B для окружности, проходящей через три точки
        /// (кривизна Менгера, со знаком): k = 4*S / (|AB|*|BC|*|CA|), где S — площадь треугольника.
        /// </summary>
        private static double Menger(Vec2 a, Vec2 b, Vec2 c)
        {
            // This is a signed cross product, positive for a left turn. For example,
            // (0,0),(1,0),(1,1) give 1, with sides 1, 1 and √2. So k = 2/√2 ≈ 1.414, the
            // reciprocal of the circumradius 0.707.
            double twiceArea = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            double ab = a.Distance(b);
            double bc = b.Distance(c);
            double ca = c.Distance(a);
            double denom = ab * bc * ca;
            // Coincident points give a zero denominator, so a curvature of 0 is returned instead
            // of dividing.
            if (denom < 1e-15)
                return 0.0;
            return 2.0 * twiceArea / denom;
        }
    }
}
