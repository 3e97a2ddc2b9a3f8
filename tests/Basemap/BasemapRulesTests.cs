using System.Drawing;
using Xunit;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Core.Qms;
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Geo;
using ZenroZo.Geo.Net;

namespace ZenroZo.Tests.Basemap;

public class BasemapRulesTests
{
    public BasemapRulesTests() => BasemapEnvironment.Reset();

    [Fact]
    public void Tile_maths_follow_both_mercator_kinds()
    {
        // At zoom 10 the grid is 1024 tiles wide. Longitude 0 is its middle, 512, and 39°E is (39
        // + 180) / 360 × 1024 ≈ 622.93. The equator is row 512 for either kind.
        Assert.Equal(512, TileMath.LonToTileX(0, 10), 9);
        Assert.Equal(1024 * 219.0 / 360.0, TileMath.LonToTileX(39, 10), 9);
        Assert.Equal(512, TileMath.LatToTileY(0, 10, MercatorKind.Spherical), 9);
        Assert.Equal(512, TileMath.LatToTileY(0, 10, MercatorKind.Elliptical), 9);
        // Northings of 60°N: EPSG:3857 8399737.89 m, EPSG:3395 8362698.55 m; the grid spans 2 x 20037508.34 m.
        Assert.Equal((1 - 8399737.89 / 20037508.34) / 2 * 1024, TileMath.LatToTileY(60, 10, MercatorKind.Spherical), 3);
        // These give about 297.37 for spherical and 298.32 for elliptical. The ellipsoid's smaller
        // northing puts the row almost one tile further south.
        Assert.Equal((1 - 8362698.55 / 20037508.34) / 2 * 1024, TileMath.LatToTileY(60, 10, MercatorKind.Elliptical), 3);
    }

    [Fact]
    public void Download_plan_is_bounded_before_any_request()
    {
        var source = new TileSource { Id = "s", MaxZoom = 17, MaxTilesPerRun = 100 };
        var box = new GeoBox(39.69, 47.22, 39.71, 47.23);

        // Tile rows grow southward, so the northern edge 47.23 gives the first row and 47.22 the
        // last.
        var plan = DownloadPlan.Create(box, 16, source);
        Assert.False(plan.Blocked);
        Assert.Equal((int)TileMath.LatToTileY(47.23, 16, MercatorKind.Spherical), plan.MinTileY);
        Assert.Equal((int)TileMath.LatToTileY(47.22, 16, MercatorKind.Spherical), plan.MaxTileY);
        Assert.Equal(plan.Columns * 256, plan.MosaicWidth);

        // Zoom 18 is above the source's MaxZoom of 17.
        Assert.Contains("максимальный зум 17", DownloadPlan.Create(box, 18, source).BlockReason);
        // 0.2° by 0.1° at zoom 17 is about 73 columns (0.2 × 131072 / 360) by some 54 rows:
        // thousands of tiles against a limit of 100.
        Assert.Contains("Слишком много тайлов", DownloadPlan.Create(new GeoBox(39.6, 47.2, 39.8, 47.3), 17, source).BlockReason);

        // Once the tile limit is out of the way, the raster side decides. One degree of longitude
        // spans 2^z / 360 tiles: about 45.5 tiles (some 11,700 px) at zoom 14 and 91 tiles (some
        // 23,300 px) at zoom 15.
        source.MaxTilesPerRun = 1_000_000;
        var wide = new GeoBox(39, 47.2, 40, 47.23);
        Assert.False(DownloadPlan.Create(wide, 14, source).Blocked);
        Assert.Contains("Сторона растра", DownloadPlan.Create(wide, 15, source).BlockReason);
    }

    [Fact]
    public void Failed_requests_are_retried_and_missing_tiles_stay_transparent()
    {
        var tiles = BasemapEnvironment.Tiles;
        // baseDelayMs: 1 keeps any delay between attempts short. The cache is the one Reset just
        // emptied.
        var downloader = new TileDownloader(new HttpTileTransport(5000), new TileCache(BasemapEnvironment.CacheRoot),
            new SystemRandomSource(), "test", baseDelayMs: 1);
        // Counts the server requests made by one Fetch, after checking that it returns a tile or
        // null as expected.
        int Requests(TileSource source, int x, int y, bool found)
        {
            int before = tiles.Requests;
            Assert.Equal(found, downloader.Fetch(source, 10, x, y, CancellationToken.None) != null);
            return tiles.Requests - before;
        }

        var flaky = BasemapEnvironment.Source("flaky", "flaky");
        // The flaky server answers 503 to the first request for each tile, so one retry gets it: 2
        // requests. Fetching the same tile again needs none, because it now comes from the cache.
        Assert.Equal(2, Requests(flaky, 600, 300, true));
        Assert.Equal(0, Requests(flaky, 600, 300, true));
        // The down server answers 500 to every request, so all attempts are spent and the result
        // is null.
        Assert.Equal(TileDownloader.Attempts, Requests(BasemapEnvironment.Source("down", "down"), 600, 300, false));
        var holes = BasemapEnvironment.Source("holes", "holes");
        // 600 + 301 is odd, so holes answers 404. A single request shows that a missing tile isn't
        // retried.
        Assert.Equal(1, Requests(holes, 600, 301, false));

        // A 2 by 2 block of zoom-10 tiles. Holes lacks (601,300) and (600,301), whose sums are
        // odd.
        var plan = new DownloadPlan { Zoom = 10, MinTileX = 600, MaxTileX = 601, MinTileY = 300, MaxTileY = 301 };
        using var mosaic = downloader.Mosaic(plan, holes, null, CancellationToken.None, out int missing);
        Assert.Equal(2, missing);
        // Pixel (128,128) lies in tile (600,300), which is drawn and opaque. Pixel (384,128) lies
        // in tile (601,300), which is missing and left transparent.
        Assert.Equal(255, mosaic.GetPixel(128, 128).A);
        Assert.Equal(0, mosaic.GetPixel(256 + 128, 128).A);
    }

