/*
 * Stores fetched tile bytes as one file per tile under a root folder. TileDownloader reads this
 * cache before each HTTP fetch and writes to it after one; IRandomSource supplies that
 * downloader's retry jitter.
 */
namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>Downloaded tiles on disk: root/source/z/x/y.tile.</summary>
internal sealed class TileCache
{
    private readonly string _root;

    public TileCache(string root) => _root = root ?? string.Empty;

    /// <summary>
    /// For source "osm", z 3, x 4 and y 2, the file is root/osm/3/4/2.tile.
    /// </summary>
    private string PathOf(string sourceId, int z, int x, int y) =>
        Path.Combine(_root, sourceId, z.ToString(), x.ToString(), y + ".tile");

    public byte[]? TryRead(string sourceId, int z, int x, int y)
    {
        var path = PathOf(sourceId, z, x, y);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Write(string sourceId, int z, int x, int y, byte[] data)
    {
        var path = PathOf(sourceId, z, x, y);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    public void Clear()
    {
        // An empty root (including a null one at construction) or a missing folder counts as no
        // cache here. Only .tile files are deleted; the folders stay.
        if (_root.Length == 0 || !Directory.Exists(_root))
            return;
        foreach (var file in Directory.GetFiles(_root, "*.tile", SearchOption.AllDirectories))
            File.Delete(file);
    }

    public long TotalBytes() =>
        _root.Length == 0 || !Directory.Exists(_root)
            ? 0
            : new DirectoryInfo(_root).GetFiles("*.tile", SearchOption.AllDirectories).Sum(f => f.Length);
}

/// <summary>Source of retry jitter (replaceable for a fixed sequence).</summary>
internal interface IRandomSource
{
    int Next(int maxExclusive);
}
