using System.Text.Json;

namespace ZenroZo.Basemap.Core.Job;

/// <summary>User settings of the basemap.</summary>
internal sealed class BasemapSettings
{
    /// <summary>Grid nodes per side for the reprojection (4-256).</summary>
    public int GridNodes { get; set; } = 32;

    /// <summary>Request timeout, ms (1000-120000).</summary>
    public int TimeoutMs { get; set; } = 15000;

    public string CacheRoot { get; set; } = Path.Combine(BasemapSettingsStore.LocalFolder, "BasemapCache");

    /// <summary>The one-time notice of the external catalogue was accepted.</summary>
    public bool QmsNoticeAccepted { get; set; }

    /// <summary>Address of the QMS catalogue service.</summary>
    public string QmsUrl { get; set; } = "https://qms.nextgis.com";
}

/// <summary>Settings file of the user (JSON); a missing or unreadable file gives the defaults.</summary>
internal sealed class BasemapSettingsStore
{
    private readonly string _path;

    public BasemapSettingsStore(string path) => _path = path;

    /// <summary>The user's roaming folder of the product (ROAMABLEROOTPREFIX) for ZenroZo.</summary>
    public static string UserFolder => Path.Combine(Prefix("ROAMABLEROOTPREFIX"), "ZenroZo");

    /// <summary>The user's local folder of the product (LOCALROOTPREFIX) for ZenroZo.</summary>
    public static string LocalFolder => Path.Combine(Prefix("LOCALROOTPREFIX"), "ZenroZo");

    public static string DefaultPath => Path.Combine(UserFolder, "basemap-settings.json");

    private static string Prefix(string variable) =>
        (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(variable);

    public BasemapSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<BasemapSettings>(File.ReadAllText(_path)) ?? new BasemapSettings();
        }
        catch (JsonException)
        {
        }
        return new BasemapSettings();
    }

    public void Save(BasemapSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>One basemap of a drawing: what was built, from where, in which system, into which file.</summary>
internal sealed class BasemapJob
{
    public string SourceId { get; set; } = string.Empty;
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public int Zoom { get; set; }
    public string CsCode { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}
