/*
 * Builds a cut-and-fill cartogram from two TIN surfaces. It outlines each surface, intersects the
 * outlines (and, when given, the outer contour) into a common area, and cuts that area into grid
 * cells. Small cells are merged, the cells are numbered, and fill and cut are computed for each
 * cell with the chosen method and summed into model totals. BuildNodes then gathers characteristic
 * points (lattice nodes and cell corners) with both elevations, using NodeAccumulator, a bucketed
 * store that drops near-duplicate points. CellResult, also declared here, carries one cell's
 * volumes, areas and shapes back from the method classes.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Grid;
using ZenroZo.Cartogram.Core.Merge;
using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Core.Numbering;
using ZenroZo.Cartogram.Core.Tin;

namespace ZenroZo.Cartogram.Core.Calc
{
    /// <summary>
    /// Строит картограмму земляных работ по двум TIN-поверхностям.
    /// </summary>
    internal static class CartogramCalculator
    {
        public static CartogramModel Run(CalcRequest request)
        {
            if (request.Fact == null) throw new ArgumentException("Не задана фактическая поверхность.");
            if (request.Project == null) throw new ArgumentException("Не задана проектная поверхность.");

            // The run is restricted only when the outer contour list is non-null and non-empty;
            // otherwise the whole surface overlap is used.
            bool restricted = request.OuterContour != null && request.OuterContour.Count > 0;

            // The boundary rings of each surface are unioned into polygons; an empty result for
            // either surface aborts the run.
            List<Polygon2> factArea = RingsToPolygons(TinBoundary.Build(request.Fact.Mesh));
            List<Polygon2> projectArea = RingsToPolygons(TinBoundary.Build(request.Project.Mesh));
            if (factArea.Count == 0 || projectArea.Count == 0)
                throw new InvalidOperationException("Одна из поверхностей пуста.");

            // The two surface outlines are intersected first, and the result is clipped again by
            // the outer contour only when the run is restricted.
            Clipper2Lib.PathsD intersection = ClipperBridge.Intersect(ClipperBridge.ToPaths(factArea), ClipperBridge.ToPaths(projectArea));
            List<Polygon2> commonArea = ClipperBridge.ToPolygons(restricted
                ? ClipperBridge.Intersect(intersection, ClipperBridge.ToPaths(request.OuterContour))
                : intersection);

            if (commonArea.Count == 0)
                throw new InvalidOperationException(restricted
                    ? "Поверхности не пересекаются в пределах наружного контура. Расчёт невозможен."
                    : "Поверхности не пересекаются. Расчёт невозможен.");

            // The contour area is the sum of each outer contour polygon's Area; with the common
            // area it gives UncoveredArea, so a contour of 1000 and a common area of 940 leave 60.
            double contourArea = 0;
            if (restricted)
                foreach (Polygon2 ring in request.OuterContour)
                    contourArea += ring.Area;

            double unionArea = 0;
            foreach (Polygon2 part in commonArea)
                unionArea += part.Area;

            // cellArea is the nominal full-cell area the merger uses together with MergeThreshold;
            // steps of 10 and 20 give 200.
            List<CellShape> cells = GridBuilder.Build(request.Spec, commonArea, request.InnerContours, request.FeatureLines);
            double cellArea = request.Spec.StepX * request.Spec.StepY;
            // The count before merging is kept so that DiscardedCells can report how far merging
            // reduced the number of cells.
            int before = cells.Count;
            cells = SmallCellMerger.Merge(cells, cellArea, request.MergeThreshold);

            SurfaceWorkField field = new SurfaceWorkField(request.Fact, request.Project, request.RoundDigits);
            CartogramModel model = new CartogramModel();
            model.Name = request.Name;
            model.SoilName = request.SoilName;
            model.OriginX = request.Spec.Origin.X;
            model.OriginY = request.Spec.Origin.Y;
            model.StepX = request.Spec.StepX;
            model.StepY = request.Spec.StepY;
            model.Rotation = request.Spec.Rotation;
            model.Method = request.Method;
            model.RoundDigits = request.RoundDigits;
            model.MergeThreshold = request.MergeThreshold;
            // The value is clamped at zero, so a common area larger than the contour sum never
            // yields a negative uncovered area.
            model.UncoveredArea = restricted ? Math.Max(0, contourArea - unionArea) : 0;
            model.DiscardedCells = Math.Max(0, before - cells.Count);

            double intersectionArea, unionSurfaceArea;
            // These diagnostics come from the surfaces themselves, not from commonArea; UnionArea
            // receives unionSurfaceArea, not the local unionArea above.
            AreaDiagnostics.Compute(request.Fact, request.Project, out intersectionArea, out unionSurfaceArea);
            model.IntersectionArea = intersectionArea;
            model.UnionArea = unionSurfaceArea;

            // контуры и структурные линии для отрисовки
            if (restricted)
                foreach (Polygon2 ring in request.OuterContour)
                    model.OuterRings.Add(ring.Outer);
            if (request.InnerContours != null)
                foreach (Polygon2 ring in request.InnerContours)
                    model.InnerRings.Add(ring.Outer);
            if (request.FeatureLines != null)
                foreach (Pt2[] line in request.FeatureLines)
                    model.FeatureLines.Add(line);

            // The map is keyed by each cell's index in the final merged list, so it must be built
            // after merging and read with the same index i below.
            Dictionary<int, int> numbers = CellNumbering.Assign(cells);

            for (int i = 0; i < cells.Count; i++)
            {
                CellShape shape = cells[i];

                CellResult result;
                // Mean and Exact are chosen by name, and every other value goes to the squares
                // method. Exact works on TIN triangles directly; the other two sample the shared
                // work field.
                switch (request.Method)
                {
                    case CalcMethod.Mean: result = MeanMethod.Compute(shape.Poly, field); break;
                    case CalcMethod.Exact: result = ExactMethod.Compute(shape.Poly, request.Fact, request.Project, request.RoundDigits); break;
                    default: result = SquaresMethod.Compute(shape.Poly, field); break;
                }

                CartogramCell cell = new CartogramCell();
                cell.Number = numbers[i];
                cell.Column = shape.Column;
                cell.Row = shape.Row;
                cell.Poly = shape.Poly;
                cell.FillVolume = result.FillVolume;
                cell.CutVolume = result.CutVolume;
                cell.FillArea = result.FillArea;
                cell.CutArea = result.CutArea;
                cell.FillParts = result.FillParts;
                cell.CutParts = result.CutParts;
                cell.ZeroSegments = result.ZeroSegments;
                model.Cells.Add(cell);

                model.TotalFillVolume += result.FillVolume;
                model.TotalCutVolume += result.CutVolume;
                model.TotalFillArea += result.FillArea;
                model.TotalCutArea += result.CutArea;
            }

            // Nodes are built last because the corner points are read from model.Cells.
            BuildNodes(model, request, commonArea);
            return model;
        }

        /// <summary>
        /// Характерные точки ячеек: углы каждой ячейки и регулярная сетка над общей областью
        /// (чтобы в карточке был фактический и проектный рельеф даже в одной большой ячейке).
        /// Точки, где рельеф недоступен, остаются без отметок (HasData=false).
        /// </summary>
        private static void BuildNodes(CartogramModel model, CalcRequest request, IList<Polygon2> region)
        {
            // The bounds are taken in grid coordinates through ToGrid, so the node lattice follows
            // the grid rotation rather than the world axes.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Polygon2 part in region)
            {
                double a, b, c, d;
                GeomUtil.Bounds(request.Spec.ToGrid(part).Outer, out a, out b, out c, out d);
                if (a < minX) minX = a;
                if (b < minY) minY = b;
                if (c > maxX) maxX = c;
                if (d > maxY) maxY = d;
            }

            // The index range is rounded outward so the lattice covers the whole region; with a
            // step of 10, minX 3 gives i0 = 0 and maxX 47 gives i1 = 5.
            int i0 = (int)Math.Floor(minX / request.Spec.StepX), i1 = (int)Math.Ceiling(maxX / request.Spec.StepX);
            int j0 = (int)Math.Floor(minY / request.Spec.StepY), j1 = (int)Math.Ceiling(maxY / request.Spec.StepY);

            List<Polygon2> faces = ClipperBridge.ToPolygons(ClipperBridge.ToPaths(region));
            double base_ = Math.Min(request.Spec.StepX, request.Spec.StepY);
            // The bucket size is 20% of the smaller step, and every spacing passed to Add stays
            // below it, so the 3×3 bucket search is enough.
            NodeAccumulator acc = new NodeAccumulator(base_ * 0.2);

            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    Pt2 world = request.Spec.ToWorld(new Pt2(i * request.Spec.StepX, j * request.Spec.StepY));
                    bool inside = false;
                    foreach (Polygon2 face in faces)
                        if (GeomUtil.Contains(face, world)) { inside = true; break; }
                    // Lattice nodes are kept only inside the region, and a node is dropped if a
                    // point already lies within 2% of the smaller step.
                    if (inside) acc.Add(world, base_ * 0.02);
                }

            foreach (CartogramCell cell in model.Cells)
            {
                // Corners are added after the lattice nodes, so a corner within 5% of the step of
                // an existing node is dropped rather than duplicated.
                AddCorners(acc, cell.Poly.Outer, base_);
                for (int i = 0; i < cell.Poly.Holes.Length; i++)
                    AddCorners(acc, cell.Poly.Holes[i], base_);
            }

            // The elevation search tolerance is a quarter of the smaller step; steps of 10 and 20
            // give 2.5.
            double tol = base_ * 0.25;
            foreach (Pt2 p in acc.Points)
            {
                CartogramNode node = new CartogramNode();
                node.X = p.X;
                node.Y = p.Y;
                double fact, project;
                // Не берём ближайший TIN-треугольник далеко: у кромки поверхности и в
                // разрежённых зонах это даёт странные значения, которые в ГРИД
                // перемешиваются с реальными. Нет данных — узел просто не выводим.
                if (request.Fact.TryElevationNear(p.X, p.Y, tol, out fact)
                    && request.Project.TryElevationNear(p.X, p.Y, tol, out project))
                {
                    // A negative RoundDigits turns rounding off, the same rule the work field and
                    // the exact method use.
                    if (request.RoundDigits >= 0) { fact = Math.Round(fact, request.RoundDigits); project = Math.Round(project, request.RoundDigits); }
                    node.FactElevation = fact;
                    node.ProjectElevation = project;
                    node.HasData = true;
                }
                // Nodes without elevations are still added to the model, with HasData left false.
                model.Nodes.Add(node);
            }
        }

        private static void AddCorners(NodeAccumulator target, Pt2[] ring, double step)
        {
            // Rings with fewer than three points have no corners.
            if (ring == null || ring.Length < 3) return;
            for (int i = 0; i < ring.Length; i++)
            {
                Pt2 current = ring[i], previous, next;
                // Neighbours are looked up past repeated coincident vertices, so a duplicated
                // point does not hide a turn; a ring collapsed to one location is skipped.
                if (!Distinct(ring, i, -1, out previous) || !Distinct(ring, i, 1, out next)) continue;
                if (IsCorner(previous, current, next)) target.Add(current, step * 0.05);
            }
        }
        private static bool Distinct(Pt2[] ring, int from, int direction, out Pt2 point)
        {
            Pt2 origin = ring[from];
            for (int i = 1; i < ring.Length; i++)
            {
                // The double modulo keeps the index non-negative when walking backward; in a
                // 5-point ring, index 0 with direction -1 gives ((-1 % 5) + 5) % 5 = 4.
                int index = ((from + direction * i) % ring.Length + ring.Length) % ring.Length;
                double dx = ring[index].X - origin.X, dy = ring[index].Y - origin.Y;
                // A squared distance of 1e-18 means points closer than 1e-9 count as the same.
                if (dx * dx + dy * dy > 1e-18) { point = ring[index]; return true; }
            }
            point = origin;
            return false;
        }

        /// <summary>
        /// Поворачивает ли контур в углу на заметный угол. Прямые стыки между соседними
        /// сегментами одной линии дают значения близкие к 1 и сегментация не загрязняется.
        /// </summary>
        private static bool IsCorner(Pt2 previous, Pt2 current, Pt2 next)
        {
            double ax = current.X - previous.X, ay = current.Y - previous.Y;
            double bx = next.X - current.X, by = next.Y - current.Y;
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            if (la < 1e-9 || lb < 1e-9) return false;
            // The value is the cosine of the turning angle, and 0.985 is about 10 degrees; a 90°
            // turn gives 0 and counts as a corner, while a 5° turn gives about 0.996 and does not.
            return (ax * bx + ay * by) / (la * lb) < 0.985;
        }

        /// <summary>
        /// Объединяет кольца границы поверхности в целые контуры.
        /// </summary>
        private static List<Polygon2> RingsToPolygons(List<Pt2[]> rings)
        {
            List<Polygon2> polygons = new List<Polygon2>(rings.Count);
            foreach (Pt2[] ring in rings) polygons.Add(new Polygon2(ring));
            return ClipperBridge.ToPolygons(ClipperBridge.Union(ClipperBridge.ToPaths(polygons)));
        }

        /// <summary>Аккумулятор характерных узлов. Уже добавленные в том же месте точки не дублируются.</summary>
        private sealed class NodeAccumulator
        {
            private readonly double _cell;
            private readonly Dictionary<long, List<Pt2>> _buckets = new Dictionary<long, List<Pt2>>();
            private readonly List<Pt2> _points = new List<Pt2>();

            /// <summary>
            /// The cell size is clamped to 1e-9 so the floor division in Add never divides by zero.
            /// </summary>
            public NodeAccumulator(double cell) { _cell = cell < 1e-9 ? 1e-9 : cell; }
            public List<Pt2> Points { get { return _points; } }

            public void Add(Pt2 point, double spacing)
            {
                // Capping spacing at the bucket size keeps every point within spacing inside the
                // 3×3 neighbouring buckets.
                if (spacing > _cell) spacing = _cell;
                int cellX = (int)Math.Floor(point.X / _cell), cellY = (int)Math.Floor(point.Y / _cell);
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        List<Pt2> bucket;
                        if (!_buckets.TryGetValue(Key(cellX + i, cellY + j), out bucket)) continue;
                        for (int k = 0; k < bucket.Count; k++)
                        {
                            double dx = bucket[k].X - point.X, dy = bucket[k].Y - point.Y;
                            // Any stored point within spacing rejects the new one, so the first
                            // point added in a spot is the one kept.
                            if (dx * dx + dy * dy <= spacing * spacing) return;
                        }
                    }
                long key = Key(cellX, cellY);
                List<Pt2> list;
                if (!_buckets.TryGetValue(key, out list)) { list = new List<Pt2>(4); _buckets[key] = list; }
                list.Add(point);
                _points.Add(point);
            }

            /// <summary>
            /// The cell X goes into the high 32 bits and the cell Y, taken as unsigned, into the
            /// low 32 bits, so a negative Y cannot disturb the X half and distinct pairs give
            /// distinct keys.
            /// </summary>
            private static long Key(int cx, int cy) { return ((long)cx << 32) ^ (uint)cy; }
        }
    }

    /// <summary>Результат расчёта одной ячейки.</summary>
    internal sealed class CellResult
    {
        public double FillVolume, CutVolume, FillArea, CutArea;
        /// <summary>
        /// NetVolume is positive when fill exceeds cut.
        /// </summary>
        public double NetVolume { get { return FillVolume - CutVolume; } }
        public readonly List<Pt2[]> ZeroSegments = new List<Pt2[]>();
        public readonly List<Polygon2> FillParts = new List<Polygon2>();
        public readonly List<Polygon2> CutParts = new List<Polygon2>();
    }
}
