/*
 * Four fill rules: even-odd, non-zero, positive and negative.
 */
namespace Clipper2Lib;

public enum FillRule
{
    EvenOdd,
    NonZero,
    Positive,
    Negative
};
