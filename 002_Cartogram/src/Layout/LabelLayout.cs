using System;
using System.Collections.Generic;
using Cartogram;
using Resources;

namespace Cartogram2;

/// <summary>
/// Contains label placement results together with the number of overlapping labels.
/// </summary>
internal sealed class LabelLayout
{

	/// <summary>
	/// The immutable placement list.
	/// </summary>
	private readonly IReadOnlyList<Placement> labels;

	/// <summary>
	/// Gets the placement list.
	/// </summary>
	public IReadOnlyList<Placement> Labels()
	{
		return labels;
	}

	/// <summary>
	/// The number of labels that overlap another label.
	/// </summary>
	private readonly int conflictCount;

	/// <summary>
	/// Gets the number of labels that overlap another label.
	/// </summary>
	public int ConflictCount()
	{
		return conflictCount;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="LabelLayout"/> class.
	/// </summary>
	/// <param name="labels">The placement list.</param>
	/// <param name="conflictCount">The number of labels that overlap another label.</param>
	private LabelLayout(List<Placement> labels, int conflictCount)
	{
		// The placement list is exposed only through this read-only wrapper.
		this.labels = labels.AsReadOnly();
		this.conflictCount = conflictCount;
	}

	/// <summary>
	/// Calculates label positions and leader lines for the supplied requests.
	/// </summary>
	/// <param name="requests">The label placement requests.</param>
	/// <param name="scale">The drawing scale passed to the solver.</param>
	/// <param name="tolerance">The clearance tolerance.</param>
	public static LabelLayout Create(IList<PlacementInfo> requests, double scale, double tolerance)
	{
		// Builds solver labels from the requests, solves them, then marks each placement whose
		// rectangle overlaps another.
		if (requests == null)
		{
			throw new ArgumentNullException(StringTable.GetString383());
		}
		List<Label2> labels = new List<Label2>(requests.Count);
		bool needsLegibility = false;
		foreach (PlacementInfo item in requests)
		{
			if (item == null)
			{
				throw new ArgumentException(StringTable.GetString384(), StringTable.GetString383());
			}
			Geometry2.ValidatePoint(item.Center);
			Geometry2.ValidatePoint(item.AutoShift);
			if (string.IsNullOrEmpty(item.Kind))
			{
				throw new ArgumentException(StringTable.GetString385(), StringTable.GetString383());
			}
			bool locked = item.HasPosition;
			// A free label starts from Center minus AutoShift, and a positioned one starts from
			// Center.
			Point2D origin = ((!locked) ? new Point2D(item.Center.X - item.AutoShift.X, item.Center.Y - item.AutoShift.Y) : item.Center);
			// If the shifted origin would be farther from the anchor than LabelHeight, the label
			// is locked at Center instead. This is the same distance test ComputeLeaderEnd uses to
			// decide on a leader.
			if (!locked && ExceedsScale(item, origin))
			{
				locked = true;
				origin = item.Center;
			}
			// Rotations more than 1e-10 of a quarter turn away from a multiple of 90° mark the
			// label sticky. For example, π/2 gives 1.0 (not sticky), while π/4 gives 0.5 (sticky).
			double quarterTurns = item.Rotation / (Math.PI / 2.0);
			bool rotated = Math.Abs(quarterTurns - Math.Round(quarterTurns)) > 1E-10;
			Label2 label = new Label2
			{
				Anchor = item.Anchor
			};
			Dimensions footprint;
			footprint = default(Dimensions);
			footprint.Center = origin;
			footprint.Width = item.Width;
			footprint.Height = item.Height;
			label.Footprint = footprint;
			label.Locked = locked;
			label.Offset = item.InsertionOffset;
			label.Margin = item.LeaderOffset;
			label.Padding = item.Rotation;
			label.Scale = item.LabelHeight;
			label.Sticky = rotated;
			labels.Add(label);
			if (!locked && !rotated)
			{
				needsLegibility = true;
			}
		}
		// Align.Right is used when at least one label is both free and axis-aligned, and
		// Align.Left otherwise.
		Align align = (needsLegibility ? Align.Right : Align.Left);
		List<Handle> handles = LabelSolver.Solve(labels, scale, tolerance, align, LabelSolver.SearchMode.Auto);
		SpatialIndex index = new SpatialIndex(Geometry2.ComputeCellSize(labels, tolerance));
		Bounds[] bounds = new Bounds[labels.Count];
		// Handles are indexed by label position, so the solver must return one per label in the
		// same order.
		for (int i = 0; i < labels.Count; i++)
		{
			bounds[i] = Bounds.FromLabel(labels[i], handles[i].Position);
			index.Insert(i, bounds[i]);
		}
		List<Placement> placements = new List<Placement>(labels.Count);
		int conflicts = 0;
		for (int j = 0; j < labels.Count; j++)
		{
			bool overlaps = false;
			HashSet<int> nearby = index.Query(bounds[j]);
			foreach (int other in nearby)
			{
				// A label counts once however many labels it overlaps, and both labels of an
				// overlapping pair are counted.
				if (other != j && bounds[j].Intersects(bounds[other]))
				{
					overlaps = true;
					break;
				}
			}
			if (overlaps)
			{
				conflicts++;
			}
			Point2D position = handles[j].Position;
			// The second point is the placement's offset from the request's Center.
			placements.Add(new Placement(position, new Point2D(position.X - requests[j].Center.X, position.Y - requests[j].Center.Y), handles[j].Target, overlaps));
		}
		return new LabelLayout(placements, conflicts);
	}

	/// <summary>
	/// Determines whether the proposed origin lies farther from the request start than its scale allows.
	/// </summary>
	/// <param name="info">The placement request.</param>
	/// <param name="origin">The proposed origin.</param>
	private static bool ExceedsScale(PlacementInfo info, Point2D origin)
	{
		// Uses the same origin-plus-offset to anchor distance that ComputeLeaderEnd compares with
		// Scale, which is set from LabelHeight.
		double dx = origin.X + info.InsertionOffset.X - info.Anchor.X;
		double dy = origin.Y + info.InsertionOffset.Y - info.Anchor.Y;
		return Math.Sqrt(dx * dx + dy * dy) > (double)info.LabelHeight;
	}
}
