/*
 * Enums shared across the Clipper2 polygon library: boolean operation, fill rule, offset join and
 * end types, path role and triangulation result, along with internal edge, vertex and intersection
 * classifications. VertexFlags is a bit set, so one vertex can carry several marks at once.
 */
using System;

namespace Clipper2Lib
{
  public enum ClipType { NoClip, Intersection, Union, Difference, Xor };

  /// <summary>
  /// The values are powers of two so they can be combined, for example OpenStart | LocalMin = 9.
  /// </summary>
  [Flags]
  internal enum VertexFlags
  {
    None = 0,
    OpenStart = 1,
    OpenEnd = 2,
    LocalMax = 4,
    LocalMin = 8
  };

  public enum FillRule { EvenOdd, NonZero, Positive, Negative };

  internal enum EdgeKind { loose, ascend, descend }
  internal enum HorzPosition { Bottom, Middle, Top };

  internal enum EdgeContainsResult { neither, left, right };
  internal enum JoinWith { None, Left, Right }

  public enum EndType
  {
    Polygon,
    Joined,
    Butt,
    Square,
    Round
  };

  public enum JoinType
  {
    Miter,
    Square,
    Bevel,
    Round
  };

  public enum PathType { Subject, Clip }

  /// <summary>
  /// The explicit values keep success at 0 and give each failure a distinct nonzero code.
  /// </summary>
  public enum TriangulateResult
  {
    success = 0, fail = 1,
    noPolygons = 2, pathsIntersect = 3
  };

  internal enum IntersectKind { none, collinear, intersect};

  [Flags]
  public enum PointInPolygonResult
  {
    IsOn = 0, IsInside = 1, IsOutside = 2
  };

}
