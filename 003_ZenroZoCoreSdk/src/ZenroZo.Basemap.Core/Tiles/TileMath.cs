using ZenroZo.Geo;

namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>Fractional XYZ tile coordinates: X eastward from 180°W, Y southward from the grid's northern edge.</summary>
internal static class TileMath
{
    /// <summary>First eccentricity of the WGS84 ellipsoid.</summary>
    private const double E = 0.0818191908426215;

    public static double LonToTileX(double lon, int zoom) => (lon + 180.0) / 360.0 * (1 << zoom);

    public static double LatToTileY(double lat, int zoom, MercatorKind kind)
    {
        var phi = lat * Math.PI / 180.0;
        var y = Math.Log(Math.Tan(Math.PI / 4 + phi / 2));
        if (kind == MercatorKind.Elliptical)
        {
            var s = E * Math.Sin(phi);
            y += E / 2 * Math.Log((1 - s) / (1 + s));
        }
        return (1 - y / Math.PI) / 2 * (1 << zoom);
    }
}
