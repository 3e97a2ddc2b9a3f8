/*
 * Maps a QMS catalogue record either to a TileSource or to a rejection that carries a reason text
 * for the user. Map runs its checks in a fixed order and returns at the first one that fails:
 * service type, URL template, tile row origin, catalogue status and grid projection.
 */
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Geo;

namespace ZenroZo.Basemap.Core.Qms;

/// <summary>
/// Result of Map: on success Ok is true and Source is set; otherwise Ok is false and Reason is set.
/// The other field stays null.
/// </summary>
internal sealed class QmsMapResult
{
    public bool Ok;
    public string? Reason;
    public TileSource? Source;
}

/// <summary>Turns a catalogue record into a tile source, or says why it can't be one.</summary>
internal static class QmsMapper
{
    /// <summary>External sources get a smaller fetch budget than the built-in ones.</summary>
    public const int MaxTilesPerRun = 500;

    public static QmsMapResult Map(QmsRecord record)
    {
        if (!string.Equals(record.Type, "tms", StringComparison.OrdinalIgnoreCase))
            return Reject("тип сервиса " + record.Type + ", поддерживаются только тайловые (TMS/XYZ).");
        var url = record.Url ?? string.Empty;
        if (!(url.StartsWith("http://") || url.StartsWith("https://"))
            || !url.Contains("{z}") || !url.Contains("{x}") || !url.Contains("{y}"))
            return Reject("адрес без шаблона {z}/{x}/{y}.");
        if (!record.YOriginTop)
            return Reject("нумерация тайлов снизу не поддерживается.");
        // Only the exact status "failed" rejects a record; any other status, or a null one,
        // passes.
        if (record.CumulativeStatus == "failed")
            return Reject("по данным каталога сервис не работает.");
        MercatorKind projection;
        // Only the two Mercator grids that TileMath can compute are accepted: 3857 becomes
        // Spherical and 3395 becomes Elliptical.
        switch (record.Epsg)
        {
            case 3857: projection = MercatorKind.Spherical; break;
            case 3395: projection = MercatorKind.Elliptical; break;
            default: return Reject("проекция EPSG:" + record.Epsg + " не поддерживается.");
        }
        // The Id gets a "qms-" prefix, so record 42 becomes "qms-42". A missing name becomes "QMS
        // 42", and a missing ZMax gives zoom 19.
        return new QmsMapResult
        {
            Ok = true,
            Source = new TileSource
            {
                Id = "qms-" + record.Id,
                Name = record.Name ?? "QMS " + record.Id,
                Url = url,
                Projection = projection,
                MaxZoom = record.ZMax ?? 19,
                MaxTilesPerRun = MaxTilesPerRun,
            },
        };
    }

    private static QmsMapResult Reject(string reason) => new() { Ok = false, Reason = reason };
}
