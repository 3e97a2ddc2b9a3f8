/*
 * Converts points, rings and polygons between world coordinates and a grid frame shifted to Origin
 * and turned by Rotation. Cosine and sine are computed once in the constructor. ToGrid translates,
 * then rotates by -Rotation; ToWorld rotates by +Rotation, then translates, so each undoes the
 * other. Neither scales by StepX or StepY, so grid coordinates stay in world units.
 */
using System;
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Grid
{
    /// <summary>
    /// Парная система координат: фактическая (World) и сетка (Grid).
    /// Сетка задаётся начальной точкой, углом поворота и шагом.
    /// </summary>
    internal sealed class GridSpec
    {
        public readonly Pt2 Origin;
        public readonly double StepX, StepY;
        /// <summary>Угол поворота сетки, рад. 0 — сетка совпадает с осями Oxy.</summary>
        public readonly double Rotation;

        private readonly double _cos, _sin;

        public GridSpec(Pt2 origin, double stepX, double stepY, double rotation)
        {
            if (stepX <= 0) throw new ArgumentOutOfRangeException("stepX");
            if (stepY <= 0) throw new ArgumentOutOfRangeException("stepY");
            Origin = origin;
            StepX = stepX;
            StepY = stepY;
            Rotation = rotation;
            _cos = Math.Cos(rotation);
            _sin = Math.Sin(rotation);
        }

        /// <summary>Мир → сетка: сначала снять трансляцию, затем повернуть в систему сетки.</summary>
        public Pt2 ToGrid(Pt2 p)
        {
            double x = p.X - Origin.X;
            double y = p.Y - Origin.Y;
            // Example with Origin (0,0) and Rotation π/2: world (1,0) maps to grid (0,-1), and
            // ToWorld maps (0,-1) back to (1,0).
            return new Pt2(x * _cos + y * _sin, -x * _sin + y * _cos);
        }

        public Pt2 ToWorld(Pt2 p)
        {
            return new Pt2(
                Origin.X + p.X * _cos - p.Y * _sin,
                Origin.Y + p.X * _sin + p.Y * _cos);
        }

        public Pt2[] ToGrid(Pt2[] ring)
        {
            Pt2[] r = new Pt2[ring.Length];
            // A new array is returned; the input ring is left unchanged.
            for (int i = 0; i < ring.Length; i++) r[i] = ToGrid(ring[i]);
            return r;
        }

        public Pt2[] ToWorld(Pt2[] ring)
        {
            Pt2[] r = new Pt2[ring.Length];
            for (int i = 0; i < ring.Length; i++) r[i] = ToWorld(ring[i]);
            return r;
        }

        public Polygon2 ToWorld(Polygon2 poly)
        {
            // Holes keep their count and order, so indices match between the source and the
            // result.
            Pt2[][] holes = new Pt2[poly.Holes.Length][];
            for (int i = 0; i < poly.Holes.Length; i++) holes[i] = ToWorld(poly.Holes[i]);
            return new Polygon2(ToWorld(poly.Outer), holes);
        }

        public Polygon2 ToGrid(Polygon2 poly)
        {
            Pt2[][] holes = new Pt2[poly.Holes.Length][];
            for (int i = 0; i < poly.Holes.Length; i++) holes[i] = ToGrid(poly.Holes[i]);
            return new Polygon2(ToGrid(poly.Outer), holes);
        }
    }
}
