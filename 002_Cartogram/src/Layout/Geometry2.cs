using System;
using System.Collections.Generic;
using Cartogram;
using Resources;

namespace Cartogram2;

/// <summary>
/// Contains validation and geometry helpers for label placement calculations.
/// </summary>
internal static class Geometry2
{

	/// <summary>
	/// Coordinate tolerance used for label position comparisons.
	/// </summary>
	public const double Epsilon = 1E-09;

	/// <summary>
	/// Determines whether the supplied value is finite floating point.
	/// </summary>
	/// <param name="value">The value to test.</param>
	public static bool IsFinite(double value)
	{
		// Both NaN and positive or negative infinity are rejected.
		if (!double.IsNaN(value))
		{
			return !double.IsInfinity(value);
		}
		return false;
	}

	/// <summary>
	/// Validates that a coordinate is finite.
	/// </summary>
	/// <param name="point">The coordinate to validate.</param>
	public static void ValidatePoint(Point2D point)
	{
		if (!IsFinite(point.X) || !IsFinite(point.Y))
		{
			throw new ArgumentException(StringTable.GetString391());
		}
	}

	/// <summary>
	/// Validates the labels and returns the spatial grid cell size.
	/// </summary>
	/// <param name="labels">The labels.</param>
	/// <param name="tolerance">The clearance tolerance.</param>
	public static double ComputeCellSize(IList<Label2> labels, double tolerance)
	{
		// Throws on the first invalid label. The cell size is the largest of 1, any label's width
		// or height, and twice the tolerance. For labels of 3×5 and 8×2 with tolerance 6, the
		// result is max(8, 12) = 12. An empty list gives max(1, 2×tolerance).
		if (labels == null)
		{
			throw new ArgumentNullException(StringTable.GetString392());
		}
		if (!IsFinite(tolerance) || tolerance < 0.0)
		{
			throw new ArgumentOutOfRangeException(StringTable.GetString393());
		}
		double size = 1.0;
		foreach (Label2 item in labels)
		{
			if (item == null)
			{
				throw new ArgumentException(StringTable.GetString394(), StringTable.GetString392());
			}
			ValidatePoint(item.Anchor);
			ValidatePoint(item.Footprint.Center);
			ValidatePoint(item.Offset);
			// Width and height must be positive, while Margin and Scale may be zero. Padding is
			// only required to be finite.
			if (!IsFinite(item.Footprint.Width) || !IsFinite(item.Footprint.Height) || item.Footprint.Width <= 0.0 || item.Footprint.Height <= 0.0 || !IsFinite(item.Margin) || item.Margin < 0.0 || !IsFinite(item.Padding) || !IsFinite(item.Scale) || item.Scale < 0.0)
			{
				throw new ArgumentException(StringTable.GetString395(), StringTable.GetString392());
			}
			size = Math.Max(size, Math.Max(item.Footprint.Width, item.Footprint.Height));
		}
		return Math.Max(size, 2.0 * tolerance);
	}

	/// <summary>
	/// Calculates the Euclidean distance between two coordinates.
	/// </summary>
	/// <param name="first">The first coordinate.</param>
	/// <param name="second">The second coordinate.</param>
	public static double Distance(Point2D first, Point2D second)
	{
		double dx = first.X - second.X;
		double dy = first.Y - second.Y;
		return Math.Sqrt(dx * dx + dy * dy);
	}

	/// <summary>
	/// Calculates the leader end point for a label position and returns whether the label needs a leader.
	/// </summary>
	/// <param name="label">The label.</param>
	/// <param name="position">The label position.</param>
	/// <param name="end">The leader end point.</param>
	public static bool ComputeLeaderEnd(Label2 label, Point2D position, out Point2D end)
	{
		// The origin is the position plus the label offset, and Padding serves as an angle in
		// radians. The leader end is the origin moved by Margin along that angle. A leader is
		// needed only when the anchor is more than Scale away from the origin.
		Point2D origin = new Point2D(position.X + label.Offset.X, position.Y + label.Offset.Y);
		double cos = Math.Cos(label.Padding);
		double sin = Math.Sin(label.Padding);
		// A non-negative dot product means the anchor lies ahead along the angle's direction.
		// Otherwise the end point is placed on the opposite side.
		double margin = (((label.Anchor.X - origin.X) * cos + (label.Anchor.Y - origin.Y) * sin >= 0.0) ? label.Margin : (0.0 - label.Margin));
		end = new Point2D(origin.X + margin * cos, origin.Y + margin * sin);
		return Distance(label.Anchor, origin) > label.Scale;
	}

