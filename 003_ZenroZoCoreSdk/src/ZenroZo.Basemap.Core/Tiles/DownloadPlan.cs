using ZenroZo.Geo;

namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>
/// Every fetch budget in one place: a download is bounded before the first
/// request, not while tiles stream in.
/// </summary>
internal sealed class DownloadPlan
{
    /// <summary>Conservative average of a PNG-or-JPEG tile, bytes.</summary>
    public const long AverageTileBytes = 25_000;

    /// <summary>Largest allowed side of the assembled mosaic, pixels.</summary>
    public const int MaxRasterSide = 16_384;

    public int Zoom;
    public MercatorKind Projection;

    /// <summary>Inclusive indices of the tiles that cover the area.</summary>
    public int MinTileX, MaxTileX, MinTileY, MaxTileY;

    public bool Blocked;
    public string? BlockReason;

    public int Columns => MaxTileX - MinTileX + 1;
    public int Rows => MaxTileY - MinTileY + 1;
    /// <summary>
    /// Casting to long before multiplying keeps a very large column-by-row product from overflowing
    /// int.
    /// </summary>
    public long TileCount => (long)Columns * Rows;

    /// <summary>
    /// Tiles are taken as 256 px squares. For example, 64 columns give 16,384 px, which is exactly
    /// MaxRasterSide, while 65 columns give 16,640 px and are blocked.
    /// </summary>
    public int MosaicWidth => Columns * 256;
    public int MosaicHeight => Rows * 256;

    /// <summary>Pessimistic total size of the downloaded bytes, bytes.</summary>
    public long EstimatedBytes => TileCount * AverageTileBytes;

    public static DownloadPlan Create(GeoBox box, int zoom, TileSource source)
    {
        var plan = new DownloadPlan
        {
            Zoom = zoom,
            Projection = source.Projection,
            MinTileX = (int)Math.Floor(TileMath.LonToTileX(box.MinLon, zoom)),
            MaxTileX = (int)Math.Floor(TileMath.LonToTileX(box.MaxLon, zoom)),
            // Tile Y grows southward: the northern edge gives the smallest
            // index, the southern edge the largest.
            MinTileY = (int)Math.Floor(TileMath.LatToTileY(box.MaxLat, zoom, source.Projection)),
            MaxTileY = (int)Math.Floor(TileMath.LatToTileY(box.MinLat, zoom, source.Projection)),
        };
        // Create never throws on a budget overrun; it only marks the plan, so callers must check
        // Blocked before any fetch.
        plan.Validate(source);
        return plan;
    }

    private void Validate(TileSource source)
    {
        // The checks form an else-if chain, so only the first failing limit is recorded. A plan
        // over both the tile and raster limits reports just the tile count.
        if (Zoom > source.MaxZoom)
        {
            Block("У источника максимальный зум "
                + source.MaxZoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        }
        else if (TileCount > source.MaxTilesPerRun)
        {
            Block("Слишком много тайлов к загрузке - "
                + TileCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ", предел источника за одну операцию - "
                + source.MaxTilesPerRun.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ". Уменьшите область или зум.");
        }
        else if (MosaicWidth > MaxRasterSide || MosaicHeight > MaxRasterSide)
        {
            Block("Сторона растра " + Math.Max(MosaicWidth, MosaicHeight).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                + " пикселей, предел - " + MaxRasterSide + ". Уменьшите область или зум.");
        }
    }

    /// <summary>
    /// Block only records the reason. A blocked plan keeps its tile indices and sizes, so they can
    /// still be shown.
    /// </summary>
    private void Block(string reason)
    {
        Blocked = true;
        BlockReason = reason;
    }
}
