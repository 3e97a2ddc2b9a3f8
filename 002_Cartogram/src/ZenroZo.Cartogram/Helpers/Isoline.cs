/*
 * Computes fill and cut for a cartogram cell from the difference of two triangulated surfaces,
 * design minus elevation. BuildCartogram first shifts the cell into local coordinates anchored at
 * its bounding-box minimum. It then intersects each elevation triangle with the cell, and that
 * result with each overlapping design triangle; on every resulting piece the difference is a
 * single plane. AddSingleIsoline either books a piece whole or cuts it along that plane's zero
 * line, using FindZeroEdgePoints and ComputeValue, and writes through
 * CartogramSplitter.AddPolygonToResult into one shared CellMetrics. At the end, output polygons
 * and zero lines are shifted back to global coordinates.
 */
using System;
using System.Collections.Generic;
using Cartogram2;
using MGeometry = Clipper2Lib;
 
namespace Cartogram
{
    /// <summary>
    /// Izolinie rastru elevace.
    /// </summary>
    internal static class CartogramBuilder
    {
        /// <summary>
        /// Rozdeleni polygonu kartogramu podle nulove vrstevnice rozdilu dvou triangulaci.
        /// Kladne a zaporne casti se scitaji zvlast.
        /// </summary>
        /// <param name="cartBr">kartogram</param>
        /// <param name="elevationRaster">prvni triangulace, jeji vyska se odecita</param>
        /// <param name="designRaster">druha triangulace</param>
        /// <param name="decimalPlaces">cele cislo urcujici zaokrouhlovani vysek, -1 zadne zaokrouhlovani</param>
        /// <returns>kartogram rozdeleny na kladne a zaporne casti</returns>
        public static CellMetrics BuildCartogram(
            PolygonWithHoles cartBr,
            TriangleGrid elevationRaster,
            TriangleGrid designRaster,
            int decimalPlaces)
        {
            var result = new CellMetrics();
 
            double minX;
            double minY;
            double maxX;
            double maxY;
            // Bounds come from the outer ring only; holes lie inside it anyway.
            PolygonMath.GetBounds(cartBr.Outer, out minX, out minY, out maxX, out maxY);
 
            MGeometry.PathsD localPoly = PolygonConverter.ToRegion(Sum(cartBr, -minX, -minY));
            // Both triangle lists are queried once for the whole cell rectangle. Each elevation
            // triangle is then paired with every listed design triangle, filtered by bounding
            // boxes only.
            List<int> faceIndices = elevationRaster.QueryTrianglesInRect(minX, minY, maxX, maxY);
            List<int> designFaceIndices = designRaster.QueryTrianglesInRect(minX, minY, maxX, maxY);
 
            foreach (int faceIndex in faceIndices)
            {
                Point3D p1;
                Point3D p2;
                Point3D p3;
                elevationRaster.GetMesh().GetTriangle(faceIndex, out p1, out p2, out p3);
 
                // Vertices get the same offset as localPoly, so clipping and the plane
                // coefficients share one local frame.
                p1 = new Point3D(p1.X - minX, p1.Y - minY, p1.Z);
                p2 = new Point3D(p2.X - minX, p2.Y - minY, p2.Z);
                p3 = new Point3D(p3.X - minX, p3.Y - minY, p3.Z);
 
                BarycentricCoords elevationFn = BarycentricCoords.Create(p1, p2, p3);
 
                // A triangle that is collinear in XY has no plane, so it contributes nothing.
                if (!elevationFn.IsValid)
                    continue;
 
                // prunik trojuhelniku rastru s kartogramem
                MGeometry.PathsD precisePoly = PolygonConverter.Intersection(BuildPolygon(p1, p2, p3), localPoly);
 
                if (precisePoly.Count == 0)
                    continue;
 
                // bounding box trojuhelniku
                double preciseMinX;
                double preciseMinY;
                double preciseMaxX;
                double preciseMaxY;
                // This is the box of the whole elevation triangle, not of its clipped part. It is
                // used only to discard design triangles that cannot overlap.
                GetBounds(p1, p2, p3, out preciseMinX, out preciseMinY, out preciseMaxX, out preciseMaxY);
 
                // projdu vsechny trojuhelniky druhe triangulace
                foreach (int designFaceIndex in designFaceIndices)
                {
                    Point3D p4;
                    Point3D p5;
                    Point3D p6;
                    designRaster.GetMesh().GetTriangle(designFaceIndex, out p4, out p5, out p6);
 
                    p4 = new Point3D(p4.X - minX, p4.Y - minY, p4.Z);
                    p5 = new Point3D(p5.X - minX, p5.Y - minY, p5.Z);
                    p6 = new Point3D(p6.X - minX, p6.Y - minY, p6.Z);
 
                    // bounding box trojuhelniku
                    double externalMinX;
                    double externalMinY;
                    double externalMaxX;
                    double externalMaxY;
                    GetBounds(p4, p5, p6, out externalMinX, out externalMinY, out externalMaxX, out externalMaxY);
                    if (externalMaxX < preciseMinX || externalMinX > preciseMaxX ||
                        externalMaxY < preciseMinY || externalMinY > preciseMaxY)
                        continue;
 
                    BarycentricCoords designFn = BarycentricCoords.Create(p4, p5, p6);
                    if (!designFn.IsValid)
                        continue;
 
                    // The clip result may hold several paths; splitting it gives separate polygons
                    // with holes that are handled one by one.
                    List<PolygonWithHoles> pieces = PolygonConverter.SplitToPolygons(PolygonConverter.Intersection(precisePoly, BuildPolygon(p4, p5, p6)));
 
                    if (pieces.Count == 0)
                        continue;
 
                    // Inside one piece both surfaces are planar, so design minus elevation is one
                    // plane. Its zero line is where cut turns into fill.
                    BarycentricCoords differenceFn = BarycentricCoords.Subtract(designFn, elevationFn);
 
                    foreach (PolygonWithHoles piece in pieces)
                        AddSingleIsoline(result, piece, differenceFn, decimalPlaces);
                }
            }
 
            // transformace do globalnich souradnic
            for (int i = 0; i < result.FillParts.Count; i++)
                result.FillParts[i] = Sum(result.FillParts[i], minX, minY);
            for (int i = 0; i < result.CutParts.Count; i++)
                result.CutParts[i] = Sum(result.CutParts[i], minX, minY);
            // Zero lines were stored in local coordinates by AddSingleIsoline, so they need the
            // same shift as the parts.
            for (int i = 0; i < result.ZeroLines.Count; i++)
                result.ZeroLines[i] = Sum(result.ZeroLines[i], minX, minY);
 
            return result;
        }
 
