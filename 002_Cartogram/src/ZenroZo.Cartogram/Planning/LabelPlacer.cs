/*
 * Resolves overlaps among label boxes and their leader lines by moving each overlapping, unlocked
 * label to a free candidate position, or by pushing one neighbour aside recursively. Place builds
 * the state and sweeps all labels repeatedly; a sweep that moves nothing raises the allowed push
 * depth until passCount is passed. TryRepair enumerates candidates lazily and tests each against
 * two spatial grids, one of label boxes and one of leader boxes. It then either commits a free
 * spot or queues the spot with its single blocker for a recursive attempt, which is undone on
 * failure. Per-label stamps let cached conflict records skip slots whose blockers have not moved.
 */
using System;
using System.Collections.Generic;
using Cartogram;

namespace Cartogram2
{
    internal sealed class LabelPlacer
    {
        private readonly Label2[] labels;
        /// <summary>
        /// Working copy of positions and leader targets, indexed like labels; this list is what
        /// Place returns.
        /// </summary>
        private readonly List<Handle> placements;

        /// <summary>
        /// Grids of label obstacle boxes and, only for labels with a leader target, the leader
        /// segment's box padded by labelClearance; Register keeps both in step with placements.
        /// </summary>
        private readonly SpatialGrid obstacleIndex;
        private readonly SpatialGrid safeTargetIndex;
        private readonly Bounds[] obstacles;
        private readonly Bounds[] safeTargets;

        /// <summary>
        /// Offsets added to a footprint center; each index is a slot whose conflict and leader ends
        /// are cached, with outer slots numbered after the tip slots.
        /// </summary>
        private readonly Point2D[] tipShortlist;
        private readonly Point2D[] outerTipShortlist;

        /// <summary>
        /// Radius within which grid-aligned positions are generated, and the unit for the ring
        /// buckets of queued pushes.
        /// </summary>
        private readonly double halfSpacing;
        private readonly double labelClearance;

        private readonly Align arrangement;
        /// <summary>
        /// True while a label is inside TryRepair, so deeper calls never push or repair a label
        /// already moving higher up the chain.
        /// </summary>
        private readonly bool[] active;
        /// <summary>
        /// Shared by the whole recursion of one top-level repair; Place resets it before each.
        /// </summary>
        private int candidateBudget;
        /// <summary>
        /// Global counter bumped by every Register; reevaluated holds each label's stamp from its
        /// latest registration, so a changed value means the label was re-registered.
        /// </summary>
        private int stamp;
        private readonly int[] reevaluated;

        /// <summary>
        /// Per label, allocated on first use, one conflict record per slot; kept across calls and
        /// passes and checked against stamps before reuse.
        /// </summary>
        private readonly Conflict[][] repairPositions;
        /// <summary>
        /// Per label and slot, the leader end points to try; filled only when leaders are split.
        /// </summary>
        private readonly Point2D[][][] localMoveEdges;

        private LabelPlacer(
            IList<Label2> source,
            IList<Handle> requestedPlacements,
            double halfSpacing,
            double labelClearance,
            Align arrangement)
        {
            labels = new Label2[source.Count];
            source.CopyTo(labels, 0);

            // The caller's list is copied, so assignments during the search touch only this copy.
            placements = [.. requestedPlacements];

            this.halfSpacing = halfSpacing;
            this.labelClearance = labelClearance;
            this.arrangement = arrangement;

            double indexCellSize = Geometry2.ComputeCellSize(source, labelClearance);
            obstacleIndex = new SpatialGrid(indexCellSize);
            safeTargetIndex = new SpatialGrid(indexCellSize);

            active = new bool[source.Count];
            reevaluated = new int[source.Count];
            repairPositions = new Conflict[source.Count][];
            localMoveEdges = new Point2D[source.Count][][];
            obstacles = new Bounds[source.Count];
            safeTargets = new Bounds[source.Count];
            // Offsets are generated once around the origin and later added to each label's
            // footprint center.
            tipShortlist = [.. LabelSolver.Candidates(new Point2D(0.0, 0.0), halfSpacing, false)];
            outerTipShortlist = [.. LabelSolver.Candidates(new Point2D(0.0, 0.0), halfSpacing, true)];

            // Registering every label fills both grids and gives the labels initial stamps 1 to n
            // in index order.
            for (int index = 0; index < source.Count; index++)
            {
                Register(index);
            }
        }

