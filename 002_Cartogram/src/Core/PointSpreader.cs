/*
 * Moves rectangular items apart so they do not overlap, and supplies the geometry for the regions
 * and leader lines around them. Polygon builds a convex ring from an anchor point and a rectangle,
 * and tests that ring against points, rectangles and other rings. Transform places a rotated,
 * scaled offset at a base point and also solves the reverse problem. In PointSpreader,
 * RelaxWithPinned pushes overlapping pairs apart using a uniform grid and clamps each item back to
 * within a spacing of its start. It then hands the same list to a SpatialGrid, which searches
 * nearby free spots and counts the items that still overlap; RefineAndCount and SwapCrossingPairs
 * change lists the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cartogram;

namespace Cartogram2
{
    /// <summary>
    /// Holds an anchor and a convex ring of vertices. The ring always comes from g构造凸壳 via
    /// FromPointAndRect, and every query method relies on it being convex and wound the way that
    /// hull builder winds it.
    /// </summary>
    internal sealed class Polygon
    {
        /// <summary>
        /// Hull vertices. The ring has one or two points when the rectangle collapses to a line or
        /// a point.
        /// </summary>
        private readonly Cartogram.Point2D[] 环顶点;

        private readonly Cartogram.Point2D 锚点;
        public Cartogram.Point2D Anchor
        {
            get
            {
                return this.锚点;
            }
        }

        private Polygon(Cartogram.Point2D 点, Cartogram.Point2D[] 顶点)
        {
            this.锚点 = 点;
            this.环顶点 = 顶点;
        }

        /// <summary>
        /// Builds the region a point covers together with a rectangle. A point inside the rectangle
        /// gets the rectangle itself; a point outside gets the triangle formed by the point and its
        /// two hull neighbours. Example: rect (0,0)-(10,10) and point (20,5) give hull
        /// (0,0),(10,0),(20,5),(10,10),(0,10), so the triangle is (20,5),(10,0),(10,10).
        /// </summary>
        public static Polygon FromPointAndRect(Cartogram.Point2D 点, Bounds 区间)
        {
            Geometry2.ValidatePoint(点);
            // Non-finite or inverted bounds are rejected before any hull is built. Equal Left and
            // Right, or equal Top and Bottom, still pass and give a ring of one or two points.
            if (!Geometry2.IsFinite(区间.Left) || !Geometry2.IsFinite(区间.Top) || !Geometry2.IsFinite(区间.Right)
                || !Geometry2.IsFinite(区间.Bottom) || 区间.Left > 区间.Right || 区间.Top > 区间.Bottom)
            {
                throw new ArgumentException(Resources.StringTable.GetString379(), Resources.StringTable.GetString380());
            }

            var 页框顶点 = g取页框顶点(区间);
            // For a point inside the rectangle, the ring is the rectangle alone and the point is
            // kept only as the anchor.
            if (区间.Contains(点))
            {
                return new Polygon(点, g构造凸壳(页框顶点));
            }

            // Adding the point to the corners lets the hull show which corners are its neighbours.
            // Note that g构造凸壳 sorts this list in place.
            页框顶点.Add(点);
            var 凸壳 = g构造凸壳(页框顶点);
            // The point is matched by exact coordinates; if no hull vertex equals it, the loop
            // falls through to the exception below.
            for (int 序号 = 0; 序号 < 凸壳.Length; 序号++)
            {
                if (g同一点(凸壳[序号], 点))
                {
                    // Takes the previous and next vertex with wrap-around. Hulling these three
                    // points again gives the triangle the same winding as every other ring.
                    var 外部环顶点 = g构造凸壳(new List<Cartogram.Point2D>
                    {
                        点,
                        凸壳[(序号 + 凸壳.Length - 1) % 凸壳.Length],
                        凸壳[(序号 + 1) % 凸壳.Length],
                    });
                    return new Polygon(点, 外部环顶点);
                }
            }

            throw new InvalidOperationException(Resources.StringTable.GetString381());
        }

        /// <summary>
        /// Inclusive test: points on the ring's edges, within the orientation tolerance, count as
        /// contained.
        /// </summary>
        public bool ContainsPoint(Cartogram.Point2D 点)
        {
            Geometry2.ValidatePoint(点);
            return g在凸壳内(this.环顶点, 点);
        }

        /// <summary>
        /// Builds the rectangle's ring on the fly and runs the same contact test as Intersects,
        /// with no point skipped.
        /// </summary>
        public bool IntersectsRect(Bounds 区间)
        {
            return this.g与顶点环相交(g构造凸壳(g取页框顶点(区间)), false, default);
        }

        /// <summary>
        /// When 忽略共享虚拟点 is set and both anchors are exactly equal, that common anchor is left out
        /// of every vertex and touch test. Two regions meeting only at the anchor then do not
        /// intersect, but a proper edge crossing still counts.
        /// </summary>
        public bool Intersects(Polygon 其他环, bool 忽略共享虚拟点 = false)
        {
            if (其他环 == null)
            {
                throw new ArgumentNullException(Resources.StringTable.GetString382());
            }
            return this.g与顶点环相交(
                其他环.环顶点,
                忽略共享虚拟点 && g同一点(this.Anchor, 其他环.Anchor),
                this.Anchor
            );
        }

        /// <summary>
        /// Reports any contact between two rings in three stages. First it checks whether a vertex
        /// of either ring lies inside the other. Then, for every pair of edges, it checks for a
        /// proper crossing, and finally for an endpoint lying on the other edge. The first true
        /// result ends the search.
        /// </summary>
        private bool g与顶点环相交(Cartogram.Point2D[] 其他顶点, bool 忽略共享点, Cartogram.Point2D 共享虚拟点)
        {
            foreach (var 点 in this.环顶点)
            {
                if (忽略共享点 && g同一点(点, 共享虚拟点))
                {
                    continue;
                }
                // A vertex on the other ring's boundary also counts, because g在凸壳内 is inclusive.
                if (g在凸壳内(其他顶点, 点))
                {
                    return true;
                }
            }

            foreach (var 点 in 其他顶点)
            {
                if (忽略共享点 && g同一点(点, 共享虚拟点))
                {
                    continue;
                }
                if (g在凸壳内(this.环顶点, 点))
                {
                    return true;
                }
            }

            for (int 甲序 = 0; 甲序 < this.环顶点.Length; 甲序++)
            {
                for (int 乙序 = 0; 乙序 < 其他顶点.Length; 乙序++)
                {
                    Cartogram.Point2D 甲0 = this.环顶点[甲序];
                    Cartogram.Point2D 甲1 = this.环顶点[(甲序 + 1) % this.环顶点.Length];
                    Cartogram.Point2D 乙0 = 其他顶点[乙序];
                    Cartogram.Point2D 乙1 = 其他顶点[(乙序 + 1) % 其他顶点.Length];
                    // Strictly opposite signs on both segments mean the edges cross at an interior
                    // point. A zero orientation falls through to the on-segment checks below.
                    if (g方向(甲0, 甲1, 乙0) * g方向(甲0, 甲1, 乙1) < 0
                        && g方向(乙0, 乙1, 甲0) * g方向(乙0, 乙1, 甲1) < 0)
                    {
                        return true;
                    }
                    // Each endpoint is tested against the other edge unless it is the shared
                    // anchor being ignored.
                    if (!忽略共享点 || !g同一点(甲0, 共享虚拟点))
                    {
                        if (g在线段上(甲0, 乙0, 乙1))
                        {
                            return true;
                        }
                    }
                    if (!忽略共享点 || !g同一点(甲1, 共享虚拟点))
                    {
                        if (g在线段上(甲1, 乙0, 乙1))
                        {
                            return true;
                        }
                    }
                    if (!忽略共享点 || !g同一点(乙0, 共享虚拟点))
                    {
                        if (g在线段上(乙0, 甲0, 甲1))
                        {
                            return true;
                        }
                    }
                    if (!忽略共享点 || !g同一点(乙1, 共享虚拟点))
                    {
                        if (g在线段上(乙1, 甲0, 甲1))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Corners of the rectangle; callers hull them, so their order here does not matter.
        /// </summary>
        private static List<Cartogram.Point2D> g取页框顶点(Bounds 区间)
        {
            return new List<Cartogram.Point2D>
            {
                new Cartogram.Point2D(区间.Left, 区间.Top),
                new Cartogram.Point2D(区间.Right, 区间.Top),
                new Cartogram.Point2D(区间.Right, 区间.Bottom),
                new Cartogram.Point2D(区间.Left, 区间.Bottom),
            };
        }

        /// <summary>
        /// Cross product of o→a and o→b. Its sign tells which side of the line through o and a the
        /// point b lies on, and it is zero when the three points are collinear.
        /// </summary>
        private static double g叉积(Cartogram.Point2D o, Cartogram.Point2D a, Cartogram.Point2D b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Sign of the cross product, with a tolerance scaled by the L1 length of o→a so the test
        /// does not depend on coordinate size. Example: o (0,0), a (10,0), b (5,1e-9) give cross
        /// 1e-8 and tolerance 1e-8; the cross is not greater, so the result is 0 (collinear).
        /// </summary>
        private static int g方向(Cartogram.Point2D o, Cartogram.Point2D a, Cartogram.Point2D b)
        {
            var 叉积 = g叉积(o, a, b);
            var 容差 = 1e-9 * (Math.Abs(a.X - o.X) + Math.Abs(a.Y - o.Y));
            if (叉积 > 容差)
            {
                return 1;
            }
            return 叉积 < -容差 ? -1 : 0;
        }

        /// <summary>
        /// Exact coordinate equality with no tolerance. It is used for duplicate removal and for
        /// matching the shared anchor.
        /// </summary>
        private static bool g同一点(Cartogram.Point2D 点, Cartogram.Point2D 另一点)
        {
            return 点.X == 另一点.X && 点.Y == 另一点.Y;
        }

        /// <summary>
        /// A point is on the segment when g方向 finds it collinear and it lies inside the segment's
        /// bounding box widened by a fixed 1e-9. With equal endpoints the orientation is always 0,
        /// so any point within 1e-9 of that endpoint on each axis passes.
        /// </summary>
        private static bool g在线段上(Cartogram.Point2D 点, Cartogram.Point2D 起点, Cartogram.Point2D 终点)
        {
            var 容差 = 1e-9;
            return g方向(起点, 终点, 点) == 0
                && 点.X >= Math.Min(起点.X, 终点.X) - 容差
                && 点.X <= Math.Max(起点.X, 终点.X) + 容差
                && 点.Y >= Math.Min(起点.Y, 终点.Y) - 容差
                && 点.Y <= Math.Max(起点.Y, 终点.Y) + 容差;
        }

        /// <summary>
        /// A point is inside when no edge sees it with negative orientation, which depends on the
        /// winding from g构造凸壳. Rings of one or two points fall back to a point or segment test.
        /// </summary>
        private static bool g在凸壳内(Cartogram.Point2D[] 凸壳, Cartogram.Point2D 点)
        {
            if (凸壳.Length == 1)
            {
                return g在线段上(点, 凸壳[0], 凸壳[0]);
            }
            if (凸壳.Length == 2)
            {
                return g在线段上(点, 凸壳[0], 凸壳[1]);
            }
            for (int 序号 = 0; 序号 < 凸壳.Length; 序号++)
            {
                if (g方向(凸壳[序号], 凸壳[(序号 + 1) % 凸壳.Length], 点) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Monotone chain hull. It sorts by X then Y, drops exact duplicates, then builds the lower
        /// chain left to right and the upper chain right to left. Non-positive turns are popped, so
        /// collinear points are dropped. The caller's list is sorted in place, and two or fewer
        /// distinct points come back as they are.
        /// </summary>
        private static Cartogram.Point2D[] g构造凸壳(List<Cartogram.Point2D> 顶点)
        {
            顶点.Sort((左, 右) => 左.X != 右.X ? 左.X.CompareTo(右.X) : 左.Y.CompareTo(右.Y));
            var 去重顶点 = new List<Cartogram.Point2D>();
            foreach (var 点 in 顶点)
            {
                if (去重顶点.Count == 0 || !g同一点(点, 去重顶点[去重顶点.Count - 1]))
                {
                    去重顶点.Add(点);
                }
            }
            if (去重顶点.Count <= 2)
            {
                return 去重顶点.ToArray();
            }

            var 凸壳 = new List<Cartogram.Point2D>();
            foreach (var 点 in 去重顶点)
            {
                while (凸壳.Count >= 2 && g叉积(凸壳[凸壳.Count - 2], 凸壳[凸壳.Count - 1], 点) <= 0)
                {
                    凸壳.RemoveAt(凸壳.Count - 1);
                }
                凸壳.Add(点);
            }

            // Upper-chain pops stop at this length so they never remove lower-chain points.
            var 下链长度 = 凸壳.Count;
            for (int 序号 = 去重顶点.Count - 2; 序号 >= 0; 序号--)
            {
                var 点 = 去重顶点[序号];
                while (凸壳.Count > 下链长度 && g叉积(凸壳[凸壳.Count - 2], 凸壳[凸壳.Count - 1], 点) <= 0)
                {
                    凸壳.RemoveAt(凸壳.Count - 1);
                }
                凸壳.Add(点);
            }
            // The upper chain ends on the first point again, so that repeat is removed.
            凸壳.RemoveAt(凸壳.Count - 1);
            return 凸壳.ToArray();
        }

        /// <summary>
        /// 在页框相关边上取采样点，按到目标点的距离排序并去重后返回。
        /// </summary>
        public static List<Cartogram.Point2D> SplitSegmentByRect(Cartogram.Point2D 虚拟点, Bounds 区间, Cartogram.Point2D 目标点, bool 包含内部速度绘制 = true)
        {
            var 结果 = new List<Cartogram.Point2D>();
            // Only a point strictly inside the rectangle, with 包含内部速度绘制 set, samples all four
            // edges. Otherwise only edges on the point's side are used: a point left of the
            // rectangle samples the left edge, and one beyond a corner samples two. A point
            // strictly inside with the flag cleared samples nothing and gets an empty list.
            bool 内部 = 包含内部速度绘制 && 虚拟点.X > 区间.Left && 虚拟点.X < 区间.Right
                && 虚拟点.Y > 区间.Top && 虚拟点.Y < 区间.Bottom;
            if (内部 || 虚拟点.X <= 区间.Left)
            {
                g添加边采样点(结果, new Cartogram.Point2D(区间.Left, 区间.Top), new Cartogram.Point2D(区间.Left, 区间.Bottom), 虚拟点, 目标点);
            }
            if (内部 || 虚拟点.X >= 区间.Right)
            {
                g添加边采样点(结果, new Cartogram.Point2D(区间.Right, 区间.Top), new Cartogram.Point2D(区间.Right, 区间.Bottom), 虚拟点, 目标点);
            }
            if (内部 || 虚拟点.Y <= 区间.Top)
            {
                g添加边采样点(结果, new Cartogram.Point2D(区间.Left, 区间.Top), new Cartogram.Point2D(区间.Right, 区间.Top), 虚拟点, 目标点);
            }
            if (内部 || 虚拟点.Y >= 区间.Bottom)
            {
                g添加边采样点(结果, new Cartogram.Point2D(区间.Left, 区间.Bottom), new Cartogram.Point2D(区间.Right, 区间.Bottom), 虚拟点, 目标点);
            }

            // Each sample is keyed by its distance to the target.
            var 距离值 = new double[结果.Count];
            for (int 序号 = 0; 序号 < 结果.Count; 序号++)
            {
                距离值[序号] = Geometry2.Distance(结果[序号], 目标点);
            }
            var 排序访问点 = 结果.ToArray();
            // Array.Sort with a key array is not stable, so the loop below sorts each run of equal
            // distances again by X then Y to make the order repeatable.
            Array.Sort(距离值, 排序访问点);
            // Walks runs of exactly equal distance. Identical points always fall in the same run,
            // so after this pass duplicates sit next to each other and the final loop removes them
            // all.
            for (int 起点 = 0; 起点 < 排序访问点.Length;)
            {
                int 终点 = 起点 + 1;
                while (终点 < 排序访问点.Length && 距离值[起点] == 距离值[终点])
                {
                    终点++;
                }
                Array.Sort(排序访问点, 起点, 终点 - 起点, PointComparer.Instance);
                起点 = 终点;
            }
            结果.Clear();
            foreach (var 点 in 排序访问点)
            {
                if (结果.Count == 0 || !g同一点(点, 结果[结果.Count - 1]))
                {
                    结果.Add(点);
                }
            }
            return 结果;
        }

        /// <summary>
        /// Adds the target and the virtual point clamped onto the edge, then nine evenly spaced
        /// points at eighths of the edge, both ends included. The clamp needs start ≤ end on each
        /// axis, which the Left/Top to Right/Bottom calls give. Example: edge (0,0)-(0,10) with
        /// target (5,3) adds (0,3), then y = 0, 1.25, …, 10.
        /// </summary>
        private static void g添加边采样点(List<Cartogram.Point2D> 结果, Cartogram.Point2D 横边起点, Cartogram.Point2D 横边终点, Cartogram.Point2D 虚拟点, Cartogram.Point2D 目标点)
        {
            结果.Add(new Cartogram.Point2D(
                Math.Max(横边起点.X, Math.Min(横边终点.X, 目标点.X)),
                Math.Max(横边起点.Y, Math.Min(横边终点.Y, 目标点.Y))
            ));
            结果.Add(new Cartogram.Point2D(
                Math.Max(横边起点.X, Math.Min(横边终点.X, 虚拟点.X)),
                Math.Max(横边起点.Y, Math.Min(横边终点.Y, 虚拟点.Y))
            ));

            for (int 序号 = 0; 序号 <= 8; 序号++)
            {
                结果.Add(new Cartogram.Point2D(
                    横边起点.X + (横边终点.X - 横边起点.X) * 序号 / 8.0,
                    横边起点.Y + (横边终点.Y - 横边起点.Y) * 序号 / 8.0
                ));
            }
        }

        /// <summary>
        /// Orders by X, then Y. It is used to give points with equal distance a fixed order.
        /// </summary>
        private sealed class PointComparer : IComparer<Cartogram.Point2D>
        {
            public static readonly PointComparer Instance = new PointComparer();

            public int Compare(Cartogram.Point2D 左, Cartogram.Point2D 右)
            {
                var 横向比较 = 左.X.CompareTo(右.X);
                if (横向比较 != 0)
                {
                    return 横向比较;
                }
                return 左.Y.CompareTo(右.Y);
            }
        }
    }

    /// <summary>
    /// Read-only pair of a position and an optional target, with no behaviour of its own.
    /// </summary>
    internal readonly struct Handle
    {
        private readonly Cartogram.Point2D 位置;

        private readonly Cartogram.Point2D? 目标;
        public Cartogram.Point2D Position
        {
            get
            {
                return this.位置;
            }
        }

        public Cartogram.Point2D? Target
        {
            get
            {
                return this.目标;
            }
        }

        public Handle(Cartogram.Point2D 坐标, Cartogram.Point2D? 投影)
        {
            this.位置 = 坐标;
            this.目标 = 投影;
        }
    }

    internal static class Transform
    {
        /// <summary>
        /// Fraction of 最小速度线, further scaled by 匹配比例, below which SolveHandleOffset keeps the
        /// current offset.
        /// </summary>
        public const double SnapRatio = 0.05;

        /// <summary>
        /// Adds the offset (null counts as zero) to (X, Y), rotates the sum by 倾角 radians, scales
        /// it by 匹配比例 and places it at 虚拟点. Example: 虚拟点 (10,20), X 1, Y 0, no offset, ratio 2 and
        /// angle π/2 give (10,22).
        /// </summary>
        public static Cartogram.Point2D TransformPoint(Cartogram.Point2D 虚拟点, double X, double Y, Offset2D 速度, double 匹配比例, double 倾角)
        {
            var X向量 = X + (速度 == null ? 0 : 速度.X);
            var Y向量 = Y + (速度 == null ? 0 : 速度.Y);
            var 余弦 = Math.Cos(倾角);
            var 正弦 = Math.Sin(倾角);
            return new Cartogram.Point2D(
                虚拟点.X + (X向量 * 余弦 - Y向量 * 正弦) * 匹配比例,
                虚拟点.Y + (X向量 * 正弦 + Y向量 * 余弦) * 匹配比例
            );
        }

        /// <summary>
        /// 将目标点与当前点的差值反算为偏移向量；差值过小时保持原偏移。
        /// </summary>
        public static Offset2D SolveHandleOffset(
            Cartogram.Point2D 虚拟点,
            double X,
            double Y,
            Offset2D 速度,
            double 匹配比例,
            double 倾角,
            Cartogram.Point2D 目标点,
            double 最小速度线
        )
        {
            // A division by 匹配比例 follows, so a zero or negative scale leaves the offset as it is,
            // even if that offset is null.
            if (匹配比例 <= 0)
            {
                return 速度;
            }
            var 当前点 = TransformPoint(虚拟点, X, Y, 速度, 匹配比例, 倾角);
            var 差值X = 目标点.X - 当前点.X;
            var 差值Y = 目标点.Y - 当前点.Y;
            // Snap zone: with 最小速度线 10 and 匹配比例 2, any miss under 10 × 0.05 × 2 = 1 keeps the old
            // offset. That offset is returned unchanged, even when it is null.
            if (Math.Sqrt(差值X * 差值X + 差值Y * 差值Y) < 最小速度线 * SnapRatio * 匹配比例)
            {
                return 速度;
            }
            // Reverses TransformPoint: rotating the miss by −倾角 and dividing by the scale gives
            // the change in offset. TransformPoint with the new offset then lands on 目标点, up to
            // rounding. Example: angle 0, ratio 2 and a miss of (4,0) add (2,0) to the offset.
            var 余弦 = Math.Cos(-倾角);
            var 正弦 = Math.Sin(-倾角);
            var X向量 = (差值X * 余弦 - 差值Y * 正弦) / 匹配比例;
            var Y向量 = (差值X * 正弦 + 差值Y * 余弦) / 匹配比例;
            return new Offset2D(
                (速度 == null ? 0 : 速度.X) + X向量,
                (速度 == null ? 0 : 速度.Y) + Y向量
            );
        }
    }

    internal static class PointSpreader
    {
        /// <summary>
        /// Same as RelaxWithPinned with no item pinned.
        /// </summary>
        public static List<Cartogram.Point2D> Relax(
            IList<Dimensions> 点列表,
            double 间距,
            int 迭代次数,
            out int 本次调整点数
        )
        {
            return RelaxWithPinned(点列表, 间距, 迭代次数, null, out 本次调整点数);
        }

        /// <summary>
        /// 迭代推开相互重叠的元素，被屏蔽的元素保持原位，其余元素离原位不超过给定间距。
        /// </summary>
        public static List<Cartogram.Point2D> RelaxWithPinned(
            IList<Dimensions> 点列表,
            double 间距,
            int 迭代次数,
            IList<bool> 屏蔽标线,
            out int 本次调整点数
        )
        {
            // Working positions start at each item's Center. 调整点列表 is the same list object, so the
            // SpatialGrid moves later on write straight into the list this method returns.
            var 处理点列表 = new List<Cartogram.Point2D>(点列表.Count);
            for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
            {
                处理点列表.Add(点列表[起点].Center);
            }
            var 调整点列表 = 处理点列表;
            本次调整点数 = 0;
            // With fewer than two items there is nothing to separate, so the centres are returned
            // and the count stays 0.
            if (点列表.Count < 2)
            {
                return 处理点列表;
            }

            // The grid cell size is the largest width or height. Two boxes overlap only when their
            // centres are closer than half the summed sizes on each axis, which is at most one
            // cell. So any pair overlapping when the grid is built lies in the 3×3 block of cells
            // around either item.
            var 最大圆半径 = g最大尺寸(点列表);
            for (int 轮次 = 0; 轮次 < 迭代次数; 轮次++)
            {
                // The grid is rebuilt each round from the current positions. Pushes are applied
                // immediately, so later pairs in the same round use moved positions but the cells
                // assigned at the start of the round.
                var 空间网格 = g建立网格(处理点列表, 最大圆半径);
                bool 已经调整 = false;
                for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
                {
                    foreach (var 终点 in g附近编号(空间网格, 处理点列表, 最大圆半径, 起点))
                    {
                        // Requiring j > i visits each unordered pair once. g附近编号 also yields i
                        // itself, and this check skips it.
                        if (终点 <= 起点 || !g计算重叠(
                            处理点列表[起点],
                            点列表[起点],
                            处理点列表[终点],
                            点列表[终点],
                            out var 横向推移,
                            out var 纵向推移
                        ))
                        {
                            continue;
                        }
                        bool 起点已屏蔽 = g已屏蔽(屏蔽标线, 起点);
                        bool 终点已屏蔽 = g已屏蔽(屏蔽标线, 终点);
                        if (起点已屏蔽 && 终点已屏蔽)
                        {
                            continue;
                        }
                        // How the push is split: half each when both items are free, or the whole
                        // push to the free item when the other is pinned. The push points from i
                        // toward j, so i moves by −push and j by +push. Example: a (0,0) 10×4 and
                        // b (6,1) 10×4 overlap by 4 on X and 3 on Y. The smaller overlap gives
                        // push (0,3), so a moves to y −1.5 and b to y 2.5, and they now just
                        // touch.
                        double 起点比例 = 起点已屏蔽 ? 0 : 终点已屏蔽 ? 1 : 0.5;
                        double 终点比例 = 终点已屏蔽 ? 0 : 起点已屏蔽 ? 1 : 0.5;
                        处理点列表[起点] = new Cartogram.Point2D(
                            处理点列表[起点].X - 横向推移 * 起点比例,
                            处理点列表[起点].Y - 纵向推移 * 起点比例
                        );
                        处理点列表[终点] = new Cartogram.Point2D(
                            处理点列表[终点].X + 横向推移 * 终点比例,
                            处理点列表[终点].Y + 纵向推移 * 终点比例
                        );
                        已经调整 = true;
                    }
                }
                // After each round, pinned items go back to their centres and free items are
                // pulled back to within 间距 of theirs. Overlaps can therefore remain wherever the
                // clamp undoes a push.
                for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
                {
                    if (g已屏蔽(屏蔽标线, 起点))
                    {
                        处理点列表[起点] = 点列表[起点].Center;
                    }
                    else
                    {
                        处理点列表[起点] = g限制距离(点列表[起点].Center, 处理点列表[起点], 间距);
                    }
                }
                // A round with no push found no overlap, so further rounds would change nothing.
                if (!已经调整)
                {
                    break;
                }
            }
            // A second grid over the relaxed positions drives a point-by-point search for free
            // spots. The out value is the number of items, pinned ones included, that still
            // overlap another item after that search.
            var 相交逐点修复 = new SpatialGrid(点列表, 处理点列表, g最大尺寸(点列表));
            g修复剩余重叠(相交逐点修复, 点列表, 调整点列表, 屏蔽标线, 间距);
            本次调整点数 = g统计剩余重叠数(相交逐点修复, 点列表, 调整点列表);
            return 处理点列表;
        }

        /// <summary>
        /// Moves displaced items back to their centres where that does no harm. An unpinned item
        /// that is not at its centre goes back if its centre overlaps nothing, or if its current
        /// position overlaps anyway. 调整点列表 is changed in place through the grid, and the method
        /// returns how many items still overlap.
        /// </summary>
        public static int RefineAndCount(
            IList<Dimensions> 点列表,
            IList<Cartogram.Point2D> 调整点列表,
            IList<bool> 屏蔽标线
        )
        {
            if (点列表 == null || 调整点列表 == null || 点列表.Count == 0)
            {
                return 0;
            }
            var 相交逐点修复 = new SpatialGrid(点列表, 调整点列表, g最大尺寸(点列表));
            // The outer loop only limits the work to one pass per item. A pass that moves nothing
            // ends it, and a moved item now equals its centre, so later passes skip it.
            for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
            {
                bool 调整过此点 = false;
                for (int 终点 = 0; 终点 < 点列表.Count; 终点++)
                {
                    if (g已屏蔽(屏蔽标线, 终点) || g近似相同(调整点列表[终点], 点列表[终点].Center))
                    {
                        continue;
                    }
                    bool 缺少原始交点 = !相交逐点修复.HasNearbyPoint(终点, 点列表[终点].Center);
                    bool 投影相交 = 相交逐点修复.HasNearbyPoint(终点, 调整点列表[终点]);
                    // An item is skipped only when its centre is blocked and its current position
                    // is clear, because moving it back would create an overlap that does not exist
                    // now.
                    if (!缺少原始交点 && !投影相交)
                    {
                        continue;
                    }
                    相交逐点修复.MovePoint(终点, 点列表[终点].Center);
                    调整过此点 = true;
                }
                if (!调整过此点)
                {
                    break;
                }
            }
            return g统计剩余重叠数(相交逐点修复, 点列表, 调整点列表);
        }

        /// <summary>
        /// Per-axis tolerance of 1e-9 for treating a position as still at its centre.
        /// </summary>
        private static bool g近似相同(Cartogram.Point2D 前点, Cartogram.Point2D 后点)
        {
            return Math.Abs(前点.X - 后点.X) < 1e-9 && Math.Abs(前点.Y - 后点.Y) < 1e-9;
        }

        /// <summary>
        /// Counts items whose listed position overlaps at least one other item in the grid, so one
        /// overlapping pair adds 2.
        /// </summary>
        private static int g统计剩余重叠数(
            SpatialGrid 相交逐点修复,
            IList<Dimensions> 点列表,
            IList<Cartogram.Point2D> 调整点列表
        )
        {
            int 剩余相交圆数 = 0;
            for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
            {
                if (相交逐点修复.HasNearbyPoint(起点, 调整点列表[起点]))
                {
                    剩余相交圆数++;
                }
            }
            return 剩余相交圆数;
        }

        /// <summary>
        /// 为仍有重叠的元素在原位附近寻找无重叠位置，最多进行八轮。
        /// </summary>
        private static void g修复剩余重叠(
            SpatialGrid 相交逐点修复,
            IList<Dimensions> 点列表,
            IList<Cartogram.Point2D> 调整点列表,
            IList<bool> 屏蔽标线,
            double 分区间距
        )
        {
            // A zero or negative spacing leaves no room to search, so nothing moves.
            if (分区间距 <= 0)
            {
                return;
            }
            // At most eight rounds, and a round that moves nothing stops early. Only unpinned
            // items that currently overlap are tried. Each move updates the grid at once, so the
            // next item's check already sees it.
            for (int 轮次 = 0; 轮次 < 8; 轮次++)
            {
                bool 已经修复 = false;
                for (int 起点 = 0; 起点 < 点列表.Count; 起点++)
                {
                    if (g已屏蔽(屏蔽标线, 起点)
                        || !相交逐点修复.HasNearbyPoint(起点, 调整点列表[起点]))
                    {
                        continue;
                    }
                    if (g寻找空位(相交逐点修复, 点列表, 起点, 分区间距, out var 修复后点))
                    {
                        相交逐点修复.MovePoint(起点, 修复后点);
                        已经修复 = true;
                    }
                }
                if (!已经修复)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 以原位为中心、由近到远按多个方向试探，返回第一个不与其他元素重叠的位置。
        /// </summary>
        private static bool g寻找空位(
            SpatialGrid 相交逐点修复,
            IList<Dimensions> 点列表,
            int 起点,
            double 分区间距,
            out Cartogram.Point2D 修复后点
        )
        {
            Cartogram.Point2D 原始点 = 点列表[起点].Center;
            修复后点 = 原始点;
            const int 排斥弧分段数 = 16;
            // Candidates lie on six rings spaced one sixth of 分区间距 apart, with sixteen directions
            // per ring at 22.5° steps starting along +X. That makes at most 96 candidates, and the
            // centre itself is never tried. Each candidate is tested with the item's own size
            // against the current positions of the other items. Example: 分区间距 12 gives radii 2, 4,
            // …, 12.
            for (int 序号 = 1; 序号 <= 6; 序号++)
            {
                double 推移 = 分区间距 * 序号 / 6;
                for (int 倾角序号 = 0; 倾角序号 < 排斥弧分段数; 倾角序号++)
                {
                    double 倾角 = 2 * Math.PI * 倾角序号 / 排斥弧分段数;
                    Cartogram.Point2D 候选点 = new Cartogram.Point2D(原始点.X + 推移 * Math.Cos(倾角), 原始点.Y + 推移 * Math.Sin(倾角));
                    if (!相交逐点修复.HasNearbyPoint(起点, 候选点))
                    {
                        修复后点 = 候选点;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Swaps leader endpoints between two items whose segments from position to endpoint cross
        /// strictly. A swap requires both items to be unpinned, g可交换 to allow it, and each new
        /// leader to be no longer than 页框宽度. Rounds repeat up to 迭代次数 times and stop after a round
        /// with no swap. 标线端点列表 is changed in place, and the method returns the total number of
        /// swaps.
        /// </summary>
        public static int SwapCrossingPairs(
            IList<Cartogram.Point2D> 调整点列表,
            IList<Cartogram.Point2D> 标线端点列表,
            IList<Dimensions> 点列表,
            IList<string> 屏蔽标识列表,
            IList<bool> 屏蔽标线,
            double 页框宽度,
            int 迭代次数
        )
        {
            if (调整点列表 == null || 标线端点列表 == null)
            {
                return 0;
            }
            // Only indices present in both lists are considered.
            int 处理数量 = Math.Min(调整点列表.Count, 标线端点列表.Count);
            int 交换次数 = 0;
            // 迭代交换端点：消除引线相交
            for (int 轮次 = 0; 轮次 < 迭代次数; 轮次++)
            {
                bool 发生交换 = false;
                for (int 当前点 = 0; 当前点 < 处理数量; 当前点++)
                {
                    if (g已屏蔽(屏蔽标线, 当前点))
                    {
                        continue;
                    }
                    for (int 候选点 = 当前点 + 1; 候选点 < 处理数量; 候选点++)
                    {
                        if (g已屏蔽(屏蔽标线, 候选点)
                            || !g可交换(点列表, 屏蔽标识列表, 当前点, 候选点)
                            || !SegmentsCross(
                                调整点列表[当前点],
                                标线端点列表[当前点],
                                调整点列表[候选点],
                                标线端点列表[候选点]
                            )
                            || g距离(调整点列表[当前点], 标线端点列表[候选点]) > 页框宽度
                            || g距离(调整点列表[候选点], 标线端点列表[当前点]) > 页框宽度)
                        {
                            continue;
                        }
                        // The swap takes effect at once, so later pairs in the same round test the
                        // new endpoints.
                        var 临时点 = 标线端点列表[当前点];
                        标线端点列表[当前点] = 标线端点列表[候选点];
                        标线端点列表[候选点] = 临时点;
                        发生交换 = true;
                        交换次数++;
                    }
                }
                if (!发生交换)
                {
                    break;
                }
            }
            return 交换次数;
        }

        /// <summary>
        /// 判断两个元素能否交换端点：已知标识必须相同，且两者尺寸之差不超过较大宽度的一半。
        /// </summary>
        private static bool g可交换(
            IList<Dimensions> 点列表,
            IList<string> 屏蔽标识列表,
            int 甲,
            int 乙
        )
        {
            // String inequality compares values. A null identifier list, or an index past its end,
            // does not block the pair here.
            if (屏蔽标识列表 != null
                && 甲 < 屏蔽标识列表.Count
                && 乙 < 屏蔽标识列表.Count
                && 屏蔽标识列表[甲] != 屏蔽标识列表[乙])
            {
                return false;
            }
            // Without sizes for both items the pair is allowed.
            if (点列表 == null || 甲 >= 点列表.Count || 乙 >= 点列表.Count)
            {
                return true;
            }
            // The tolerance is half the larger Height and applies to both the width difference and
            // the height difference. Example: heights 10 and 14 give 7; if the widths are 30 and
            // 36 they differ by 6 and the heights by 4, so the pair may swap.
            var 覆盖间距 = Math.Max(点列表[甲].Height, 点列表[乙].Height) * 0.5;
            return Math.Abs(点列表[甲].Width - 点列表[乙].Width) <= 覆盖间距
                && Math.Abs(点列表[甲].Height - 点列表[乙].Height) <= 覆盖间距;
        }

        /// <summary>
        /// Strict crossing only: each segment's endpoints must lie on opposite sides of the other
        /// segment with non-zero cross products. Touching segments, shared endpoints and collinear
        /// overlaps return false. No tolerance is applied, unlike Polygon's orientation test.
        /// </summary>
        public static bool SegmentsCross(Cartogram.Point2D 甲速端, Cartogram.Point2D 甲标线端, Cartogram.Point2D 乙速端, Cartogram.Point2D 乙标线端)
        {
            var 甲1 = g叉积(乙速端, 乙标线端, 甲速端);
            var 甲2 = g叉积(乙速端, 乙标线端, 甲标线端);
            var 乙1 = g叉积(甲速端, 甲标线端, 乙速端);
            var 乙2 = g叉积(甲速端, 甲标线端, 乙标线端);
            return (甲1 > 0 && 甲2 < 0
                    || 甲1 < 0 && 甲2 > 0)
                   && (乙1 > 0 && 乙2 < 0
                       || 乙1 < 0 && 乙2 > 0);
        }

        private static double g叉积(Cartogram.Point2D o, Cartogram.Point2D a, Cartogram.Point2D p)
        {
            return (a.X - o.X) * (p.Y - o.Y) - (a.Y - o.Y) * (p.X - o.X);
        }

        private static double g距离(Cartogram.Point2D a, Cartogram.Point2D b)
        {
            var 横向偏移 = b.X - a.X;
            var 纵向偏移 = b.Y - a.Y;
            return Math.Sqrt(横向偏移 * 横向偏移 + 纵向偏移 * 纵向偏移);
        }

        /// <summary>
        /// A null or too-short pin list means the index is not pinned.
        /// </summary>
        private static bool g已屏蔽(IList<bool> 屏蔽标线, int 起点)
        {
            return 屏蔽标线 != null && 起点 < 屏蔽标线.Count && 屏蔽标线[起点];
        }

        /// <summary>
        /// Largest width or height over all items, never below 1e-6, so it can serve as a grid cell
        /// size.
        /// </summary>
        private static double g最大尺寸(IList<Dimensions> 圆列表)
        {
            double 最大半径 = 1e-6;
            for (int 起点 = 0; 起点 < 圆列表.Count; 起点++)
            {
                if (圆列表[起点].Width > 最大半径)
                {
                    最大半径 = 圆列表[起点].Width;
                }
                if (圆列表[起点].Height > 最大半径)
                {
                    最大半径 = 圆列表[起点].Height;
                }
            }
            return 最大半径;
        }

        /// <summary>
        /// Places each index in the square cell that holds its position, using keys from g网格键.
        /// </summary>
        private static Dictionary<long, List<int>> g建立网格(
            List<Cartogram.Point2D> 圆心列表,
            double 网格大小
        )
        {
            var 空间网格 = new Dictionary<long, List<int>>();
            for (int 起点 = 0; 起点 < 圆心列表.Count; 起点++)
            {
                var 网格标识 = g网格键(圆心列表[起点], 网格大小);
                if (!空间网格.TryGetValue(网格标识, out var 网格点列表))
                {
                    网格点列表 = new List<int>(4);
                    空间网格[网格标识] = 网格点列表;
                }
                网格点列表.Add(起点);
            }
            return 空间网格;
        }

        /// <summary>
        /// Yields every index in the 3×3 block of cells around item 起点, including 起点 itself;
        /// callers filter that out.
        /// </summary>
        private static IEnumerable<int> g附近编号(
            Dictionary<long, List<int>> 空间网格,
            List<Cartogram.Point2D> 圆心列表,
            double 网格大小,
            int 起点
        )
        {
            var 中心列 = (int)Math.Floor(圆心列表[起点].X / 网格大小);
            var 中心行 = (int)Math.Floor(圆心列表[起点].Y / 网格大小);
            for (int 行偏移 = -1; 行偏移 <= 1; 行偏移++)
            {
                for (int 列偏移 = -1; 列偏移 <= 1; 列偏移++)
                {
                    if (空间网格.TryGetValue(
                        ((long)(中心列 + 列偏移) << 32) ^ (uint)(中心行 + 行偏移),
                        out var 附近点列表
                    ))
                    {
                        foreach (var 终点 in 附近点列表)
                        {
                            yield return 终点;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packs the column into the upper 32 bits and the row, cast to unsigned, into the lower 32
        /// bits, so distinct cells get distinct keys even for negative rows. Example: column 2 and
        /// row −1 give (2 &lt;&lt; 32) ^ 0xFFFFFFFF.
        /// </summary>
        private static long g网格键(Cartogram.Point2D 点, double 网格大小)
        {
            var 列号 = (int)Math.Floor(点.X / 网格大小);
            var 行号 = (int)Math.Floor(点.Y / 网格大小);
            return ((long)列号 << 32) ^ (uint)行号;
        }

        /// <summary>
        /// 按两个元素的尺寸计算两轴上的重叠量，沿重叠较小的轴返回推移量。
        /// </summary>
        private static bool g计算重叠(
            Cartogram.Point2D 甲0,
            Dimensions 甲元素,
            Cartogram.Point2D 乙0,
            Dimensions 乙元素,
            out double 横向推移,
            out double 纵向推移
        )
        {
            横向推移 = 纵向推移 = 0;
            double 横向差 = 乙0.X - 甲0.X;
            double 纵向差 = 乙0.Y - 甲0.Y;
            // The overlap on an axis is half the summed sizes minus the centre distance. A value
            // at or below 1e-9 on either axis means the boxes only touch or are apart. Example:
            // widths 10 and 10 with centres 6 apart overlap by 4.
            double 可用横向间隙 = (甲元素.Width + 乙元素.Width) * 0.5
                - Math.Abs(横向差);
            double 可用纵向间隙 = (甲元素.Height + 乙元素.Height) * 0.5
                - Math.Abs(纵向差);
            if (可用横向间隙 <= 1e-9 || 可用纵向间隙 <= 1e-9)
            {
                return false;
            }
            // The push goes along the smaller overlap, on Y when the two are equal, and points
            // from 甲 toward 乙. A zero distance on that axis pushes in the positive direction.
            if (可用横向间隙 < 可用纵向间隙)
            {
                横向推移 = 横向差 >= 0 ? 可用横向间隙 : -可用横向间隙;
            }
            else
            {
                纵向推移 = 纵向差 >= 0 ? 可用纵向间隙 : -可用纵向间隙;
            }
            return true;
        }

        /// <summary>
        /// Pulls 速端 onto the circle of radius 半径 around 圆心 when it lies outside; a point inside, or
        /// at the centre, is returned unchanged. Example: centre (0,0), point (6,8) and radius 5
        /// give length 10, ratio 0.5 and result (3,4).
        /// </summary>
        private static Cartogram.Point2D g限制距离(Cartogram.Point2D 圆心, Cartogram.Point2D 速端, double 半径)
        {
            double 差值X = 速端.X - 圆心.X;
            double 差值Y = 速端.Y - 圆心.Y;
            double 速度长度 = Math.Sqrt(差值X * 差值X + 差值Y * 差值Y);
            if (速度长度 <= 半径 || 速度长度 < 1e-12)
            {
                return 速端;
            }
            double 接线比例 = 半径 / 速度长度;
            return new Cartogram.Point2D(
                圆心.X + 差值X * 接线比例,
                圆心.Y + 差值Y * 接线比例
            );
        }

        /// <summary>
        /// Grid over item positions held in a list it shares with the caller; MovePoint writes each
        /// new position into that list, so the caller sees every move. When the cell size is the
        /// largest item size, checking the 3×3 cells around a position finds every item that
        /// overlaps it.
        /// </summary>
        private sealed class SpatialGrid
        {
            private readonly IList<Dimensions> 元素列表;

            private readonly IList<Cartogram.Point2D> 位置列表;

            private readonly double 网格大小;

            private readonly Dictionary<long, List<int>> 网格 = new Dictionary<long, List<int>>();

            public SpatialGrid(IList<Dimensions> 圆元素, IList<Cartogram.Point2D> 调整点列表, double 最大圆半径)
            {
                this.元素列表 = 圆元素;
                this.位置列表 = 调整点列表;
                // A non-positive size is replaced by 1e-6 so the floor divisions below stay
                // finite.
                this.网格大小 = 最大圆半径 <= 0 ? 1e-6 : 最大圆半径;
                for (int 起点 = 0; 起点 < 调整点列表.Count; 起点++)
                {
                    this.g加入网格(起点, 调整点列表[起点]);
                }
            }

            /// <summary>
            /// Places item 检查点编号 at the candidate position with its own size and tests it against
            /// the current positions of all other items in the nine surrounding cells. The item's
            /// own entry is skipped.
            /// </summary>
            public bool HasNearbyPoint(int 检查点编号, Cartogram.Point2D 候选调整点)
            {
                var 中心列 = (int)Math.Floor(候选调整点.X / this.网格大小);
                var 中心行 = (int)Math.Floor(候选调整点.Y / this.网格大小);
                for (int 行 = -1; 行 <= 1; 行++)
                {
                    for (int 列 = -1; 列 <= 1; 列++)
                    {
                        if (!this.网格.TryGetValue(
                            g网格键(中心列 + 列, 中心行 + 行),
                            out var 附近检查编号列表
                        ))
                        {
                            continue;
                        }
                        for (int 已访序号 = 0; 已访序号 < 附近检查编号列表.Count; 已访序号++)
                        {
                            int 已访检查编号 = 附近检查编号列表[已访序号];
                            if (已访检查编号 == 检查点编号
                                || !g计算重叠(
                                    候选调整点,
                                    this.元素列表[检查点编号],
                                    this.位置列表[已访检查编号],
                                    this.元素列表[已访检查编号],
                                    out _,
                                    out _
                                ))
                            {
                                continue;
                            }
                            return true;
                        }
                    }
                }
                return false;
            }

            public void MovePoint(int 检查点编号, Cartogram.Point2D 新调整点)
            {
                // The old cell has to be found from the stored position before that position is
                // overwritten; otherwise the index would stay listed in its old cell.
                var 旧网格标识 = g网格键(
                    (int)Math.Floor(this.位置列表[检查点编号].X / this.网格大小),
                    (int)Math.Floor(this.位置列表[检查点编号].Y / this.网格大小)
                );
                if (this.网格.TryGetValue(旧网格标识, out var 旧网格点列表))
                {
                    旧网格点列表.Remove(检查点编号);
                }
                this.位置列表[检查点编号] = 新调整点;
                this.g加入网格(检查点编号, 新调整点);
            }

            private void g加入网格(int 检查点编号, Cartogram.Point2D 调整点)
            {
                var 网格标识 = g网格键(
                    (int)Math.Floor(调整点.X / this.网格大小),
                    (int)Math.Floor(调整点.Y / this.网格大小)
                );
                if (!this.网格.TryGetValue(网格标识, out var 网格点列表))
                {
                    网格点列表 = new List<int>(4);
                    this.网格[网格标识] = 网格点列表;
                }
                // Keeps an index from being listed twice in one cell.
                if (!网格点列表.Contains(检查点编号))
                {
                    网格点列表.Add(检查点编号);
                }
            }

            /// <summary>
            /// Same key packing as g网格键 in the enclosing class.
            /// </summary>
            private static long g网格键(int 列, int 行)
            {
                return ((long)列 << 32) ^ (uint)行;
            }
        }
        
    }

    #region 通用类和结构体

    /// <summary>
    /// Mutable record of placement fields with no logic of its own; all fields are public and start
    /// at their default values.
    /// </summary>
    internal sealed class PlacementInfo
    {
        public Cartogram.Point2D Anchor;
        public Cartogram.Point2D Center;
        public Cartogram.Point2D AutoShift;

        public Cartogram.Point2D InsertionOffset;
        public double Width;
        public double Height;
        public double LeaderOffset;
        public double Rotation;

        public double LabelHeight;
        public bool HasPosition;

        public string Kind;
    }
    #endregion
}
