/*
 * Uniform bucket grid over the XY bounding box of a triangle mesh. The constructor adds each
 * triangle index to every cell its own bounding box overlaps. Point queries then test only the
 * triangles in one cell with a barycentric check and interpolate Z linearly from the hit triangle.
 * TryFindNearestHeight first tries an exact hit. Failing that, it searches a square around the
 * point for the triangle whose boundary is closest within the radius. Coordinates outside the
 * bounds are clamped to the edge cells, so the barycentric test alone decides containment.
 */
using System;
using System.Collections.Generic;
using Cartogram;

namespace Cartogram2
{
    // Равномерная сетка ячеек над треугольной сеткой для быстрого поиска
    // треугольника под точкой и интерполяции высоты.
    internal sealed class TriangleGrid
    {
        private readonly TriangleMesh _mesh;
        private readonly double _minX;
        private readonly double _minY;
        private readonly double _cellSize;
        private readonly int _columns;
        private readonly int _rows;
        /// <summary>
        /// Row-major: a cell's index is row × _columns + column. Cells that no triangle touches
        /// stay null.
        /// </summary>
        private readonly List<int>[] _cells;

        public TriangleMesh GetMesh()
        {
            return _mesh;
        }

        public TriangleGrid(TriangleMesh mesh)
        {
            _mesh = mesh;
            // The bounds cover every vertex, including vertices no triangle references.
            _minX = double.MaxValue;
            _minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (Point3D vertex in mesh.Vertices)
            {
                _minX = Math.Min(_minX, vertex.X);
                _minY = Math.Min(_minY, vertex.Y);
                maxX = Math.Max(maxX, vertex.X);
                maxY = Math.Max(maxY, vertex.Y);
            }

            // The 1e-9 floor keeps width and height positive when all vertices share an X or a Y.
            double width = Math.Max(maxX - _minX, 1e-09);
            double height = Math.Max(maxY - _minY, 1e-09);
            int triangleCount = Math.Max(1, mesh.GetTriangleCount());

            // The cell side is sqrt(area / triangles), which gives about one cell per triangle.
            // Example: a 100 × 50 box with 200 triangles gives size 5, 20 columns, 10 rows and 200
            // cells.
            _cellSize = Math.Max(Math.Sqrt(width * height / triangleCount), 1e-06);
            _columns = Math.Max(1, (int)Math.Ceiling(width / _cellSize));
            _rows = Math.Max(1, (int)Math.Ceiling(height / _cellSize));
            _cells = new List<int>[_columns * _rows];

            for (int triangle = 0; triangle < mesh.GetTriangleCount(); triangle++)
            {
                Point3D a, b, c;
                mesh.GetTriangle(triangle, out a, out b, out c);

                // The triangle's bounding box is used, so a cell can list triangles that do not
                // actually cover it. Queries re-test each candidate.
                int firstColumn = ColumnOf(Math.Min(a.X, Math.Min(b.X, c.X)));
                int lastColumn = ColumnOf(Math.Max(a.X, Math.Max(b.X, c.X)));
                int firstRow = RowOf(Math.Min(a.Y, Math.Min(b.Y, c.Y)));
                int lastRow = RowOf(Math.Max(a.Y, Math.Max(b.Y, c.Y)));

                for (int row = firstRow; row <= lastRow; row++)
                {
                    for (int column = firstColumn; column <= lastColumn; column++)
                    {
                        int cell = row * _columns + column;

                        if (_cells[cell] == null)
                        {
                            _cells[cell] = new List<int>(4);
                        }

                        _cells[cell].Add(triangle);
                    }
                }
            }
        }

        public int FindContainingTriangle(double x, double y)
        {
            List<int> candidates = _cells[RowOf(y) * _columns + ColumnOf(x)];

            if (candidates == null)
            {
                return -1;
            }

            foreach (int triangle in candidates)
            {
                Point3D a, b, c;
                _mesh.GetTriangle(triangle, out a, out b, out c);
                double u, v, w;

                // The first containing triangle wins. A point on an edge shared by two triangles
                // can match either, because of the 1e-9 tolerance.
                if (Barycentric(a, b, c, x, y, out u, out v, out w))
                {
                    return triangle;
                }
            }

            return -1;
        }

        /// <summary>
        /// The rectangle's corners are clamped to the grid. Each triangle appears once, in the
        /// order first met.
        /// </summary>
        public List<int> QueryTrianglesInRect(double minX, double minY, double maxX, double maxY)
        {
            var seen = new HashSet<int>();
            var result = new List<int>();
            int firstColumn = ColumnOf(minX);
            int lastColumn = ColumnOf(maxX);
            int firstRow = RowOf(minY);
            int lastRow = RowOf(maxY);

            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    List<int> cell = _cells[row * _columns + column];

                    if (cell == null)
                    {
                        continue;
                    }

                    foreach (int triangle in cell)
                    {
                        // A triangle spanning several cells is listed in each of them, and
                        // HashSet.Add returns false for the repeats.
                        if (seen.Add(triangle))
                        {
                            result.Add(triangle);
                        }
                    }
                }
            }

