/*
 * Pairs an outer ring with hole rings; a null hole list is replaced by a shared empty array, so
 * Holes is never null. Area subtracts the absolute hole areas from the absolute outer area, so it
 * does not depend on ring winding.
 */
using System;

namespace ZenroZo.Cartogram.Core.Geom
{
    /// <summary>
    /// Полигон с внешним контуром и дырками (замкнутые кольца без повторения первой вершины).
    /// </summary>
    internal sealed class Polygon2
    {
        public readonly Pt2[] Outer;
        public readonly Pt2[][] Holes;

        public Polygon2(Pt2[] outer) : this(outer, null) { }

        public Polygon2(Pt2[] outer, Pt2[][] holes)
        {
            if (outer == null) throw new ArgumentNullException("outer");
            Outer = outer;
            Holes = holes ?? NoHoles;
        }

        public double Area
        {
            get
            {
                double a = GeomUtil.Area(Outer);
                for (int i = 0; i < Holes.Length; i++) a -= GeomUtil.Area(Holes[i]);
                // Example: a 10×10 outer ring with one 2×2 hole gives 100 - 4 = 96.
                return a;
            }
        }

        private static readonly Pt2[][] NoHoles = new Pt2[0][];
    }
}
