/*
 * Names the clip operations: none, intersection, union, difference, xor.
 */
namespace Clipper2Lib;

public enum ClipType
{
    NoClip,
    Intersection,
    Union,
    Difference,
    Xor
};
