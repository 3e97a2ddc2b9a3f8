/*
 * Declares Clipper2Lib enums for path roles, point-in-polygon results, triangulation results and
 * internal vertex and edge markers. VertexFlags and PointInPolygonResult are bit-flag enums.
 */
using System;

namespace Clipper2Lib;

public enum PathType { Subject, Clip }

[Flags]
public enum PointInPolygonResult { IsOn = 0, IsInside = 1, IsOutside = 2 };

public enum TriangulateResult { success, fail, noPolygons, pathsIntersect };

// JoinWith - internal only
internal enum JoinWith { None, Left, Right };

[Flags]
internal enum VertexFlags
{
    None = 0,
    OpenStart = 1,
    OpenEnd = 2,
    LocalMax = 4,
    LocalMin = 8
};

internal enum EdgeContainsResult {neither, left, right }
