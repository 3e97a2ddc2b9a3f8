/*
 * Merges grid cells whose net area falls below a share of the total into the neighbour that shares
 * the most boundary with them. MergeOverlapping finds the first undersized cell, asks g查找最近相邻区域
 * for a partner scored by OverlapArea, and joins the two shapes through PolygonConverter. It
 * replaces both cells with the result and rescans from the start after each merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cartogram;

namespace Cartogram2
{
    internal static class PolygonUtil
    {
        /// <summary>
        /// Length tolerance for degenerate edges, for collinearity and for the minimum shared
        /// length.
        /// </summary>
        private const double 密封 = 1e-6;

        public static List<global::Cartogram.GridCell> MergeOverlapping(
            IList<global::Cartogram.GridCell> 字段项目,
            double 总面积,
            double 目标比例
        )
        {
            // Works on a copy, so the input list is never changed.
            var 处理项目 = new List<global::Cartogram.GridCell>(字段项目);
            if (目标比例 <= 0)
            {
                return 处理项目;
            }

            double 目标面积 = 总面积 * 目标比例;
            bool 已经合并 = true;
            // Each merge removes two cells and appends one, so the loop ends after at most Count −
            // 1 merges. It also ends once no undersized cell can be merged.
            while (已经合并)
            {
                已经合并 = false;
                for (int 起点 = 0; 起点 < 处理项目.Count; 起点++)
                {
                    if (处理项目[起点].Shape.NetArea >= 目标面积)
                    {
                        continue;
                    }
                    // Partners below 0.999 of the total area are tried first; larger cells are
                    // considered only if none of those shares boundary.
                    int 接受终点 = g查找最近相邻区域(处理项目, 起点, 总面积, true);
                    if (接受终点 < 0)
                    {
                        接受终点 = g查找最近相邻区域(处理项目, 起点, 总面积, false);
                    }
                    if (接受终点 < 0)
                    {
                        continue;
                    }

                    var 合并候选 = PolygonConverter.SplitToPolygons(PolygonConverter.Union(PolygonConverter.ToRegion(处理项目[起点].Shape), PolygonConverter.ToRegion(处理项目[接受终点].Shape)));
                    // A union that does not come back as exactly one polygon is skipped, and both
                    // cells stay as they are.
                    if (合并候选.Count != 1)
                    {
                        continue;
                    }

                    var 接受项目 = 处理项目[接受终点];
                    // The merged cell takes the partner's Row and Column.
                    var 合并项目 = new global::Cartogram.GridCell(合并候选[0], 接受项目.Row, 接受项目.Column);
                    int 较小编号 = Math.Min(起点, 接受终点);
                    int 较大编号 = Math.Max(起点, 接受终点);
                    // The larger index is removed first so the smaller index still points at the
                    // right cell.
                    处理项目.RemoveAt(较大编号);
                    处理项目.RemoveAt(较小编号);
                    处理项目.Add(合并项目);
                    已经合并 = true;
                    break;
                }
            }

            return 处理项目;
        }

        private static int g查找最近相邻区域(
            List<global::Cartogram.GridCell> 处理项目,
            int 起点,
            double 总面积,
            bool 优先接受小区域
        )
        {
            // Returns the candidate in the requested size class with the longest shared boundary.
            // A length must beat the best so far by more than 1e-6, so ties keep the earlier index
            // and cells sharing no boundary give −1.
            double 准入面积 = 总面积 * 0.999;
            int 最近编号 = -1;
            double 最近公共边 = 0;
            for (int 候选 = 0; 候选 < 处理项目.Count; 候选++)
            {
                if (候选 == 起点)
                {
                    continue;
                }
                if ((处理项目[候选].Shape.NetArea < 准入面积) != 优先接受小区域)
                {
                    continue;
                }
                double 公共边 = OverlapArea(处理项目[起点].Shape.Outer, 处理项目[候选].Shape.Outer);
                if (公共边 > 最近公共边 + 密封)
                {
                    最近公共边 = 公共边;
                    最近编号 = 候选;
                }
            }
            return 最近编号;
        }

        /// <summary>
        /// 计算两组边界环之间共线重叠部分的总长度。
        /// </summary>
        internal static double OverlapArea(Cartogram.Point2D[] 第一组, Cartogram.Point2D[] 第二组)
        {
            double 共享长度 = 0;
            for (int 起点 = 0; 起点 < 第一组.Length; 起点++)
            {
                Cartogram.Point2D 前点 = 第一组[起点];
                Cartogram.Point2D 后点 = 第一组[(起点 + 1) % 第一组.Length];
                for (int 终点 = 0; 终点 < 第二组.Length; 终点++)
                {
                    Cartogram.Point2D 前邻点 = 第二组[终点];
                    Cartogram.Point2D 后邻点 = 第二组[(终点 + 1) % 第二组.Length];
                    共享长度 += g计算线段交叠长度(前点, 后点, 前邻点, 后邻点);
                }
            }
            return 共享长度;
        }

        /// <summary>
        /// Returns how much of edge A is covered by edge B when B lies on A's line. Both endpoints
        /// of B must be within 1e-6 of that line; B is then projected onto A and clamped to A's
        /// length. Example: A (0,0)-(10,0) and B (12,0)-(4,0) project to 12 and 4, which are
        /// reordered to 4..12 and clamped to 4..10, giving 6.
        /// </summary>
        private static double g计算线段交叠长度(Cartogram.Point2D 甲起点, Cartogram.Point2D 甲终点, Cartogram.Point2D 乙起点, Cartogram.Point2D 乙终点)
        {
            double 方向X = 甲终点.X - 甲起点.X;
            double 方向Y = 甲终点.Y - 甲起点.Y;
            double 边长 = Math.Sqrt(方向X * 方向X + 方向Y * 方向Y);
            if (边长 < 密封)
            {
                return 0;
            }

            double 单位X = 方向X / 边长;
            double 单位Y = 方向Y / 边长;
            if (Math.Abs((乙起点.X - 甲起点.X) * 单位Y - (乙起点.Y - 甲起点.Y) * 单位X) > 密封)
            {
                return 0;
            }
            if (Math.Abs((乙终点.X - 甲起点.X) * 单位Y - (乙终点.Y - 甲起点.Y) * 单位X) > 密封)
            {
                return 0;
            }

            double 开始 = 0;
            double 结束 = 边长;
            double 乙起点投影 = (乙起点.X - 甲起点.X) * 单位X + (乙起点.Y - 甲起点.Y) * 单位Y;
            double 乙终点投影 = (乙终点.X - 甲起点.X) * 单位X + (乙终点.Y - 甲起点.Y) * 单位Y;
            if (乙起点投影 > 乙终点投影)
            {
                double 临时值 = 乙起点投影;
                乙起点投影 = 乙终点投影;
                乙终点投影 = 临时值;
            }
            double 交叠开始 = Math.Max(开始, 乙起点投影);
            double 交叠结束 = Math.Min(结束, 乙终点投影);
            return 交叠结束 > 交叠开始 + 密封 ? 交叠结束 - 交叠开始 : 0;
        }
    }
}
