/*
 * Internal classification of an edge: loose, ascending or descending.
 */
namespace Clipper2Lib
{
  internal enum EdgeKind { loose, ascend, descend };
}
