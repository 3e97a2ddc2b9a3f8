using System.Windows.Forms;
using StandIn;
using Xunit;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Ui;

namespace ZenroZo.Tests.Basemap;

public class BasemapCommandTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with fresh settings,
    /// sources, an emptied cache and a new drawing. The tile and QMS servers keep running between
    /// tests.
    /// </summary>
    public BasemapCommandTests()
    {
        BasemapEnvironment.Reset();
        TestHost.NewDrawing();
    }

    /// <summary>BASEMAP in UTM 37N over a 1 km square of the "local" source at zoom 16: the window picked, then built.</summary>
    internal static string Build(string sourceId = "local")
    {
        // Assigning the map system first keeps BASEMAP from asking for one, which is the case the
        // no-system test covers.
        TestHost.Type("MAPCSASSIGN", "UTM84-37N");
        var previous = Host.ModalDialogHandler;
        int calls = 0;
        // The dialog is shown twice; calls counts the showings. The first answer asks for a drawn
        // boundary and returns Retry, and the two points typed after BASEMAP are opposite corners
        // 1000 m apart on each axis. The second answer picks the source by its listed text, sets
        // zoom 16 and accepts.
        Host.ModalDialogHandler = form =>
        {
            var dialog = (BasemapDialog)form;
            if (calls++ == 0)
            {
                dialog.Request = AreaRequest.DrawBoundary;
                return DialogResult.Retry;
            }
            var combo = BasemapEnvironment.All<ComboBox>(dialog).Single();
            // FindIndex gives -1 when no item's text equals sourceId, and a SelectedIndex of -1
            // clears the selection instead of throwing.
            combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(s => s.ToString() == sourceId);
            BasemapEnvironment.All<NumericUpDown>(dialog).Single(n => n.Name == "zoom").Value = 16;
            return DialogResult.OK;
        };
        try
        {
            return TestHost.Type("BASEMAP", "552500,5230000", "553500,5231000");
        }
        finally
        {
            Host.ModalDialogHandler = previous;
        }
    }

    /// <summary>
    /// Takes the .png path that LIST prints after a RasterImage entry. With no match, the group
    /// value is an empty string, so File.Exists on it is false.
    /// </summary>
    private static string ImageFile(string listing) =>
        System.Text.RegularExpressions.Regex.Match(listing, @"RasterImage \w+ .*? : (\S+\.png)").Groups[1].Value;

    [Fact]
    public void Basemap_builds_the_image_from_the_tiles_and_stores_the_job()
    {
        var output = Build();
        Assert.Contains("Подложка построена", output);
        Assert.DoesNotContain("Не получено тайлов", output);
        var listing = TestHost.Type("LIST");
        Assert.True(File.Exists(ImageFile(listing)));
        // The 1000 by 1000 size matches the 1000 m sides of the area Build picks.
        Assert.Contains("ширина 1000 высота 1000", listing);
        Assert.Contains("ZENROZO_BASEMAP", listing);
        Assert.Contains("\"CsCode\":\"UTM84-37N\"", listing);
    }

    [Fact]
    public void Basemap_reports_missing_tiles()
    {
        // The holes server answers 404 where x + y is odd, so the expected count is the number of
        // odd-sum tiles in the zoom-16 range of Build's square.
        Assert.Contains("Не получено тайлов: 6", Build("holes"));
    }

    [Fact]
    public void Basemap_with_no_tile_at_all_leaves_the_drawing_as_it_was()
    {
        // With every tile answered 404, neither a raster nor a stored job may be added.
        var output = Build("empty");
        Assert.Contains("Не получено ни одного тайла", output);
        var listing = TestHost.Type("LIST");
        Assert.DoesNotContain("RasterImage", listing);
        Assert.DoesNotContain("ZENROZO_BASEMAP", listing);
    }

    [Fact]
    public void Update_rebuilds_and_on_failure_keeps_the_old_image()
    {
        Build();
        var first = ImageFile(TestHost.Type("LIST"));
        Assert.Contains("Подложка построена", TestHost.Type("BASEMAPUPDATE"));
        var second = ImageFile(TestHost.Type("LIST"));
        Assert.NotEqual(first, second);

        // Reset deletes the cache folder, so the update can't be served from tiles cached by the
        // first two builds. Rewriting "/tiles/" to "/empty/" then points the "local" source at the
        // mode that answers 404 to everything.
        BasemapEnvironment.Reset();
        var sources = ZenroZo.Basemap.Core.Tiles.SourceCatalog.DefaultUserPath;
        File.WriteAllText(sources, File.ReadAllText(sources).Replace("/tiles/", "/empty/"));
        Assert.Contains("прежняя подложка сохранена", TestHost.Type("BASEMAPUPDATE"));
        var listing = TestHost.Type("LIST");
        Assert.Equal(second, ImageFile(listing));
        // A single RasterImageDef shows that the failed update added no second definition beside
        // the kept image.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(listing, "RasterImageDef").Cast<object>());
    }

    [Fact]
    public void Erase_removes_the_image_and_the_job_and_leaves_the_file()
    {
        Build();
        var file = ImageFile(TestHost.Type("LIST"));
        Assert.Contains("Подложка удалена", TestHost.Type("BASEMAPERASE"));
        var listing = TestHost.Type("LIST");
        Assert.DoesNotContain("RasterImage", listing);
        Assert.DoesNotContain("ZENROZO_BASEMAP", listing);
        // Erasing removes the entity and the job but leaves the .png on disk.
        Assert.True(File.Exists(file));
        // A second erase finds nothing to remove.
        Assert.Contains("Подложка не найдена", TestHost.Type("BASEMAPERASE"));
    }

    [Fact]
    public void Basemap_without_a_system_assigns_the_one_picked_from_the_library()
    {
        var previous = Host.ModalDialogHandler;
        // The dialog reached through the handler gets Cancel, which produces the "Построение
        // отменено" line. The system picker is answered by the TypeWithForms timer instead.
        Host.ModalDialogHandler = _ => DialogResult.Cancel;
        try
        {
            var output = BasemapEnvironment.TypeWithForms(form =>
            {
                // "UTM84-37" works only as a filter: it isn't itself in the library (MAPCSASSIGN
                // rejects it below), so the first listed match, UTM84-37N, is what gets assigned.
                BasemapEnvironment.All<TextBox>(form).Single().Text = "UTM84-37";
                BasemapEnvironment.All<ListBox>(form).Single().SelectedIndex = 0;
                BasemapEnvironment.All<Button>(form).Single(b => b.Text == "Назначить").PerformClick();
            }, "BASEMAP");
            Assert.Contains("Назначена система координат UTM84-37N.", output);
            Assert.Contains("Построение отменено", output);
        }
        finally
        {
            Host.ModalDialogHandler = previous;
        }
        Assert.Contains("ActiveCode: \"UTM84-37N\"", TestHost.Type("BASEMAPCSDIAG"));
    }

    [Fact]
    public void CsDiag_reads_the_map_system_before_the_geolocation()
    {
        // With only a geolocation set, ActiveCode is the geolocation's system.
        var output = TestHost.Type("GEOGRAPHICLOCATION", "PULKOVO42.GK-7", "0,0", "39.7,47.2");
        output = TestHost.Type("BASEMAPCSDIAG");
        Assert.Contains("GEOLOCATION: система \"PULKOVO42.GK-7\"", output);
        Assert.Contains("ActiveCode: \"PULKOVO42.GK-7\"", output);
        TestHost.Type("MAPCSASSIGN", "UTM84-37N");
        output = TestHost.Type("BASEMAPCSDIAG");
        // Once MAPCSASSIGN has run, the map system is read first, so ActiveCode switches to it
        // although the geolocation still holds PULKOVO42.GK-7.
        Assert.Contains("(легаси Map Classic): \"UTM84-37N\"", output);
        Assert.Contains("ActiveCode: \"UTM84-37N\"", output);
        // An unknown code fails with the library's not-found message and leaves the active system
        // as it was.
        Assert.Contains("Система координат UTM84-37 отсутствует в библиотеке.", TestHost.Type("MAPCSASSIGN", "UTM84-37"));
        Assert.Contains("ActiveCode: \"UTM84-37N\"", TestHost.Type("BASEMAPCSDIAG"));
    }

    [Fact]
    public void Settings_dialog_clears_the_cache_and_saves_what_the_user_set()
    {
        // Puts a 2,000,000-byte tile under a source folder and a 500,000-byte basemap image at the
        // cache root.
        var tile = Path.Combine(BasemapEnvironment.CacheRoot, "local", "1", "0", "0.tile");
        Directory.CreateDirectory(Path.GetDirectoryName(tile)!);
        File.WriteAllBytes(tile, new byte[2_000_000]);
        var image = Path.Combine(BasemapEnvironment.CacheRoot, "Drawing1_local_z16.png"); // an unsaved drawing's basemap
        File.WriteAllBytes(image, new byte[500_000]);
        string? before = null, after = null;
        BasemapEnvironment.TypeWithForms(form =>
        {
            var size = BasemapEnvironment.All<Label>(form).Single(l => l.Text.StartsWith("В кэше"));
            before = size.Text;
            BasemapEnvironment.All<Button>(form).Single(b => b.Text == "Очистить кэш").PerformClick();
            after = size.Text;
            var numbers = BasemapEnvironment.All<NumericUpDown>(form).ToList();
            // The first numeric box is the grid nodes and the second the timeout, as the saved
            // values checked below show.
            numbers[0].Value = 64;
            numbers[1].Value = 5000;
            BasemapEnvironment.All<Button>(form).Single(b => b.Text == "ОК").PerformClick();
        }, "BASEMAPSETTINGS");
        // 1.9 МБ is 2,000,000 / 1,048,576 ≈ 1.91, so only the tile is counted; with the image
        // included it would read 2.4. Clearing deletes the tile but keeps the image.
        Assert.Equal(("В кэше: 1.9 МБ", "В кэше: 0.0 МБ"), (before, after));
        Assert.False(File.Exists(tile));
        Assert.True(File.Exists(image));
        var saved = new BasemapSettingsStore(BasemapSettingsStore.DefaultPath).Load();
        Assert.Equal(64, saved.GridNodes);
        Assert.Equal(5000, saved.TimeoutMs);
        // Fields the dialog wasn't asked to change keep the values Reset wrote.
        Assert.Equal((BasemapEnvironment.CacheRoot, BasemapEnvironment.Qms.BaseUrl), (saved.CacheRoot, saved.QmsUrl));
    }

    [Fact]
    public void About_shows_the_module_card()
    {
        string? title = null;
        BasemapEnvironment.TypeWithForms(form =>
        {
            title = form.Text;
            form.Close();
        }, "BASEMAPABOUT");
        Assert.Equal("ALDETIX | Диспетчер карт", title);
    }

    [Fact]
    public void Qms_tab_after_the_notice_imports_a_record_into_the_user_sources()
    {
        // With noticeAccepted false, the QMS notice has to be answered, and accepting it must then
        // be saved.
        BasemapEnvironment.Reset(noticeAccepted: false);
        int step = 0;
        // The timer hands the settings dialog to this answer once per tick, but only after the
        // previous answer has returned. So step advances one at a time: select the QMS tab, search
        // and select the first result, add it, then press OK. Any other form is closed with Yes if
        // its title is "Внешний каталог источников" and with OK otherwise.
        BasemapEnvironment.TypeWithForms(form =>
        {
            if (form is SettingsDialog settings)
            {
                var tabs = BasemapEnvironment.All<TabControl>(settings).Single();
                var tab = (QmsSearchTab)tabs.TabPages[1];
                switch (step++)
                {
                    case 0:
                        tabs.SelectedIndex = 1;
                        break;
                    case 1:
                        BasemapEnvironment.All<TextBox>(tab).Single().Text = "схема";
                        BasemapEnvironment.All<Button>(tab).Single(b => b.Text == "Найти").PerformClick();
                        var list = BasemapEnvironment.All<ListView>(tab).Single();
                        list.Items[0].Selected = true;
                        break;
                    case 2:
                        BasemapEnvironment.All<Button>(tab).Single(b => b.Text.StartsWith("Добавить")).PerformClick();
                        break;
                    default:
                        BasemapEnvironment.All<Button>(settings).Single(b => b.Text == "ОК").PerformClick();
                        break;
                }
            }
            else
                form.DialogResult = form.Text == "Внешний каталог источников" ? DialogResult.Yes : DialogResult.OK;
        }, "BASEMAPSETTINGS");
        // The added record is stored under the id "qms-101", the form QmsMapper gives record 101.
        Assert.Contains("qms-101", File.ReadAllText(ZenroZo.Basemap.Core.Tiles.SourceCatalog.DefaultUserPath));
        Assert.True(new BasemapSettingsStore(BasemapSettingsStore.DefaultPath).Load().QmsNoticeAccepted);
    }
}
