using System.Collections.Generic;

namespace ZenroZo.VehiclePassage.Core.Geom;

/// <summary>
/// Простой многоугольник с вершинами в метрах. Контур может быть
/// как разомкнутой полилинией (первая вершина не равна последней)
/// или замкнутым списком — обе формы допустимы во всех операциях.
/// </summary>
internal sealed class Poly
{
    public readonly List<Vec2> Points;

    public Poly()
    {
        Points = new List<Vec2>();
    }

    public Poly(IEnumerable<Vec2> points)
    {
        Points = new List<Vec2>(points);
    }

    public int Count => Points.Count;

    /// <summary>
    /// Ориентированная площадь (формула шнурка). Если контур обходится
    /// против часовой стрелки, площадь положительна.
    /// </summary>
    public double SignedArea
    {
        get
        {
            double sum = 0.0;
            int n = Points.Count;
            // j trails i, so the last-to-first edge is included. In a list that repeats the first
            // vertex, that edge has zero length and adds nothing, which is why both forms work.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // For the square (0,0),(1,0),(1,1),(0,1) only the edge (1,1)→(0,1) contributes:
                // (1-0)*(1+1) = 2, so the area is 2 / 2 = 1.
                sum += (Points[j].X - Points[i].X) * (Points[j].Y + Points[i].Y);
            }

            return sum / 2.0;
        }
    }

    public double Area
    {
        get
        {
            double a = SignedArea;
            return a < 0 ? -a : a;
        }
    }

    /// <summary>
    /// Разворачивает контур так, чтобы его SignedArea была >= 0.
    /// </summary>
    public void MakeCounterClockwise()
    {
        if (SignedArea < 0)
        {
            // The order is reversed in place, so the first vertex becomes the last.
            Points.Reverse();
        }
    }

    public void Bounds(out double minX, out double minY, out double maxX, out double maxY)
    {
        // An empty polygon returns min = MaxValue and max = MinValue, i.e. min > max.
        minX = minY = double.MaxValue;
        maxX = maxY = double.MinValue;
        foreach (Vec2 p in Points)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
    }

    /// <summary>
    /// Ray-casting: точка внутри тогда, когда горизонтальный луч из неё
    /// пересекает контур нечётное число раз. Контур может обходиться
    /// в любую сторону.
    /// </summary>
    public bool Contains(Vec2 probe)
    {
        bool inside = false;
        int n = Points.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // The strict comparisons count a vertex at the probe's height for only one of its
            // edges. Horizontal edges never count as crossings, so the division below never has a
            // zero denominator.
            bool crosses = Points[i].Y > probe.Y != Points[j].Y > probe.Y;
            if (!crosses)
            {
                continue;
            }

            double xAtY = (Points[j].X - Points[i].X) * (probe.Y - Points[i].Y)
                / (Points[j].Y - Points[i].Y) + Points[i].X;
            // Only crossings strictly to the right of the probe count, so a point lying on the
            // boundary may come out either way.
            if (probe.X < xAtY)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