        private static void AddSingleIsoline(
            CellMetrics result,
            PolygonWithHoles cartBr,
            BarycentricCoords heightFn,
            int decimalPlaces)
        {
            // Slivers under 1e-12 net area are ignored before any evaluation.
            if (cartBr.NetArea < 1e-12)
                return;
 
            // body kartogramu promitnu do izoliniiiiii
            Point2D[] innerRing = cartBr.Outer;
            double[] innerRingHeights = new double[innerRing.Length];
            bool foundNonZeroHeight = false;
            bool foundNegativeZeroHeight = false;
 
            for (int i = 0; i < innerRing.Length; i++)
            {
                double height = heightFn.Evaluate(innerRing[i]);
                // With rounding, for example decimalPlaces = 2, a height of 0.004 becomes 0 and
                // counts as neither sign.
                if (decimalPlaces >= 0)
                    height = Math.Round(height, decimalPlaces);
 
                // bez zaokrouhlovani se malinke hodnoty povazuji za nulu
                if (decimalPlaces < 0 && Math.Abs(height) < 0.000000001)
                    height = 0.0;
 
                innerRingHeights[i] = height;
 
                // A vertex counts as positive or negative only when its magnitude is at least
                // 1e-9, the same threshold used for snapping to zero without rounding.
                if (height >= 0.000000001)
                    foundNonZeroHeight = true;
                if (height <= -0.000000001)
                    foundNegativeZeroHeight = true;
            }
 
            // Without both a positive and a negative vertex, the piece is booked whole on one
            // side, valued by ComputeValue.
            if (!foundNonZeroHeight || !foundNegativeZeroHeight)
            {
                CartogramSplitter.AddPolygonToResult(
                    result,
                    cartBr,
                    ComputeValue(cartBr, heightFn, innerRingHeights, decimalPlaces));
                return;
            }
 
            Point2D[] innerRingIsoln = FindZeroEdgePoints(innerRing, innerRingHeights);
 
            // Null when fewer than two distinct crossings were found; the piece is then booked
            // whole.
            if (innerRingIsoln == null)
            {
                CartogramSplitter.AddPolygonToResult(
                        result,
                        cartBr,
                        ComputeValue(cartBr, heightFn, innerRingHeights, decimalPlaces));
                return;
            }
            result.ZeroLines.Add(innerRingIsoln);
 
            // Sub-pieces use the same difference plane. Their vertex heights are rounded but not
            // snapped, and ComputeValue reads them only when decimalPlaces >= 0.
            foreach (PolygonWithHoles singleIsoline in PolygonClipper.SplitShape(cartBr, innerRingIsoln))
            {
                double[] singleIsolineHeights = new double[singleIsoline.Outer.Length];
                for (int i = 0; i < singleIsoline.Outer.Length; i++)
                {
                    double height = heightFn.Evaluate(singleIsoline.Outer[i]);
 
                    if (decimalPlaces >= 0)
                        height = Math.Round(height, decimalPlaces);
 
                    singleIsolineHeights[i] = height;
                }
 
                CartogramSplitter.AddPolygonToResult(
                    result,
                    singleIsoline,
                    ComputeValue(singleIsoline, heightFn, singleIsolineHeights, decimalPlaces));
            }
        }
 
