/*
 * Declares internal Clipper2Lib enums for horizontal positions, edge kinds and intersection kinds.
 */
namespace Clipper2Lib;

internal enum HorzPosition { Bottom, Middle, Top };

internal enum EdgeKind { loose = 0, ascend = 1, descend = 2 };

internal enum IntersectKind { none, collinear, intersect };
