/*
 * Internal result of an intersection test: none, collinear or intersecting.
 */
namespace Clipper2Lib
{
  internal enum IntersectKind { none, collinear, intersect };
}