        /// <summary>
        /// The pass number is the push depth allowed, so pass 0 accepts only free spots. A sweep
        /// that moves any label repeats at the same depth; only a sweep with no moves advances it,
        /// ending after pass passCount, so the default 3 runs depths 0 to 3.
        /// </summary>
        public static List<Handle> Place(
            IList<Label2> labels,
            IList<Handle> placements,
            double halfSpacing,
            double labelClearance,
            Align arrangement,
            int passCount = 3)
        {
            LabelPlacer state = new LabelPlacer(
                labels,
                placements,
                halfSpacing,
                labelClearance,
                arrangement);

            int pass = 0;

            while (pass <= passCount)
            {
                bool movedAny = false;

                for (int index = 0; index < labels.Count; index++)
                {
                    // Only a label whose box meets another label's box starts a repair; a leader
                    // crossing alone does not.
                    if (!labels[index].Locked &&
                        state.IsOverlapping(index))
                    {
                        state.candidateBudget = 100000;
                        if (state.RepairPump(index, pass))
                        {
                            movedAny = true;
                        }
                    }
                }

                if (!movedAny)
                {
                    pass++;
                }
            }

            return state.placements;
        }

        /// <summary>
        /// Tests the label's box at its current position against the stored boxes of others; the
        /// grid returns only nearby ids, so each is checked exactly.
        /// </summary>
        private bool IsOverlapping(int index)
        {
            Bounds searchBox = Bounds.FromLabel(labels[index], placements[index].Position);

            foreach (int otherIndex in obstacleIndex.Query(searchBox))
            {
                //嘗試移動的不作為障礙
                if (otherIndex == index || !searchBox.Intersects(obstacles[otherIndex]))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes a label's entries in both grids after its placement changes and gives it a new
        /// stamp, which outdates any conflict record holding the older one. A label without a
        /// leader target is left out of the leader grid.
        /// </summary>
        private void Register(int index)
        {
            stamp++;
            reevaluated[index] = stamp;

            obstacles[index] = Bounds.FromLabel(labels[index], placements[index].Position);
            obstacleIndex.Insert(index, obstacles[index]);

            safeTargetIndex.Remove(index);
            if (placements[index].Target.HasValue)
            {
                safeTargets[index] = Bounds.FromSegment(labels[index].Anchor, placements[index].Target.Value, labelClearance);
                safeTargetIndex.Insert(index, safeTargets[index]);
            }
        }

        /// <summary>
        /// Above depth 0 the search without outer slots runs first and the full search only if that
        /// fails; at depth 0 only the full search runs.
        /// </summary>
        private bool RepairPump(int index, int depth)
        {
            if (labels[index].Locked || active[index])
            {
                return false;
            }

            if (depth > 0 && TryRepair(index, depth, false))
            {
                return true;
            }

            return TryRepair(index, depth, true);
        }

        /// <summary>
        /// Free candidates are committed at once; candidates blocked by exactly one pushable label
        /// are queued, then tried by repairing that blocker at depth minus one. On true every move
        /// in the chain stays applied; on false every tentative move made here has been reverted.
        /// </summary>
        private bool TryRepair(int index, int depth, bool includeFlipped)
        {
            if (labels[index].Locked || active[index])
            {
                return false;
            }

            // Being active stops deeper calls from claiming or repairing this label, which breaks
            // cycles; the finally block clears it on every exit.
            active[index] = true;
            try
            {
                List<Candidate> candidates = new List<Candidate>();
                HashSet<long> seen = new HashSet<long>();
                Dictionary<int, int> blockerCounts = new Dictionary<int, int>();

                Label2 label = labels[index];
                Point2D center = label.Footprint.Center;
                // Each axis grows by halfSpacing plus the larger of half the footprint and offset
                // plus margin, and the box is stretched to include the anchor, so neighbours near
                // the label or its leader are found.
                double reachX = halfSpacing + Math.Max(label.Footprint.Width / 2.0, Math.Abs(label.Offset.X) + label.Margin);
                double reachY = halfSpacing + Math.Max(label.Footprint.Height / 2.0, Math.Abs(label.Offset.Y) + label.Margin);
                Bounds searchBox = new Bounds
                {
                    Left = Math.Min(center.X - reachX, label.Anchor.X) - labelClearance - 1e-9,
                    Right = Math.Max(center.X + reachX, label.Anchor.X) + labelClearance + 1e-9,
                    Top = Math.Min(center.Y - reachY, label.Anchor.Y) - labelClearance - 1e-9,
                    Bottom = Math.Max(center.Y + reachY, label.Anchor.Y) + labelClearance + 1e-9
                };

                HashSet<int> nearbyLabels = obstacleIndex.Query(searchBox);
                HashSet<int> nearbyLeaders = safeTargetIndex.Query(searchBox);

                Conflict[] conflicts = repairPositions[index] ??= new Conflict[tipShortlist.Length + outerTipShortlist.Length];
                // Only in the Right arrangement with a non-sticky label is the leader split by the
                // label box into several possible ends; otherwise a reusable one-element array
                // holds the single end.
                bool splitLeaders = arrangement == Align.Right && !label.Sticky;
                Point2D[][] leaderCache = splitLeaders
                    ? (localMoveEdges[index] ??= new Point2D[conflicts.Length][])
                    : null;
                Point2D[] singleEnd = splitLeaders ? null : new Point2D[1];

                // The labels that last blocked a candidate are tested first, since nearby
                // candidates often hit the same neighbour, so a rejection can skip the full
                // neighbour scan.
                int lastBlocker = -1;
                int lastHit = -1;

                foreach (Placement placement in EnumerateCandidates(index, nearbyLabels, includeFlipped, depth, conflicts))
                {
                    // Each enumerated candidate costs one unit, and skipped slots cost one too,
                    // bounding the total work of the recursion.
                    candidateBudget--;
                    if (candidateBudget < 0)
                    {
                        break;
                    }

                    Point2D position = placement.Position;
                    Bounds box = Bounds.FromLabel(labels[index], position);
                    int blocker = -1;
                    bool blocked = false;

                    // A hit is allowed only if TryClaimBlocker accepts that label as the single
                    // one to push; otherwise the slot's conflict is recorded and the candidate
                    // dropped.
                    if (lastBlocker >= 0 && box.Intersects(obstacles[lastBlocker]) && !TryClaimBlocker(lastBlocker, depth, ref blocker))
                    {
                        RecordConflict(conflicts, placement.Slot, blocker, lastBlocker);
                        continue;
                    }

                    if (lastHit >= 0 && box.Intersects(obstacles[lastHit]) && !TryClaimBlocker(lastHit, depth, ref blocker))
                    {
                        RecordConflict(conflicts, placement.Slot, blocker, lastHit);
                        continue;
                    }

                    // A candidate may meet at most one distinct pushable label; a second one, or a
                    // locked or active one, or any hit at depth 0, rejects it. lastBlocker keeps
                    // the claimed label when there is one, else the label hit.
                    foreach (int other in nearbyLabels)
                    {
                        if (other != index && other != lastBlocker && other != lastHit &&
                            box.Intersects(obstacles[other]) && !TryClaimBlocker(other, depth, ref blocker))
                        {
                            lastBlocker = blocker < 0 ? other : blocker;
                            lastHit = other;
                            RecordConflict(conflicts, placement.Slot, blocker, other);
                            blocked = true;
                            break;
                        }
                    }

                    if (blocked)
                    {
                        continue;
                    }

                    // Other leaders are tested first by their padded boxes, then by the exact
                    // segment-to-box distance check.
                    foreach (int other in nearbyLeaders)
                    {
                        if (other != index && Overlaps(box, safeTargets[other]))
                        {
                            Point2D otherAnchor = labels[other].Anchor;
                            Point2D? otherTarget = placements[other].Target;
                            if (Geometry2.SegmentNearBox(otherAnchor, otherTarget.Value, box, labelClearance) &&
                                !TryClaimBlocker(other, depth, ref blocker))
                            {
                                RecordConflict(conflicts, placement.Slot, blocker, other);
                                blocked = true;
                                break;
                            }
                        }
                    }

                    if (blocked)
                    {
                        continue;
                    }

                    // Each possible end checks this label's own leader against neighbour boxes and
                    // leaders; endBlocker starts from the blocker claimed by the box checks, so
                    // the whole placement still names at most one label to push.
                    bool hasLeader = Geometry2.ComputeLeaderEnd(labels[index], position, out Point2D leaderEnd);
                    Point2D[] ends = singleEnd;
                    if (ends != null)
                    {
                        ends[0] = leaderEnd;
                    }
                    else if (placement.Slot >= 0)
                    {
                        ends = leaderCache[placement.Slot];
                    }

                    // Uncached ends are built as the split points, when there is a leader and
                    // splitting applies, followed by the plain end; results for slot -1 are not
                    // stored.
                    if (ends == null)
                    {
                        List<Point2D> split = hasLeader && splitLeaders
                            ? Polygon.SplitSegmentByRect(labels[index].Anchor, box, leaderEnd, true)
                            : new List<Point2D>();
                        split.Add(leaderEnd);
                        ends = split.ToArray();
                        if (placement.Slot >= 0)
                        {
                            leaderCache[placement.Slot] = ends;
                        }
                    }

                    // Ends are tried in order: the first free one commits the move, and the first
                    // one needing one push with an unseen key is queued.
                    for (int endIndex = 0; endIndex < ends.Length; endIndex++)
                    {
                        Point2D end = ends[endIndex];
                        int endBlocker = blocker;
                        bool endBlocked = false;

                        if (hasLeader)
                        {
                            Bounds leaderBox = Bounds.FromSegment(labels[index].Anchor, end, labelClearance);

                            foreach (int other in nearbyLabels)
                            {
                                if (other != index && Overlaps(leaderBox, obstacles[other]) &&
                                    Geometry2.SegmentNearBox(labels[index].Anchor, end, obstacles[other], labelClearance) &&
                                    !TryClaimBlocker(other, depth, ref endBlocker))
                                {
                                    endBlocked = true;
                                    break;
                                }
                            }

                            if (endBlocked)
                            {
                                continue;
                            }

                            foreach (int other in nearbyLeaders)
                            {
                                if (other != index && Overlaps(leaderBox, safeTargets[other]))
                                {
                                    Point2D? otherTarget = placements[other].Target;
                                    if (Geometry2.SegmentsWithin(labels[index].Anchor, end, labels[other].Anchor, otherTarget.Value, labelClearance) &&
                                        !TryClaimBlocker(other, depth, ref endBlocker))
                                    {
                                        endBlocked = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (endBlocked)
                        {
                            continue;
                        }

                        // Without a leader the handle carries no target, so Register keeps the
                        // label out of the leader grid.
                        Point2D? leaderTarget = hasLeader ? end : null;
                        Handle handle = new Handle(position, leaderTarget);
                        if (endBlocker < 0)
                        {
                            placements[index] = handle;
                            Register(index);
                            return true;
                        }

                        // Queued pushes are bucketed by blocker, octant and ring so
                        // near-duplicates are queued once. Example: halfSpacing/2 right of center
                        // gives atan2 0, sector (0+π)·8/2π = 4, ring floor(3·0.5) = 1, low word
                        // 1·8+4 = 12; an angle of exactly π maps to 8, which the modulo turns into
                        // 0.
                        double deltaX = position.X - center.X;
                        int sector = (int)((Math.Atan2(position.Y - center.Y, deltaX) + Math.PI) * 8.0 / (2.0 * Math.PI)) % 8;
                        int ring = (int)(3.0 * Geometry2.Distance(position, center) / Math.Max(halfSpacing, 1e-9));
                        // The blocker fills the high 32 bits and the bucket number the low 32
                        // bits.
                        long key = (long)endBlocker << 32 | (uint)(ring * 8 + sector);
                        if (seen.Add(key))
                        {
                            // Rank counts earlier queued moves with the same blocker, so sorting
                            // by rank alternates between blockers.
                            blockerCounts.TryGetValue(endBlocker, out int rank);
                            blockerCounts[endBlocker] = rank + 1;
                            candidates.Add(new Candidate
                            {
                                Result = handle,
                                Blocker = endBlocker,
                                OffsetGrid = candidates.Count,
                                Rank = rank
                            });
                            // One end per placement is queued; when the key was already seen the
                            // next end is tried instead.
                            break;
                        }
                    }
                }

                // Rank first, then queue order: blockers A, A, B get ranks 0, 1, 0 and are tried
                // as A, B, A.
                candidates.Sort((left, right) => left.Rank != right.Rank
                    ? left.Rank.CompareTo(right.Rank)
                    : left.OffsetGrid.CompareTo(right.OffsetGrid));

                foreach (Candidate candidate in candidates)
                {
                    // Once the shared budget is spent, the remaining queued pushes are abandoned.
                    if (candidateBudget <= 0)
                    {
                        break;
                    }

                    // The move is applied before recursing so the blocker sees this label at its
                    // new spot; as this label is active, the blocker cannot push it back.
                    Handle previous = placements[index];
                    int previousStamp = reevaluated[index];
                    placements[index] = candidate.Result;
                    Register(index);
                    if (RepairPump(candidate.Blocker, depth - 1))
                    {
                        return true;
                    }

                    // The failed recursion has already undone its own moves; restoring the
                    // placement and then the earlier stamp keeps conflict records made against the
                    // old position valid, though Register bumped the stamp twice.
                    placements[index] = previous;
                    Register(index);
                    reevaluated[index] = previousStamp;
                }

                return false;
            }
            finally
            {
                active[index] = false;
            }
        }

        /// <summary>
        /// Decides whether a slot's cached conflict still holds. A matching stamp means that label
        /// has not been re-registered, so its box is unchanged. Two unchanged labels stay blocking
        /// since only one can be pushed; one unchanged label blocks only if it cannot be pushed
        /// now, at depth 0 or when locked or active. Kind 0 is the default for a slot with no
        /// record.
        /// </summary>
        private bool IsStillBlocked(Conflict conflict, int depth)
        {
            if (conflict.Kind == 0)
            {
                return false;
            }

            bool firstCurrent = reevaluated[conflict.FirstIndex] == conflict.FirstStamp;
            bool secondCurrent = conflict.Kind == 2 && reevaluated[conflict.SecondIndex] == conflict.SecondStamp;

            if (firstCurrent && secondCurrent)
            {
                return true;
            }

            if (firstCurrent && (depth == 0 || labels[conflict.FirstIndex].Locked || active[conflict.FirstIndex]))
            {
                return true;
            }

            return secondCurrent && (depth == 0 || labels[conflict.SecondIndex].Locked || active[conflict.SecondIndex]);
        }

        /// <summary>
        /// Grid candidates, with slot below 0, are not cached. With no claimed blocker the record
        /// names only the label hit (Kind 1); with a different claimed blocker it names both (Kind
        /// 2), capturing each stamp.
        /// </summary>
        private void RecordConflict(Conflict[] conflicts, int slot, int blocker, int other)
        {
            if (slot < 0)
            {
                return;
            }

            if (blocker < 0)
            {
                blocker = other;
            }

            conflicts[slot] = new Conflict
            {
                Kind = blocker == other ? 1 : 2,
                FirstIndex = blocker,
                SecondIndex = other,
                FirstStamp = reevaluated[blocker],
                SecondStamp = reevaluated[other]
            };
        }

        /// <summary>
        /// A label can be claimed only above depth 0, only if unlocked and not active, and only if
        /// no different label is already claimed. Claiming the same label again succeeds, so
        /// meeting both its box and its leader still needs one push.
        /// </summary>
        private bool TryClaimBlocker(int index, int depth, ref int blocker)
        {
            if (depth <= 0 || labels[index].Locked || active[index])
            {
                return false;
            }

            if (blocker >= 0 && blocker != index)
            {
                return false;
            }

            blocker = index;
            return true;
        }

        /// <summary>
        /// Lazily yields positions in three groups: tip slots around the footprint center, then
        /// grid points built from neighbour edges, then outer slots when includeFlipped is set. A
        /// slot whose cached conflict still holds is skipped at a cost of one budget unit, and
        /// enumeration ends once the budget runs out.
        /// </summary>
        private IEnumerable<Placement> EnumerateCandidates(
            int index,
            HashSet<int> neighbors,
            bool includeFlipped,
            int depth,
            Conflict[] conflicts)
        {
            Point2D center = labels[index].Footprint.Center;

            for (int slot = 0; slot < tipShortlist.Length; slot++)
            {
                if (IsStillBlocked(conflicts[slot], depth))
                {
                    if (ConsumeBudget())
                    {
                        continue;
                    }

                    yield break;
                }

                yield return new Placement
                {
                    Position = new Point2D(center.X + tipShortlist[slot].X, center.Y + tipShortlist[slot].Y),
                    Slot = slot
                };
            }

            // Axis values start at the center and add each center at which the label, half its
            // width or height from the center, would sit edge to edge with a neighbour's box, if
            // within halfSpacing of the center. Example: center.X 10, half width 2, neighbour Left
            // 15, halfSpacing 5 gives 13, which is 3 away and kept.
            List<double> xs = new List<double> { center.X };
            List<double> ys = new List<double> { center.Y };
            double halfWidth = labels[index].Footprint.Width / 2.0;
            double halfHeight = labels[index].Footprint.Height / 2.0;

            foreach (int other in neighbors)
            {
                if (other == index)
                {
                    continue;
                }

                Bounds bounds = obstacles[other];
                if (Math.Abs(bounds.Left - halfWidth - center.X) <= halfSpacing)
                {
                    xs.Add(bounds.Left - halfWidth);
                }

                if (Math.Abs(bounds.Right + halfWidth - center.X) <= halfSpacing)
                {
                    xs.Add(bounds.Right + halfWidth);
                }

                if (Math.Abs(bounds.Top - halfHeight - center.Y) <= halfSpacing)
                {
                    ys.Add(bounds.Top - halfHeight);
                }

                if (Math.Abs(bounds.Bottom + halfHeight - center.Y) <= halfSpacing)
                {
                    ys.Add(bounds.Bottom + halfHeight);
                }
            }

            SortDistinct(xs);
            SortDistinct(ys);

            // Every x and y pair within halfSpacing of the center is yielded, the center itself
            // included, with slot -1.
            for (int row = 0; row < ys.Count; row++)
            {
                for (int column = 0; column < xs.Count; column++)
                {
                    Point2D position = new Point2D(xs[column], ys[row]);
                    if (Geometry2.Distance(center, position) <= halfSpacing + 1e-9)
                    {
                        yield return new Placement { Position = position, Slot = -1 };
                    }
                }
            }

            if (!includeFlipped)
            {
                yield break;
            }

            for (int slot = 0; slot < outerTipShortlist.Length; slot++)
            {
                // Outer slots follow the tip slots in the conflict and leader caches.
                int conflictSlot = tipShortlist.Length + slot;
                if (IsStillBlocked(conflicts[conflictSlot], depth))
                {
                    if (ConsumeBudget())
                    {
                        continue;
                    }

                    yield break;
                }

                yield return new Placement
                {
                    Position = new Point2D(center.X + outerTipShortlist[slot].X, center.Y + outerTipShortlist[slot].Y),
                    Slot = conflictSlot
                };
            }
        }

        /// <summary>
        /// Sorts, moves each first occurrence to the front and trims the tail: [3, 1, 3] becomes
        /// [1, 3, 3], then [1, 3]. Only exactly equal values merge.
        /// </summary>
        private static void SortDistinct(List<double> values)
        {
            values.Sort();
            int count = 0;
            for (int index = 0; index < values.Count; index++)
            {
                if (count == 0 || values[index] != values[count - 1])
                {
                    values[count++] = values[index];
                }
            }

            if (count < values.Count)
            {
                values.RemoveRange(count, values.Count - count);
            }
        }

        private bool ConsumeBudget()
        {
            candidateBudget--;
            return candidateBudget >= 0;
        }

        /// <summary>
        /// Closed intervals, so boxes that only touch along an edge count as overlapping; Top is
        /// the smaller y.
        /// </summary>
        private static bool Overlaps(Bounds first, Bounds second)
        {
            return first.Left <= second.Right && second.Left <= first.Right &&
                   first.Top <= second.Bottom && second.Top <= first.Bottom;
        }

        /// <summary>
        /// A queued move that needs Blocker pushed; OffsetGrid is its queue position and Rank the
        /// number of earlier queued moves with that blocker.
        /// </summary>
        private sealed class Candidate
        {
            public Handle Result;
            public int Blocker;
            public int OffsetGrid;
            public int Rank;
        }

        /// <summary>
        /// Uniform grid mapping integer ids to the cells their boxes cover. Query returns a
        /// superset of ids whose boxes may meet the given box, so callers test intersection
        /// themselves. Boxes covering more than 4096 cells are kept in a separate set that every
        /// query returns.
        /// </summary>
        private sealed class SpatialGrid
        {
            private readonly double cellSize;
            private readonly Dictionary<long, HashSet<int>> bucketsInUse = new();
            /// <summary>
            /// Id to its cell keys, or null when unbucketed; presence here means the id is indexed.
            /// </summary>
            private readonly Dictionary<int, List<long>> keysForBucket = new();
            private readonly HashSet<int> unbucketedObstacles = new();

            public SpatialGrid(double cellSize)
            {
                this.cellSize = cellSize;
            }

            /// <summary>
            /// Keys pack cellX into the high 32 bits and cellY, through the uint cast, into the low
            /// 32: cellX 2, cellY -1 gives 0x00000002FFFFFFFF. Cell coordinates outside int range
            /// throw.
            /// </summary>
            private List<long> BucketKeys(Bounds bounds)
            {
                double minimumX = Math.Floor(bounds.Left / cellSize);
                double maximumX = Math.Floor(bounds.Right / cellSize);
                double minimumY = Math.Floor(bounds.Top / cellSize);
                double maximumY = Math.Floor(bounds.Bottom / cellSize);

                if (minimumX < int.MinValue || maximumX > int.MaxValue ||
                    minimumY < int.MinValue || maximumY > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(Resources.StringTable.GetString459());
                }

                // Above 4096 cells no keys are built; null tells Insert to store the id unbucketed
                // and Query to return every indexed id.
                if ((maximumX - minimumX + 1.0) * (maximumY - minimumY + 1.0) > 4096.0)
                {
                    return null;
                }

                var keys = new List<long>();
                for (long cellY = (long)minimumY; cellY <= maximumY; cellY++)
                {
                    for (long cellX = (long)minimumX; cellX <= maximumX; cellX++)
                    {
                        keys.Add((cellX << 32) ^ (uint)cellY);
                    }
                }

                return keys;
            }

            public void Remove(int index)
            {
                // Removing an id that is not indexed does nothing.
                if (!keysForBucket.TryGetValue(index, out var list)) return;

                if (list is null)
                {
                    unbucketedObstacles.Remove(index);
                }
                else
                {
                    foreach (long item in list)
                    {
                        var bucket = bucketsInUse[item];
                        bucket.Remove(index);
                        // Empty cells are dropped so the cell map holds only occupied cells.
                        if (bucket.Count == 0)
                        {
                            bucketsInUse.Remove(item);
                        }
                    }
                }

                keysForBucket.Remove(index);
            }

            public void Insert(int index, Bounds bounds)
            {
                // Removing first lets Register call Insert for an already indexed id without
                // leaving stale cells.
                Remove(index);

                List<long> keys = BucketKeys(bounds);

                keysForBucket.Add(index, keys);

                if (keys is null)
                {
                    unbucketedObstacles.Add(index);
                    return;
                }

                foreach (long key in keys)
                {
                    if (!bucketsInUse.TryGetValue(key, out HashSet<int> bucket))
                    {
                        bucket = new HashSet<int>();
                        bucketsInUse.Add(key, bucket);
                    }

                    bucket.Add(index);
                }
            }

            public HashSet<int> Query(Bounds bounds)
            {
                List<long> keys = BucketKeys(bounds);
                if (keys is null)
                {
                    // A query box too large to enumerate returns every indexed id, bucketed or
                    // not.
                    return new HashSet<int>(keysForBucket.Keys);
                }

                // Unbucketed ids may lie anywhere, so every bucketed query includes them.
                var result = new HashSet<int>(unbucketedObstacles);

                foreach (long key in keys)
                {
                    if (bucketsInUse.TryGetValue(key, out HashSet<int> bucket))
                    {
                        result.UnionWith(bucket);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Cached reason a slot was rejected: Kind 0 none, 1 one label, 2 a claimed blocker plus a
        /// second label; the stamps are each label's registration at that time.
        /// </summary>
        private struct Conflict
        {
            public int Kind;
            public int FirstIndex;
            public int SecondIndex;
            public int FirstStamp;
            public int SecondStamp;
        }

        /// <summary>
        /// A candidate position with its cache slot, or -1 for grid positions.
        /// </summary>
        private struct Placement
        {
            public Point2D Position;
            public int Slot;
        }
    }
}
