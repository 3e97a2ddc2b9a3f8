/*
 * Holds three ways to compute fill and cut for one cell polygon, with work taken as project minus
 * fact, so positive means fill. The squares and mean methods sample work at the ring vertices
 * through an IWorkField. The exact method instead intersects each overlapping pair of fact and
 * project triangles with the cell and evaluates the difference of their planes. Where signs
 * differ, ZeroChord and PolygonSplitter split the piece, and SquaresMethod.Accumulate books each
 * piece's area times its mean work as fill or cut.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Tin;

namespace ZenroZo.Cartogram.Core.Calc
{
    /// <summary>Плоскость поверхности в трехмерном треугольнике.</summary>
    internal struct TrianglePlane
    {
        public double A, B, C;
        public bool Valid;

        /// <summary>
        /// Computes z = A·x + B·y + C from barycentric weights: p1/p2/r1 and q1/q2/r2 are the x, y
        /// and constant terms of the first two weights, and p3/q3/r3 those of the third. For
        /// example, (0,0,0), (1,0,1) and (0,1,2) give A = 1, B = 2, C = 0.
        /// </summary>
        public static TrianglePlane FromTriangle(Pt3 p, Pt3 q, Pt3 r)
        {
            TrianglePlane plane = new TrianglePlane();
            double denominator = (q.Y - r.Y) * (p.X - r.X) + (r.X - q.X) * (p.Y - r.Y);
            // The denominator is twice the signed plan area, so a near-zero value means a triangle
            // collapsed to a line in plan; it is marked invalid and callers skip it.
            if (Math.Abs(denominator) < 1e-15) { plane.Valid = false; return plane; }
            double p1 = (q.Y - r.Y) / denominator;
            double p2 = (r.X - q.X) / denominator;
            double q1 = (r.Y - p.Y) / denominator;
            double q2 = (p.X - r.X) / denominator;
            double r1 = (-(q.Y - r.Y) * r.X - (r.X - q.X) * r.Y) / denominator;
            double r2 = (-(r.Y - p.Y) * r.X - (p.X - r.X) * r.Y) / denominator;
            double p3 = -p1 - q1;
            double q3 = -p2 - q2;
            double r3 = 1.0 - r1 - r2;
            plane.A = p1 * p.Z + q1 * q.Z + p3 * r.Z;
            plane.B = p2 * p.Z + q2 * q.Z + q3 * r.Z;
            plane.C = r1 * p.Z + r2 * q.Z + r3 * r.Z;
            plane.Valid = true;
            return plane;
        }

        public double At(Pt2 p) { return A * p.X + B * p.Y + C; }

        public static TrianglePlane Difference(TrianglePlane project, TrianglePlane fact)
        {
            // The difference is valid only when both planes are.
            return new TrianglePlane { A = project.A - fact.A, B = project.B - fact.B, C = project.C - fact.C, Valid = project.Valid && fact.Valid };
        }
    }

    /// <summary>
    /// Точный метод: пересечение треугольников фактического и проектного рельефов с контуром ячейки.
    /// Для каждой части считается разность объемов, части с разными знаками дополнительно
    /// разделяются линией нулевых работ.
    /// </summary>
    internal static class ExactMethod
    {
        public static CellResult Compute(Polygon2 cell, TinIndex fact, TinIndex project, int roundDigits)
        {
            CellResult result = new CellResult();
            double minX, minY, maxX, maxY;
            GeomUtil.Bounds(cell.Outer, out minX, out minY, out maxX, out maxY);
            Clipper2Lib.PathsD cellPaths = ClipperBridge.ToPaths(cell);

            // кандидаты сужаются заранее: берутся только треугольники в габарите ячейки
            List<int> factTriangles = fact.TrianglesInBox(minX, minY, maxX, maxY);
            List<int> projectTriangles = project.TrianglesInBox(minX, minY, maxX, maxY);

            // Cost grows with the product of the candidate counts, so each fact triangle is
            // clipped to the cell first and project triangles are rejected by bounding box before
            // the exact intersection.
            foreach (int factIndex in factTriangles)
            {
                Pt3 a, b, c;
                fact.Mesh.Triangle(factIndex, out a, out b, out c);
                TrianglePlane factPlane = TrianglePlane.FromTriangle(a, b, c);
                if (!factPlane.Valid) continue;
                Clipper2Lib.PathsD factPaths = ClipperBridge.Intersect(TriPaths(a, b, c), cellPaths);
                if (factPaths.Count == 0) continue;
                double aMinX, aMinY, aMaxX, aMaxY;
                TriBounds(a, b, c, out aMinX, out aMinY, out aMaxX, out aMaxY);

                foreach (int projectIndex in projectTriangles)
                {
                    Pt3 p, q, r;
                    project.Mesh.Triangle(projectIndex, out p, out q, out r);
                    double bMinX, bMinY, bMaxX, bMaxY;
                    TriBounds(p, q, r, out bMinX, out bMinY, out bMaxX, out bMaxY);
                    if (bMaxX < aMinX || bMinX > aMaxX || bMaxY < aMinY || bMinY > aMaxY) continue;

                    TrianglePlane projectPlane = TrianglePlane.FromTriangle(p, q, r);
                    if (!projectPlane.Valid) continue;
                    // Inside each common piece both planes hold, so the work difference is linear
                    // there and can be sampled at the vertices.
                    List<Polygon2> common = ClipperBridge.ToPolygons(ClipperBridge.Intersect(factPaths, TriPaths(p, q, r)));
                    if (common.Count == 0) continue;

                    TrianglePlane diff = TrianglePlane.Difference(projectPlane, factPlane);
                    foreach (Polygon2 piece in common)
                        AccumulatePiece(result, piece, diff, roundDigits);
                }
            }
            return result;
        }

        private static void AccumulatePiece(CellResult result, Polygon2 piece, TrianglePlane diff, int roundDigits)
        {
            // Slivers under 1e-12 area are ignored, and only vertices of the outer ring are
            // sampled.
            if (piece.Area < 1e-12) return;
            Pt2[] ring = piece.Outer;
            double[] work = new double[ring.Length];
            bool hasPos = false, hasNeg = false;
            for (int i = 0; i < ring.Length; i++)
            {
                double value = diff.At(ring[i]);
                // Here rounding is applied to the work value itself, whereas SurfaceWorkField
                // rounds the two elevations before subtracting.
                if (roundDigits >= 0) value = Math.Round(value, roundDigits);
                work[i] = value;
                if (value > 0) hasPos = true;
                if (value < 0) hasNeg = true;
            }
            // Without both signs the piece is all fill or all cut; vertex values of 0.2, 0.4 and
            // 0.6 on an area of 10 give a fill of 4.
            if (!(hasPos && hasNeg))
            {
                SquaresMethod.Accumulate(result, piece, SquaresMethod.MeanOf(work));
                return;
            }

            Pt2[] zero = SquaresMethod.ZeroChord(ring, work);
            // A null chord (fewer than two crossings, or a zero-length chord) falls back to one
            // mean for the whole piece.
            if (zero == null)
            {
                SquaresMethod.Accumulate(result, piece, SquaresMethod.MeanOf(work));
                return;
            }
            result.ZeroSegments.Add(zero);
            // Each part is sampled again at its own vertices, which include the chord ends where
            // the difference is close to zero.
            foreach (Polygon2 part in PolygonSplitter.SplitByPolyline(piece, zero))
            {
                double[] partWork = new double[part.Outer.Length];
                for (int i = 0; i < part.Outer.Length; i++)
                {
                    double value = diff.At(part.Outer[i]);
                    if (roundDigits >= 0) value = Math.Round(value, roundDigits);
                    partWork[i] = value;
                }
                SquaresMethod.Accumulate(result, part, SquaresMethod.MeanOf(partWork));
            }
        }

        private static void TriBounds(Pt3 a, Pt3 b, Pt3 c, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = Math.Min(a.X, Math.Min(b.X, c.X)); maxX = Math.Max(a.X, Math.Max(b.X, c.X));
            minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)); maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
        }

        private static Clipper2Lib.PathsD TriPaths(Pt3 a, Pt3 b, Pt3 c)
        {
            Clipper2Lib.PathsD paths = new Clipper2Lib.PathsD();
            Clipper2Lib.PathD path = new Clipper2Lib.PathD(3);
            path.Add(new Clipper2Lib.PointD(a.X, a.Y));
            path.Add(new Clipper2Lib.PointD(b.X, b.Y));
            path.Add(new Clipper2Lib.PointD(c.X, c.Y));
            paths.Add(path);
            return paths;
        }
    }

    /// <summary>
    /// Samples work at the outer ring vertices, with missing data counted as zero, and books the
    /// whole cell as fill or cut by the mean without any zero-line split; for example, 0.3, 0.3,
    /// -0.1 and -0.1 give 0.1, all fill.
    /// </summary>
    internal static class MeanMethod
    {
        public static CellResult Compute(Polygon2 cell, IWorkField field)
        {
            CellResult result = new CellResult();
            Pt2[] ring = cell.Outer;
            double[] w = new double[ring.Length];
            for (int i = 0; i < ring.Length; i++)
            {
                double value;
                if (!field.TryWork(ring[i], out value)) value = 0;
                w[i] = value;
            }
            double mean = SquaresMethod.MeanOf(w);
            SquaresMethod.Accumulate(result, cell, mean);
            return result;
        }
    }

    /// <summary>
    /// Works like MeanMethod, except that a cell with both signs is split along the zero line and
    /// each part is booked separately.
    /// </summary>
    internal static class SquaresMethod
    {
        public static CellResult Compute(Polygon2 cell, IWorkField field)
        {
            CellResult result = new CellResult();
            Pt2[] ring = cell.Outer;

            double[] work = new double[ring.Length];
            bool hasPos = false, hasNeg = false;
            for (int i = 0; i < ring.Length; i++)
            {
                double value;
                // A vertex outside either surface counts as zero work, which pulls the mean toward
                // zero but never adds a sign on its own.
                if (!field.TryWork(ring[i], out value)) value = 0;
                work[i] = value;
                if (value > 0) hasPos = true;
                if (value < 0) hasNeg = true;
            }

            if (!(hasPos && hasNeg))
            {
                Accumulate(result, cell, MeanOf(work));
                return result;
            }

            Pt2[] zero = ZeroChord(ring, work);
            if (zero == null)
            {
                Accumulate(result, cell, MeanOf(work));
                return result;
            }
            result.ZeroSegments.Add(zero);

            foreach (Polygon2 part in PolygonSplitter.SplitByPolyline(cell, zero))
            {
                double[] partWork = new double[part.Outer.Length];
                for (int i = 0; i < part.Outer.Length; i++)
                {
                    double value;
                    if (!field.TryWork(part.Outer[i], out value)) value = 0;
                    partWork[i] = value;
                }
                Accumulate(result, part, MeanOf(partWork));
            }
            return result;
        }

        internal static double MeanOf(double[] values)
        {
            // An empty array gives 0, which Accumulate books as fill.
            if (values.Length == 0) return 0;
            double sum = 0;
            for (int i = 0; i < values.Length; i++) sum += values[i];
            return sum / values.Length;
        }

        /// <summary>
        /// Линия нулевых работ внутри ячейки. Используются только кромки со сменой знака
        /// рабочей отметки; точки перехода через ноль на первых двух таких кромках образуют хорду.
        /// </summary>
        internal static Pt2[] ZeroChord(Pt2[] ring, double[] work)
        {
            List<Pt2> cuts = new List<Pt2>(2);
            for (int i = 0; i < ring.Length; i++)
            {
                int j = (i + 1) % ring.Length;
                double wa = work[i], wb = work[j];
                // Edges that end at zero are skipped, and an edge that starts at zero gives a
                // crossing at t = 0, so a zero vertex is counted once and not twice.
                if (wa == 0 && wb == 0) continue;
                if (wb == 0) continue;
                if (wa > 0 && wb > 0) continue;
                if (wa < 0 && wb < 0) continue;
                // t is the linear zero crossing along the edge; wa = 0.3 and wb = -0.1 give t =
                // 0.75.
                double t = Math.Abs(wa) / (Math.Abs(wa) + Math.Abs(wb));
                cuts.Add(new Pt2(ring[i].X + (ring[j].X - ring[i].X) * t, ring[i].Y + (ring[j].Y - ring[i].Y) * t));
                // Only the first two crossings are used, so a ring that crosses four times still
                // gets a single chord.
                if (cuts.Count == 2) break;
            }
            if (cuts.Count < 2) return null;
            double dx = cuts[1].X - cuts[0].X, dy = cuts[1].Y - cuts[0].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return null;
            // хорда чуть удлиняется, чтобы она пересекла оба ребра
            double ex = dx / len * 1e-6, ey = dy / len * 1e-6;
            return new[]
            {
                new Pt2(cuts[0].X - ex, cuts[0].Y - ey),
                new Pt2(cuts[1].X + ex, cuts[1].Y + ey)
            };
        }

        internal static void Accumulate(CellResult result, Polygon2 part, double meanWork)
        {
            double area = part.Area;
            // Parts under 1e-12 area are dropped without being booked.
            if (area < 1e-12) return;
            // A mean of exactly zero counts as fill.
            if (meanWork >= 0)
            {
                result.FillVolume += area * meanWork;
                result.FillArea += area;
                result.FillParts.Add(part);
            }
            else
            {
                result.CutVolume += area * (-meanWork);
                result.CutArea += area;
                result.CutParts.Add(part);
            }
        }
    }
}
