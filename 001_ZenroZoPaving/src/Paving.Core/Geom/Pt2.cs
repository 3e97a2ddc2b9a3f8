/*
 * Minimal 2D geometry: Pt2 is a point/vector value with arithmetic and length, and Polygon2 holds
 * an outer loop with holes and computes signed area by the shoelace formula.
 */
using System;
using System.Collections.Generic;

namespace ZenroZo.Paving.Core.Geom;

/// <summary>2D-точка без внешних зависимостей.</summary>
public struct Pt2
{
    public double X;
    public double Y;

    public Pt2(double x, double y) { X = x; Y = y; }

    public double Length => Math.Sqrt(X * X + Y * Y);

    public static Pt2 operator +(Pt2 a, Pt2 b) => new Pt2(a.X + b.X, a.Y + b.Y);
    public static Pt2 operator -(Pt2 a, Pt2 b) => new Pt2(a.X - b.X, a.Y - b.Y);
    public static Pt2 operator *(Pt2 a, double k) => new Pt2(a.X * k, a.Y * k);

    public override string ToString() => $"{X:F3}; {Y:F3}";
}

/// <summary>Контур полигона: внешний контур и отверстия.</summary>
public sealed class Polygon2
{
    public Pt2[] Outer;
    public Pt2[][] Holes;

    public Polygon2(Pt2[] outer, Pt2[][] holes)
    {
        Outer = outer;
        // A null hole array becomes an empty one, so callers can iterate Holes without a null
        // check.
        Holes = holes ?? new Pt2[0][];
    }

    /// <summary>Знаковая площадь: > 0 - против часовой.</summary>
    public static double SignedArea(IList<Pt2> poly)
    {
        double sum = 0;
        // j trails i and starts at the last vertex, so the closing edge is included. For the unit
        // square (0,0),(1,0),(1,1),(0,1) the sum is 2, giving area 1; reversed order gives -1. An
        // empty list gives 0.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            sum += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
        return sum * 0.5;
    }
}
