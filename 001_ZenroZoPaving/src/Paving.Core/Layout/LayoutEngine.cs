/*
 * Builds paving tile layouts for a region. Boundary loops are moved into a local frame rotated by
 * the laying angle about the base point. A grid of candidate tile rectangles is walked for the
 * chosen scheme: offset rows, herringbone or a repeating custom cell. Each rectangle is kept whole
 * if it lies inside, or clipped to the loops if it crosses an edge, then converted back to world
 * coordinates. Generate checks the input, runs one generator, then colours the tiles. TileContext
 * shares an edge grid, a point-in-polygon test and per-loop bounds across all EmitTile calls.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Paving.Core.Clip;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Paving.Core.Layout;

/// <summary>
/// Тайлинг: строки с перевязкой, ёлочка, своя схема; клип по границам, раскраска по схеме цветов.
/// </summary>
public static class LayoutEngine
{
    /// <summary>
    /// Cap checked both on the up-front estimate and after each added tile; going over throws
    /// PavingTooManyTilesException.
    /// </summary>
    public const long MaxTiles = 500000;
    /// <summary>
    /// Above this count only a warning is added; all tiles are still produced.
    /// </summary>
    public const int RenderDetailLimit = 100000;

    /// <summary>
    /// Number of RasterW steps in RasterL, at least 1. For example, RasterL 0.21 and RasterW 0.105
    /// give 2. The Max guards against division by zero.
    /// </summary>
    public static int TileCells(LayoutInput input) =>
        Math.Max(1, (int)Math.Round(input.RasterL / Math.Max(input.RasterW, 1e-9)));

    public static long EstimateCount(LayoutInput input)
    {
        if (input.Loops.Count == 0 || input.RasterL < 1e-9 || input.RasterW < 1e-9) return 0;
        GetBBox(input.Loops[0], out double a, out double b, out double c, out double d);
        // Area of the first loop's bounding box divided by one raster cell, plus one. A 10×5 box
        // with a 0.2×0.1 raster gives 50 / 0.02 + 1 = 2501.
        return (long)((c - a) * (d - b) / (input.RasterL * input.RasterW)) + 1;
    }

    public static LayoutResult Generate(LayoutInput input, IPolygonClipper clipper)
    {
        var result = new LayoutResult { TileAreaM2 = input.TileLenM * input.TileWidM };
        // A first loop with fewer than three points yields an empty result with no warning.
        if (input.Loops.Count == 0 || input.Loops[0].Length < 3) return result;
        if (input.TileLenM < 1e-9 || input.TileWidM < 1e-9)
        {
            result.Warnings.Add("Нулевые размеры изделия.");
            return result;
        }
        if (EstimateCount(input) > MaxTiles)
            throw new PavingTooManyTilesException(EstimateCount(input));

        // Herringbone45 is generated on the same axis-aligned grid as Herringbone90; the extra 45°
        // tilts the whole frame.
        double angle = input.AngleRad + (input.Scheme == LayoutScheme.Herringbone45 ? System.Math.PI / 4 : 0);
        var local = new List<Pt2[]>();
        foreach (Pt2[] loop in input.Loops)
        {
            var converted = new Pt2[loop.Length];
            for (int i = 0; i < loop.Length; i++)
                converted[i] = Geo.ToLocal(loop[i], input.BasePoint, angle);
            local.Add(converted);
        }
        // The first loop's bounds limit the candidate grid, so it is treated as the outer
        // boundary.
        GetBBox(local[0], out double minX, out double minY, out double maxX, out double maxY);

        var ctx = new TileContext
        {
            Grid = new EdgeGrid(local, Math.Max(input.RasterL, input.RasterW)),
            Pip = new ScanlinePip(local),
            LoopBounds = new double[local.Count][]
        };
        for (int i = 0; i < local.Count; i++)
        {
            GetBBox(local[i], out double ax, out double ay, out double bx, out double by);
            ctx.LoopBounds[i] = new[] { ax, ay, bx, by };
        }

        if (input.Scheme is LayoutScheme.Herringbone90 or LayoutScheme.Herringbone45)
        {
            // Each herringbone tile sits in a slot 2×RasterW long; a longer tile would overlap its
            // neighbour. With RasterW 0.105 and TileLenM 0.15 the gap is 0.06, and with JointM
            // 0.005 that exceeds 0.015, giving a "60 mm" warning.
            if (input.TileLenM > 2 * input.RasterW + 1e-9)
            {
                result.Warnings.Add(
                    "Ёлочка невозможна: длина плитки больше слота 2×(ширина+шов). Выберите другую схему или изделие ~2:1.");
                return result;
            }
            double gap = 2 * input.RasterW - input.TileLenM;
            if (gap > 3 * input.JointM + 1e-9)
                result.Warnings.Add(
                    $"Ёлочка: зазор в слоте {gap * 1000:F0} мм заметно больше шва - рисунок будет разреженным.");
            GenerateHerringbone(input, angle, local, ctx, clipper, minX, minY, maxX, maxY, result);
        }
        else if (input.Scheme == LayoutScheme.Custom)
        {
            if (input.Custom == null || input.Custom.Tiles.Count == 0
                || input.Custom.CellW < 1 || input.Custom.CellH < 1)
            {
                result.Warnings.Add("Своя схема не задана - откройте конструктор схем.");
                return result;
            }
            int cells = TileCells(input);
            // The tile must fit in the cell count along its length. RasterL 0.3 and RasterW 0.1
            // give 3 cells, so lengths up to 0.3 pass.
            if (input.TileLenM > cells * input.RasterW + 1e-9)
            {
                result.Warnings.Add(
                    $"Своя схема: изделие длиннее {cells} ячеек сетки (ячейка = ширина+шов). Подберите изделие с кратной пропорцией.");
                return result;
            }
            GenerateCustom(input, angle, local, ctx, clipper, minX, minY, maxX, maxY, result);
        }
        else
        {
            GenerateRows(input, angle, local, ctx, clipper, minX, minY, maxX, maxY, result);
        }

        // Colours are assigned only when a generator ran; the early warning returns skip this
        // step.
        AssignColors(input, result);

        // Детальная отрисовка тяжёлая: плиток больше порога - рисуем упрощённо, расход честно в ведомости.
        if (result.Tiles.Count > RenderDetailLimit)
            result.Warnings.Add(input.ForceDetail
                ? $"Плиток {result.Tiles.Count} (больше {RenderDetailLimit}) при включённой детальной отрисовке - возможны длительные задержки."
                : $"Плиток {result.Tiles.Count} (больше {RenderDetailLimit}) - на плане упрощённое отображение (заливка контура). Ведомость считается полностью; детальную отрисовку можно включить в параметрах.");
        return result;
    }

    /// <summary>Строки с перевязкой 1/2, 1/3 или без смещения.</summary>
    private static void GenerateRows(LayoutInput input, double angle, List<Pt2[]> local, TileContext ctx,
        IPolygonClipper clipper, double minX, double minY, double maxX, double maxY, LayoutResult result)
    {
        // Rows are RasterW tall and columns RasterL long, while each rectangle uses the tile's own
        // size, so the difference forms the joint. The double modulo keeps negative rows valid:
        // RunningThird with row -1 gives index 2, an offset of 2/3 of the length. One spare row or
        // column at each side covers the bounds edges.
        double len = input.RasterL;
        double thk = input.RasterW;
        int divisor = input.Scheme == LayoutScheme.RunningHalf ? 2 : input.Scheme == LayoutScheme.RunningThird ? 3 : 1;
        int row0 = (int)Math.Floor(minY / thk) - 1;
        int row1 = (int)Math.Ceiling(maxY / thk) + 1;
        for (int row = row0; row <= row1; row++)
        {
            double offset = len * (((row % divisor) + divisor) % divisor) / divisor;
            int col0 = (int)Math.Floor((minX - offset) / len) - 1;
            int col1 = (int)Math.Ceiling((maxX - offset) / len) + 1;
            for (int col = col0; col <= col1; col++)
            {
                double x0 = col * len + offset;
                double y0 = row * thk;
                EmitTile(input, angle, local, ctx, clipper, result,
                    x0, y0, x0 + input.TileLenM, y0 + input.TileWidM, $"{row}:{col}", row, col);
            }
        }
    }

    /// <summary>
    /// Each (row, col) emits a horizontal tile at ((row+4·col)·thk, row·thk) and a vertical tile
    /// 2·thk to the right and thk lower. Each next row shifts one thk right, which forms the
    /// diagonal steps, and columns repeat every 4·thk. The column range solves hx for the bounds
    /// with a margin of 2. For example, with thk 0.1, row 1 and col 0, the horizontal tile is at
    /// (0.1, 0.1) and the vertical one at (0.3, 0.0).
    /// </summary>
    private static void GenerateHerringbone(LayoutInput input, double angle, List<Pt2[]> local, TileContext ctx,
        IPolygonClipper clipper, double minX, double minY, double maxX, double maxY, LayoutResult result)
    {
        double thk = input.RasterW;
        int row0 = (int)Math.Floor(minY / thk) - 2;
        int row1 = (int)Math.Ceiling(maxY / thk) + 2;
        for (int row = row0; row <= row1; row++)
        {
            int col0 = (int)Math.Floor((minX / thk - row) / 4) - 2;
            int col1 = (int)Math.Ceiling((maxX / thk - row) / 4) + 2;
            for (int col = col0; col <= col1; col++)
            {
                double hx = (row + 4.0 * col) * thk;
                double hy = row * thk;
                EmitTile(input, angle, local, ctx, clipper, result,
                    hx, hy, hx + input.TileLenM, hy + input.TileWidM, $"H:{row}:{col}", row, col);
                double vx = hx + 2 * thk;
                double vy = hy - thk;
                EmitTile(input, angle, local, ctx, clipper, result,
                    vx, vy, vx + input.TileWidM, vy + input.TileLenM, $"V:{row}:{col}", row, col);
            }
        }
    }

    /// <summary>
    /// The cell measures CellW×CellH raster units, and each tile is offset by X, Y units inside it.
    /// Row and Col are passed in global raster units so colour patterns run across cell borders.
    /// With CellW 4, tile X 2 and col 3, x0 is 14·thk and Col is 14.
    /// </summary>
    private static void GenerateCustom(LayoutInput input, double angle, List<Pt2[]> local, TileContext ctx,
        IPolygonClipper clipper, double minX, double minY, double maxX, double maxY, LayoutResult result)
    {
        CustomScheme def = input.Custom!;
        double thk = input.RasterW;
        double cw = def.CellW * thk;
        double ch = def.CellH * thk;
        int row0 = (int)Math.Floor(minY / ch) - 1;
        int row1 = (int)Math.Ceiling(maxY / ch) + 1;
        int col0 = (int)Math.Floor(minX / cw) - 1;
        int col1 = (int)Math.Ceiling(maxX / cw) + 1;
        for (int row = row0; row <= row1; row++)
            for (int col = col0; col <= col1; col++)
                for (int t = 0; t < def.Tiles.Count; t++)
                {
                    CustomTile tile = def.Tiles[t];
                    double x0 = col * cw + tile.X * thk;
                    double y0 = row * ch + tile.Y * thk;
                    double x1 = x0 + (tile.Vertical ? input.TileWidM : input.TileLenM);
                    double y1 = y0 + (tile.Vertical ? input.TileLenM : input.TileWidM);
                    EmitTile(input, angle, local, ctx, clipper, result,
                        x0, y0, x1, y1, $"C:{row}:{col}:{t}", row * def.CellH + tile.Y, col * def.CellW + tile.X);
                }
    }

    private static void EmitTile(LayoutInput input, double angle, List<Pt2[]> local, TileContext ctx,
        IPolygonClipper clipper, LayoutResult result,
        double x0, double y0, double x1, double y1, string key, int row, int col)
    {
        var square = new[] { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };

        // Fast path: when the edge grid reports no boundary edge in the rectangle, the centre
        // alone decides whether the whole tile is inside or outside.
        if (!ctx.Grid.RectTouchesEdge(x0, y0, x1, y1))
        {
            var c = new Pt2((x0 + x1) / 2, (y0 + y1) / 2);
            if (!ctx.Pip.Inside(c)) return;
            var worldFull = new Pt2[4];
            for (int i = 0; i < 4; i++) worldFull[i] = Geo.ToWorld(square[i], input.BasePoint, angle);
            result.Tiles.Add(new Tile { Key = key, Poly = worldFull, IsCut = false, Row = row, Col = col, AreaM2 = input.TileLenM * input.TileWidM });
            if (result.Tiles.Count > MaxTiles) throw new PavingTooManyTilesException(result.Tiles.Count);
            return;
        }

        // клип только по контурам, пересекающим плитку
        List<Pt2[]> relevant = local;
        // If every loop's bounds overlap the rectangle, local is reused as is. The first loop that
        // misses triggers building a list of only the overlapping loops.
        for (int i = 0; i < local.Count; i++)
        {
            double[] b = ctx.LoopBounds[i];
            if (b[2] < x0 || b[0] > x1 || b[3] < y0 || b[1] > y1)
            {
                relevant = new List<Pt2[]>();
                for (int j = 0; j < local.Count; j++)
                {
                    double[] c2 = ctx.LoopBounds[j];
                    if (!(c2[2] < x0 || c2[0] > x1 || c2[3] < y0 || c2[1] > y1)) relevant.Add(local[j]);
                }
                break;
            }
        }

        foreach (List<Pt2> part in clipper.Intersect(square, relevant))
        {
            if (part.Count < 3) continue;
            double area = Geo.Area(part);
            // Slivers under 1e-6 m² are dropped.
            if (area < 1e-6) continue;
            double full = input.TileLenM * input.TileWidM;
            // A piece is flagged when it is under a third of a full tile or has a vertex angle
            // under 45°. For a 0.2×0.1 tile (0.02 m²), a 0.006 m² piece is below 0.00667 and is
            // flagged. Area is measured in the local frame, which rotation does not change.
            bool violation = area < full / 3 - 1e-9 || Geo.MinVertexAngleDeg(part.ToArray()) < 45.0 - 1e-9;
            var pieceWorld = new Pt2[part.Count];
            for (int i = 0; i < part.Count; i++) pieceWorld[i] = Geo.ToWorld(part[i], input.BasePoint, angle);
            result.Tiles.Add(new Tile
            {
                Key = key,
                Poly = pieceWorld,
                IsCut = area < full - 1e-6,
                Row = row,
                Col = col,
                AreaM2 = area,
                CutViolation = violation
            });
            if (result.Tiles.Count > MaxTiles) throw new PavingTooManyTilesException(result.Tiles.Count);
        }
    }

    /// <summary>
    /// Order of precedence: a per-key override first, then the pattern matrix indexed by Row and
    /// Col, then RowPattern by Row. Names match case-insensitively, and a later duplicate name
    /// replaces an earlier one. A null, empty or unknown name falls back to the first colour, or to
    /// grey when there are no colours. Clipped pieces share their rectangle's Key, so one override
    /// colours all of them.
    /// </summary>
    private static void AssignColors(LayoutInput input, LayoutResult result)
    {
        var byName = new Dictionary<string, TileColorDef>(System.StringComparer.OrdinalIgnoreCase);
        foreach (TileColorDef c in input.Colors) byName[c.Name] = c;
        TileColorDef fallback = input.Colors.Count > 0 ? input.Colors[0] : new TileColorDef { Name = "Серый", Argb = unchecked((int)0xFFA0A0A0) };
        IReadOnlyList<string[]>? matrix = input.PatternMatrix;
        bool matrixUsable = matrix != null && matrix.Count > 0;

        foreach (Tile tile in result.Tiles)
        {
            string? name = null;
            if (!input.Overrides.TryGetValue(tile.Key, out name))
            {
                if (matrixUsable)
                {
                    string[] mrow = matrix![((tile.Row % matrix.Count) + matrix.Count) % matrix.Count];
                    if (mrow != null && mrow.Length > 0)
                        name = mrow[((tile.Col % mrow.Length) + mrow.Length) % mrow.Length];
                }
                else if (input.RowPattern.Count > 0)
                    name = input.RowPattern[((tile.Row % input.RowPattern.Count) + input.RowPattern.Count) % input.RowPattern.Count];
            }
            if (name == null || !byName.TryGetValue(name, out TileColorDef? def))
                def = fallback;
            tile.ColorName = def.Name;
            tile.ColorArgb = def.Argb;
        }
    }

    /// <summary>Попадание курсора в плитку для подсветки при наведении.</summary>
    public static Tile? HitTest(LayoutInput input, LayoutResult result, Pt2 worldPoint)
    {
        // Scans tiles in order and returns the first whose bounding box and polygon both contain
        // the point.
        foreach (Tile tile in result.Tiles)
        {
            GetBBox(tile.Poly, out double minX, out double minY, out double maxX, out double maxY);
            if (worldPoint.X < minX || worldPoint.X > maxX || worldPoint.Y < minY || worldPoint.Y > maxY) continue;
            if (Geo.PointInLoops(worldPoint, new List<Pt2[]> { tile.Poly })) return tile;
        }
        return null;
    }

    private static void GetBBox(Pt2[] poly, out double minX, out double minY, out double maxX, out double maxY)
    {
        // An empty polygon leaves an inverted box, with min above max.
        minX = minY = double.MaxValue;
        maxX = maxY = double.MinValue;
        foreach (Pt2 p in poly)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
    }

    private sealed class TileContext
    {
        public EdgeGrid Grid = null!;
        public ScanlinePip Pip = null!;
        public double[][] LoopBounds = null!;
    }
}

/// <summary>
/// X and Y are in raster units inside the cell; Vertical swaps tile length and width.
/// </summary>
public sealed class CustomTile
{
    public int X;
    public int Y;
    public bool Vertical;
}

/// <summary>Своя схема: узор, повторяющийся по сетке ячеек «изделие + шов».</summary>
public sealed class CustomScheme
{
    public int CellW = 4;
    public int CellH = 4;
    public List<CustomTile> Tiles = new List<CustomTile>();

    /// <summary>
    /// Copies every tile, so edits to the copy leave the original scheme unchanged.
    /// </summary>
    public CustomScheme Clone()
    {
        var copy = new CustomScheme { CellW = CellW, CellH = CellH };
        foreach (CustomTile t in Tiles) copy.Tiles.Add(new CustomTile { X = t.X, Y = t.Y, Vertical = t.Vertical });
        return copy;
    }
}

public sealed class TileColorDef
{
    public string Name = null!;
    public int Argb;
}

/// <summary>
/// One entry per kept piece. Pieces of the same rectangle share Key, Row and Col, and Poly is in
/// world coordinates.
/// </summary>
public sealed class Tile
{
    public string Key = null!;
    public Pt2[] Poly = null!;
    public bool IsCut;
    public int Row;
    public int Col;
    public string? ColorName;
    public int ColorArgb;
    public double AreaM2;
    public bool CutViolation;
}

public sealed class LayoutResult
{
    public List<Tile> Tiles = new List<Tile>();
    public double TileAreaM2;
    public List<string> Warnings = new List<string>();
}

public sealed class PavingTooManyTilesException : System.Exception
{
    public PavingTooManyTilesException(long estimate)
        : base($"Оценка количества плиток: {estimate} - превышен предел движка ({LayoutEngine.MaxTiles}).") { }
}
