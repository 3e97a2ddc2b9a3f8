/*
 * Assigns each cell a 1-based rank by sorting the cell indices. Cells are ordered by Column
 * ascending, then within a column by the centroid of the outer ring, higher Y first. The result
 * maps each list index to its rank; an empty list gives an empty map.
 */
using System.Collections.Generic;

namespace Cartogram2
{
    internal static class RankMapper
    {
        public static Dictionary<int, int> ComputeRanks(System.Collections.Generic.IList<global::Cartogram.GridCell> features)
        {
            RankComparer comparer = new RankComparer();
            comparer.Features = features;
            List<int> list = new List<int>(comparer.Features.Count);
            for (int i = 0; i < comparer.Features.Count; i++)
                list.Add(i);
            // Take cells 0 (column 2), 1 (column 1, Y 5) and 2 (column 1, Y 10): they sort as 2,
            // 1, 0, so index 2 gets rank 1, index 1 rank 2 and index 0 rank 3.
            list.Sort(new System.Comparison<int>(comparer.Compare));
            var dictionary = new Dictionary<int, int>(comparer.Features.Count);
            for (int j = 0; j < list.Count; j++)
                dictionary[list[j]] = j + 1;
            return dictionary;
        }

        private sealed class RankComparer
        {
            public System.Collections.Generic.IList<global::Cartogram.GridCell> Features;

            internal int Compare(int first, int second)
            {
                global::Cartogram.GridCell item = Features[first];
                global::Cartogram.GridCell item2 = Features[second];
                if (item.Column != item2.Column)
                    return item.Column.CompareTo(item2.Column);
                global::Cartogram.Point2D centroid = global::Cartogram.PolygonMath.Centroid(item.Shape.Outer);
                global::Cartogram.Point2D centroid2 = global::Cartogram.PolygonMath.Centroid(item2.Shape.Outer);
                return centroid2.Y.CompareTo(centroid.Y);
            }
        }
    }
}
