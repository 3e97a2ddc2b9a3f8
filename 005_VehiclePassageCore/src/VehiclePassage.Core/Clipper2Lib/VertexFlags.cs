/*
 * Bit flags marking a vertex as an open path end or a local extremum.
 */
using System;

namespace Clipper2Lib
{
  [Flags]
  internal enum VertexFlags
  {
    None = 0,
    OpenStart = 1,
    OpenEnd = 2,
    LocalMax = 4,
    LocalMin = 8
  };
}