	/// <summary>
	/// Calculates the orientation of three points.
	/// </summary>
	/// <param name="first">The first coordinate.</param>
	/// <param name="second">The second coordinate.</param>
	/// <param name="third">The third coordinate.</param>
	private static double Orientation(Point2D first, Point2D second, Point2D third)
	{
		// This is twice the signed triangle area: zero when the points are collinear, with the
		// sign giving the turn direction.
		return (second.X - first.X) * (third.Y - first.Y) - (second.Y - first.Y) * (third.X - first.X);
	}

	/// <summary>
	/// Calculates the shortest distance from a point to a segment.
	/// </summary>
	/// <param name="point">The query coordinate.</param>
	/// <param name="start">The segment start.</param>
	/// <param name="end">The segment end.</param>
	private static double PointSegmentDistance(Point2D point, Point2D start, Point2D end)
	{
		double dx = end.X - start.X;
		double dy = end.Y - start.Y;
		double lengthSquared = dx * dx + dy * dy;
		// A zero-length segment reduces to the distance to a point.
		if (lengthSquared == 0.0)
		{
			return Distance(point, start);
		}
		// The projection parameter is clamped to [0,1] so the nearest point stays on the segment.
		double t = Math.Max(0.0, Math.Min(1.0, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared));
		return Distance(point, new Point2D(start.X + t * dx, start.Y + t * dy));
	}

	/// <summary>
	/// Calculates the minimum distance between two line segments.
	/// </summary>
	/// <param name="start1">The first segment start.</param>
	/// <param name="end1">The first segment end.</param>
	/// <param name="start2">The second segment start.</param>
	/// <param name="end2">The second segment end.</param>
	private static double SegmentDistance(Point2D start1, Point2D end1, Point2D start2, Point2D end2)
	{
		double o1 = Orientation(start1, end1, start2);
		double o2 = Orientation(start1, end1, end2);
		double o3 = Orientation(start2, end2, start1);
		double o4 = Orientation(start2, end2, end1);
		// Only a proper crossing with strict signs returns 0 here. Touching or collinear cases
		// fall through to the endpoint distances, which are 0 when an endpoint lies on the other
		// segment.
		if (((o1 > 0.0 && o2 < 0.0) || (o1 < 0.0 && o2 > 0.0)) && ((o3 > 0.0 && o4 < 0.0) || (o3 < 0.0 && o4 > 0.0)))
		{
			return 0.0;
		}
		return Math.Min(Math.Min(PointSegmentDistance(start1, start2, end2), PointSegmentDistance(end1, start2, end2)), Math.Min(PointSegmentDistance(start2, start1, end1), PointSegmentDistance(end2, start1, end1)));
	}

	/// <summary>
	/// Determines whether two segments are within the coordinate tolerance.
	/// </summary>
	/// <param name="start1">The first segment start.</param>
	/// <param name="end1">The first segment end.</param>
	/// <param name="start2">The second segment start.</param>
	/// <param name="end2">The second segment end.</param>
	/// <param name="tolerance">The comparison tolerance.</param>
	public static bool SegmentsWithin(Point2D start1, Point2D end1, Point2D start2, Point2D end2, double tolerance)
	{
		// Twice the tolerance, because each leader carries its own clearance.
		return SegmentDistance(start1, end1, start2, end2) <= 2.0 * tolerance + Epsilon;
	}

	/// <summary>
	/// Determines whether a segment intersects or is within tolerance of an axis-aligned rectangle.
	/// </summary>
	/// <param name="start">The segment start.</param>
	/// <param name="end">The segment end.</param>
	/// <param name="box">The rectangle to test.</param>
	/// <param name="tolerance">The comparison tolerance.</param>
	public static bool SegmentNearBox(Point2D start, Point2D end, Bounds box, double tolerance)
	{
		// A segment with an endpoint inside the box is near it at once. A segment passing through
		// the box without an endpoint inside crosses an edge, so its edge distance is 0.
		if (box.Contains(start) || box.Contains(end))
		{
			return true;
		}
		Point2D corner1 = new Point2D(box.Left, box.Top);
		Point2D corner2 = new Point2D(box.Right, box.Top);
		Point2D corner3 = new Point2D(box.Right, box.Bottom);
		Point2D corner4 = new Point2D(box.Left, box.Bottom);
		// Only one tolerance applies here, since the box has no clearance of its own.
		return Math.Min(Math.Min(SegmentDistance(start, end, corner1, corner2), SegmentDistance(start, end, corner2, corner3)), Math.Min(SegmentDistance(start, end, corner3, corner4), SegmentDistance(start, end, corner4, corner1))) <= tolerance + Epsilon;
	}
}