            return result;
        }

        public bool TryInterpolateHeight(double x, double y, out double height)
        {
            height = 0d;
            List<int> candidates = _cells[RowOf(y) * _columns + ColumnOf(x)];

            if (candidates == null)
            {
                return false;
            }

            foreach (int triangle in candidates)
            {
                Point3D a, b, c;
                _mesh.GetTriangle(triangle, out a, out b, out c);
                double u, v, w;

                if (Barycentric(a, b, c, x, y, out u, out v, out w))
                {
                    height = u * a.Z + v * b.Z + w * c.Z;
                    return true;
                }
            }

            return false;
        }

        public bool TryFindNearestHeight(double x, double y, double radius, out double height)
        {
            if (TryInterpolateHeight(x, y, out height))
            {
                return true;
            }

            if (radius <= 0d)
            {
                return false;
            }

            List<int> candidates = QueryTrianglesInRect(
                x - radius, y - radius, x + radius, y + radius);
            // Starting from radius² accepts only boundaries within a circle of that radius, even
            // though the candidates come from a square.
            double bestDistance = radius * radius;
            bool found = false;

            foreach (int triangle in candidates)
            {
                Point3D a, b, c;
                _mesh.GetTriangle(triangle, out a, out b, out c);
                double nearX, nearY;
                // This is the squared distance to the triangle's boundary, and nearX and nearY
                // hold the closest point on it.
                double distance = ClosestPointOnTriangle(a, b, c, x, y, out nearX, out nearY);

                if (distance >= bestDistance)
                {
                    continue;
                }

                double u, v, w;

                // The closest point lies on an edge, so the barycentric test normally passes
                // within its tolerance. If rounding puts it outside, the nearest vertex's height
                // is used instead.
                if (Barycentric(a, b, c, nearX, nearY, out u, out v, out w))
                {
                    height = u * a.Z + v * b.Z + w * c.Z;
                }
                else
                {
                    height = NearestVertexHeight(a, b, c, x, y);
                }

                bestDistance = distance;
                found = true;
            }

            return found;
        }

        // Квадрат расстояния до ближайшей точки на границе треугольника.
        private static double ClosestPointOnTriangle(
            Point3D a,
            Point3D b,
            Point3D c,
            double x,
            double y,
            out double nearX,
            out double nearY)
        {
            // Starts at vertex a. Because best begins at MaxValue, the first edge replaces it
            // unless its distance is not finite.
            double px = a.X;
            double py = a.Y;
            double best = double.MaxValue;
            best = ClosestPointOnSegment(a, b, x, y, best, ref px, ref py);
            best = ClosestPointOnSegment(b, c, x, y, best, ref px, ref py);
            best = ClosestPointOnSegment(c, a, x, y, best, ref px, ref py);
            nearX = px;
            nearY = py;
            return best;
        }

        private static double ClosestPointOnSegment(
            Point3D start,
            Point3D end,
            double x,
            double y,
            double best,
            ref double nearX,
            ref double nearY)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;
            // For a zero-length segment t is 0, giving the distance to its start point.
            double t = lengthSquared < 1e-15
                ? 0d
                : ((x - start.X) * dx + (y - start.Y) * dy) / lengthSquared;
            // Clamping keeps the point on the segment. Example: segment (0,0)–(10,0) and point
            // (15,3) give t = 1.5, clamped to 1, so the nearest point is (10,0) and the squared
            // distance is 34.
            t = Math.Max(0d, Math.Min(1d, t));

            double px = start.X + t * dx;
            double py = start.Y + t * dy;
            double distance = (x - px) * (x - px) + (y - py) * (y - py);

            // Only a strictly closer point replaces the stored one, so on a tie the earlier edge
            // is kept.
            if (distance >= best)
            {
                return best;
            }

            nearX = px;
            nearY = py;
            return distance;
        }

        private static double NearestVertexHeight(
            Point3D a,
            Point3D b,
            Point3D c,
            double x,
            double y)
        {
            double toA = (a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y);
            double toB = (b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y);
            double toC = (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y);

            // On ties a is preferred, then b.
            if (toA <= toB && toA <= toC)
            {
                return a.Z;
            }

            return toB <= toC ? b.Z : c.Z;
        }

        private int ColumnOf(double x)
        {
            // The clamp maps points left of or beyond the bounds to the first or last column.
            int column = (int)((x - _minX) / _cellSize);
            return Math.Min(Math.Max(column, 0), _columns - 1);
        }

        private int RowOf(double y)
        {
            int row = (int)((y - _minY) / _cellSize);
            return Math.Min(Math.Max(row, 0), _rows - 1);
        }

        private static bool Barycentric(
            Point3D a,
            Point3D b,
            Point3D c,
            double x,
            double y,
            out double u,
            out double v,
            out double w)
        {
            // The determinant is twice the triangle's signed area. Degenerate triangles have
            // almost none and are treated as containing nothing.
            double determinant = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);

            if (Math.Abs(determinant) < 1e-15)
            {
                u = v = w = 0d;
                return false;
            }

            u = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / determinant;
            v = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / determinant;
            w = 1d - u - v;
            // The tolerance accepts points on edges and vertices. Example: a(0,0), b(1,0), c(0,1)
            // and point (0.25,0.25) give determinant 1, u = 0.5, v = 0.25 and w = 0.25.
            return u >= -1e-09 && v >= -1e-09 && w >= -1e-09;
        }
    }
}
