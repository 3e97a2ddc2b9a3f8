/*
 * Four corner join styles: miter, square, bevel and round.
 */
namespace Clipper2Lib;

public enum JoinType
{
    Miter,
    Square,
    Bevel,
    Round
}