        /// <summary>
        /// Differs from CartogramSplitter.ClipRingEdges in two ways. An edge is skipped only when
        /// both ends are zero, so a zero vertex can produce the same point twice. A second crossing
        /// that coincides with the first is skipped instead of ending the search. Returns the first
        /// two distinct crossings as a chord lengthened by 1e-6 at each end, or null.
        /// </summary>
        private static Point2D[] FindZeroEdgePoints(
            Point2D[] ring,
            double[] ringHeights)
        {
            Point2D? zeroPoint1 = null;
            for (int i = 0; i < ring.Length; i++)
            {
                int j = (i + 1) % ring.Length;
 
                double h1 = ringHeights[i];
                double h2 = ringHeights[j];
 
                if (h1 == 0 && h2 == 0)
                    continue;
                if (h1 > 0.0 && h2 > 0.0)
                    continue;
                if (h1 < 0.0 && h2 < 0.0)
                    continue;
 
                // h1 = 0 gives 0 and h2 = 0 gives 1, which puts the point on the zero vertex. The
                // denominator cannot be zero because edges with both ends zero were skipped.
                double isolinePosRel = Math.Abs(ringHeights[i]) / (Math.Abs(ringHeights[i]) + Math.Abs(ringHeights[j]));
                Point2D zeroPoint2 = new Point2D(
                    ring[i].X + (ring[j].X - ring[i].X) * isolinePosRel,
                    ring[i].Y + (ring[j].Y - ring[i].Y) * isolinePosRel);
 
                if (zeroPoint1 == null)
                {
                    zeroPoint1 = zeroPoint2;
                    continue;
                }
                
                double dX = zeroPoint2.X - zeroPoint1.Value.X;
                double dY = zeroPoint2.Y - zeroPoint1.Value.Y;
 
                double t = Math.Sqrt(dX * dX + dY * dY);
                // A repeat of the first point, such as a zero vertex reached from both of its
                // edges, is ignored and the walk continues.
                if (t < 0.000000000001)
                    continue;
 
                double extendLengthX = dX / t * 0.000001;
                double extendLengthY = dY / t * 0.000001;
 
                return new Point2D[]
                {
                    new Point2D(zeroPoint1.Value.X - extendLengthX, zeroPoint1.Value.Y - extendLengthY),
                    new Point2D(zeroPoint2.X + extendLengthX, zeroPoint2.Y + extendLengthY),
                };
            }
 
            return null;
        }
 
