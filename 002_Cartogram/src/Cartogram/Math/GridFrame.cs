/*
 * Maps points between world coordinates and a local grid frame that is shifted to Origin and
 * rotated by Angle, in radians as passed to Math.Cos and Math.Sin. The cosine and sine are
 * computed once in the constructor and reused by every conversion. ToLocal and ToWorld undo each
 * other, and the array and shape overloads map each point and return new arrays. Cell sizes are
 * checked to be positive so that later divisions by them are defined.
 */
using System;
using Resources;

namespace Cartogram
{
    /// <summary>Rotated rectangular grid anchored at a world origin.</summary>
    internal sealed class GridFrame
    {
        public readonly Point2D Origin;
        public readonly double CellWidth;
        public readonly double CellHeight;
        public readonly double Angle;
        private readonly double cos;
        private readonly double sin;

        public GridFrame(Point2D origin, double cellWidth, double cellHeight, double angle)
        {
            // Rejects zero or negative sizes, because callers divide by CellWidth and CellHeight
            // to find column and row indices.
            if (cellWidth <= 0d)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString400());
            }

            if (cellHeight <= 0d)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString401());
            }

            Origin = origin;
            CellWidth = cellWidth;
            CellHeight = cellHeight;
            Angle = angle;
            cos = Math.Cos(angle);
            sin = Math.Sin(angle);
        }

        /// <summary>World point to grid coordinates.</summary>
        public Point2D ToLocal(Point2D point)
        {
            // Subtracts the origin, then rotates by −Angle. Example: with Angle π/2 and origin
            // (0,0), the world point (0,1) becomes local (1,0).
            double dx = point.X - Origin.X;
            double dy = point.Y - Origin.Y;
            return new Point2D(dx * cos + dy * sin, -dx * sin + dy * cos);
        }

        /// <summary>Grid point to world coordinates.</summary>
        public Point2D ToWorld(Point2D point)
        {
            // Rotates by +Angle, then adds the origin. Local (1,0) with Angle π/2 returns to world
            // (0,1).
            return new Point2D(Origin.X + point.X * cos - point.Y * sin, Origin.Y + point.X * sin + point.Y * cos);
        }

        public Point2D[] ToLocal(Point2D[] points)
        {
            Point2D[] result = new Point2D[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                result[i] = ToLocal(points[i]);
            }

            return result;
        }

        public Point2D[] ToWorld(Point2D[] points)
        {
            Point2D[] result = new Point2D[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                result[i] = ToWorld(points[i]);
            }

            return result;
        }

        /// <summary>
        /// Builds a new shape with new ring arrays; the input shape is not modified.
        /// </summary>
        public PolygonWithHoles ToWorld(PolygonWithHoles shape)
        {
            Point2D[][] holes = new Point2D[shape.Holes.Length][];
            for (int i = 0; i < shape.Holes.Length; i++)
            {
                holes[i] = ToWorld(shape.Holes[i]);
            }

            return new PolygonWithHoles(ToWorld(shape.Outer), holes);
        }

        /// <summary>
        /// Builds a new shape with new ring arrays; the input shape is not modified.
        /// </summary>
        public PolygonWithHoles ToLocal(PolygonWithHoles shape)
        {
            Point2D[][] holes = new Point2D[shape.Holes.Length][];
            for (int i = 0; i < shape.Holes.Length; i++)
            {
                holes[i] = ToLocal(shape.Holes[i]);
            }

            return new PolygonWithHoles(ToLocal(shape.Outer), holes);
        }
    }
}
