using System.Collections.Generic;
using ZenroZo.Paving.Core.Geom;
using Clipper2Lib;

namespace ZenroZo.Paving.Core.Clip;

/// <summary>
/// Обёртка Clipper2 над plain-struct контурами. NuGet-типы не утекают наружу:
/// конвертация PathsD <-> List&lt;Pt2&gt; живёт здесь и нигде больше.
/// Точность 4 знака достаточна для метровых координат.
/// </summary>
public sealed class Clipper2Bridge : IPolygonClipper
{
    /// <summary>
    /// Clipper2 rounds coordinates to this many decimal places. With metre units, 4 places means
    /// 0.1 mm.
    /// </summary>
    private const int Precision = 4;

    public List<List<Pt2>> Intersect(IList<Pt2> subject, List<Pt2[]> clipLoops)
    {
        var subj = new PathsD { ToPath(subject) };
        var clip = new PathsD();
        foreach (Pt2[] loop in clipLoops) clip.Add(ToPath(loop));

        // With EvenOdd, only areas covered an odd number of times count. Hole loops therefore
        // subtract from the outer loop whatever their orientation.
        PathsD result = Clipper.Intersect(subj, clip, FillRule.EvenOdd, Precision);

        var pieces = new List<List<Pt2>>();
        foreach (PathD path in result)
        {
            // Paths with fewer than 3 vertices have no area and are dropped.
            if (path.Count < 3) continue;
            var poly = new List<Pt2>(path.Count);
            foreach (PointD p in path) poly.Add(new Pt2(p.x, p.y));
            pieces.Add(poly);
        }
        return pieces;
    }

    private static PathD ToPath(IList<Pt2> pts)
    {
        var path = new PathD(pts.Count);
        for (int i = 0; i < pts.Count; i++) path.Add(new PointD(pts[i].X, pts[i].Y));
        return path;
    }
}
