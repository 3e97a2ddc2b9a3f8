/*
 * Internal three-way answer for edge containment: neither, left, right.
 */
namespace Clipper2Lib
{
  internal enum EdgeContainsResult { neither, left, right };
}