        /// <summary>
        /// With rounding, the value is the plain average of the rounded vertex heights. Without
        /// rounding, the plane is evaluated at the piece's area centroid, which equals the plane's
        /// mean over the piece; the centroid combines the outer ring and holes by area moments.
        /// Example: if Area gives 16 at (2,2) for the outer ring and 4 at (1,1) for a hole, the
        /// moment is (28,28), and with NetArea 12 the point is about (2.33,2.33).
        /// </summary>
        private static double ComputeValue(PolygonWithHoles polygon, BarycentricCoords heightFn, double[] heights, int decimalPlaces)
        {
            if (decimalPlaces >= 0)
                return CartogramSplitter.Average(heights);
 
            double area = PolygonMath.Area(polygon.Outer);
            Point2D centroid = PolygonMath.Centroid(polygon.Outer);
            double momentX = area * centroid.X;
            double momentY = area * centroid.Y;
            foreach (Point2D[] hole in polygon.Holes)
            {
                double holeArea = PolygonMath.Area(hole);
                Point2D holeCentroid = PolygonMath.Centroid(hole);
                momentX -= holeArea * holeCentroid.X;
                momentY -= holeArea * holeCentroid.Y;
            }
 
            double value = heightFn.Evaluate(new Point2D(momentX / polygon.NetArea, momentY / polygon.NetArea));
            // Results near zero become exactly 0, which AddPolygonToResult books as fill.
            if (Math.Abs(value) < 0.000000001)
                return 0.0;
            return value;
        }
 
        /// <summary>
        /// Builds a new translated ring and leaves the input unchanged.
        /// </summary>
        private static Point2D[] Sum(Point2D[] ring, double x, double y)
        {
            Point2D[] result = new Point2D[ring.Length];
            for (int i = 0; i < ring.Length; i++)
                result[i] = new Point2D(ring[i].X + x, ring[i].Y + y);
            return result;
        }
        private static PolygonWithHoles Sum(PolygonWithHoles br, double x, double y)
        {
            Point2D[][] hole = new Point2D[br.Holes.Length][];
            for (int i = 0; i < hole.Length; i++)
                hole[i] = Sum(br.Holes[i], x, y);
            return new PolygonWithHoles(Sum(br.Outer, x, y), hole);
        }
 
        /// <summary>
        /// u and s receive the minimum and maximum X; y and t receive the minimum and maximum Y.
        /// </summary>
        private static void GetBounds(Point3D v, Point3D w, Point3D x, out double u, out double y, out double s, out double t)
        {
            u = Math.Min(v.X, Math.Min(w.X, x.X));
            s = Math.Max(v.X, Math.Max(w.X, x.X));
            y = Math.Min(v.Y, Math.Min(w.Y, x.Y));
            t = Math.Max(v.Y, Math.Max(w.Y, x.Y));
        }
 
        /// <summary>
        /// Builds a single-path triangle from the XY coordinates, dropping Z, for the Clipper2
        /// intersection calls.
        /// </summary>
        private static MGeometry.PathsD BuildPolygon(Point3D v, Point3D w, Point3D x)
        {
            MGeometry.PathsD polygon = new MGeometry.PathsD();
            MGeometry.PathD mPoint2dCollection = new MGeometry.PathD(3);
            mPoint2dCollection.Add(new MGeometry.PointD(v.X, v.Y));
            mPoint2dCollection.Add(new MGeometry.PointD(w.X, w.Y));
            mPoint2dCollection.Add(new MGeometry.PointD(x.X, x.Y));
            polygon.Add(mPoint2dCollection);
 
            return polygon;
        }
    }
}
