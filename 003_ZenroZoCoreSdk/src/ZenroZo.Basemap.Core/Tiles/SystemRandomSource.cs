namespace ZenroZo.Basemap.Core.Tiles;

/// <summary>Thread-safe default source of retry jitter.</summary>
internal sealed class SystemRandomSource : IRandomSource
{
    private readonly Random _random = new();

    public int Next(int maxExclusive)
    {
        // System.Random is not thread-safe, so the lock serializes concurrent callers of this
        // shared instance.
        lock (_random)
            return _random.Next(maxExclusive);
    }
}
