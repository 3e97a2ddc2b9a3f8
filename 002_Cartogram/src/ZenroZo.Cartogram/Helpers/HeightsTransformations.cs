/*
 * Turns one cartogram cell into fill and cut totals, using heights sampled at the vertices of its
 * outer ring. UniformCartogram averages all vertex heights into a single value.
 * CartogramSplitter.BuildSplitCartogram works differently when the vertex heights have both signs:
 * it interpolates zero crossings on two ring edges, cuts the cell along the segment between them
 * and averages each piece on its own. Both paths end in AddPolygonToResult, which adds area,
 * volume and polygons into a shared CellMetrics by sign. A vertex the measurer cannot sample
 * counts as height 0 throughout.
 */
using System;
using System.Collections.Generic;
 
namespace Cartogram
{
    /// <summary>
    /// Kartogram s jedinou hodnotou – prumer vysek ve vrcholech.
    /// </summary>
    internal static class UniformCartogram
    {
        public static CellMetrics BuildUniformCartogram(PolygonWithHoles cartBr, IMeasurer heightsEvaluator)
        {
            var result = new CellMetrics();
            Point2D[] points = cartBr.Outer;
            double[] heights = new double[points.Length];
 
            for (int i = 0; i < points.Length; i++)
            {
                double height;
                // Only outer ring vertices are sampled, so holes play no part in the average.
                if (!heightsEvaluator.Measure(points[i], out height))
                    height = 0.0;
                heights[i] = height;
            }
 
            CartogramSplitter.AddPolygonToResult(result, cartBr, CartogramSplitter.Average(heights));
            return result;
        }
    }
 
    internal static class CartogramSplitter
    {
        public static CellMetrics BuildSplitCartogram(PolygonWithHoles cartBr, IMeasurer elevationModel)
        {
            var result = new CellMetrics();
            Point2D[] innerRing = cartBr.Outer;
            double[] innerRingHeights = new double[innerRing.Length];
            bool hasNonZeroHeight = false;
            bool hasNegativeZeroHeight = false;
 
            for (int i = 0; i < innerRing.Length; i++)
            {
                double height;
                if (!elevationModel.Measure(innerRing[i], out height))
                    height = 0.0;
                innerRingHeights[i] = height;
                if (height > 0.0)
                    hasNonZeroHeight = true;
                if (height < 0.0)
                    hasNegativeZeroHeight = true;
            }
 
            // A split needs at least one strictly positive and one strictly negative vertex.
            // Otherwise the whole cell goes to one side by its average, and zero vertices alone
            // never cause a split.
            if (!hasNonZeroHeight || !hasNegativeZeroHeight)
            {
                AddPolygonToResult(result, cartBr, Average(innerRingHeights));
                return result;
            }
 
            Point2D[] innerRingIsoln = ClipRingEdges(innerRing, innerRingHeights);
 
            // Null means fewer than two distinct crossings were found, so the cell is booked
            // unsplit.
            if (innerRingIsoln == null)
            {
                AddPolygonToResult(result, cartBr, Average(innerRingHeights));
                return result;
            }
            // The cut segment is recorded before splitting and stays in the result even if a piece
            // is later dropped for its tiny area.
            result.ZeroLines.Add(innerRingIsoln);
 
            // Each piece is re-sampled at its own vertices, which include the interpolated cut
            // points, so each piece gets its own average.
            foreach (PolygonWithHoles singleIsoline in PolygonClipper.SplitShape(cartBr, innerRingIsoln))
            {
                double[] singleIsolineHeights = new double[singleIsoline.Outer.Length];
                for (int i = 0; i < singleIsoline.Outer.Length; i++)
                {
                    double height;
                    if (!elevationModel.Measure(singleIsoline.Outer[i], out height))
                        height = 0.0;
                    singleIsolineHeights[i] = height;
                }
                AddPolygonToResult(result, singleIsoline, Average(singleIsolineHeights));
            }
 
            return result;
        }
 
        internal static double Average(double[] values)
        {
            // Empty input gives 0 instead of the NaN that 0/0 would produce.
            if (values.Length == 0)
                return 0.0;
            double sum = 0.0;
            for (int i = 0; i < values.Length; i++)
                sum += values[i];
            return sum / values.Length;
        }
 
        /// <summary>
        /// Walks the edges i→i+1 with wraparound and interpolates the zero point on the first two
        /// edges whose heights change sign. It returns that chord lengthened by 1e-6 at each end,
        /// or null.
        /// </summary>
        internal static Point2D[] ClipRingEdges(Point2D[] ring, double[] ringHeights)
        {
            var zeroPoints = new List<Point2D>(2);
            for (int i = 0; i < ring.Length; i++)
            {
                int j = (i + 1) % ring.Length;
 
                double h1 = ringHeights[i];
                double h2 = ringHeights[j];
 
                // An edge ending on a zero vertex is skipped. That vertex is then reported once,
                // by the next edge, where h1 = 0 gives a relative position of 0.
                if (h2 == 0)
                    continue;
                if (h1 > 0.0 && h2 > 0.0)
                    continue;
                if (h1 < 0.0 && h2 < 0.0)
                    continue;
 
                // Fraction along i→j where the linear height reaches zero. For example, h1 = 2 and
                // h2 = -1 give 2/3, so the edge (0,0)→(3,0) yields (2,0). The denominator stays
                // positive because h2 is nonzero here.
                double isolinePosRel = Math.Abs(ringHeights[i]) / (Math.Abs(ringHeights[i]) + Math.Abs(ringHeights[j]));
                Point2D zeroPoint2 = new Point2D(
                    ring[i].X + (ring[j].X - ring[i].X) * isolinePosRel,
                    ring[i].Y + (ring[j].Y - ring[i].Y) * isolinePosRel);
 
                zeroPoints.Add(zeroPoint2);
                // The search stops at the second crossing, so a ring that changes sign four or
                // more times is cut along the first pair only.
                if (zeroPoints.Count == 2)
                    break;
            }
 
            if (zeroPoints.Count < 2)
                return null;
 
            double dX = zeroPoints[1].X - zeroPoints[0].X;
            double dY = zeroPoints[1].Y - zeroPoints[0].Y;
            double tLength = Math.Sqrt(dX * dX + dY * dY);
            // Coincident crossings have no direction to extend along, so null is returned.
            if (tLength < 0.000000000001)
                return null;
 
            // Unit chord direction scaled to 1e-6. Each end moves 1e-6 away from the other end
            // along the chord.
            double extendLengthX = dX / tLength * 0.000001;
            double extendLengthY = dY / tLength * 0.000001;
 
            return new Point2D[]
            {
                new Point2D(zeroPoints[0].X - extendLengthX, zeroPoints[0].Y - extendLengthY),
                new Point2D(zeroPoints[1].X + extendLengthX, zeroPoints[1].Y + extendLengthY),
            };
        }
 
        /// <summary>
        /// Pieces with net area under 1e-12 are dropped. A value of exactly 0 counts as fill, and
        /// volume uses the absolute value: area 4 at -0.5 adds 2 to CutVolume and 4 to CutArea.
        /// </summary>
        internal static void AddPolygonToResult(CellMetrics result, PolygonWithHoles polygon, double value)
        {
            double area = polygon.NetArea;
            if (area < 0.000000000001)
                return;
 
            if (value >= 0.0)
            {
                result.FillVolume += area * value;
                result.FillArea += area;
                result.FillParts.Add(polygon);
                return;
            }
 
            result.CutVolume += area * -value;
            result.CutArea += area;
            result.CutParts.Add(polygon);
        }
    }
}
