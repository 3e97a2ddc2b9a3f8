/*
 * Merges undersized cells into neighbours until no more merges succeed. Merge repeatedly takes the
 * first cell below the area limit and asks Host for the neighbour sharing the most boundary. It
 * then unites the two and replaces both with the result. Host measures shared boundary through
 * SharedLength, which sums OverlapLength over every pair of outer-ring edges.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Grid;
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Merge
{
    /// <summary>
    /// Decides the final list of map cells by merging the cells left from the grid's intersections.
    /// A small cell merges with the neighbour it shares the longest edge with, and only when the
    /// union is a single polygon.
    /// </summary>
    internal static class SmallCellMerger
    {
        private const double Tol = 1.0e-6;

        public static List<CellShape> Merge(IList<CellShape> cells, double baseArea, double threshold)
        {
            var work = new List<CellShape>(cells);
            // The list is copied first, so the caller's list is not changed; a threshold of zero
            // or less returns that copy unmerged.
            if (threshold <= 0d)
            {
                return work;
            }

            // With baseArea 100 and threshold 0.3, any cell under 30 is a merge candidate.
            double limit = baseArea * threshold;
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int i = 0; i < work.Count; i++)
                {
                    if (work[i].Poly.Area >= limit)
                    {
                        continue;
                    }

                    // Partial cells are tried as hosts first; full cells are used only when no
                    // partial cell shares an edge.
                    int host = Host(work, i, baseArea, true);
                    if (host < 0)
                    {
                        host = Host(work, i, baseArea, false);
                    }

                    if (host < 0)
                    {
                        continue;
                    }

                    List<Polygon2> united = ClipperBridge.ToPolygons(ClipperBridge.Union(ClipperBridge.ToPaths(work[i].Poly), ClipperBridge.ToPaths(work[host].Poly)));
                    // A union that comes out as several polygons leaves both cells as they are,
                    // and the scan moves on.
                    if (united.Count != 1)
                    {
                        continue;
                    }

                    // The merged cell keeps the host's column and row.
                    CellShape accepted = work[host];
                    var merged = new CellShape(united[0], accepted.Column, accepted.Row);
                    int low = Math.Min(i, host);
                    int high = Math.Max(i, host);
                    // Removing the higher index first keeps the lower index pointing at the right
                    // cell.
                    work.RemoveAt(high);
                    work.RemoveAt(low);
                    work.Add(merged);
                    changed = true;
                    // The scan restarts after each merge because the indices have shifted. The
                    // appended result is checked again and can merge further if it is still small.
                    break;
                }
            }

            return work;
        }

        private static int Host(List<CellShape> work, int index, double baseArea, bool partial)
        {
            // A cell counts as full at 99.9 percent of baseArea or more; partial selects the cells
            // below that mark.
            double full = baseArea * 0.999;
            int best = -1;
            double bestLength = 0d;
            for (int i = 0; i < work.Count; i++)
            {
                if (index == i || (work[i].Poly.Area < full) != partial)
                {
                    continue;
                }

                double length = SharedLength(work[index].Poly.Outer, work[i].Poly.Outer);
                // A candidate must beat the current best by more than Tol, so ties keep the
                // earlier cell, and -1 means no neighbour shares any edge length.
                if (length > bestLength + Tol)
                {
                    bestLength = length;
                    best = i;
                }
            }

            return best;
        }

        internal static double SharedLength(Pt2[] a, Pt2[] b)
        {
            double total = 0d;
            for (int i = 0; i < a.Length; i++)
            {
                Pt2 p0 = a[i];
                Pt2 p1 = a[(i + 1) % a.Length];
                for (int j = 0; j < b.Length; j++)
                {
                    Pt2 q0 = b[j];
                    Pt2 q1 = b[(j + 1) % b.Length];
                    total += OverlapLength(p0, p1, q0, q1);
                }
            }

            return total;
        }

        /// <summary>
        /// Both endpoints of b must lie within Tol of the infinite line through a. Then b is
        /// projected onto a's direction and the two intervals are intersected. With a from (0,0) to
        /// (4,0) and b from (5,0) to (1,0), b projects to 5 and 1, sorted to 1..5, and the overlap
        /// [1,4] gives 3.
        /// </summary>
        private static double OverlapLength(Pt2 a0, Pt2 a1, Pt2 b0, Pt2 b1)
        {
            double dx = a1.X - a0.X;
            double dy = a1.Y - a0.Y;
            double lengthAB = Math.Sqrt((dx * dx) + (dy * dy));
            if (lengthAB < Tol)
            {
                return 0d;
            }

            double ux = dx / lengthAB;
            double uy = dy / lengthAB;
            double side0 = ((b0.X - a0.X) * uy) - ((b0.Y - a0.Y) * ux);
            double side1 = ((b1.X - a0.X) * uy) - ((b1.Y - a0.Y) * ux);
            if (Math.Abs(side0) > Tol || Math.Abs(side1) > Tol)
            {
                return 0d;
            }

            const double t0 = 0d;
            double t1 = lengthAB;
            double e0 = ((b0.X - a0.X) * ux) + ((b0.Y - a0.Y) * uy);
            double e1 = ((b1.X - a0.X) * ux) + ((b1.Y - a0.Y) * uy);
            if (e0 > e1)
            {
                double swap = e0;
                e0 = e1;
                e1 = swap;
            }

            double overlap0 = Math.Max(t0, e0);
            double overlap1 = Math.Min(t1, e1);
            return overlap1 > overlap0 + Tol ? overlap1 - overlap0 : 0d;
        }
    }
}
