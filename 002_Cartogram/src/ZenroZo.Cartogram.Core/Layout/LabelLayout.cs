using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Layout
{
    /// <summary>
    /// Pure label collision resolver. Every label is an axis-aligned box around its canonical
    /// anchor, relaxed away from overlaps and clamped to MaxShift — the physical grab radius.
    /// No Autodesk type crosses this boundary, which is what makes the algorithm testable.
    /// </summary>
    internal static class LabelLayout
    {
        /// <summary>
        /// Resolves labels with a spatial hash instead of comparing every label with every other one.
        ///
        /// Buckets are sized to the largest label: two boxes can only overlap when their centres are
        /// within widthA/2 + widthB/2 on one axis, and a grid of cell = max(width, height) puts them at
        /// most one cell apart, so scanning the 3x3 neighbourhood visits every pair that can overlap.
        /// </summary>
        public static List<Pt2> Resolve(IList<LabelBox> boxes, double maxShift, int iterations, out int unresolved)
        {
            return Resolve(boxes, maxShift, iterations, null, out unresolved);
        }

        /// <summary>
        /// Same as the four-argument form, except that a pinned label holds its canonical
        /// position and every neighbour is pushed away from it the whole way.
        /// </summary>
        public static List<Pt2> Resolve(IList<LabelBox> boxes, double maxShift, int iterations, IList<bool> pinned, out int unresolved)
        {
            // Each box's Center is its canonical position, and it stays the origin that Clamp
            // measures maxShift from.
            var centers = new List<Pt2>(boxes.Count);
            for (int i = 0; i < boxes.Count; i++)
            {
                centers.Add(boxes[i].Center);
            }

            unresolved = 0;
            // With fewer than two labels nothing can collide, so the centres come back unchanged
            // and unresolved stays 0.
            if (boxes.Count < 2)
            {
                return centers;
            }

            double cell = CellSize(boxes);
            for (int iter = 0; iter < iterations; iter++)
            {
                // Buckets are rebuilt every iteration because the centres moved in the previous
                // one.
                Dictionary<long, List<int>> buckets = Buckets(centers, cell);
                bool moved = false;
                for (int i = 0; i < boxes.Count; i++)
                {
                    foreach (int j in Neighbours(buckets, centers, cell, i))
                    {
                        // Each pair is handled once. Neighbours also yields i itself and labels
                        // with lower indices.
                        if (j <= i)
                        {
                            continue;
                        }

                        double pushX, pushY;
                        if (!Overlap(centers[i], boxes[i], centers[j], boxes[j], out pushX, out pushY))
                        {
                            continue;
                        }

                        bool pinI = IsPinned(pinned, i);
                        bool pinJ = IsPinned(pinned, j);
                        // Two overlapping pinned labels are left as they are and still count in
                        // unresolved.
                        if (pinI && pinJ)
                        {
                            continue;
                        }

                        // For a push of 2 between two free labels, each moves 1. When one label is
                        // pinned, the free one moves the full 2.
                        double shareI = pinI ? 0d : (pinJ ? 1d : 0.5);
                        double shareJ = pinJ ? 0d : (pinI ? 1d : 0.5);
                        // The push points from i's side toward j's side, so i moves against it and
                        // j moves along it.
                        centers[i] = new Pt2(centers[i].X - (pushX * shareI), centers[i].Y - (pushY * shareI));
                        centers[j] = new Pt2(centers[j].X + (pushX * shareJ), centers[j].Y + (pushY * shareJ));
                        moved = true;
                    }
                }

                // Clamping runs after the whole sweep, not per pair. Pinned labels are reset to
                // their canonical centre here.
                for (int i = 0; i < boxes.Count; i++)
                {
                    if (IsPinned(pinned, i))
                    {
                        centers[i] = boxes[i].Center;
                        continue;
                    }

                    centers[i] = Clamp(boxes[i].Center, centers[i], maxShift);
                }

                // Moved records pushes made before clamping, so the loop can run all its
                // iterations even when the clamp undoes every push.
                if (!moved)
                {
                    break;
                }
            }

            // The pairwise pass can converge with a label still inside another one when its only
            // free direction would leave MaxShift, so labels still overlapping get a ring search.
            var index = new Index(boxes, centers, CellSize(boxes));
            // The index wraps the same centers list, so moves made by the ring search land in the
            // returned list.
            FreeUpOverlaps(index, boxes, centers, pinned, maxShift);
            unresolved = CountOverlapping(index, boxes, centers);
            return centers;
        }

        /// <summary>
        /// The settling run after a label has been moved by hand.
        /// Every free label that is off its canonical spot goes back there when that spot is
        /// free or when it overlaps another label where it stands. Pinned labels hold their
        /// place. Returns the number of labels still overlapping.
        /// </summary>
        public static int Settle(IList<LabelBox> boxes, IList<Pt2> placed, IList<bool> pinned)
        {
            if (boxes == null || placed == null || boxes.Count == 0)
            {
                return 0;
            }

            var index = new Index(boxes, placed, CellSize(boxes));
            // At most one pass per label. A pass only ever sends labels back to their canonical
            // spot, so the loop stops once nothing changes.
            for (int pass = 0; pass < boxes.Count; pass++)
            {
                bool moved = false;
                for (int i = 0; i < boxes.Count; i++)
                {
                    // Labels already on their canonical spot, within 1e-9, have nothing to return
                    // to.
                    if (IsPinned(pinned, i) || Same(placed[i], boxes[i].Center))
                    {
                        continue;
                    }

                    // The canonical spot is tested against the others' current positions, so a
                    // label goes back as soon as its spot clears.
                    bool dragged = !index.Overlaps(i, boxes[i].Center);
                    bool overlapping = index.Overlaps(i, placed[i]);
                    if (dragged || overlapping)
                    {
                        // Move writes into placed through the index, so the caller's list holds
                        // the result.
                        index.Move(i, boxes[i].Center);
                        moved = true;
                    }
                }

                if (!moved)
                {
                    break;
                }
            }

            return CountOverlapping(index, boxes, placed);
        }

        private static bool Same(Pt2 a, Pt2 b)
        {
            return Math.Abs(a.X - b.X) < 1.0e-9 && Math.Abs(a.Y - b.Y) < 1.0e-9;
        }

        private static int CountOverlapping(Index index, IList<LabelBox> boxes, IList<Pt2> result)
        {
            int count = 0;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (index.Overlaps(i, result[i]))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// A label still inside another one moves to the first free spot on rings around its
        /// canonical position, out to maxShift. Pinned labels never move: they hold their spot
        /// by definition.
        /// </summary>
        private static void FreeUpOverlaps(Index index, IList<LabelBox> boxes, IList<Pt2> result, IList<bool> pinned, double maxShift)
        {
            // With no shift radius, the ring search could only offer the canonical spot, so it is
            // skipped.
            if (maxShift <= 0d)
            {
                return;
            }

            // Capped at 8 passes, since one label's move can open or block spots for others.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int i = 0; i < boxes.Count; i++)
                {
                    if (IsPinned(pinned, i) || !index.Overlaps(i, result[i]))
                    {
                        continue;
                    }

                    Pt2 spot;
                    if (TryFreeSpot(index, boxes, i, maxShift, out spot))
                    {
                        index.Move(i, spot);
                        moved = true;
                    }
                }

                if (!moved)
                {
                    break;
                }
            }
        }

        private static bool TryFreeSpot(Index index, IList<LabelBox> boxes, int i, double maxShift, out Pt2 spot)
        {
            // Rings are centred on the canonical position, not on the label's current position.
            Pt2 origin = boxes[i].Center;
            const int StepsOut = 6;
            const int Directions = 16;
            spot = origin;
            for (int step = 1; step <= StepsOut; step++)
            {
                // There are 6 rings of 16 directions, 96 candidates in all. With maxShift 3, the
                // radii are 0.5, 1.0 … 3.0. The first candidate on each ring lies along +X.
                double radius = maxShift * step / StepsOut;
                for (int d = 0; d < Directions; d++)
                {
                    double angle = 2d * Math.PI * d / Directions;
                    var at = new Pt2(origin.X + (radius * Math.Cos(angle)), origin.Y + (radius * Math.Sin(angle)));
                    if (!index.Overlaps(i, at))
                    {
                        spot = at;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Swaps the placed positions of two labels whose anchor-to-label lines cross.
        ///
        /// A swap is accepted only when (a) the two lines cross, (b) neither label ends up
        /// further than MaxShift from its anchor, and (c) the two boxes are of the same kind
        /// and of near-equal size.
        ///
        /// Pinned labels never take part. Returns the number of swaps made.
        /// </summary>
        public static int Untangle(IList<Pt2> anchors, IList<Pt2> placed, IList<LabelBox> boxes, IList<string> kinds, IList<bool> pinned, double maxShift, int iterations)
        {
            if (anchors == null || placed == null)
            {
                return 0;
            }

            // Only the shorter of anchors and placed is scanned. Boxes, kinds and pinned may be
            // shorter and are range-checked per index.
            int count = Math.Min(anchors.Count, placed.Count);
            int swaps = 0;
            for (int pass = 0; pass < iterations; pass++)
            {
                bool swapped = false;
                for (int i = 0; i < count; i++)
                {
                    if (IsPinned(pinned, i))
                    {
                        continue;
                    }

                    for (int j = i + 1; j < count; j++)
                    {
                        if (IsPinned(pinned, j))
                        {
                            continue;
                        }

                        if (!Swappable(boxes, kinds, i, j) || !Crosses(anchors[i], placed[i], anchors[j], placed[j]))
                        {
                            continue;
                        }

                        // Distances are checked for the positions after the swap: each anchor
                        // against the other label's spot.
                        if (Distance(anchors[i], placed[j]) > maxShift || Distance(anchors[j], placed[i]) > maxShift)
                        {
                            continue;
                        }

                        // The swap is written straight into placed, so later pairs in the same
                        // pass see the swapped positions.
                        Pt2 tmp = placed[i];
                        placed[i] = placed[j];
                        placed[j] = tmp;
                        swapped = true;
                        swaps++;
                    }
                }

                if (!swapped)
                {
                    break;
                }
            }

            return swaps;
        }

        /// <summary>
        /// Whether two labels may change places.
        /// Requires the same kind and boxes of near-equal size. Null kinds mean the kind is
        /// not checked.
        /// </summary>
        private static bool Swappable(IList<LabelBox> boxes, IList<string> kinds, int i, int j)
        {
            // Kinds are compared by string value. An index past the kinds list skips the kind
            // check.
            if (kinds != null && i < kinds.Count && j < kinds.Count && kinds[i] != kinds[j])
            {
                return false;
            }

            if (boxes == null || i >= boxes.Count || j >= boxes.Count)
            {
                return true;
            }

            // The tolerance is half the taller box. For example, heights 2 and 3 give 1.5, so
            // widths 4 and 5.4 still match.
            double tolerance = Math.Max(boxes[i].Height, boxes[j].Height) * 0.5;
            return Math.Abs(boxes[i].Width - boxes[j].Width) <= tolerance &&
                   Math.Abs(boxes[i].Height - boxes[j].Height) <= tolerance;
        }

        /// <summary>
        /// True when the segment a1-a2 and the segment b1-b2 properly intersect (each pair
        /// lies strictly on opposite sides of the other segment).
        /// </summary>
        public static bool Crosses(Pt2 a1, Pt2 a2, Pt2 b1, Pt2 b2)
        {
            double d1 = Cross(b1, b2, a1);
            double d2 = Cross(b1, b2, a2);
            double d3 = Cross(a1, a2, b1);
            double d4 = Cross(a1, a2, b2);
            // Collinear segments or a shared endpoint give a zero and do not count as crossing.
            return ((d1 > 0d && d2 < 0d) || (d1 < 0d && d2 > 0d)) &&
                   ((d3 > 0d && d4 < 0d) || (d3 < 0d && d4 > 0d));
        }

        private static double Cross(Pt2 from, Pt2 to, Pt2 p)
        {
            // The result is positive when p lies left of from→to, negative when right, and zero
            // when collinear.
            return ((to.X - from.X) * (p.Y - from.Y)) - ((to.Y - from.Y) * (p.X - from.X));
        }

        private static double Distance(Pt2 a, Pt2 b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static bool IsPinned(IList<bool> pinned, int index)
        {
            return pinned != null && index < pinned.Count && pinned[index];
        }

        /// <summary>
        /// Bucket size: the largest box dimension, so two overlapping boxes are never more than one
        /// cell apart on either axis (see Resolve). A floor keeps the division safe when every box is
        /// degenerate.
        /// </summary>
        private static double CellSize(IList<LabelBox> boxes)
        {
            // The 1e-6 floor keeps the bucket divisions finite when every box has zero size.
            double cell = 1.0e-6;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].Width > cell)
                {
                    cell = boxes[i].Width;
                }

                if (boxes[i].Height > cell)
                {
                    cell = boxes[i].Height;
                }
            }

            return cell;
        }

        private static Dictionary<long, List<int>> Buckets(List<Pt2> centers, double cell)
        {
            var map = new Dictionary<long, List<int>>();
            for (int i = 0; i < centers.Count; i++)
            {
                long key = Key(centers[i], cell);
                List<int> bucket;
                if (!map.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(4);
                    map[key] = bucket;
                }

                bucket.Add(i);
            }

            return map;
        }

        private static IEnumerable<int> Neighbours(Dictionary<long, List<int>> buckets, List<Pt2> centers, double cell, int index)
        {
            int cx = (int)Math.Floor(centers[index].X / cell);
            int cy = (int)Math.Floor(centers[index].Y / cell);
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    List<int> bucket;
                    // Same packing as Key and Index.BucketKey: column in the high 32 bits, row in
                    // the low 32 bits. All three must agree or lookups miss.
                    if (!buckets.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cy + dy), out bucket))
                    {
                        continue;
                    }

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        yield return bucket[i];
                    }
                }
            }
        }

        private static long Key(Pt2 p, double cell)
        {
            int cx = (int)Math.Floor(p.X / cell);
            int cy = (int)Math.Floor(p.Y / cell);
            // Casting the row to uint keeps a negative row from filling the high bits with sign
            // bits and clobbering the column.
            return ((long)cx << 32) ^ (uint)cy;
        }

        private static bool Overlap(Pt2 a, LabelBox ba, Pt2 b, LabelBox bb, out double pushX, out double pushY)
        {
            pushX = pushY = 0d;
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double minDx = ((ba.Width + bb.Width) * 0.5) - Math.Abs(dx);
            double minDy = ((ba.Height + bb.Height) * 0.5) - Math.Abs(dy);
            // Boxes that only touch, with penetration of 1e-9 or less, do not count as
            // overlapping.
            if (minDx <= 1.0e-9 || minDy <= 1.0e-9)
            {
                return false;
            }

            // Separate along the axis of least penetration, on whichever side the boxes already are
            if (minDx < minDy)
            {
                // The push is the full penetration depth. The caller decides how it is split
                // between the two labels.
                pushX = dx >= 0d ? minDx : -minDx;
                pushY = 0d;
            }
            else
            {
                pushX = 0d;
                pushY = dy >= 0d ? minDy : -minDy;
            }

            return true;
        }

        /// <summary>
        /// For maxShift 2 and an offset of (3, 4), the length is 5, so the label is pulled back to
        /// origin + (1.2, 1.6).
        /// </summary>
        private static Pt2 Clamp(Pt2 origin, Pt2 current, double maxShift)
        {
            double dx = current.X - origin.X;
            double dy = current.Y - origin.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            if (len <= maxShift || len < 1.0e-12)
            {
                return current;
            }

            double scale = maxShift / len;
            return new Pt2(origin.X + (dx * scale), origin.Y + (dy * scale));
        }

        /// <summary>
        /// The same hash the resolver uses, kept open so a placed label can be tested against
        /// the others and moved. Buckets are sized to the largest box, so two overlapping boxes
        /// sit at most one cell apart - a 3x3 scan from the centre cell finds every one of them.
        /// </summary>
        private sealed class Index
        {
            /// <summary>
            /// The index holds the caller's lists, not copies. Move writes the new centre into
            /// them.
            /// </summary>
            private readonly Dictionary<long, List<int>> _buckets = new Dictionary<long, List<int>>();
            private readonly IList<LabelBox> _boxes;
            private readonly IList<Pt2> _centers;
            private readonly double _cell;

            public Index(IList<LabelBox> boxes, IList<Pt2> centers, double cell)
            {
                _boxes = boxes;
                _centers = centers;
                // Same floor as CellSize, so a zero or negative cell cannot divide by zero.
                _cell = cell <= 0d ? 1.0e-6 : cell;
                for (int i = 0; i < centers.Count; i++)
                {
                    Put(i, centers[i]);
                }
            }

            /// <summary>
            /// True when box i would overlap a neighbour if it sat at <paramref name="at"/>.
            /// </summary>
            public bool Overlaps(int i, Pt2 at)
            {
                int cx = (int)Math.Floor(at.X / _cell);
                int cy = (int)Math.Floor(at.Y / _cell);
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        List<int> bucket;
                        if (!_buckets.TryGetValue(BucketKey(cx + dx, cy + dy), out bucket))
                        {
                            continue;
                        }

                        for (int k = 0; k < bucket.Count; k++)
                        {
                            int j = bucket[k];
                            if (j == i)
                            {
                                continue;
                            }

                            double px, py;
                            // The candidate spot is tested against the other labels where they
                            // stand now.
                            if (LabelLayout.Overlap(at, _boxes[i], _centers[j], _boxes[j], out px, out py))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            public void Move(int i, Pt2 to)
            {
                // The old bucket is found from the old centre, so this must run before _centers[i]
                // is overwritten.
                long from = BucketKey((int)Math.Floor(_centers[i].X / _cell), (int)Math.Floor(_centers[i].Y / _cell));
                List<int> bucket;
                if (_buckets.TryGetValue(from, out bucket))
                {
                    bucket.Remove(i);
                }

                _centers[i] = to;
                Put(i, to);
            }

            private void Put(int i, Pt2 at)
            {
                long key = BucketKey((int)Math.Floor(at.X / _cell), (int)Math.Floor(at.Y / _cell));
                List<int> bucket;
                if (!_buckets.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(4);
                    _buckets[key] = bucket;
                }

                // Guards against listing a label twice when it is put back into the bucket it
                // already sits in.
                if (!bucket.Contains(i))
                {
                    bucket.Add(i);
                }
            }

            private static long BucketKey(int cx, int cy)
            {
                return ((long)cx << 32) ^ (uint)cy;
            }
        }
    }
}
