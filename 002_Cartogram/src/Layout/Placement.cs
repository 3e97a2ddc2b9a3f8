using Cartogram;

namespace Cartogram2;

/// <summary>
/// Represents a placed label together with its leader line.
/// </summary>
internal readonly struct Placement
{

	/// <summary>
	/// The label position.
	/// </summary>
	private readonly Point2D position;

	/// <summary>
	/// The offset of the label position from the requested end point.
	/// </summary>
	private readonly Point2D anchor;

	/// <summary>
	/// The leader end point, if the label has a leader.
	/// </summary>
	private readonly Point2D? leader;

	/// <summary>
	/// Whether the label overlaps another label.
	/// </summary>
	private readonly bool hasConflict;

	/// <summary>
	/// Gets the label position.
	/// </summary>
	public Point2D Position()
	{
		return position;
	}

	/// <summary>
	/// Gets the offset of the label position from the requested end point.
	/// </summary>
	public Point2D Anchor()
	{
		return anchor;
	}

	/// <summary>
	/// Gets the leader end point, if the label has a leader.
	/// </summary>
	public Point2D? Leader()
	{
		// A null value means the label is drawn without a leader line.
		return leader;
	}

	/// <summary>
	/// Gets a value indicating whether the label overlaps another label.
	/// </summary>
	public bool HasConflict()
	{
		return hasConflict;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Placement"/> struct.
	/// </summary>
	/// <param name="position">The label position.</param>
	/// <param name="anchor">The offset of the label position from the requested end point.</param>
	/// <param name="leader">The leader end point, if any.</param>
	/// <param name="hasConflict">Whether the label overlaps another label.</param>
	public Placement(Point2D position, Point2D anchor, Point2D? leader, bool hasConflict)
	{
		// Values are stored as given with no checks. The struct is readonly, so a placement never
		// changes, and clearing a conflict means building a new one.
		this.position = position;
		this.anchor = anchor;
		this.leader = leader;
		this.hasConflict = hasConflict;
	}
}
