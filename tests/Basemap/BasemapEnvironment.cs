using System.Windows.Forms;
using StandIn.Servers;
using ZenroZo.Basemap;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Core.Tiles;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZenroZo.Tests.Basemap;

/// <summary>
/// The user folders in a temporary directory, the stand-in tile server and QMS catalogue on free ports of 127.0.0.1,
/// and the user's settings and source file pointing at them: sources "local" (always answers), "holes" (half of the tiles), "empty" (none).
/// </summary>
internal static class BasemapEnvironment
{
    /// <summary>
    /// A unique folder per test run, so runs never share settings, sources or cache.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zz-basemap-" + Guid.NewGuid().ToString("N"));
    public static readonly TileServer Tiles = new(TileServer.FreePort());
    public static readonly QmsServer Qms = new(TileServer.FreePort());

    /// <summary>
    /// A static constructor runs once per process, so the servers and the loaded module are shared
    /// by every test.
    /// </summary>
    static BasemapEnvironment()
    {
        Directory.CreateDirectory(Root);
        // The host's user folders point at Root, so the settings and source files the module
        // writes stay in the temporary folder.
        CoreApp.SetSystemVariable("ROAMABLEROOTPREFIX", Root);
        CoreApp.SetSystemVariable("LOCALROOTPREFIX", Root);
        Tiles.Start();
        Qms.Start();
        TestHost.Load(typeof(BasemapExtension).Assembly);
    }

    public static string CacheRoot => Path.Combine(Root, "cache");

    /// <summary>Fresh settings, source file and cache; the servers stay.</summary>
    public static void Reset(bool noticeAccepted = true)
    {
        // The existence check is needed because Directory.Delete throws on a missing folder.
        if (Directory.Exists(CacheRoot)) Directory.Delete(CacheRoot, true);
        new BasemapSettingsStore(BasemapSettingsStore.DefaultPath).Save(new BasemapSettings
        {
            CacheRoot = CacheRoot, QmsUrl = Qms.BaseUrl, QmsNoticeAccepted = noticeAccepted, GridNodes = 8,
        });
        SourceCatalog.Save(SourceCatalog.DefaultUserPath, new List<TileSource> { Source("local", "tiles"), Source("holes", "holes"), Source("empty", "empty") });
    }

    public static TileSource Source(string id, string mode) =>
        new() { Id = id, Name = id, Url = Tiles.BaseUrl + "/" + mode + "/{z}/{x}/{y}.png", MaxZoom = 19, MaxTilesPerRun = 400 };

    /// <summary>
    /// Runs the typed lines while a WinForms timer hands the topmost form that a command opens directly
    /// (ShowDialog, MessageBox) to answer, from the message loop, so that a form it opens in turn is answered too.
    /// </summary>
    public static string TypeWithForms(Action<Form> answer, params string[] lines)
    {
        var answering = new HashSet<Form>();
        int ticks = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // Ticks are counted from the start, not per form. After 100 ticks of 200 ms (about 20
            // s), every tick aborts whatever form is on top, so a form the answer can't close does
            // not hang the test.
            if (top != null && ++ticks > 100) top.DialogResult = DialogResult.Abort; // a form the answer can't close
            // A form whose answer is still running is skipped. It is answered again on a later
            // tick once that answer returns.
            if (top == null || !answering.Add(top)) return;
            // Posting the answer lets the tick return first, so a modal form the answer opens does
            // not block later ticks.
            top.BeginInvoke(new Action(() =>
            {
                try { answer(top); }
                finally { answering.Remove(top); }
            }));
        };
        timer.Start();
        return TestHost.Type(lines);
    }

    /// <summary>
    /// Searches depth first through nested containers; the parent itself is not included.
    /// </summary>
    public static IEnumerable<T> All<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));
}
