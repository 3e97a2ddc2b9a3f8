using System;
using System.Collections.Generic;

namespace App.PaverLayout
{
    /// <summary>
    /// A closed plan-view region with optional holes.
    /// </summary>
    public sealed class Polygon
    {
        /// <summary>
        /// The outer array is stored as given, not copied; null holes become an empty array.
        /// </summary>
        public Polygon(Vector2[] outer, Vector2[][] holes)
        {
            Vertices = outer;
            Holes = holes ?? Array.Empty<Vector2[]>();
        }

        public Vector2[] Vertices;

        public Vector2[][] Holes;

        /// <summary>
        /// Shoelace formula, closed by starting previous at the last index. The unit square
        /// (0,0),(1,0),(1,1),(0,1) gives 1, the same points reversed give -1, and an empty list
        /// gives 0.
        /// </summary>
        public static double SignedArea(IList<Vector2> points)
        {
            double area = 0;
            int previous = points.Count - 1;

            for (int index = 0; index < points.Count; index++)
            {
                area += points[previous].X * points[index].Y - points[index].X * points[previous].Y;
                previous = index;
            }

            return area * 0.5;
        }
    }
}