    [Fact]
    public void Settings_and_catalogue_round_trip()
    {
        var store = new BasemapSettingsStore(Path.Combine(BasemapEnvironment.Root, "round-trip.json"));
        store.Save(new BasemapSettings { GridNodes = 100, TimeoutMs = 2000, CacheRoot = "/x", QmsNoticeAccepted = true, QmsUrl = "http://127.0.0.1:1" });
        var loaded = store.Load();
        Assert.Equal((100, 2000, "/x", true, "http://127.0.0.1:1"),
            (loaded.GridNodes, loaded.TimeoutMs, loaded.CacheRoot, loaded.QmsNoticeAccepted, loaded.QmsUrl));
        // A file that isn't valid JSON loads as default settings instead of throwing.
        File.WriteAllText(Path.Combine(BasemapEnvironment.Root, "round-trip.json"), "{ broken");
        Assert.Equal(new BasemapSettings().GridNodes, store.Load().GridNodes);

        var path = Path.Combine(BasemapEnvironment.Root, "sources.json");
        var own = new TileSource { Id = "osm", Name = "Своя OSM", Url = "http://127.0.0.1:1/{z}/{x}/{y}.png", Projection = MercatorKind.Elliptical, MaxZoom = 12, MaxTilesPerRun = 7 };
        SourceCatalog.Save(path, new List<TileSource> { own, BasemapEnvironment.Source("local", "tiles") });
        var read = SourceCatalog.ReadFile(path).First();
        Assert.Equal((own.Id, own.Name, own.Url, own.Projection, own.MaxZoom, own.MaxTilesPerRun),
            (read.Id, read.Name, read.Url, read.Projection, read.MaxZoom, read.MaxTilesPerRun));
        // Load keeps the order of the file.
        Assert.Equal(new[] { "Своя OSM", "local" }, SourceCatalog.Load(path).Select(s => s.Name));
        // A file that doesn't exist still gives a list containing a source with Id osm; it can't
        // come from the test's own file, which is at another path.
        Assert.Contains(SourceCatalog.Load(Path.Combine(BasemapEnvironment.Root, "none.json")), s => s.Id == "osm");
    }

    [Fact]
    public void Qms_catalogue_pages_and_details()
    {
        var client = new QmsClient(new HttpTileTransport(5000), "test");
        // The calls with third argument 0 and 2 are the first and last pages. Their items give
        // four distinct ids, matching the Count the first page reports.
        var first = client.Search("схема", 2, 0, CancellationToken.None);
        Assert.Equal(4, first.Count);
        Assert.True(first.HasNext);
        var last = client.Search("схема", 2, 2, CancellationToken.None);
        Assert.False(last.HasNext);
        Assert.Equal(4, first.Items.Concat(last.Items).Select(r => r.Id).Distinct().Count());

        // Record 104 has EPSG 3395, the elliptical kind above, and a ZMax of 19. An unknown id
        // throws InvalidOperationException.
        var record = client.Detail(104, CancellationToken.None);
        Assert.Equal((3395, 19, "Только просмотр"), (record.Epsg, record.ZMax ?? 0, record.LicenseName));
        Assert.True(record.Works);
        Assert.Throws<InvalidOperationException>(() => client.Detail(999, CancellationToken.None));
    }

    [Fact]
    public void Qms_mapper_accepts_xyz_mercator_services_only()
    {
        var client = new QmsClient(new HttpTileTransport(5000), "test");
        QmsMapResult Map(int id) => QmsMapper.Map(client.Detail(id, CancellationToken.None));

        // An accepted service becomes a source whose id is "qms-" plus the record id. The others
        // are refused with a reason naming what failed: a WMS service, the text "снизу", a service
        // flagged as not working, or the projection EPSG:28407.
        var spherical = Map(101);
        Assert.True(spherical.Ok);
        Assert.Equal(("qms-101", MercatorKind.Spherical, 18), (spherical.Source!.Id, spherical.Source.Projection, spherical.Source.MaxZoom));
        Assert.Equal(MercatorKind.Elliptical, Map(104).Source!.Projection);
        Assert.Contains("тип сервиса wms", Map(102).Reason);
        Assert.Contains("снизу", Map(103).Reason);
        Assert.Contains("не работает", Map(105).Reason);
        Assert.Contains("EPSG:28407", Map(106).Reason);
    }
}
