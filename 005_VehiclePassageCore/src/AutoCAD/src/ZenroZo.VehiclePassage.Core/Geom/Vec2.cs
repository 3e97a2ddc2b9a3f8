/*
 * Immutable 2D value type with arithmetic, length, heading and a left-hand perpendicular, used for
 * both points and directions.
 */
using System;
using System.Globalization;

namespace ZenroZo.VehiclePassage.Core.Geom;

/// <summary>
/// Неизменяемый вектор/точка на плоскости в метрах.
/// </summary>
internal struct Vec2
{
    public readonly double X;
    public readonly double Y;

    public Vec2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Angle => Math.Atan2(Y, X);

    public Vec2 Normalized()
    {
        double len = Length;
        // Vectors shorter than 1e-12 give the zero vector instead of dividing by a near-zero
        // length.
        return len < 1e-12 ? new Vec2(0, 0) : new Vec2(X / len, Y / len);
    }

    public static Vec2 FromAngle(double radians) => new Vec2(Math.Cos(radians), Math.Sin(radians));

    /// <summary>
    /// Quarter turn counterclockwise: (1, 0) becomes (0, 1).
    /// </summary>
    public Vec2 Left() => new Vec2(-Y, X);

    public double Distance(Vec2 other) => (this - other).Length;

    /// <summary>
    /// Three decimals, a semicolon separator and the invariant culture: (1.5, -2) prints as
    /// 1.500;-2.000.
    /// </summary>
    public override string ToString()
        => X.ToString("F3", CultureInfo.InvariantCulture) + ";" + Y.ToString("F3", CultureInfo.InvariantCulture);
}
