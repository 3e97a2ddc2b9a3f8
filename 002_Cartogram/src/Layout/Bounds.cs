using System;
using Cartogram;

namespace Cartogram2;


/// <summary>
/// Represents an axis-aligned rectangle.
/// </summary>
internal struct Bounds
{

	/// <summary>
	/// The minimum x coordinate.
	/// </summary>
	public double Left;

	/// <summary>
	/// The minimum y coordinate.
	/// </summary>
	public double Top;

	/// <summary>
	/// The maximum x coordinate.
	/// </summary>
	public double Right;

	/// <summary>
	/// The maximum y coordinate.
	/// </summary>
	public double Bottom;

	/// <summary>
	/// Creates a label body rectangle.
	/// </summary>
	/// <param name="label">The label.</param>
	/// <param name="center">The label position.</param>
	public static Bounds FromLabel(Label2 label, Point2D center)
	{
		// The rectangle is centred on the position. A width of 4 at x = 10 gives Left 8 and Right
		// 12, and Top is the smaller y.
		return new Bounds
		{
			Left = center.X - label.Footprint.Width / 2.0,
			Right = center.X + label.Footprint.Width / 2.0,
			Top = center.Y - label.Footprint.Height / 2.0,
			Bottom = center.Y + label.Footprint.Height / 2.0
		};
	}

	/// <summary>
	/// Creates a leader line bounding rectangle inflated by float tolerance.
	/// </summary>
	/// <param name="start">The first line endpoint.</param>
	/// <param name="end">The second line endpoint.</param>
	/// <param name="tolerance">The coordinate tolerance.</param>
	public static Bounds FromSegment(Point2D start, Point2D end, double tolerance)
	{
		// The extra 1e-9 gives a horizontal or vertical segment a thickness of 2e-9 even with zero
		// tolerance. That is enough to pass the 1e-9 overlap test in Intersects.
		tolerance += 1E-09;
		return new Bounds
		{
			Left = Math.Min(start.X, end.X) - tolerance,
			Right = Math.Max(start.X, end.X) + tolerance,
			Top = Math.Min(start.Y, end.Y) - tolerance,
			Bottom = Math.Max(start.Y, end.Y) + tolerance
		};
	}

	/// <summary>
	/// Determines whether this rectangle has positive-area intersection with another.
	/// </summary>
	/// <param name="other">The other rectangle.</param>
	public bool Intersects(Bounds other)
	{
		// Rectangles that only touch, or overlap by 1e-9 or less on either axis, do not count as
		// intersecting.
		if (Math.Min(Right, other.Right) - Math.Max(Left, other.Left) > 1E-09)
		{
			return Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top) > 1E-09;
		}
		return false;
	}

	/// <summary>
	/// Determines whether the supplied coordinate lies inside this rectangle.
	/// </summary>
	/// <param name="point">The coordinate to test.</param>
	public bool Contains(Point2D point)
	{
		// All four edges are inclusive here, unlike the strict overlap required by Intersects.
		if (point.X >= Left && point.X <= Right && point.Y >= Top)
		{
			return point.Y <= Bottom;
		}
		return false;
	}
}
