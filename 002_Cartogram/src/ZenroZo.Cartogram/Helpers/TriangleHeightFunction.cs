/*
 * Holds the plane z = CoefX·x + CoefY·y + Offset through three 3D points, so a height can be
 * evaluated at any 2D point and two planes can be subtracted. Create derives the coefficients from
 * barycentric weights. IsValid is false for triangles that are nearly collinear in XY, and for any
 * difference involving such a plane.
 */
using System;
 
namespace Cartogram
{
    /// <summary>
    /// Linearni heights plocha s obecnym padem ve vnitrku kartogramu (pocita se pro elevation model, pad v obou smerech)
    /// </summary>
    internal struct BarycentricCoords
    {
        /// <summary>
        /// A default instance has all coefficients zero and IsValid false.
        /// </summary>
        public double CoefX;
        public double CoefY;
        public double Offset;
        public bool IsValid;
 
        /// <summary>
        /// Plocha trojuhelniku heights dana 3 body
        /// </summary>
        /// <param name="p1">vrchol trojuhelniku</param>
        /// <param name="p2">vrchol trojuhelniku</param>
        /// <param name="p3">vrchol trojuhelniku</param>
        /// <returns>heights plocha</returns>
        public static BarycentricCoords Create(Point3D p1, Point3D p2, Point3D p3)
        {
            BarycentricCoords result = new BarycentricCoords();
 
            // https://math.stackexchange.com/a/4484647
            double det = (p2.Y - p3.Y) * (p1.X - p3.X) + (p3.X - p2.X) * (p1.Y - p3.Y);
            // det is twice the signed triangle area in XY; below 1e-15 the barycentric weights are
            // undefined.
            if (Math.Abs(det) < 0.000000000000001)
            {
                result.IsValid = false;
                return result;
            }
 
            //step 6 & 7
            double l1 = (p2.Y - p3.Y) / det;
            double l2 = (p3.X - p2.X) / det;
            double l3 = (p3.Y - p1.Y) / det;
            double l4 = (p1.X - p3.X) / det;
            double l7 = (-(p2.Y - p3.Y) * p3.X - (p3.X - p2.X) * p3.Y) / det;
            double l8 = (-(p3.Y - p1.Y) * p3.X - (p1.X - p3.X) * p3.Y) / det;
 
            //step 8
            double l5 = -l1 - l3;
            double l6 = -l2 - l4;
            double l9 = 1 - l7 - l8;
 
            //step 9
            result.CoefX = l1 * p1.Z + l3 * p2.Z + l5 * p3.Z;
            result.CoefY = l2 * p1.Z + l4 * p2.Z + l6 * p3.Z;
            result.Offset = l7 * p1.Z + l8 * p2.Z + l9 * p3.Z;
            result.IsValid = true;
 
            return result;
        }
 
        /// <summary>
        /// Extrapolates outside the triangle and does not check IsValid.
        /// </summary>
        public double Evaluate(Point2D p)
        {
            return CoefX * p.X + CoefY * p.Y + Offset;
        }
 
        public static BarycentricCoords Subtract(BarycentricCoords v, BarycentricCoords w)
        {
            BarycentricCoords result = new BarycentricCoords();
            result.CoefX = v.CoefX - w.CoefX;
            result.CoefY = v.CoefY - w.CoefY;
            result.Offset = v.Offset - w.Offset;
            // The difference is valid only when both operands are.
            result.IsValid = v.IsValid && w.IsValid;
            return result;
        }
    }
}
