/*
 * Describes XYZ tile services and loads them from JSON. SourceCatalog merges the built-in
 * catalogue and the user's file into one list of TileSource, and TileSource turns its URL template
 * into the address of a single tile. Enums are written as names, so Projection appears as
 * "Spherical" or "Elliptical".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Geo;

namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>One XYZ tile service: URL template with {z}, {x}, {y}, its grid projection and fetch limits.</summary>
internal sealed class TileSource
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public MercatorKind Projection { get; set; } = MercatorKind.Spherical;
    public int MaxZoom { get; set; } = 19;
    public int MaxTilesPerRun { get; set; } = 1000;

    /// <summary>
    /// For example, template "a/{z}/{x}/{y}.png" with z 3, x 4 and y 2 gives "a/3/4/2.png".
    /// </summary>
    public string TileUrl(int z, int x, int y) =>
        Url.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());

    /// <summary>
    /// This is the text a combo box shows for the source, such as the one in BasemapDialog.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? Id : Name;
}

/// <summary>
/// Source catalogue: the built-in file beside the plug-in, then the user's own file,
/// whose sources replace built-ins with the same Id.
/// </summary>
internal static class SourceCatalog
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultUserPath => Path.Combine(BasemapSettingsStore.UserFolder, "basemap-sources.json");

    public static string BuiltInPath =>
        Path.Combine(Path.GetDirectoryName(typeof(SourceCatalog).Assembly.Location) ?? ".", "basemap-sources.json");

    public static IList<TileSource> Load(string userPath)
    {
        var sources = new List<TileSource>();
        foreach (var path in new[] { BuiltInPath, userPath })
        {
            // A missing file is skipped; a malformed one throws from ReadFile.
            if (!File.Exists(path))
                continue;
            foreach (var source in ReadFile(path))
            {
                // Later entries win, within a single file too, and a replaced source moves to the
                // end of the list.
                sources.RemoveAll(s => s.Id == source.Id);
                sources.Add(source);
            }
        }
        return sources;
    }

    public static IEnumerable<TileSource> ReadFile(string path) =>
        JsonSerializer.Deserialize<List<TileSource>>(File.ReadAllText(path), Options) ?? new List<TileSource>();

    public static void Save(string path, List<TileSource> sources)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(sources, Options));
    }
}
