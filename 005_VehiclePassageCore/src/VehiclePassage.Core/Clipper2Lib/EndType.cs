/*
 * Five ways to treat path ends: polygon, joined, butt, square, round.
 */
namespace Clipper2Lib;

public enum EndType
{
    Polygon,
    Joined,
    Butt,
    Square,
    Round
}
