/*
 * Chooses positions and leader-line ends for a list of labels so that labels stay clear of each
 * other and of leader lines, moving each unlocked label only within a search radius of its
 * footprint centre. Solve drives the work: it runs a greedy placement, then may hand the result to
 * LabelPlacer.Place, Refine and ShortenLeaders, and scores the candidate results with
 * PlacementStats to pick one. The greedy pass keeps three spatial indexes that it updates as
 * labels move: home boxes, moved-label boxes and leader boxes. CandidateFilter caches the nearby
 * obstacles for the long dense searches, and GridCell is a small standalone record.
 */
using System;
using System.Collections.Generic;
using Cartogram2;
using Resources;

namespace Cartogram
{
    internal static class LabelSolver
    {
        /// <summary>
        /// Runs Solve in Auto mode and keeps only each handle's position, dropping the leader
        /// target. The list has one entry per label, in input order.
        /// </summary>
        public static List<Point2D> SolvePositions(IList<Label2> labels, double searchRadius, double clearance = 0.15, Align align = Align.None)
        {
            List<Point2D> list = new List<Point2D>();
            foreach (Handle handle in Solve(labels, searchRadius, clearance, align, SearchMode.Auto))
            {
                list.Add(handle.Position);
            }
            return list;
        }

        /// <summary>
        /// Returns one Handle per label, in input order. For Right alignment it builds a
        /// Left-aligned baseline and a Right-aligned attempt and keeps whichever scores no worse.
        /// Other alignments take a single greedy pass and go on to the refinement that the mode
        /// asks for.
        /// </summary>
        public static List<Handle> Solve(IList<Label2> labels, double searchRadius, double clearance = 0.15, Align align = Align.None,
            SearchMode mode = SearchMode.Auto)
        {
            // Both enums are checked before any work, so an out-of-range cast value fails at once
            // rather than falling into a default branch below.
            if (!Enum.IsDefined(typeof(Align), align))
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString396());
            }
            if (!Enum.IsDefined(typeof(SearchMode), mode))
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString397());
            }

            if (align != Align.Right)
            {
                List<Handle> handles = PlaceGreedy(labels, searchRadius, clearance, align, mode);
                // Placer hands the greedy result straight to LabelPlacer. SinglePass, TwoPass,
                // Iterative and Ordered return the greedy result as it is, and only Auto goes on
                // to Refine.
                if (mode == SearchMode.Placer)
                {
                    return LabelPlacer.Place(labels, handles, searchRadius, clearance, align, 0);
                }

                if (mode != SearchMode.Auto)
                {
                    return handles;
                }
                return Refine(labels, handles, searchRadius, clearance, align);
            }

            // The Left-aligned run is the baseline that the Right-aligned run must beat. Leaders
            // are shortened in the stricter way in every mode except SinglePass.
            List<Handle> leftHandles = PlaceGreedy(labels, searchRadius, clearance, Align.Left, mode);
            List<Handle> leftShortened = ShortenLeaders(labels, leftHandles, clearance, mode != SearchMode.SinglePass);
            PlacementStats firstStats = PlacementStats.Solve(labels, leftShortened, clearance);
            // Refine receives the unshortened left handles, and its result is shortened only if it
            // reaches zero candidate overlaps.
            if (mode == SearchMode.Auto && firstStats.CandidateOverlapCount > 0)
            {
                List<Handle> refined = Refine(labels, leftHandles, searchRadius, clearance, Align.Left);
                if (PlacementStats.Solve(labels, refined, clearance).CandidateOverlapCount == 0)
                {
                    return ShortenLeaders(labels, refined, clearance, true);
                }
            }
            // When the left baseline already has no candidate overlaps, Auto downgrades the
            // right-aligned attempt to a single cheap pass, because it can at best tie on that
            // count.
            SearchMode secondMode = ((mode == SearchMode.Auto && firstStats.CandidateOverlapCount == 0) ? SearchMode.SinglePass : mode);
            List<Handle> secondHandles = ShortenLeaders(labels, PlaceGreedy(labels, searchRadius, clearance, align, secondMode), clearance, mode != SearchMode.SinglePass);
            PlacementStats secondStats = PlacementStats.Solve(labels, secondHandles, clearance);
            // The right result wins only if it is no worse on placed overlaps, blocked labels,
            // obstacle hits and candidate overlaps. It also needs either strictly fewer candidate
            // overlaps (not allowed in SinglePass) or no greater displacement. Example: left
            // {0,0,0,2, displacement 10} against right {0,0,0,1, displacement 12} in Auto picks
            // right, since 1 < 2.
            List<Handle> best = ((secondStats.PlacedOverlapCount <= firstStats.PlacedOverlapCount && secondStats.BlockedLabelCount <= firstStats.BlockedLabelCount && secondStats.ObstacleHitCount <= firstStats.ObstacleHitCount && secondStats.CandidateOverlapCount <= firstStats.CandidateOverlapCount && ((mode != SearchMode.SinglePass && secondStats.CandidateOverlapCount < firstStats.CandidateOverlapCount) || secondStats.TotalDisplacement <= firstStats.TotalDisplacement)) ? secondHandles : leftShortened);
            if (mode == SearchMode.Placer)
            {
                return ShortenLeaders(labels, LabelPlacer.Place(labels, best, searchRadius, clearance, align, 0), clearance, true);
            }
            // best is compared by reference to pick the matching stats. Any mode other than Auto,
            // or a result with no candidate overlaps, is returned without refining.
            if (mode != SearchMode.Auto || (best == secondHandles ? secondStats : firstStats).CandidateOverlapCount == 0)
            {
                return best;
            }
            // secondStats is reused here to hold the scores of the refined right result.
            List<Handle> refinedBest = ShortenLeaders(labels, Refine(labels, best, searchRadius, clearance, align), clearance, true);
            secondStats = PlacementStats.Solve(labels, refinedBest, clearance);
            if (secondStats.CandidateOverlapCount == 0)
            {
                return refinedBest;
            }
            // The recursive call uses Left alignment, so it takes the non-Right branch and cannot
            // come back here.
            List<Handle> fallback = ShortenLeaders(labels, Solve(labels, searchRadius, clearance, Align.Left, mode), clearance, true);
            firstStats = PlacementStats.Solve(labels, fallback, clearance);
            // The fallback is returned as soon as the refined result is worse on any count or has
            // a larger displacement. The negated comparison also picks the fallback when the
            // displacements cannot be compared, such as NaN.
            if (secondStats.PlacedOverlapCount > firstStats.PlacedOverlapCount || secondStats.BlockedLabelCount > firstStats.BlockedLabelCount || secondStats.ObstacleHitCount > firstStats.ObstacleHitCount || secondStats.CandidateOverlapCount > firstStats.CandidateOverlapCount || !(secondStats.TotalDisplacement <= firstStats.TotalDisplacement))
            {
                return fallback;
            }
            return refinedBest;
        }

        /// <summary>
        /// Improves a placement that still has candidate overlaps. It first tries LabelPlacer on
        /// the given handles, then a fresh Ordered greedy run passed through LabelPlacer, and keeps
        /// the better of the two.
        /// </summary>
        private static List<Handle> Refine(IList<Label2> labels, List<Handle> handles, double searchRadius, double clearance, Align align)
        {
            // A result with no candidate overlaps is already final and is returned unchanged.
            if (PlacementStats.Solve(labels, handles, clearance).CandidateOverlapCount == 0)
            {
                return handles;
            }

            List<Handle> placed = LabelPlacer.Place(labels, handles, searchRadius, clearance, align, 3);
            PlacementStats placedStats = PlacementStats.Solve(labels, placed, clearance);
            if (placedStats.CandidateOverlapCount == 0)
            {
                return placed;
            }

            // Ordered mode never reaches Refine inside Solve, so this call cannot recurse back
            // into Refine.
            List<Handle> ordered = Solve(labels, searchRadius, clearance, align, SearchMode.Ordered);
            ordered = LabelPlacer.Place(labels, ordered, searchRadius, clearance, align, 3);
            PlacementStats orderedStats = PlacementStats.Solve(labels, ordered, clearance);
            // The ordered result must be no worse on placed overlaps, blocked labels and obstacle
            // hits. It must also have strictly fewer candidate overlaps, or the same number with
            // strictly less displacement. All ties keep the placer result.
            if (orderedStats.PlacedOverlapCount <= placedStats.PlacedOverlapCount && orderedStats.BlockedLabelCount <= placedStats.BlockedLabelCount && orderedStats.ObstacleHitCount <= placedStats.ObstacleHitCount && (orderedStats.CandidateOverlapCount < placedStats.CandidateOverlapCount || (orderedStats.CandidateOverlapCount == placedStats.CandidateOverlapCount && orderedStats.TotalDisplacement < placedStats.TotalDisplacement)))
            {
                return ordered;
            }
            return placed;
        }

        /// <summary>
        /// Greedy placement: each unlocked label either stays at its footprint centre or moves to
        /// the first ring candidate that is free of home boxes, moved boxes and leaders. Labels are
        /// visited in a fixed order, with one or more passes depending on the mode.
        /// </summary>
        private static List<Handle> PlaceGreedy(IList<Label2> labels, double searchRadius, double clearance, Align align, SearchMode mode)
        {
            double cellSize = Geometry2.ComputeCellSize(labels, clearance);
            // The radius must be finite and non-negative. A radius of 0 yields no candidates, so
            // labels can only stay where they are.
            if (!Geometry2.IsFinite(searchRadius) || searchRadius < 0.0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString398());
            }
            List<Point2D> positions = new List<Point2D>(labels.Count);
            // pending holds every label's home box, including locked ones. Each box stays in
            // pending after its label moves, so readers must also check unmoved. placed gains a
            // box only when a label moves.
            SpatialIndex pending = new SpatialIndex(cellSize);
            SpatialIndex placed = new SpatialIndex(cellSize);
            SpatialIndex leaders = new SpatialIndex(cellSize);
            Point2D[] leaderEnds = new Point2D[labels.Count];
            Polygon[] leaderShapes = new Polygon[labels.Count];
            bool[] unmoved = new bool[labels.Count];
            for (int i = 0; i < labels.Count; i++)
            {
                Label2 label = labels[i];
                positions.Add(label.Footprint.Center);
                unmoved[i] = true;
                pending.Insert(i, Bounds.FromLabel(label, label.Footprint.Center));
                // A label that needs a leader at its home position must be locked, otherwise this
                // throws. As a result, unlocked labels never start with a leader entry that later
                // inserts would leave stale.
                if (Geometry2.ComputeLeaderEnd(label, label.Footprint.Center, out Point2D leaderEnd))
                {
                    if (!label.Locked)
                    {
                        throw new ArgumentException(StringTable.GetString399(), StringTable.GetString392());
                    }

                    leaderEnds[i] = leaderEnd;
                    // Leader shapes (anchor plus label rectangle) exist only when aligning.
                    // MayConflict uses them to skip exact tests.
                    if (align != Align.None)
                    {
                        leaderShapes[i] = Polygon.FromPointAndRect(label.Anchor, Bounds.FromLabel(label, label.Footprint.Center));
                    }
                    leaders.Insert(i, Bounds.FromSegment(label.Anchor, leaderEnd, clearance));
                }
            }
            // Locked labels are left out of the order, so the loops below never move them.
            List<int> order = OrderLabels(labels, pending);
            // Ordered mode scores how hard each label is to place. The scores are the total
            // overlap area of its home box with other home boxes and the number of ring candidates
            // that are free before anything has moved. Labels are then sorted hardest first.
            if (mode == SearchMode.Ordered)
            {
                var comparer = new DifficultyComparer();
                comparer.Options = new int[labels.Count];
                comparer.Overlap = new double[labels.Count];
                foreach (int index in order)
                {
                    Bounds box = Bounds.FromLabel(labels[index], labels[index].Footprint.Center);
                    foreach (int other in pending.Query(box))
                    {
                        if (other != index)
                        {
                            Bounds otherBox = Bounds.FromLabel(labels[other], labels[other].Footprint.Center);
                            // Intersection area clamped at zero. Example: boxes [0,2]×[0,2] and
                            // [1,3]×[1,4] give (2−1)×(2−1) = 1.
                            comparer.Overlap[index] += Math.Max(0.0, Math.Min(box.Right, otherBox.Right) - Math.Max(box.Left, otherBox.Left)) * Math.Max(0.0, Math.Min(box.Bottom, otherBox.Bottom) - Math.Max(box.Top, otherBox.Top));
                        }
                    }
                    // This TryPlace call only tests a candidate and does not record it, so
                    // counting changes no state.
                    foreach (Point2D candidate in Candidates(labels[index].Footprint.Center, searchRadius, false))
                    {
                        if (TryPlace(labels, positions, leaderEnds, leaderShapes, unmoved, pending, placed, leaders, index, candidate, clearance, align, out Point2D _, null, true))
                        {
                            comparer.Options[index]++;
                        }
                    }
                }
                // DifficultyComparer breaks ties by index, which keeps the sort result fixed even
                // though List.Sort is not stable.
                order.Sort(comparer.Compare);
            }
            // blockers[i] caches, per candidate slot, the reason label i was blocked there. It is
            // allocated lazily and shared across passes.
            int[][] blockers = new int[labels.Count][];
            List<Point2D> offsets = null;
            int pass = 0;

            do
            {
                bool progress = false;
                foreach (int index in order)
                {
                    // The home position is tried first. If it is free the label stays unmoved and
                    // nothing is recorded, so later labels still treat its home box as an
                    // obstacle.
                    if (!labels[index].Locked && unmoved[index] && !TryPlace(labels, positions, leaderEnds, leaderShapes, unmoved, pending, placed, leaders, index, labels[index].Footprint.Center, clearance, align, out Point2D end, null, mode != SearchMode.SinglePass))
                    {
                        CandidateFilter filter = null;
                        int counter = 0;
                        // From the second pass on, outside SinglePass, the search uses the dense
                        // candidate list, and slot indexes stay fixed from pass to pass so the
                        // cache lines up.
                        bool reuse = pass > 0 && mode != SearchMode.SinglePass;
                        if (reuse && offsets == null)
                        {
                            // The offsets are built once around the origin and shifted for each
                            // label. Their count is 96 ring points plus 360 per dense ring, so
                            // every cache array has the same length.
                            offsets = new List<Point2D>(Candidates(new Point2D(0.0, 0.0), searchRadius, true));
                        }
                        int[] cache = ((!reuse) ? null : (blockers[index] ?? (blockers[index] = new int[offsets.Count])));
                        foreach (Point2D candidate in reuse ? Offsets(labels[index].Footprint.Center, offsets) : Candidates(labels[index].Footprint.Center, searchRadius, false))
                        {
                            int slot = counter++;
                            // A negative cache entry means a moved label or a leader blocked the
                            // slot. Those never move again in this call, so the slot is always
                            // skipped. A positive entry k means label k−1 blocked it, and the slot
                            // is skipped only while that label is still unmoved.
                            if (cache != null && (cache[slot] < 0 || (cache[slot] > 0 && unmoved[cache[slot] - 1])))
                            {
                                continue;
                            }
                            // The first 96 slots are the sparse rings and use the index queries.
                            // Beyond them a CandidateFilter snapshot is built once per label
                            // search. Nothing changes before a success ends the loop, so the
                            // snapshot stays valid.
                            if (filter == null && slot >= 96)
                            {
                                filter = new CandidateFilter(labels, positions, leaderEnds, unmoved, index, searchRadius, clearance, pending, placed, leaders);
                            }
                            if (!TryPlace(labels, positions, leaderEnds, leaderShapes, unmoved, pending, placed, leaders, index, candidate, clearance, align, out end, filter, mode != SearchMode.SinglePass))
                            {
                                // The cache is written only on the filter path. A failure caused
                                // only by the leader check leaves LastBlocker at 0, so that slot
                                // is retried later.
                                if (cache != null && filter != null)
                                {
                                    cache[slot] = filter.LastBlocker;
                                }

                                continue;
                            }
                            // The label's box stays in pending, and setting unmoved to false is
                            // what makes pending checks ignore it from now on.
                            positions[index] = candidate;
                            unmoved[index] = false;
                            placed.Insert(index, Bounds.FromLabel(labels[index], candidate));
                            // The stored end is the one TryPlace settled on, which may be a
                            // shortened point rather than the full leader end computed here.
                            if (Geometry2.ComputeLeaderEnd(labels[index], candidate, out Point2D _))
                            {
                                leaderEnds[index] = end;
                                if (align != Align.None)
                                {
                                    leaderShapes[index] = Polygon.FromPointAndRect(labels[index].Anchor, Bounds.FromLabel(labels[index], candidate));
                                }
                                leaders.Insert(index, Bounds.FromSegment(labels[index].Anchor, leaderEnds[index], clearance));
                            }
                            progress = true;
                            break;
                        }
                    }
                }
                pass++;
                // SinglePass stops after one pass, and TwoPass stops after the second. Iterative
                // and higher (Ordered, Placer, Auto by enum value) keep going while a pass moved
                // something. The count check also caps passes below the label count, so a single
                // label gets one pass in any mode.
                if (mode == SearchMode.SinglePass || (pass != 1 && !(mode >= SearchMode.Iterative && progress)))
                {
                    break;
                }
            }
            while (pass < labels.Count);
            List<Handle> result = new List<Handle>(labels.Count);
            // A handle gets a leader target only if its final position needs one. Labels that
            // stayed home return their centre and, if locked with a leader, their original end.
            for (int i = 0; i < labels.Count; i++)
            {
                result.Add(new Handle(positions[i], Geometry2.ComputeLeaderEnd(labels[i], positions[i], out Point2D _) ? new Point2D?(leaderEnds[i]) : null));
            }
            return result;
        }

        /// <summary>
        /// Yields the candidate positions around a centre: 6 rings at radius·k/6 with 16 directions
        /// each, then, if dense, extra one-degree rings. Order matters because callers take the
        /// first point that fits and cache results by slot.
        /// </summary>
        internal static IEnumerable<Point2D> Candidates(Point2D center, double radius, bool dense)
        {
            for (int ring = 1; ring <= 6; ring++)
            {
                double distance = radius * ring / 6.0;
                // Only the first ring can fail this check. If it does, the radius is effectively
                // zero and the whole sequence, dense part included, is empty.
                if (distance <= 0.000000001)
                {
                    yield break;
                }
                for (int step = 0; step < 16; step++)
                {
                    // This maps step to a multiple of 1/16 turn: 0→4, 1→12, 2–5→0–3, 6–12→5–11,
                    // 13–15→13–15. Every direction appears once per ring, with 90° and 270° tried
                    // first.
                    double angle = (double)((step == 0) ? 4 : ((step == 1) ? 12 : ((step <= 5) ? (step - 2) : ((step <= 12) ? (step - 1) : step)))) * Math.PI * 2.0 / 16.0;
                    yield return new Point2D(center.X + distance * Math.Cos(angle), center.Y + distance * Math.Sin(angle));
                }
            }
            if (!dense)
            {
                yield break;
            }
            // The dense ring count is about one per 0.5 units, capped at 30. Example: radius 3
            // gives 6 rings at 0.5, 1.0 … 3.0, which adds 2160 points. Radius 20 would give 40,
            // capped to 30.
            int rings = (int)Math.Min(30.0, Math.Ceiling(radius / 0.5));
            for (int ring = 1; ring <= rings; ring++)
            {
                for (int degree = 0; degree < 360; degree++)
                {
                    double distance = radius * ring / rings;
                    double angle = (double)(90 + degree) * Math.PI / 180.0;
                    yield return new Point2D(center.X + distance * Math.Cos(angle), center.Y + distance * Math.Sin(angle));
                }
            }
        }

        /// <summary>
        /// Shifts the precomputed origin-centred candidates to a label's centre, keeping the slot
        /// order of Candidates.
        /// </summary>
        private static IEnumerable<Point2D> Offsets(Point2D center, List<Point2D> offsets)
        {
            for (int i = 0; i < offsets.Count; i++)
            {
                yield return new Point2D(center.X + offsets[i].X, center.Y + offsets[i].Y);
            }
        }

        /// <summary>
        /// Puts unlocked labels whose home box meets a locked label's home box first, then all
        /// other unlocked labels. Both groups keep index order, and locked labels are left out.
        /// </summary>
        private static List<int> OrderLabels(IList<Label2> labels, SpatialIndex index)
        {
            List<int> list = new List<int>();
            List<int> list2 = new List<int>();
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Locked)
                {
                    continue;
                }
                bool flag = false;
                Bounds box = Bounds.FromLabel(labels[i], labels[i].Footprint.Center);
                foreach (int item in index.Query(box))
                {
                    if (item != i && labels[item].Locked && box.Intersects(Bounds.FromLabel(labels[item], labels[item].Footprint.Center)))
                    {
                        flag = true;
                        break;
                    }
                }
                if (flag)
                {
                    list.Add(i);
                }
                else
                {
                    list2.Add(i);
                }
            }
            list.AddRange(list2);
            return list;
        }

        /// <summary>
        /// Tests whether label index fits at candidate, first the label box and then its leader if
        /// one is needed there. On success leaderEnd holds the chosen end. With a filter, the
        /// cached snapshot replaces the index queries.
        /// </summary>
        private static bool TryPlace(IList<Label2> labels, IList<Point2D> positions, Point2D[] leaderEnds, Polygon[] leaderShapes, bool[] unmoved, SpatialIndex pending, SpatialIndex placed, SpatialIndex leaders, int index, Point2D candidate, double clearance, Align align, out Point2D leaderEnd, CandidateFilter filter = null, bool shortLeader = true)
        {
            leaderEnd = default(Point2D);
            Bounds box = Bounds.FromLabel(labels[index], candidate);
            Polygon shape = null;
            if (filter != null)
            {
                if (!filter.LabelIsClear(box, clearance))
                {
                    return false;
                }
            }
            else
            {
                // Only unmoved labels count here, at their home boxes. Moved labels are tested at
                // their current positions in the next loop.
                foreach (int item in pending.Query(box))
                {
                    if (item != index && unmoved[item] && box.Intersects(Bounds.FromLabel(labels[item], labels[item].Footprint.Center)))
                    {
                        return false;
                    }
                }
                foreach (int item2 in placed.Query(box))
                {
                    if (box.Intersects(Bounds.FromLabel(labels[item2], positions[item2])))
                    {
                        return false;
                    }
                }
                foreach (int item3 in leaders.Query(box))
                {
                    // Cheap box overlap comes first, then the shape shortcut, and only then the
                    // exact segment-to-box distance test.
                    if (item3 != index && Overlaps(box, Bounds.FromSegment(labels[item3].Anchor, leaderEnds[item3], clearance)) && MayConflict(leaderShapes[item3], leaderEnds[item3], box, clearance) && Geometry2.SegmentNearBox(labels[item3].Anchor, leaderEnds[item3], box, clearance))
                    {
                        return false;
                    }
                }
            }

            // No leader is needed at this position, so the box check alone decides.
            if (!Geometry2.ComputeLeaderEnd(labels[index], candidate, out leaderEnd))
            {
                return true;
            }
            shape = ((align == Align.None || filter != null) ? null : Polygon.FromPointAndRect(labels[index].Anchor, box));
            // For Right alignment, a non-sticky label tries the split points of its leader in the
            // order SplitSegmentByRect gives, then the full end last. The first one that fits
            // becomes the leader end.
            if (align == Align.Right && !labels[index].Sticky)
            {
                List<Point2D> source = Polygon.SplitSegmentByRect(labels[index].Anchor, box, leaderEnd, shortLeader);
                source.Add(leaderEnd);
                foreach (Point2D item4 in source)
                {
                    if (LeaderFits(labels, positions, leaderEnds, leaderShapes, unmoved, pending, placed, leaders, index, item4, clearance, shape, filter))
                    {
                        leaderEnd = item4;
                        return true;
                    }
                }
                return false;
            }


            return LeaderFits(labels, positions, leaderEnds, leaderShapes, unmoved, pending, placed, leaders, index, leaderEnd, clearance, shape, filter);
        }

        /// <summary>
        /// Tests the leader segment from the label's anchor to end against unmoved home boxes,
        /// moved boxes and other leaders, each with the same three-step filtering as TryPlace.
        /// </summary>
        private static bool LeaderFits(IList<Label2> labels, IList<Point2D> positions, Point2D[] leaderEnds, Polygon[] leaderShapes, bool[] unmoved, SpatialIndex pending, SpatialIndex placed, SpatialIndex leaders, int index, Point2D end, double clearance, Polygon shape, CandidateFilter filter = null)
        {
            if (filter != null)
            {
                return filter.LeaderIsClear(labels[index].Anchor, end, clearance);
            }
            Bounds box = Bounds.FromSegment(labels[index].Anchor, end, clearance);
            foreach (int item in pending.Query(box))
            {
                if (item != index && unmoved[item] && Overlaps(box, Bounds.FromLabel(labels[item], labels[item].Footprint.Center)) && MayConflict(shape, end, Bounds.FromLabel(labels[item], labels[item].Footprint.Center), clearance) && Geometry2.SegmentNearBox(labels[index].Anchor, end, Bounds.FromLabel(labels[item], labels[item].Footprint.Center), clearance))
                {
                    return false;
                }
            }
            foreach (int item2 in placed.Query(box))
            {
                if (Overlaps(box, Bounds.FromLabel(labels[item2], positions[item2])) && MayConflict(shape, end, Bounds.FromLabel(labels[item2], positions[item2]), clearance) && Geometry2.SegmentNearBox(labels[index].Anchor, end, Bounds.FromLabel(labels[item2], positions[item2]), clearance))
                {
                    return false;
                }
            }
            foreach (int item3 in leaders.Query(box))
            {
                if (item3 != index && Overlaps(box, Bounds.FromSegment(labels[item3].Anchor, leaderEnds[item3], clearance)) && MayConflict(shape, end, leaderShapes[item3], labels[item3].Anchor, leaderEnds[item3], clearance) && Geometry2.SegmentsWithin(labels[index].Anchor, end, labels[item3].Anchor, leaderEnds[item3], clearance))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Overlaps(Bounds v, Bounds w)
        {
            // Closed-interval box test, so boxes that only touch at an edge count as overlapping.
            return v.Left <= w.Right && w.Left <= v.Right && v.Top <= w.Bottom && w.Top <= v.Bottom;
        }

        /// <summary>
        /// Returns false only when the exact test can be skipped. That happens when the leader end
        /// lies inside the leader's shape and the shape misses the box grown by clearance plus
        /// 4e-9. With no shape, or an end outside it, this returns true.
        /// </summary>
        private static bool MayConflict(Polygon shape, Point2D point, Bounds box, double clearance)
        {
            if (shape == null || !shape.ContainsPoint(point))
            {
                return true;
            }
            double num = clearance + 4E-09;
            box.Left -= num;
            box.Top -= num;
            box.Right += num;
            box.Bottom += num;
            return shape.IntersectsRect(box);
        }

        private static bool MayConflict(Polygon shape, Point2D point, Polygon other, Point2D otherStart, Point2D otherEnd, double clearance)
        {
            if (shape == null || !shape.ContainsPoint(point))
            {
                return true;
            }
            // With zero clearance, two leader shapes that intersect while both ends lie inside
            // their shapes always need the exact test.
            if (clearance == 0.0 && other != null && other.ContainsPoint(otherEnd) && shape.Intersects(other, false))
            {
                return true;
            }
            // Falls back to the box test against the other leader's unpadded segment box, grown by
            // twice the clearance. Example: clearance 0.15 grows it by 0.3 plus 4e-9.
            return MayConflict(shape, point, Bounds.FromSegment(otherStart, otherEnd, 0.0), 2.0 * clearance);
        }

        /// <summary>
        /// Tries to pull each movable leader end closer to its anchor along the split points,
        /// keeping the shortest end that stays clear of other label boxes and leaders. It works on
        /// a copy, so the handles passed in are not modified.
        /// </summary>
        private static List<Handle> ShortenLeaders(IList<Label2> labels, IList<Handle> handles, double clearance, bool shortLeader = true)
        {
            double cellSize = Geometry2.ComputeCellSize(labels, clearance);
            List<Handle> list = new List<Handle>(handles);
            SpatialIndex boxes = new SpatialIndex(cellSize);
            SpatialIndex leaders = new SpatialIndex(cellSize);
            int i;
            for (i = 0; i < labels.Count; i++)
            {
                boxes.Insert(i, Bounds.FromLabel(labels[i], list[i].Position));
                // Only handles with a target enter the leader index, so reading Target.Value for
                // query hits below cannot fail.
                if (list[i].Target.HasValue)
                {
                    leaders.Insert(i, Bounds.FromSegment(labels[i].Anchor, list[i].Target.Value, clearance));
                }
            }
            for (int j = 0; j < labels.Count; j++)
            {
                // Locked and sticky labels keep their leaders as given.
                if (labels[j].Locked || labels[j].Sticky)
                {
                    continue;
                }
                if (list[j].Target.HasValue)
                {
                    Point2D value = list[j].Target.Value;
                    double num = Geometry2.Distance(labels[j].Anchor, value);
                    Point2D anchor = labels[j].Anchor;
                    Label2 label = labels[j];
                    Handle handle = list[j];
                    foreach (Point2D end in Polygon.SplitSegmentByRect(anchor, Bounds.FromLabel(label, handle.Position), value, shortLeader))
                    {
                        double num2 = Geometry2.Distance(labels[j].Anchor, end);
                        // Only strictly shorter ends are tried. Since num drops after each
                        // accepted end, the shortest clear split point wins.
                        if (num2 >= num)
                        {
                            continue;
                        }
                        Bounds box = Bounds.FromSegment(labels[j].Anchor, end, clearance);
                        bool flag = true;
                        foreach (int item in boxes.Query(box))
                        {
                            if (item != j && Geometry2.SegmentNearBox(labels[j].Anchor, end, Bounds.FromLabel(labels[item], list[item].Position), clearance))
                            {
                                flag = false;
                                break;
                            }
                        }
                        if (!flag)
                        {
                            continue;
                        }
                        // Labels handled earlier are tested with their shortened targets and later
                        // ones with their original targets, because the check reads the current
                        // list entry.
                        foreach (int item2 in leaders.Query(box))
                        {
                            if (item2 != j && Geometry2.SegmentsWithin(labels[j].Anchor, end, labels[item2].Anchor, list[item2].Target.Value, clearance))
                            {
                                flag = false;
                                break;
                            }
                        }
                        if (flag)
                        {
                            value = end;
                            num = num2;
                        }
                    }
                    // The older, longer box for j stays in the index. Checks read the target from
                    // list, so the stale box only adds a candidate to test.
                    list[j] = new Handle(list[j].Position, new Point2D?(value));
                    leaders.Insert(j, Bounds.FromSegment(labels[j].Anchor, value, clearance));
                }
            }
            return list;
        }

        /// <summary>
        /// Snapshot of everything one label could hit within its search area. It is used for the
        /// long dense candidate searches in place of repeated index queries.
        /// </summary>
        private sealed class CandidateFilter
        {
            private readonly Bounds[] boxes;

            /// <summary>
            /// Parallel to boxes: item+1 for an unmoved home box, −1 for a moved label. 0 is left
            /// free to mean no label blocker.
            /// </summary>
            private readonly int[] owners;

            /// <summary>
            /// 0 when the last tested box was clear, the owner code of the blocking box, or −1 for
            /// a leader. PlaceGreedy stores it in its slot cache.
            /// </summary>
            public int LastBlocker;

            private readonly LeaderBox[] leaderBoxes;

            /// <summary>
            /// Index of the box that blocked most recently. It is checked first because nearby
            /// candidates are often blocked by the same box.
            /// </summary>
            private int lastHit;

            public CandidateFilter(IList<Label2> labels, IList<Point2D> positions, Point2D[] leaderEnds, bool[] unmoved, int index, double searchRadius, double clearance, SpatialIndex pending, SpatialIndex placed, SpatialIndex leaders)
            {
                Label2 label = labels[index];
                Point2D origin = label.Footprint.Center;
                // Reach covers the search radius plus the larger of the half-size and the offset
                // plus margin. The area also includes the anchor and is padded by clearance and
                // 1e-9, so every box or leader a candidate could touch is captured.
                double reachX = searchRadius + Math.Max(label.Footprint.Width / 2.0, Math.Abs(label.Offset.X) + label.Margin);
                double reachY = searchRadius + Math.Max(label.Footprint.Height / 2.0, Math.Abs(label.Offset.Y) + label.Margin);
                Bounds area = new Bounds
                {
                    Left = Math.Min(origin.X - reachX, label.Anchor.X) - clearance - 1E-09,
                    Right = Math.Max(origin.X + reachX, label.Anchor.X) + clearance + 1E-09,
                    Top = Math.Min(origin.Y - reachY, label.Anchor.Y) - clearance - 1E-09,
                    Bottom = Math.Max(origin.Y + reachY, label.Anchor.Y) + clearance + 1E-09
                };
                List<Bounds> boxList = new List<Bounds>();
                List<int> ownerList = new List<int>();
                foreach (int item in pending.Query(area))
                {
                    if (item != index && unmoved[item])
                    {
                        boxList.Add(Bounds.FromLabel(labels[item], labels[item].Footprint.Center));
                        ownerList.Add(item + 1);
                    }
                }
                foreach (int item2 in placed.Query(area))
                {
                    boxList.Add(Bounds.FromLabel(labels[item2], positions[item2]));
                    ownerList.Add(-1);
                }
                boxes = boxList.ToArray();
                owners = ownerList.ToArray();
                List<LeaderBox> leaderList = new List<LeaderBox>();
                foreach (int item3 in leaders.Query(area))
                {
                    if (item3 != index)
                    {
                        leaderList.Add(new LeaderBox
                        {
                            From = labels[item3].Anchor,
                            To = leaderEnds[item3],
                            Box = Bounds.FromSegment(labels[item3].Anchor, leaderEnds[item3], clearance)
                        });
                    }
                }
                leaderBoxes = leaderList.ToArray();
            }

            /// <summary>
            /// Checks the box against the cached labels and then the cached leaders, recording what
            /// blocked it.
            /// </summary>
            public bool LabelIsClear(Bounds box, double clearance)
            {
                LastBlocker = 0;
                if (boxes.Length != 0 && box.Intersects(boxes[lastHit]))
                {
                    LastBlocker = owners[lastHit];
                    return false;
                }
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (i != lastHit && box.Intersects(boxes[i]))
                    {
                        lastHit = i;
                        LastBlocker = owners[i];
                        return false;
                    }
                }
                for (int i = 0; i < leaderBoxes.Length; i++)
                {
                    if (Overlaps(box, leaderBoxes[i].Box) && Geometry2.SegmentNearBox(leaderBoxes[i].From, leaderBoxes[i].To, box, clearance))
                    {
                        LastBlocker = -1;
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Checks a leader segment against all cached label boxes and leaders. It does not set
            /// LastBlocker.
            /// </summary>
            public bool LeaderIsClear(Point2D from, Point2D to, double clearance)
            {
                Bounds area = Bounds.FromSegment(from, to, clearance);
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (Overlaps(area, boxes[i]) && Geometry2.SegmentNearBox(from, to, boxes[i], clearance))
                    {
                        return false;
                    }
                }
                for (int i = 0; i < leaderBoxes.Length; i++)
                {
                    if (Overlaps(area, leaderBoxes[i].Box) && Geometry2.SegmentsWithin(from, to, leaderBoxes[i].From, leaderBoxes[i].To, clearance))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Orders labels hardest first: fewer free candidates first, then larger home overlap
        /// first, then lower index.
        /// </summary>
        private sealed class DifficultyComparer
        {
            public int[] Options;

            public double[] Overlap;

            internal int Compare(int x, int y)
            {
                int num = Options[x].CompareTo(Options[y]);
                if (num == 0)
                {
                    num = Overlap[y].CompareTo(Overlap[x]);
                }
                if (num != 0)
                {
                    return num;
                }
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Numeric order matters: PlaceGreedy treats every value from Iterative up as
        /// repeat-while-progress.
        /// </summary>
        internal enum SearchMode
        {
            SinglePass = 0,
            TwoPass = 1,
            Iterative = 2,
            Ordered = 3,
            Placer = 4,
            Auto = 5
        }

        /// <summary>
        /// One cached leader: its segment and the clearance-padded box used for the quick overlap
        /// test.
        /// </summary>
        private struct LeaderBox
        {
            public Bounds Box;

            public Point2D From;

            public Point2D To;
        }
    }

    /// <summary>
    /// Immutable record of a shape with holes and its row and column, all set once in the
    /// constructor.
    /// </summary>
    internal sealed class GridCell
    {
        public readonly PolygonWithHoles Shape;

        public readonly int Row;

        public readonly int Column;

        public GridCell(PolygonWithHoles shape, int row, int column)
        {
            Shape = shape;
            Row = row;
            Column = column;
        }
    }
}
