/*
 * Provides 2D geometry for layout work: conversion between world coordinates and a grid frame
 * rotated about a base point, polygon area and vertex angles, segment and rectangle intersection,
 * loop cleanup, self-intersection detection and arc tessellation. Polygons are passed as lists of
 * loops (outer boundary plus holes), each an open vertex array whose closing edge is implied by
 * wrapping the index. Geo holds the stateless routines. ScanlinePip and EdgeGrid wrap the even-odd
 * inside test and the edge-versus-rectangle test behind caches built from the same loops, so many
 * points or rectangles can be tested against one boundary.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Paving.Core.Geom;

namespace ZenroZo.Paving.Core.Layout;

/// <summary>Pure 2D geometry used by layout, collision and obstacle corridors.
/// Convention: local grid space has origin at exc.BasePoint and X axis along the long axis;
/// world = Rotate(local, +angle) + BasePoint.</summary>
public static class Geo
{
    /// <summary>
    /// Absolute tolerance, in drawing units, for the near-zero cross-product and coincident-vertex
    /// checks below.
    /// </summary>
    public const double Eps = 1e-9;

    /// <summary>
    /// Standard counter-clockwise rotation given a precomputed cosine and sine, so callers can
    /// reuse them for many points.
    /// </summary>
    public static Pt2 Rotate(Pt2 v, double cos, double sin)
        => new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);

    /// <summary>
    /// Inverse of ToWorld: translate by -basePoint, then rotate by -angle, so ToLocal(ToWorld(p))
    /// returns p up to rounding.
    /// </summary>
    public static Pt2 ToLocal(Pt2 p, Pt2 basePoint, double angleRad)
    {
        double c = Math.Cos(-angleRad), s = Math.Sin(-angleRad);
        var d = new Pt2(p.X - basePoint.X, p.Y - basePoint.Y);
        return Rotate(d, c, s);
    }

    public static Pt2 ToWorld(Pt2 p, Pt2 basePoint, double angleRad)
    {
        double c = Math.Cos(angleRad), s = Math.Sin(angleRad);
        var r = Rotate(p, c, s);
        return new Pt2(r.X + basePoint.X, r.Y + basePoint.Y);
    }

    /// <summary>
    /// Shoelace sum over the closing-wrapped edges; for the unit square (0,0),(1,0),(1,1),(0,1) the
    /// terms are 0,1,1,0, giving 2/2 = 1. It is positive for counter-clockwise order with Y up, and
    /// 0 for an empty list.
    /// </summary>
    public static double SignedArea(IList<Pt2> poly)
    {
        double a = 0;
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            var p0 = poly[i];
            var p1 = poly[(i + 1) % n];
            a += p0.X * p1.Y - p1.X * p0.Y;
        }
        return a / 2;
    }

    public static double Area(IList<Pt2> poly) => Math.Abs(SignedArea(poly));

    /// <summary>Point-in-multi-loop crossing test (handles hole loops).</summary>
    public static bool PointInLoops(Pt2 p, List<Pt2[]> loops)
    {
        // A single parity flag runs across all loops, so a point inside a hole crosses both the
        // outer and the hole boundary an even number of times and reads as outside.
        bool inside = false;
        foreach (var loop in loops)
        {
            int n = loop.Length;
            for (int i = 0; i < n; i++)
            {
                var pi = loop[i]; var pj = loop[(i + 1) % n];
                // The strict straddle test skips horizontal edges, so the division below never has
                // pj.Y == pi.Y. A vertex exactly on the ray's row is counted for only one of its
                // two edges.
                if ((pi.Y > p.Y) != (pj.Y > p.Y))
                {
                    double x = pi.X + (p.Y - pi.Y) / (pj.Y - pi.Y) * (pj.X - pi.X);
                    if (x > p.X) inside = !inside;
                }
            }
        }
        return inside;
    }

    public static bool SegmentsIntersect(Pt2 p1, Pt2 p2, Pt2 p3, Pt2 p4)
    {
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
        double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Opposite signs on both sides mean a proper crossing; the four checks after it catch
        // endpoint-touching and collinear cases within Eps.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        if (Math.Abs(d1) < Eps && OnSegment(p3, p4, p1)) return true;
        if (Math.Abs(d2) < Eps && OnSegment(p3, p4, p2)) return true;
        if (Math.Abs(d3) < Eps && OnSegment(p1, p2, p3)) return true;
        if (Math.Abs(d4) < Eps && OnSegment(p1, p2, p4)) return true;
        return false;
    }

    static double Cross(Pt2 a, Pt2 b, Pt2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// Only a bounding-box check, which is enough because it is only called after the matching
    /// cross product is already near zero.
    /// </summary>
    static bool OnSegment(Pt2 a, Pt2 b, Pt2 p) =>
        Math.Min(a.X, b.X) - Eps <= p.X && p.X <= Math.Max(a.X, b.X) + Eps &&
        Math.Min(a.Y, b.Y) - Eps <= p.Y && p.Y <= Math.Max(a.Y, b.Y) + Eps;

    public static bool SegmentIntersectsRect(Pt2 a, Pt2 b, double x0, double y0, double x1, double y1)
    {
        // A quick reject on bounding boxes with Eps slack. The endpoint-inside checks then cover a
        // segment lying wholly inside the rectangle, which none of the four edge tests would
        // detect.
        if (Math.Max(a.X, b.X) < x0 - Eps || Math.Min(a.X, b.X) > x1 + Eps ||
            Math.Max(a.Y, b.Y) < y0 - Eps || Math.Min(a.Y, b.Y) > y1 + Eps) return false;
        if (a.X >= x0 && a.X <= x1 && a.Y >= y0 && a.Y <= y1) return true;
        if (b.X >= x0 && b.X <= x1 && b.Y >= y0 && b.Y <= y1) return true;
        var p0 = new Pt2(x0, y0); var p1 = new Pt2(x1, y0);
        var p2 = new Pt2(x1, y1); var p3 = new Pt2(x0, y1);
        return SegmentsIntersect(a, b, p0, p1) || SegmentsIntersect(a, b, p1, p2) ||
               SegmentsIntersect(a, b, p2, p3) || SegmentsIntersect(a, b, p3, p0);
    }

    /// <summary>Drop consecutive duplicates; drop repeated closing vertex.</summary>
    public static Pt2[] NormalizeLoop(IList<Pt2> pts)
    {
        // Example: [A,B,B,C,A] becomes [A,B,C]. The first pass drops the second B, and the
        // trailing loop drops the repeated A.
        var list = new List<Pt2>(pts.Count);
        foreach (var p in pts)
        {
            if (list.Count > 0)
            {
                var last = list[list.Count - 1];
                if (Math.Abs(last.X - p.X) < Eps && Math.Abs(last.Y - p.Y) < Eps) continue;
            }
            list.Add(p);
        }
        // Stops at one vertex, so a loop whose points all coincide keeps a single point instead of
        // becoming empty.
        while (list.Count > 1)
        {
            var first = list[0]; var last = list[list.Count - 1];
            if (Math.Abs(first.X - last.X) < Eps && Math.Abs(first.Y - last.Y) < Eps) list.RemoveAt(list.Count - 1);
            else break;
        }
        return list.ToArray();
    }

    /// <summary>Spatial-hash self-intersection check across all multi-loop edges (outer + holes).</summary>
    public static bool HasSelfIntersection(List<Pt2[]> loops)
    {
        var edges = new List<(Pt2 A, Pt2 B, int Loop, int Idx)>();
        double total = 0;
        for (int li = 0; li < loops.Count; li++)
        {
            var l = loops[li]; int n = l.Length;
            for (int i = 0; i < n; i++)
            {
                var a = l[i]; var b = l[(i + 1) % n];
                edges.Add((a, b, li, i));
                total += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
        }
        int m = edges.Count;
        if (m < 2) return false;
        // Cell size is the mean edge length, floored at 0.01, so buckets hold only a few edges
        // each. Every edge is registered in each cell its bounding box covers.
        double cell = Math.Max(total / m, 0.01);
        var grid = new Dictionary<long, List<int>>();
        for (int i = 0; i < m; i++)
        {
            var e = edges[i];
            int x0 = (int)Math.Floor(Math.Min(e.A.X, e.B.X) / cell);
            int x1 = (int)Math.Floor(Math.Max(e.A.X, e.B.X) / cell);
            int y0 = (int)Math.Floor(Math.Min(e.A.Y, e.B.Y) / cell);
            int y1 = (int)Math.Floor(Math.Max(e.A.Y, e.B.Y) / cell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gy = y0; gy <= y1; gy++)
                {
                    // Packs gx into the high 32 bits. Casting gy through uint keeps a negative
                    // value from sign-extending over gx.
                    long key = ((long)gx << 32) ^ (uint)gy;
                    if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<int>();
                    bucket.Add(i);
                }
        }
        var seen = new HashSet<long>();
        foreach (var bucket in grid.Values)
        {
            for (int i = 0; i < bucket.Count; i++)
                for (int j = i + 1; j < bucket.Count; j++)
                {
                    int a = Math.Min(bucket[i], bucket[j]), b = Math.Max(bucket[i], bucket[j]);
                    // An edge pair can share several cells; the packed (min,max) index key ensures
                    // each pair is tested only once.
                    if (!seen.Add(((long)a << 32) | (uint)b)) continue;
                    var ea = edges[a]; var eb = edges[b];
                    if (ea.Loop == eb.Loop)
                    {
                        int len = loops[ea.Loop].Length;
                        int d = Math.Abs(ea.Idx - eb.Idx);
                        // Neighbours in the same loop share a vertex and would always touch. d ==
                        // len-1 catches the wrap pair, for example edges 0 and 3 of a four-edge
                        // loop.
                        if (d == 1 || d == len - 1) continue;
                    }
                    if (SegmentsProperlyCross(ea.A, ea.B, eb.A, eb.B)) return true;
                }
        }
        return false;
    }

    /// <summary>Proper crossing test that accepts collinear overlaps (self-intersection across loops).</summary>
    static bool SegmentsProperlyCross(Pt2 p1, Pt2 p2, Pt2 p3, Pt2 p4)
    {
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
        double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Uses signed Eps margins, so segments that only meet at an endpoint are not reported.
        // This differs from SegmentsIntersect, which does count touching.
        if (((d1 > Eps && d2 < -Eps) || (d1 < -Eps && d2 > Eps)) &&
            ((d3 > Eps && d4 < -Eps) || (d3 < -Eps && d4 > Eps))) return true;
        // collinear overlap counts as self-intersection
        if (Math.Abs(d1) < Eps && Math.Abs(d2) < Eps && Math.Abs(d3) < Eps && Math.Abs(d4) < Eps)
        {
            // Overlap interval of the two collinear segments on each axis. An overlap longer than
            // Eps on either axis counts as an intersection, while an end-to-end touch does not.
            double lx = Math.Max(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            double rx = Math.Min(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            double ly = Math.Max(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
            double ry = Math.Min(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
            return rx - lx > Eps || ry - ly > Eps;
        }
        return false;
    }

    public static double MinVertexAngleDeg(Pt2[] poly)
    {
        // Starts at 180, which is what is returned for an empty polygon or one whose edges are all
        // zero-length.
        double @min = 180;
        int n = poly.Length;
        for (int i = 0; i < n; i++)
        {
            var prev = poly[(i + n - 1) % n];
            var cur = poly[i];
            var next = poly[(i + 1) % n];
            var v1 = new Pt2(prev.X - cur.X, prev.Y - cur.Y);
            var v2 = new Pt2(next.X - cur.X, next.Y - cur.Y);
            double l1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);
            double l2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
            if (l1 < Eps || l2 < Eps) continue;
            // Acos gives the unsigned angle between the two edges, 0 to 180. A reflex corner of
            // 270 degrees is therefore reported as 90. The clamp keeps rounding from pushing cos
            // outside [-1,1], where Acos returns NaN.
            double cos = (v1.X * v2.X + v1.Y * v2.Y) / (l1 * l2);
            cos = Math.Max(-1, Math.Min(1, cos));
            @min = Math.Min(@min, Math.Acos(cos) * 180 / Math.PI);
        }
        return @min;
    }

    /// <summary>Tessellate an arc bulge into vertices; sagitta control via chord length and tolerance.</summary>
    public static List<Pt2> TessellateBulge(Pt2 a, Pt2 b, double bulge, double maxSagittaM = 0.005)
    {
        var result = new List<Pt2>();
        // Returns only the interior arc points, never a or b, so the caller inserts them between
        // its own endpoints. A zero bulge or zero-length chord yields an empty list.
        if (Math.Abs(bulge) < 1e-12) return result;
        double theta = 4 * Math.Atan(bulge); // signed total angle
        double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        if (chord < Eps) return result;
        double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        // Solves sagitta s = r(1 - cos(step/2)) for the largest step. Example: bulge 1 gives theta
        // = π and, with chord 2, r = 1. Then step = 2·acos(0.995) ≈ 0.2, giving ceil(π/0.2) = 16
        // segments and 15 points.
        double stepMax = 2 * Math.Acos(Math.Max(0, 1 - maxSagittaM / r));
        int segs = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / Math.Max(stepMax, 1e-3)));
        var mid = new Pt2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var perp = new Pt2(-(b.Y - a.Y) / chord, (b.X - a.X) / chord);
        // The centre sits h from the chord midpoint along the normal. For a semicircle h = 0, and
        // for arcs over 180 degrees cos(theta/2) < 0 moves it to the other side.
        double h = r * Math.Cos(theta / 2);
        var center = new Pt2(mid.X + perp.X * h * Math.Sign(bulge), mid.Y + perp.Y * h * Math.Sign(bulge));
        double ang0 = Math.Atan2(a.Y - center.Y, a.X - center.X);
        for (int i = 1; i < segs; i++)
        {
            double ang = ang0 + theta * i / segs;
            result.Add(new Pt2(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang)));
        }
        return result;
    }
}

/// <summary>Horizontal-ray point-in-multiloop test with per-row edge cache; identical crossing rule to Geo.PointInLoops.</summary>
public sealed class ScanlinePip
{
    readonly List<Pt2[]> _loops;
    /// <summary>
    /// Sorted crossing X values for each query row, keyed by the exact bit pattern of Y. Rows are
    /// never recomputed, so the loops must not change after a row is first queried.
    /// </summary>
    readonly Dictionary<long, double[]> _rows = new();
    public ScanlinePip(List<Pt2[]> loops) => _loops = loops;

    public bool Inside(Pt2 p)
    {
        long key = BitConverter.DoubleToInt64Bits(p.Y);
        if (!_rows.TryGetValue(key, out var xs))
        {
            var list = new List<double>();
            foreach (var loop in _loops)
            {
                int n = loop.Length;
                for (int i = 0; i < n; i++)
                {
                    var pi = loop[i]; var pj = loop[(i + 1) % n];
                    if ((pi.Y > p.Y) != (pj.Y > p.Y))
                        list.Add(pi.X + (p.Y - pi.Y) / (pj.Y - pi.Y) * (pj.X - pi.X));
                }
            }
            xs = list.ToArray();
            Array.Sort(xs);
            _rows[key] = xs;
        }
        // Count crossings strictly to the right of p.X (matches crossing rule x > p.X).
        int lo = 0, hi = xs.Length;
        // Finds the first crossing with x > p.X. For example, with xs [1,3,5,7] and p.X = 4, lo
        // ends at 2, two crossings remain, and the point is outside.
        while (lo < hi) { int mid = (lo + hi) / 2; if (xs[mid] > p.X) hi = mid; else lo = mid + 1; }
        return ((xs.Length - lo) & 1) == 1;
    }
}

/// <summary>Coarse per-edge grid for rectangle-vs-boundary crossing.</summary>
public sealed class EdgeGrid
{
    readonly double _cell;
    readonly Dictionary<long, List<int>> _cells = new();
    readonly List<(Pt2 A, Pt2 B)> _edges = new();

    public EdgeGrid(List<Pt2[]> loops, double cellSize)
    {
        // The same 0.01 floor as HasSelfIntersection keeps cell counts bounded for tiny sizes.
        _cell = Math.Max(cellSize, 0.01);
        foreach (var l in loops)
        {
            int n = l.Length;
            for (int i = 0; i < n; i++)
            {
                var a = l[i]; var b = l[(i + 1) % n];
                int idx = _edges.Count;
                _edges.Add((a, b));
                int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / _cell);
                int x1 = (int)Math.Floor(Math.Max(a.X, b.X) / _cell);
                int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / _cell);
                int y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / _cell);
                for (int gx = x0; gx <= x1; gx++)
                    for (int gy = y0; gy <= y1; gy++)
                    {
                        long key = ((long)gx << 32) ^ (uint)gy;
                        if (!_cells.TryGetValue(key, out var bucket)) _cells[key] = bucket = new List<int>();
                        bucket.Add(idx);
                    }
            }
        }
    }

    /// <summary>
    /// Expects x0 ≤ x1 and y0 ≤ y1; otherwise no cells are visited and the result is false. Only
    /// edges sharing a grid cell with the rectangle are tested.
    /// </summary>
    public bool RectTouchesEdge(double x0, double y0, double x1, double y1)
    {
        int gx0 = (int)Math.Floor(x0 / _cell), gx1 = (int)Math.Floor(x1 / _cell);
        int gy0 = (int)Math.Floor(y0 / _cell), gy1 = (int)Math.Floor(y1 / _cell);
        var seen = new HashSet<int>();
        for (int gx = gx0; gx <= gx1; gx++)
            for (int gy = gy0; gy <= gy1; gy++)
            {
                long key = ((long)gx << 32) ^ (uint)gy;
                if (!_cells.TryGetValue(key, out var bucket)) continue;
                foreach (int idx in bucket)
                {
                    // An edge spanning several cells is tested only once.
                    if (!seen.Add(idx)) continue;
                    var e = _edges[idx];
                    if (Geo.SegmentIntersectsRect(e.A, e.B, x0, y0, x1, y1)) return true;
                }
            }
        return false;
    }
}
