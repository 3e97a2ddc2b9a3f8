/*
 * Builds one 32-bit ARGB mosaic of the plan's size: Mosaic walks the tiles row by row, takes each
 * from Fetch and draws it at its pixel offset. Fetch returns cached bytes when TileCache has them,
 * else asks the HTTP transport and caches what arrives. Only HttpRequestException and
 * TimeoutException are retried; other errors propagate.
 */
using System.Drawing.Imaging;
using System.Net.Http;
using ZenroZo.Geo.Net;

namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>
/// Fetches the plan's tiles through the cache, retrying failed requests with a growing,
/// jittered pause, and joins them into one mosaic; tiles that stay missing are transparent.
/// </summary>
internal sealed class TileDownloader
{
    public const int Attempts = 3;

    private readonly HttpTileTransport _transport;
    private readonly TileCache _cache;
    private readonly IRandomSource _random;
    private readonly string _userAgent;
    private readonly int _baseDelayMs;

    public TileDownloader(HttpTileTransport transport, TileCache cache, IRandomSource random, string userAgent, int baseDelayMs = 500)
    {
        _transport = transport;
        _cache = cache;
        _random = random;
        _userAgent = userAgent;
        _baseDelayMs = baseDelayMs;
    }

    public Bitmap Mosaic(DownloadPlan plan, TileSource source, Action<int, int>? progress, CancellationToken ct, out int missing)
    {
        // Tile (x, y) goes at ((x - MinTileX)·256, (y - MinTileY)·256). For example, with tiles
        // 10..12 by 5..6, tile (11, 6) is drawn at (256, 256).
        var mosaic = new Bitmap(plan.MosaicWidth, plan.MosaicHeight, PixelFormat.Format32bppArgb);
        missing = 0;
        var done = 0;
        using var g = Graphics.FromImage(mosaic);
        for (var y = plan.MinTileY; y <= plan.MaxTileY; y++)
        {
            for (var x = plan.MinTileX; x <= plan.MaxTileX; x++)
            {
                ct.ThrowIfCancellationRequested();
                var data = Fetch(source, plan.Zoom, x, y, ct);
                // A tile counts as missing both when it could not be fetched and when its bytes do
                // not decode as an image.
                if (data == null || !Draw(g, data, (x - plan.MinTileX) * 256, (y - plan.MinTileY) * 256))
                    missing++;
                // Every tile advances the count, fetched or not, so done ends at TileCount.
                progress?.Invoke(++done, (int)plan.TileCount);
            }
        }
        return mosaic;
    }

    private static bool Draw(Graphics g, byte[] data, int left, int top)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var tile = Image.FromStream(stream);
            g.DrawImage(tile, left, top, 256, 256);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>One tile: from the cache, else over HTTP; null when the server has none or keeps failing.</summary>
    public byte[]? Fetch(TileSource source, int z, int x, int y, CancellationToken ct)
    {
        var cached = _cache.TryRead(source.Id, z, x, y);
        if (cached != null)
            return cached;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var data = _transport.Get(source.TileUrl(z, x, y), _userAgent, ct);
                if (data != null)
                    _cache.Write(source.Id, z, x, y, data);
                return data;
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException)
            {
                if (attempt >= Attempts)
                    return null;
                // The pause is base·2^(attempt-1) plus a jitter of 0 to base. With base 500, the
                // first wait is 500-1000 ms, the second 1000-1500 ms, and a third failure returns
                // null. A cancel cuts the wait short and then throws.
                ct.WaitHandle.WaitOne(_baseDelayMs * (1 << (attempt - 1)) + _random.Next(_baseDelayMs + 1));
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
