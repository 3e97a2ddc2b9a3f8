/*
 * Pairs an outer ring with zero or more hole rings and stores the given arrays as they are. Holes
 * is never null, because a missing hole list is replaced by a shared empty array. NetArea takes
 * the absolute area of the outer ring and subtracts each hole's absolute area, so ring orientation
 * does not affect the result.
 */
using System;
using Resources;

namespace Cartogram
{
    /// <summary>Outer ring with optional hole rings.</summary>
    internal sealed class PolygonWithHoles
    {
        /// <summary>
        /// Shared empty array, so shapes without holes do not each allocate one.
        /// </summary>
        private static readonly Point2D[][] NoHoles = new Point2D[0][];

        public readonly Point2D[] Outer;
        public readonly Point2D[][] Holes;

        public PolygonWithHoles(Point2D[] outer) : this(outer, null)
        {
        }

        public PolygonWithHoles(Point2D[] outer, Point2D[][] holes)
        {
            if (outer == null)
            {
                throw new ArgumentNullException(StringTable.GetString402());
            }

            Outer = outer;
            Holes = holes ?? NoHoles;
        }

        /// <summary>Outer area minus the hole areas.</summary>
        public double NetArea
        {
            get
            {
                // Absolute areas are used, and every hole is subtracted in full, wherever it lies.
                double area = PolygonMath.Area(Outer);
                for (int i = 0; i < Holes.Length; i++)
                {
                    area -= PolygonMath.Area(Holes[i]);
                }

                return area;
            }
        }
    }
}
