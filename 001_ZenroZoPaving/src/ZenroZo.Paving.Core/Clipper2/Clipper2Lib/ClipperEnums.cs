namespace Clipper2Lib;

public enum ClipType { NoClip, Intersection, Union, Difference, Xor }

/// <summary>
/// Positive and Negative count only areas whose winding number is above or below zero.
/// </summary>
public enum FillRule { EvenOdd, NonZero, Positive, Negative }

// By far the most widely used filling rules for polygons are EvenOdd
// and NonZero, sometimes called Alternate and Winding respectively.
// https://en.wikipedia.org/wiki/Nonzero-rule
