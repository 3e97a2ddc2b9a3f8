/*
 * Outcomes of a point-in-polygon test: on, inside or outside, as flags.
 */
using System;

namespace Clipper2Lib
{
  [Flags]
  public enum PointInPolygonResult
  {
    IsOn = 0,
    IsInside = 1,
    IsOutside = 2,
  }
}
