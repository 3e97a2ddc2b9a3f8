/*
 * Mutable 2D value type with public X and Y fields, a length and component-wise add, subtract and
 * scale; being a struct, every assignment copies it.
 */
using System;
using Strings;

namespace App.PaverLayout
{
    public struct Vector2
    {
        public double X;
        public double Y;

        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Euclidean length: (3,4) gives 5.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, double k) => new Vector2(a.X * k, a.Y * k);

        public override string ToString() => X.ToString(StringTable.Text339()) + StringTable.Text340() + Y.ToString(StringTable.Text339());
    }
}
