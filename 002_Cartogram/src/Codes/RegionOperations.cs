using System.Collections.Generic;
using Clipper2Lib;

namespace Codes
{
    /// <summary>Point of a clipping ring (Clipper2's PointD).</summary>
    internal readonly struct Vertex
    {
        public readonly double X;
        public readonly double Y;

        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>Closed ring of vertices (Clipper2's PathD).</summary>
    internal sealed class Ring : List<Vertex>
    {
        public Ring()
        {
        }

        public Ring(int capacity) : base(capacity)
        {
        }
    }

    /// <summary>Set of rings, outer counter-clockwise and holes clockwise (Clipper2's PathsD).</summary>
    internal sealed class Region : List<Ring>
    {
    }

    /// <summary>Boolean operations on regions, run by the Clipper2 package.</summary>
    internal static class RegionOperations
    {
        public static Region Union(Region subject, Region clip, Phase rule, int decimals)
        {
            return FromPaths(Clipper.Union(ToPaths(subject), ToPaths(clip), ToFillRule(rule), decimals));
        }

        public static Region Difference(Region subject, Region clip, Phase rule, int decimals)
        {
            return FromPaths(Clipper.Difference(ToPaths(subject), ToPaths(clip), ToFillRule(rule), decimals));
        }

        public static Region Intersect(Region subject, Region clip, Phase rule, int decimals)
        {
            return FromPaths(Clipper.Intersect(ToPaths(subject), ToPaths(clip), ToFillRule(rule), decimals));
        }

        // Phase.Start is the non-zero rule.
        private static FillRule ToFillRule(Phase rule)
        {
            return rule == Phase.Start ? FillRule.NonZero : FillRule.EvenOdd;
        }

        private static PathsD ToPaths(Region region)
        {
            PathsD paths = new PathsD(region.Count);
            foreach (Ring ring in region)
            {
                PathD path = new PathD(ring.Count);
                foreach (Vertex vertex in ring)
                {
                    path.Add(new PointD(vertex.X, vertex.Y));
                }
                paths.Add(path);
            }
            return paths;
        }

        private static Region FromPaths(PathsD paths)
        {
            Region region = new Region();
            foreach (PathD path in paths)
            {
                Ring ring = new Ring(path.Count);
                foreach (PointD point in path)
                {
                    ring.Add(new Vertex(point.x, point.y));
                }
                region.Add(ring);
            }
            return region;
        }
    }
}
