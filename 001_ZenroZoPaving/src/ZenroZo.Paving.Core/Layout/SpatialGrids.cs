/*
 * Lays out paving tiles inside polygonal areas. Panel modes are passed to LayoutEngine. Otherwise
 * BuildLayout moves the areas into a rotated local frame, indexes their edges in an EdgeGrid and
 * runs one of three lattice generators: running bond, herringbone or a custom pattern. Every
 * candidate rectangle goes through PlaceTile, which keeps tiles that miss all boundary edges whole
 * if their center is inside, clips the rest with the calculator, and maps the pieces back to world
 * coordinates. AssignMaterials then colours the pieces. The piece count is capped by throwing
 * LayoutLimitException.
 */
using System.Collections.Generic;
using ZenroZo.Paving.Core.Layout;

namespace App.PaverLayout
{
    /// <summary>
    /// Uniform hash grid over polygon edges, used to decide quickly whether a rectangle touches any
    /// boundary.
    /// </summary>
    public sealed class EdgeGrid
    {
        private readonly double cellSize;
        /// <summary>
        /// Maps a packed cell key to the indices in edges of the segments whose bounding box covers
        /// that cell.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, global::System.Collections.Generic.List<int>> cellEdges = new System.Collections.Generic.Dictionary<long, global::System.Collections.Generic.List<int>>();
        private readonly global::System.Collections.Generic.List<(Vector2 Start, Vector2 End)> edges = new global::System.Collections.Generic.List<(Vector2 Start, Vector2 End)>();
        /// <summary>
        /// Registers each edge in every cell its bounding box spans. A diagonal edge therefore also
        /// lands in cells it does not cross; the exact test in Intersects removes those.
        /// </summary>
        public EdgeGrid(global::System.Collections.Generic.List<Vector2[]> polygons, double size)
        {
            // The 0.01 floor keeps the cell size positive, so the floor divisions below never
            // divide by zero.
            this.cellSize = global::System.Math.Max(size, 0.01);
            foreach(Vector2[] polygon in polygons)
            {
                for(int i = 0; i < polygon.Length; i++)
                {
                    Vector2 start = polygon[i];
                    // The modulo wraps the last vertex to the first, so every polygon is treated
                    // as closed.
                    Vector2 end = polygon[(i + 1) % polygon.Length];
                    int edgeIndex = this.edges.Count;
                    this.edges.Add((start, end));
                    int minColumn = (int)global::System.Math.Floor(global::System.Math.Min(start.X, end.X) / this.cellSize);
                    int maxColumn = (int)global::System.Math.Floor(global::System.Math.Max(start.X, end.X) / this.cellSize);
                    int minRow = (int)global::System.Math.Floor(global::System.Math.Min(start.Y, end.Y) / this.cellSize);
                    int maxRow = (int)global::System.Math.Floor(global::System.Math.Max(start.Y, end.Y) / this.cellSize);
                    for(int column = minColumn; column <= maxColumn; column++)
                    {
                        for(int row = minRow; row <= maxRow; row++)
                        {
                            // Packs the column into the high 32 bits and the row, reinterpreted as
                            // uint, into the low 32 bits, which keeps negative rows distinct.
                            // Example: column 1, row -1 gives 0x1_0000_0000 ^ 0xFFFFFFFF =
                            // 0x1_FFFF_FFFF.
                            long key = ((long)column << 32) ^ (uint)row;
                            global::System.Collections.Generic.List<int> bucket;
                            if(!this.cellEdges.TryGetValue(key, out bucket!))
                            {
                                this.cellEdges[key] = bucket = [];
                            }
                            bucket.Add(edgeIndex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true as soon as one indexed edge meets the rectangle. A false result means no
        /// boundary crosses it, so the rectangle lies wholly inside or wholly outside each area.
        /// </summary>
        public bool Intersects(double minX, double minY, double maxX, double maxY)
        {
            int firstColumn = (int)global::System.Math.Floor(minX / this.cellSize);
            int lastColumn = (int)global::System.Math.Floor(maxX / this.cellSize);
            int firstRow = (int)global::System.Math.Floor(minY / this.cellSize);
            int lastRow = (int)global::System.Math.Floor(maxY / this.cellSize);
            // An edge that spans several cells sits in several buckets; the set ensures its exact
            // test runs only once.
            global::System.Collections.Generic.HashSet<int> visited = [];
            for(int column = firstColumn; column <= lastColumn; column++)
            {
                for(int row = firstRow; row <= lastRow; row++)
                {
                    long key = ((long)column << 32) ^ (uint)row;
                    global::System.Collections.Generic.List<int> bucket;
                    if(this.cellEdges.TryGetValue(key, out bucket!))
                    {
                        foreach(int edgeIndex in bucket)
                        {
                            if(visited.Add(edgeIndex))
                            {
                                (Vector2 start, Vector2 end) = this.edges[edgeIndex];
                                if(Geometry2.SegmentIntersectsRect(start, end, minX, minY, maxX, maxY))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
    public static class LayoutGenerator
    {
        /// <summary>
        /// Hard cap: exceeding it, whether estimated or counted, throws LayoutLimitException and
        /// stops generation.
        /// </summary>
        public const long MaxSegmentCount = 500000;
        /// <summary>
        /// Soft cap: exceeding it only adds a warning to the result.
        /// </summary>
        public const int MaxItemCount = 100000;
        /// <summary>
        /// Number of padded tile heights that make up one padded tile length, rounded, with a
        /// minimum of 1. Example: a padded size of 0.21 x 0.11 gives 1.909, which rounds to 2. The
        /// 1E-09 floor guards against division by zero.
        /// </summary>
        public static int CountRows(LayoutInput input)
        {
            return global::System.Math.Max(1, (int)global::System.Math.Round(input.PaddedWidth() / global::System.Math.Max(input.PaddedHeight(), 1E-09)));
        }
        /// <summary>
        /// Rough count from the first area's world bounding box divided by the padded tile area,
        /// plus one. Example: a 10 x 5 box with a padded size of 0.21 x 0.11 gives 50 / 0.0231 =
        /// 2164.5, truncated to 2164, giving 2165. Rotation and the other areas are ignored.
        /// </summary>
        public static long EstimateTileCount(LayoutInput input)
        {
            if(input.Mode != PanelMode.None)
            {
                return LayoutEngine.EstimatePieceCount(input);
            }
            if(input.Areas.Count == 0 || input.PaddedWidth() < 1E-09 || input.PaddedHeight() < 1E-09)
            {
                return 0;
            }
            GetBounds(input.Areas[0], out double minX, out double minY, out double maxX, out double maxY);
            return (long)((maxX - minX) * (maxY - minY) / (input.PaddedWidth() * input.PaddedHeight())) + 1;
        }
        /// <summary>
        /// Validates the input, checks the estimate against MaxSegmentCount before any tile is
        /// built, generates the pieces for the chosen scheme, then assigns materials and warns when
        /// there are more than MaxItemCount pieces.
        /// </summary>
        public static LayoutResult BuildLayout(LayoutInput input, ILayoutCalculator calculator)
        {
            if(input.Mode != PanelMode.None)
            {
                LayoutResult engineResult = LayoutEngine.GeneratePaving(input, calculator);
                AssignMaterials(input, engineResult);
                if(engineResult.Pieces.Count > MaxItemCount)
                {
                    engineResult.Warnings.Add(Strings.StringTable.Text277() + engineResult.Pieces.Count + Strings.StringTable.Text170() + MaxItemCount + Strings.StringTable.Text278() + (input.IsDetailed ? Strings.StringTable.Text280() : Strings.StringTable.Text279()));
                }
                return engineResult;
            }
            // On the non-panel path, TotalArea is set to the area of a single tile.
            LayoutResult result = new()
            {
                TotalArea = input.TileWidth * input.TileHeight
            };
            // With no areas, or a first area with fewer than three vertices, the result comes back
            // empty and without a warning.
            if(input.Areas.Count == 0 || input.Areas[0].Length < 3)
            {
                return result;
            }
            if(input.TileWidth < 1E-09 || input.TileHeight < 1E-09)
            {
                result.Warnings.Add(Strings.StringTable.Text281());
                return result;
            }
            if(EstimateTileCount(input) > MaxSegmentCount)
            {
                throw new LayoutLimitException(EstimateTileCount(input));
            }
            // Herringbone45 is the 90-degree lattice turned by an extra 45 degrees on top of the
            // user rotation.
            double angle = input.Rotation + (input.Scheme == LayoutScheme.Herringbone45 ? global::System.Math.PI / 4 : 0d);
            // The generators work in a frame where the tile axes line up with X and Y; PlaceTile
            // maps the pieces back with the same origin and angle.
            List<Vector2[]> localAreas = [];
            foreach(Vector2[] area in input.Areas)
            {
                Vector2[] local = new Vector2[area.Length];
                for(int i = 0; i < area.Length; i++)
                {
                    local[i] = Geometry2.ToLocal(area[i], input.Origin, angle);
                }
                localAreas.Add(local);
            }
            // Only the first area's local bounds set how far the lattice extends.
            GetBounds(localAreas[0], out double minX, out double minY, out double maxX, out double maxY);
            // The grid cell size is the larger padded dimension, so a tile rectangle covers only a
            // few cells. CellBounds stores each area's box as minX, minY, maxX, maxY.
            LayoutContext context = new()
            {
                Grid = new EdgeGrid(localAreas, global::System.Math.Max(input.PaddedWidth(), input.PaddedHeight())),
                Region = new PolygonContainment(localAreas),
                CellBounds = new double[localAreas.Count][]
            };
            for(int i = 0; i < localAreas.Count; i++)
            {
                GetBounds(localAreas[i], out double areaMinX, out double areaMinY, out double areaMaxX, out double areaMaxY);
                context.CellBounds[i] = new double[] { areaMinX, areaMinY, areaMaxX, areaMaxY };
            }
            if(input.Scheme == LayoutScheme.Herringbone90 || input.Scheme == LayoutScheme.Herringbone45)
            {
                // A tile length must fit within two padded widths for the interlock to work.
                // Example: with a padded height of 0.105, a 0.2 tile passes and a 0.22 tile is
                // rejected.
                if(input.TileWidth > 2 * input.PaddedHeight() + 1E-09)
                {
                    result.Warnings.Add(Strings.StringTable.Text282());
                    return result;
                }
                // Overhang is the gap left when a tile length is shorter than two padded widths.
                // Above three joint widths it is reported, multiplied by 1000. Example: widths
                // 0.105, length 0.18 and joint 0.005 give 0.03 > 0.015, reported as 30.
                double overhang = (2 * input.PaddedHeight()) - input.TileWidth;
                if(overhang > (3 * input.JointWidth) + 1E-09)
                {
                    result.Warnings.Add(Strings.StringTable.Text283() + (overhang * 1000).ToString(Strings.StringTable.Text239()) + Strings.StringTable.Text284());
                }
                LayoutHerringbone(input, angle, localAreas, context, calculator, minX, minY, maxX, maxY, result);
            }
            else if(input.Scheme == LayoutScheme.Custom)
            {
                // A custom pattern needs at least one cell and a block of at least 1 x 1 units.
                if(input.Pattern == null || input.Pattern.Cells.Count == 0 || input.Pattern.Width < 1 || input.Pattern.Height < 1)
                {
                    result.Warnings.Add(Strings.StringTable.Text285());
                    return result;
                }
                // Custom cells are positioned in units of padded height, so the tile length must
                // fit within the rounded number of unit slots.
                int slots = CountRows(input);
                if(input.TileWidth > slots * input.PaddedHeight() + 1E-09)
                {
                    result.Warnings.Add(Strings.StringTable.Text286() + slots + Strings.StringTable.Text287());
                    return result;
                }
                LayoutCustom(input, angle, localAreas, context, calculator, minX, minY, maxX, maxY, result);
            }
            else
            {
                LayoutRunning(input, angle, localAreas, context, calculator, minX, minY, maxX, maxY, result);
            }
            AssignMaterials(input, result);
            if(result.Pieces.Count > MaxItemCount)
            {
                result.Warnings.Add(input.IsDetailed ? Strings.StringTable.Text277() + result.Pieces.Count + Strings.StringTable.Text170() + MaxItemCount + Strings.StringTable.Text289() : Strings.StringTable.Text277() + result.Pieces.Count + Strings.StringTable.Text170() + MaxItemCount + Strings.StringTable.Text288());
            }
            return result;
        }
        /// <summary>
        /// Running or stack bond. Row r sits at r * stepY, and its tiles are shifted right by (r
        /// mod period) / period of a step.
        /// </summary>
        private static void LayoutRunning(LayoutInput input, double angle, List<Vector2[]> areas, LayoutContext context, ILayoutCalculator calculator, double minX, double minY, double maxX, double maxY, LayoutResult result)
        {
            double stepX = input.PaddedWidth();
            double stepY = input.PaddedHeight();
            // RunningHalf shifts every second row by half a step and RunningThird shifts by a
            // third over three rows; any other scheme stacks the rows with no shift.
            int period = input.Scheme == LayoutScheme.RunningHalf ? 2 : (input.Scheme == LayoutScheme.RunningThird ? 3 : 1);
            // One spare row on each side covers tiles that hang over the bounds.
            int firstRow = (int)global::System.Math.Floor(minY / stepY) - 1;
            int lastRow = (int)global::System.Math.Ceiling(maxY / stepY) + 1;
            for(int row = firstRow; row <= lastRow; row++)
            {
                // The double modulo keeps the remainder non-negative for negative rows. Example:
                // period 2, row -3 gives -3 % 2 = -1, then (-1 + 2) % 2 = 1, so the shift is stepX
                // / 2.
                double shift = ((row % period) + period) % period * stepX / period;
                // The column range is solved after removing the row's shift, with one spare column
                // on each side.
                int firstColumn = (int)global::System.Math.Floor((minX - shift) / stepX) - 1;
                int lastColumn = (int)global::System.Math.Ceiling((maxX - shift) / stepX) + 1;
                for(int column = firstColumn; column <= lastColumn; column++)
                {
                    double x = (column * stepX) + shift;
                    double y = row * stepY;
                    // The rectangle uses the unpadded tile size, so the joint stays as a gap on
                    // the right and top of each tile.
                    PlaceTile(input, angle, areas, context, calculator, result, x, y, x + input.TileWidth, y + input.TileHeight, row + Strings.StringTable.Text290() + column, row, column);
                }
            }
        }
        /// <summary>
        /// Herringbone on a grid of one padded width per step. Each lattice point places a lying
        /// tile and, two steps right and one step down, a standing tile with the sides swapped, so
        /// both share the same row and column.
        /// </summary>
        private static void LayoutHerringbone(LayoutInput input, double angle, List<Vector2[]> areas, LayoutContext context, ILayoutCalculator calculator, double minX, double minY, double maxX, double maxY, LayoutResult result)
        {
            double step = input.PaddedHeight();
            // Two spare rows on each side, because the standing tile starts one step below its row
            // and reaches up about two steps.
            int firstRow = (int)global::System.Math.Floor(minY / step) - 2;
            int lastRow = (int)global::System.Math.Ceiling(maxY / step) + 2;
            for(int row = firstRow; row <= lastRow; row++)
            {
                // Solves x = (row + 4 * column) * step for column at both bound edges, with a
                // margin of 2.
                int firstColumn = (int)global::System.Math.Floor(((minX / step) - row) / 4) - 2;
                int lastColumn = (int)global::System.Math.Ceiling(((maxX / step) - row) / 4) + 2;
                for(int column = firstColumn; column <= lastColumn; column++)
                {
                    // Each row moves the lattice one step to the right, and columns repeat every
                    // four steps, which gives the staircase. Example: step 0.105, row 1, column 0
                    // puts the lying tile at (0.105, 0.105) and the standing one at (0.315, 0).
                    double x = (row + (4 * column)) * step;
                    double y = row * step;
                    PlaceTile(input, angle, areas, context, calculator, result, x, y, x + input.TileWidth, y + input.TileHeight, Strings.StringTable.Text291() + row + Strings.StringTable.Text290() + column, row, column);
                    double turnedX = x + (2 * step);
                    double turnedY = y - step;
                    PlaceTile(input, angle, areas, context, calculator, result, turnedX, turnedY, turnedX + input.TileHeight, turnedY + input.TileWidth, Strings.StringTable.Text292() + row + Strings.StringTable.Text290() + column, row, column);
                }
            }
        }
        /// <summary>
        /// Repeats the pattern block across the bounds. Cell offsets and block size are counted in
        /// units of padded height.
        /// </summary>
        private static void LayoutCustom(LayoutInput input, double angle, List<Vector2[]> areas, LayoutContext context, ILayoutCalculator calculator, double minX, double minY, double maxX, double maxY, LayoutResult result)
        {
            TilePattern pattern = input.Pattern;
            double unit = input.PaddedHeight();
            double blockWidth = pattern.Width * unit;
            double blockHeight = pattern.Height * unit;
            int firstRow = (int)global::System.Math.Floor(minY / blockHeight) - 1;
            int lastRow = (int)global::System.Math.Ceiling(maxY / blockHeight) + 1;
            int firstColumn = (int)global::System.Math.Floor(minX / blockWidth) - 1;
            int lastColumn = (int)global::System.Math.Ceiling(maxX / blockWidth) + 1;
            for(int row = firstRow; row <= lastRow; row++)
            {
                for(int column = firstColumn; column <= lastColumn; column++)
                {
                    double blockX = column * blockWidth;
                    double blockY = row * blockHeight;
                    for(int i = 0; i < pattern.Cells.Count; i++)
                    {
                        PatternCell cell = pattern.Cells[i];
                        double x0 = blockX + (cell.OffsetX * unit);
                        double y0 = blockY + (cell.OffsetY * unit);
                        // A rotated cell swaps the tile's length and width.
                        double x1 = x0 + (cell.Rotated ? input.TileHeight : input.TileWidth);
                        double y1 = y0 + (cell.Rotated ? input.TileWidth : input.TileHeight);
                        // Row and column are given on a global unit grid so that material
                        // sequences continue across blocks. Example: a 4 x 4 pattern, block row 1
                        // and cell OffsetY 2 give row 6.
                        PlaceTile(input, angle, areas, context, calculator, result, x0, y0, x1, y1, Strings.StringTable.Text293() + row + Strings.StringTable.Text290() + column + Strings.StringTable.Text290() + i, ((row * pattern.Height) + cell.OffsetY), ((column * pattern.Width) + cell.OffsetX));
                    }
                }
            }
        }
        /// <summary>
        /// Turns one local rectangle into zero or more pieces. Rectangles touching no boundary edge
        /// are kept or dropped as a whole; the rest are clipped against the candidate areas by the
        /// calculator.
        /// </summary>
        private static void PlaceTile(LayoutInput input, double angle, List<Vector2[]> areas, LayoutContext context, ILayoutCalculator calculator, LayoutResult result, double x0, double y0, double x1, double y1, string id, int row, int column)
        {
            Vector2[] cell = [new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1)];
            // Fast path: with no edge crossing the cell, the center alone decides whether the
            // whole tile is inside.
            if(!context.Grid.Intersects(x0, y0, x1, y1))
            {
                Vector2 center = new((x0 + x1) / 2, (y0 + y1) / 2);
                if(!context.Region.IsInside(center))
                {
                    return;
                }
                Vector2[] corners = new Vector2[4];
                for(int i = 0; i < 4; i++)
                {
                    corners[i] = Geometry2.FromLocal(cell[i], input.Origin, angle);
                }
                // An unclipped tile keeps the full tile area; its polygon has the four corners in
                // world coordinates.
                result.Pieces.Add(new TilePiece
                {
                    Id = id,
                    Polygon = corners,
                    IsClipped = false,
                    Row = row,
                    Column = column,
                    Area = input.TileWidth * input.TileHeight
                });
                // The check runs after the add, so generation stops once the count goes past the
                // limit.
                if(result.Pieces.Count > MaxSegmentCount)
                {
                    throw new LayoutLimitException(result.Pieces.Count);
                }
                return;
            }
            // Starts with all areas. If any area's box misses the cell, the list is rebuilt with
            // only the areas whose boxes overlap it; otherwise the original list is passed through
            // without a new allocation.
            List<Vector2[]> candidates = areas;
            for(int i = 0; i < areas.Count; i++)
            {
                double[] bounds = context.CellBounds[i];
                if(bounds[2] < x0 || bounds[0] > x1 || bounds[3] < y0 || bounds[1] > y1)
                {
                    candidates = [];
                    for(int j = 0; j < areas.Count; j++)
                    {
                        double[] other = context.CellBounds[j];
                        if(other[2] >= x0 && other[0] <= x1 && other[3] >= y0 && other[1] <= y1)
                        {
                            candidates.Add(areas[j]);
                        }
                    }
                    break;
                }
            }
            // One cell can give several fragments. All of them share the cell's id, row and
            // column, so overrides and sequences treat them as one tile.
            foreach(List<Vector2> fragment in calculator.CalculateLayout(cell, candidates))
            {
                // Fragments with fewer than three points or with an area below 1E-06 are dropped
                // as degenerate.
                if(fragment.Count < 3)
                {
                    continue;
                }
                double area = Geometry2.Area(fragment);
                if(area < 1E-06)
                {
                    continue;
                }
                double fullArea = input.TileWidth * input.TileHeight;
                // A fragment is a sliver when it is under a third of a full tile or has an
                // interior angle sharper than 45 degrees. Example: for a 0.2 x 0.1 tile (area
                // 0.02), a 0.006 fragment is below 0.00667 and so is a sliver.
                bool isSliver = area < (fullArea / 3) - 1E-09 || Geometry2.MinInteriorAngle(fragment.ToArray()) < 44.999999999;
                Vector2[] polygon = new Vector2[fragment.Count];
                for(int i = 0; i < fragment.Count; i++)
                {
                    polygon[i] = Geometry2.FromLocal(fragment[i], input.Origin, angle);
                }
                // A piece is marked clipped only when it is smaller than the full tile by more
                // than 1E-06.
                result.Pieces.Add(new TilePiece
                {
                    Id = id,
                    Polygon = polygon,
                    IsClipped = area < fullArea - 1E-06,
                    Row = row,
                    Column = column,
                    Area = area,
                    IsSliver = isSliver
                });
                if(result.Pieces.Count > MaxSegmentCount)
                {
                    throw new LayoutLimitException(result.Pieces.Count);
                }
            }
        }
        /// <summary>
        /// Picks a material name for each piece in this order: an override keyed by the piece id,
        /// then a row-selected sequence indexed by column, then the fallback list indexed by row. A
        /// name that is missing or unknown resolves to the fallback material.
        /// </summary>
        private static void AssignMaterials(LayoutInput input, LayoutResult result)
        {
            // Name matching ignores case; when two materials share a name, the later one wins.
            Dictionary<string, Material> byName = new(global::System.StringComparer.OrdinalIgnoreCase);
            foreach(Material material in input.Materials)
            {
                byName[material.Name] = material;
            }
            // The first listed material is the default; a built-in one is used only when the list
            // is empty.
            Material fallback = input.Materials.Count > 0 ? input.Materials[0] : new Material
            {
                Name = Strings.StringTable.Text107(),
                Color = -6250336
            };
            List<string[]> sequences = input.MaterialSequences;
            // Once sequences exist, FallbackMaterials is not consulted, even if the chosen
            // sequence is null or empty.
            bool hasSequences = sequences != null && sequences.Count > 0;
            foreach(TilePiece piece in result.Pieces)
            {
                string name = null;
                if(!input.MaterialOverrides.TryGetValue(piece.Id, out name!))
                {
                    if(hasSequences)
                    {
                        // The modulo is normalised so that negative rows still select a valid
                        // sequence. Example: with 3 sequences, row -4 gives -4 % 3 = -1, which
                        // becomes 2.
                        string[] sequence = sequences[((piece.Row % sequences.Count) + sequences.Count) % sequences.Count];
                        if(sequence != null && sequence.Length > 0)
                        {
                            name = sequence[((piece.Column % sequence.Length) + sequence.Length) % sequence.Length];
                        }
                    }
                    else if(input.FallbackMaterials.Count > 0)
                    {
                        name = input.FallbackMaterials[((piece.Row % input.FallbackMaterials.Count) + input.FallbackMaterials.Count) % input.FallbackMaterials.Count];
                    }
                }
                // A null name or a name not in Materials falls back to the default rather than
                // leaving the piece without a colour.
                if(name == null || !byName.TryGetValue(name, out Material? chosen))
                {
                    chosen = fallback;
                }
                piece.MaterialName = chosen.Name;
                piece.ColorArgb = chosen.Color;
            }
        }
        /// <summary>
        /// Hit test in world coordinates, matching the stored polygons. It scans linearly with a
        /// bounding-box filter first and returns the first match in piece order, or null.
        /// </summary>
        public static TilePiece FindPieceAt(LayoutInput input, LayoutResult result, Vector2 point)
        {
            foreach(TilePiece piece in result.Pieces)
            {
                GetBounds(piece.Polygon, out double minX, out double minY, out double maxX, out double maxY);
                if(point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY)
                {
                    if(Geometry2.ContainsPoint(point, [piece.Polygon]))
                    {
                        return piece;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// For an empty array, min stays at double.MaxValue and max at double.MinValue, so the
        /// bounds come out inverted.
        /// </summary>
        private static void GetBounds(Vector2[] points, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            foreach(Vector2 point in points)
            {
                if(point.X < minX)
                {
                    minX = point.X;
                }
                if(point.X > maxX)
                {
                    maxX = point.X;
                }
                if(point.Y < minY)
                {
                    minY = point.Y;
                }
                if(point.Y > maxY)
                {
                    maxY = point.Y;
                }
            }
        }
        /// <summary>
        /// Per-build state shared by all PlaceTile calls: the edge grid, the containment test, and
        /// one bounding box per local area in the same order as the areas.
        /// </summary>
        private sealed class LayoutContext
        {
            public EdgeGrid Grid;
            public PolygonContainment Region;
            public double[][] CellBounds;
        }
    }
}
