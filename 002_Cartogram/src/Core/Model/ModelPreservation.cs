/*
 * Copies the node offsets, cell label offsets and IsLabelHidden flags from a source region to
 * matching nodes and cells of a target region. Cells pair by CellNumber. Nodes pair by position:
 * the target's nodes go into a hash grid whose buckets are as wide as the matching tolerance, 1%
 * of the smaller cell side. Each source node therefore checks only the 3×3 buckets around its own,
 * and each target node can be claimed by at most one source node.
 */
using System;
using System.Collections.Generic;

namespace Cartogram2
{
    static class ModelMatcher
    {
        /// <summary>
        /// Does nothing when either region is null. Nodes are handled first. Cells then match by
        /// CellNumber: a duplicate number in the source lets its last cell win, and target cells
        /// without a match keep their own values.
        /// </summary>
        public static void TransferAttributes(MapRegion source, MapRegion target)
        {
            if (source == null || target == null) return;
            TransferNodeAttributes(source, target);
            var sourceCells = new Dictionary<int, GridCell>();
            foreach (var cell in source.Cells) sourceCells[cell.CellNumber] = cell;
            foreach (var cell in target.Cells)
            {
                GridCell match;
                if (sourceCells.TryGetValue(cell.CellNumber, out match))
                {
                    cell.LabelOffset = CloneOffset(match.LabelOffset);
                    cell.IsLabelHidden = match.IsLabelHidden;
                }
            }
        }

        /// <summary>
        /// Example: cells 10 by 20 give step 10, tolerance 0.1 and buckets 0.1 wide. A step of 0 or
        /// less is treated as 1, giving tolerance 0.01. The 1e-06 bucket size applies only when the
        /// tolerance is not positive.
        /// </summary>
        private static void TransferNodeAttributes(MapRegion source, MapRegion target)
        {
            double step = Math.Min(target.CellWidth, target.CellHeight);
            if (step <= 0) step = 1;
            double tolerance = step * 0.01;
            double bucketSize = tolerance > 0 ? tolerance : 1e-06;
            var buckets = new Dictionary<long, List<int>>();
            for (int i = 0; i < target.Nodes.Count; i++)
            {
                long key = BucketKey(target.Nodes[i].X, target.Nodes[i].Y, bucketSize);
                List<int> bucket;
                if (!buckets.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(2);
                    buckets[key] = bucket;
                }
                bucket.Add(i);
            }
            // Marks target nodes already claimed. When two source nodes lie near the same target
            // node, the one earlier in source.Nodes takes it, and the later one takes the next
            // nearest free node or none.
            var used = new bool[target.Nodes.Count];
            foreach (var node in source.Nodes)
            {
                // Source nodes with no offsets and no hidden label are skipped, so they never
                // claim a target node.
                if (!HasAttributes(node)) continue;
                int index = FindNearestNode(target, buckets, used, node.X, node.Y, bucketSize, tolerance);
                if (index < 0) continue;
                used[index] = true;
                var match = target.Nodes[index];
                match.NorthWest = CloneOffset(node.NorthWest);
                match.NorthEast = CloneOffset(node.NorthEast);
                match.SouthWest = CloneOffset(node.SouthWest);
                match.LabelOffset = CloneOffset(node.LabelOffset);
                match.IsLabelHidden = node.IsLabelHidden;
            }
        }

        private static bool HasAttributes(MapBounds node)
        {
            return node.NorthWest != null || node.NorthEast != null || node.SouthWest != null || node.LabelOffset != null || node.IsLabelHidden;
        }

        /// <summary>
        /// Buckets are as wide as the tolerance, so any node within tolerance lies in the point's
        /// bucket or an adjacent one, and the 3×3 scan misses none. Squared distances are compared
        /// with the squared tolerance, avoiding square roots. Ties go to the lower index, so the
        /// result does not depend on bucket order. A result of -1 means no free node is close
        /// enough.
        /// </summary>
        private static int FindNearestNode(MapRegion region, Dictionary<long, List<int>> buckets, bool[] used, double x, double y, double bucketSize, double tolerance)
        {
            int bucketX = (int)Math.Floor(x / bucketSize);
            int bucketY = (int)Math.Floor(y / bucketSize);
            int best = -1;
            double bestDistance = 0;
            double maxDistance = tolerance * tolerance;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    List<int> bucket;
                    if (!buckets.TryGetValue(BucketKey(bucketX + dx, bucketY + dy), out bucket)) continue;
                    for (int i = 0; i < bucket.Count; i++)
                    {
                        int index = bucket[i];
                        if (used[index]) continue;
                        var candidate = region.Nodes[index];
                        double ddx = candidate.X - x;
                        double ddy = candidate.Y - y;
                        double distance = ddx * ddx + ddy * ddy;
                        if (distance > maxDistance) continue;
                        if (best < 0 || distance < bestDistance || (distance == bestDistance && index < best))
                        {
                            bestDistance = distance;
                            best = index;
                        }
                    }
                }
            }
            return best;
        }

        private static long BucketKey(double x, double y, double bucketSize)
        {
            return BucketKey((int)Math.Floor(x / bucketSize), (int)Math.Floor(y / bucketSize));
        }

        private static long BucketKey(int x, int y)
        {
            // Places x in the upper 32 bits and y, as an unsigned value, in the lower 32; the uint
            // cast stops a negative y from filling the upper half with sign bits. Example: (1, -1)
            // gives 0x00000001FFFFFFFF.
            return ((long)x << 32) ^ (uint)y;
        }

        /// <summary>
        /// Null passes through without calling Clone.
        /// </summary>
        private static Offset2D CloneOffset(Offset2D offset)
        {
            return offset?.Clone();
        }
    }
}
