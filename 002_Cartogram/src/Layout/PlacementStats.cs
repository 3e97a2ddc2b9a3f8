using System;
using System.Collections.Generic;
using Cartogram;
using Resources;

namespace Cartogram2;

/// <summary>
/// Reports aggregate leader-line and label-collision counts for a label placement.
/// </summary>
internal sealed class PlacementStats
{

	/// <summary>
	/// The number of leader-line intersections.
	/// </summary>
	public int PlacedOverlapCount;

	/// <summary>
	/// The number of leader lines that cross label rectangles.
	/// </summary>
	public int BlockedLabelCount;

	/// <summary>
	/// The number of leader-line and label-rectangle crossings.
	/// </summary>
	public int ObstacleHitCount;

	/// <summary>
	/// The number of overlapping label pairs.
	/// </summary>
	public int CandidateOverlapCount;

	/// <summary>
	/// The number of labels with a leader line.
	/// </summary>
	public int PlacedCount;

	/// <summary>
	/// The total leader line length.
	/// </summary>
	public double TotalDisplacement;

	/// <summary>
	/// Creates an evaluation from a complete zero-based label placement.
	/// </summary>
	/// <param name="labels">The labels.</param>
	/// <param name="anchors">The label positions in label order.</param>
	/// <param name="tolerance">The clearance tolerance.</param>
	public static PlacementStats Solve(IList<Label2> labels, IList<Point2D> anchors, double tolerance = 0.0)
	{
		// Without handles, leader ends come only from the label geometry.
		return Solve(labels, anchors, null, tolerance);
	}

	/// <summary>
	/// Creates an evaluation from a complete zero-based label placement.
	/// </summary>
	/// <param name="labels">The labels.</param>
	/// <param name="handles">The selected placements.</param>
	/// <param name="tolerance">The clearance tolerance.</param>
	public static PlacementStats Solve(IList<Label2> labels, IList<Handle> handles, double tolerance = 0.0)
	{
		if (handles == null)
		{
			throw new ArgumentNullException(StringTable.GetString386());
		}
		List<Point2D> anchors = new List<Point2D>(handles.Count);
		foreach (Handle handle in handles)
		{
			anchors.Add(handle.Position);
		}
		return Solve(labels, anchors, handles, tolerance);
	}

	/// <summary>
	/// Creates an evaluation from a complete zero-based label placement.
	/// </summary>
	/// <param name="labels">The labels.</param>
	/// <param name="anchors">The label positions.</param>
	/// <param name="handles">The selected placements, or <see langword="null"/> to compute leader ends from the labels.</param>
	/// <param name="tolerance">The clearance tolerance.</param>
	private static PlacementStats Solve(IList<Label2> labels, IList<Point2D> anchors, IList<Handle> handles, double tolerance)
	{
		// Labels and tolerance are validated before the anchor count is checked. The anchors must
		// match the labels one-to-one.
		double cellSize = Geometry2.ComputeCellSize(labels, tolerance);
		if (anchors == null || anchors.Count != labels.Count)
		{
			throw new ArgumentException(StringTable.GetString387(), StringTable.GetString388());
		}
		SpatialIndex labelIndex = new SpatialIndex(cellSize);
		SpatialIndex leaderIndex = new SpatialIndex(cellSize);
		Point2D[] leaderEnds = new Point2D[labels.Count];
		bool[] hasLeader = new bool[labels.Count];
		Bounds[] bounds = new Bounds[labels.Count];
		PlacementStats stats = new PlacementStats();
		// The first pass fills both indexes, so every query in the second pass sees all labels and
		// leaders.
		for (int i = 0; i < labels.Count; i++)
		{
			Geometry2.ValidatePoint(anchors[i]);
			bounds[i] = Bounds.FromLabel(labels[i], anchors[i]);
			labelIndex.Insert(i, bounds[i]);
			hasLeader[i] = Geometry2.ComputeLeaderEnd(labels[i], anchors[i], out leaderEnds[i]);
			if (handles != null)
			{
				// A handle must have a target exactly when the geometry says a leader is needed.
				// Any mismatch throws.
				if (hasLeader[i] != handles[i].Target.HasValue)
				{
					throw new ArgumentException(StringTable.GetString389(), StringTable.GetString386());
				}
				if (hasLeader[i])
				{
					// When handles are given, the handle's target replaces the computed leader
					// end.
					leaderEnds[i] = handles[i].Target.Value;
					Geometry2.ValidatePoint(leaderEnds[i]);
				}
			}
			if (hasLeader[i])
			{
				leaderIndex.Insert(i, Bounds.FromSegment(labels[i].Anchor, leaderEnds[i], tolerance));
				stats.PlacedCount++;
				stats.TotalDisplacement += Geometry2.Distance(labels[i].Anchor, leaderEnds[i]);
			}
		}
		for (int j = 0; j < labels.Count; j++)
		{
			foreach (int other in labelIndex.Query(bounds[j]))
			{
				// Counting only other > j counts each overlapping pair once. This makes
				// CandidateOverlapCount a pair count, unlike the per-label count in LabelLayout.
				if (other > j && bounds[j].Intersects(bounds[other]))
				{
					stats.CandidateOverlapCount++;
				}
			}
			if (!hasLeader[j])
			{
				continue;
			}
			Bounds leaderBounds = Bounds.FromSegment(labels[j].Anchor, leaderEnds[j], tolerance);
			foreach (int other in leaderIndex.Query(leaderBounds))
			{
				// Leader pairs are also counted once, using the doubled tolerance in
				// SegmentsWithin.
				if (other > j && Geometry2.SegmentsWithin(labels[j].Anchor, leaderEnds[j], labels[other].Anchor, leaderEnds[other], tolerance))
				{
					stats.PlacedOverlapCount++;
				}
			}
			bool blocked = false;
			// ObstacleHitCount counts every leader and foreign rectangle pair, and a leader's own
			// label is excluded. BlockedLabelCount counts leaders that hit at least one rectangle.
			foreach (int other in labelIndex.Query(leaderBounds))
			{
				if (other != j && Geometry2.SegmentNearBox(labels[j].Anchor, leaderEnds[j], bounds[other], tolerance))
				{
					stats.ObstacleHitCount++;
					blocked = true;
				}
			}
			if (blocked)
			{
				stats.BlockedLabelCount++;
			}
		}
		return stats;
	}
}
