/*
 * Contract for intersecting a subject polygon with clip loops, returning each result polygon as a
 * list of points.
 */
using System.Collections.Generic;
using ZenroZo.Paving.Core.Geom;

namespace ZenroZo.Paving.Core.Clip;

public interface IPolygonClipper
{
    /// <summary>Intersect subject with clip polygons.</summary>
    List<List<Pt2>> Intersect(IList<Pt2> subject, List<Pt2[]> clipLoops);
}
