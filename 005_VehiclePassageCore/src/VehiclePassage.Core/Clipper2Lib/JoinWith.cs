/*
 * Internal marker of which side a join attaches: none, left, right.
 */
namespace Clipper2Lib
{
  internal enum JoinWith { None, Left, Right} ;
}
