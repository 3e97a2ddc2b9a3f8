/*
 * Drives each paving command end to end: a test types geometry commands, answers the dialogs
 * through PavingUi's queued handlers, then reads tile counts and a LIST dump of the drawing. The
 * small helpers parse handles and counts out of the printed messages, so the assertions rest on
 * those message formats. The expected counts follow from the 0.203 by 0.103 m pitch of product 0.
 * The constructor gives each test an empty drawing.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using ZenroZo.Paving.Core.Catalog;
using static ZenroZo.Tests.Paving.PavingUi;

namespace ZenroZo.Tests.Paving;

/// <summary>Each paving job from its typed command, as the host runs it.</summary>
public class PavingJobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every fact: the plug-in is
    /// loaded only on the first call, while the drawing is replaced each time.
    /// </summary>
    public PavingJobTests()
    {
        TestHost.Load(typeof(ZenroZo.Paving.PavingExtension).Assembly);
        TestHost.NewDrawing();
    }

    /// <summary>
    /// Takes the word just before "создан" in the host's echo, which the tests use as the new
    /// entity's handle.
    /// </summary>
    private static string Created(string output) => Regex.Match(output, @"(\w+) создан").Groups[1].Value;

    /// <summary>
    /// Reads the number after "плиток"; int.Parse throws if the output carries no such count.
    /// </summary>
    private static int Tiles(string output) => int.Parse(Regex.Match(output, @"плиток (\d+)").Groups[1].Value);

    /// <summary>
    /// Draws a w by h rectangle from its lower-left corner x,y, closed with C, and returns its
    /// handle; Rectangle(4, 2, 2, 2) gives corners 4,2 to 6,4.
    /// </summary>
    private static string Rectangle(double x, double y, double w, double h) =>
        Created(TestHost.Type("PLINE", $"{x},{y}", $"{x + w},{y}", $"{x + w},{y + h}", $"{x},{y + h}", "C"));

    private static string Listing() => TestHost.Type("LIST");

    /// <summary>An area region over a closed polyline (or hatch): the output of PAVING.</summary>
    private static string Area(string handle, int scheme = 1) =>
        Run(new[] { (Func<Form, DialogResult>)(f => Mode(f, "По площади")), Layout(scheme) }, "PAVING", handle);

    /// <summary>
    /// Handle of the first hatch on the paving layer in a listing.
    /// </summary>
    private static string PavingHatch(string listing) => Regex.Match(listing, @"Hatch (\w+) слой=ALDETIX_Мощение").Groups[1].Value;

    [Fact]
    public void Paving_fills_a_hatch_with_a_hole_and_stores_the_region()
    {
        // A 10 by 6 outline with a 2 by 2 hole from 4,2 to 6,4; HATCH takes both loops, and the
        // empty line ends the pick.
        string outer = Rectangle(0, 0, 10, 6), hole = Rectangle(4, 2, 2, 2);
        string hatch = Created(TestHost.Type("HATCH", outer, hole, ""));
        int full = Tiles(Area(outer));
        // The shapes are redrawn in a new drawing, and this time the hatch with its hole, not the
        // bare outline, is handed to PAVING.
        TestHost.NewDrawing();
        outer = Rectangle(0, 0, 10, 6); hole = Rectangle(4, 2, 2, 2);
        hatch = Created(TestHost.Type("HATCH", outer, hole, ""));

        int holed = Tiles(Area(hatch));

        // Worked totals: 2950 tiles without the hole, 2950 - 162 = 2788 with it.
        Assert.Equal(59 * 50, full); // 59 rows of 0.103 m in 6 m, 50 pieces of 0.203 m in each (the odd rows start with a half)
        Assert.Equal(59 * 50 - 18 * 9, holed); // 18 rows of 9 tiles lie wholly in the 2 x 2 m hole
        string list = Listing();
        // The region's hatch carries xdata: the application name, a 32-character region id and the
        // string "tiles".
        Assert.Matches(@"Hatch \w+ слой=ALDETIX_Мощение цвет=160,160,160 : SOLID PreDefined .* xdata=\(1001,ALDETIX_PAVING\) \(1000,\w{32}\) \(1000,tiles\)", list);
        // A base marker block is inserted at the origin beside the hatch.
        Assert.Contains("block ALDETIX_PAVING_BASE at (0,0,0)", list);
        // The region model is kept as an Xrecord in a named dictionary, keyed by the same
        // 32-character id.
        Assert.Matches(@"ALDETIX_PAVING: DBDictionary \w+\s+\w{32}: Xrecord", list);
    }

    [Fact]
    public void PavingEdit_rebuilds_the_implied_region_with_the_new_scheme()
    {
        Area(Rectangle(0, 0, 10, 6));
        // Second region, 2 by 2 m at 20,0 in running bond (scheme 1): 210 tiles.
        int small = Tiles(Area(Rectangle(20, 0, 2, 2), scheme: 1));
        var list = Listing();
        // The last paving hatch in the listing belongs to the second region; no handle is typed
        // after PAVINGEDIT, so the edit has to take the region from this PICKFIRST selection.
        string second = Regex.Matches(list, @"Hatch (\w+) слой=ALDETIX_Мощение").Cast<Match>().Last().Groups[1].Value;
        TestHost.Type("PICKFIRST", second, "");

        // Only the layout dialog is answered; scheme 0 switches the region to the grid.
        int edited = Tiles(Run(new[] { Layout(scheme: 0) }, "PAVINGEDIT"));

        Assert.Equal(10 * 10 + 10 * 11, small); // running bond: of the 20 rows of 2 m, the 10 odd ones hold 11 pieces
        Assert.Equal(20 * 10, edited); // grid: 20 rows of 10 pieces
    }

    [Fact]
    public void PavingUpdate_follows_the_moved_source_line()
    {
        string line = Created(TestHost.Type("LINE", "0,0", "10,0"));
        // Band mode asks four dialogs in turn: the mode picker, a dialog confirmed with OK, the
        // layout with scheme 0, and a window closed by its build button.
        int before = Tiles(Run(new[] { (Func<Form, DialogResult>)(f => Mode(f, "Полоса")), Ok, Layout(scheme: 0), f => Press(f, "Построить") }, "PAVING", line));
        // Grip 1 of the line is dragged to 20,0, so the band afterwards spans 20 m instead of 10.
        TestHost.Type("GRIPMOVE", line, "1", "20,0");

        int after = Tiles(TestHost.Type("PAVINGUPDATE"));

        Assert.Equal(10 * 50, before); // the 1 m band: 10 rows of 0.103 m, 50 pieces of 0.203 m along 10 m
        // 20 / 0.203 ≈ 98.5, rounded up to 99 pieces, against 10 / 0.203 ≈ 49.3 giving 50 before.
        Assert.Equal(10 * 99, after); // 99 pieces along 20 m
    }

    [Fact]
    public void PavingPaint_repaints_the_picked_tiles_until_Enter()
    {
        Area(Rectangle(0, 0, 10, 6));

        // The palette dialog takes entry 1 of its list; 0.1,0.05 falls in tile 0:0 at the origin,
        // 50,50 lies outside the region, and the empty line ends the picking.
        string output = Run(new[] { (Func<Form, DialogResult>)(f => { Find<ListBox>(f).SelectedIndex = 1; return Ok(f); }) },
            "PAVINGPAINT", "0.1,0.05", "50,50", "");

        // The miss at 50,50 only prints a message, and picking goes on.
        Assert.Contains("В этой точке плитки нет", output);
        // The repainted tile becomes its own 0.2 by 0.1 solid hatch in the new colour, its outline
        // starting at 0.2,0.1.
        Assert.Matches(@"Hatch \w+ слой=ALDETIX_Мощение цвет=178,34,34 : SOLID PreDefined 0\.2,0\.1; 0,0\.1; 0,0; 0\.2,0; 0\.2,0\.1 xdata", Listing());
        // The stored model records the repaint under the tile's 0:0 key; the escaped name in the
        // listing is shortened to one letter before the check.
        Assert.Contains("\"overrides\":{\"0:0\":", Listing().Replace("\\u041A\\u0440\\u0430\\u0441\\u043D\\u044B\\u0439", "К"));
    }

    [Fact]
    public void PavingErase_removes_the_hatches_and_the_stored_region()
    {
        string outline = Rectangle(0, 0, 3, 3);
        Area(outline);

        // With a single region in the drawing, no handle is typed.
        Assert.Contains("Раскладка удалена", TestHost.Type("PAVINGERASE"));

        string list = Listing();
        // Hatches, base marker and Xrecord are all gone, while the source outline stays.
        Assert.DoesNotContain("Hatch", list);
        Assert.DoesNotContain("BlockReference", list);
        Assert.DoesNotContain("Xrecord", list);
        Assert.Contains($"Polyline {outline}", list);
    }

    [Fact]
    public void PavingBurst_keeps_the_hatches_as_plain_geometry()
    {
        Area(Rectangle(0, 0, 3, 3));

        TestHost.Type("PAVINGBURST");

        string list = Listing();
        // The hatch stays on the paving layer in its colour, and its line ends right after the
        // last vertex, with no xdata.
        Assert.Matches(@"Hatch \w+ слой=ALDETIX_Мощение цвет=160,160,160 : SOLID PreDefined [^\n]*\d\r?\n", list);
        Assert.DoesNotContain("xdata", list);
        Assert.DoesNotContain("Xrecord", list);
        // With the links gone, PAVINGEDIT finds no region at all.
        Assert.Contains("В чертеже нет раскладок", TestHost.Type("PAVINGEDIT"));
    }

    [Fact]
    public void PavingReport_inserts_the_material_table_at_the_picked_point()
    {
        Area(Rectangle(0, 0, 2, 1), scheme: 0);

        // The report dialog's insert button is pressed, then 30,0 is given as the table's point.
        Run(new[] { (Func<Form, DialogResult>)(f => Press(f, "Вставить")) }, "PAVINGREPORT", "30,0");

        string list = Listing();
        Assert.Matches(@"Table \w+ слой=ALDETIX_Мощение", list);
        Assert.Contains("Брусчатка 200x100x60", list);
        // The table carries xdata of its own.
        Assert.Contains("(1000,report) (1000,table)", list);
    }

    [Fact]
    public void PavingCatalog_saves_an_added_and_a_removed_product_to_the_user_catalogue()
    {
        // A throwaway config folder: XDG_CONFIG_HOME points at it so the user catalogue is written
        // there, and the variable and folder are both restored in finally even when an assertion
        // fails.
        string dir = Path.Combine(Path.GetTempPath(), "paving-catalog-" + Guid.NewGuid().ToString("N"));
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            // Add creates a default product, and Save closes the catalogue dialog, after which
            // Load finds the product on disk.
            Run(new[] { (Func<Form, DialogResult>)(f => { Press(f, "Добавить"); return Press(f, "Сохранить"); }) }, "PAVINGCATALOG");

            Assert.StartsWith(dir, PavingCatalog.UserPath);
            // The new entry keeps its defaults, 200 mm long with one colour, and the built-in
            // products still load beside it.
            Assert.Contains(PavingCatalog.Load(), s => s.Name == "Новое изделие" && s.LengthMm == 200 && s.Colors.Count == 1);
            Assert.Contains(PavingCatalog.Load(), s => s.Name == "Плита 300x300x60");

            Run(new[] { (Func<Form, DialogResult>)(f =>
            {
                var grid = Find<DataGridView>(f);
                grid.ClearSelection();
                // The remove button acts on the selected cell, so one cell in the new product's
                // row is selected first.
                grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Новое изделие").Cells[1].Selected = true;
                Press(f, "Удалить");
                return Press(f, "Сохранить");
            }) }, "PAVINGCATALOG");
            Assert.DoesNotContain(PavingCatalog.Load(), s => s.Name == "Новое изделие");
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PavingAbout_shows_the_about_box()
    {
        string title = null;

        // The about box is shown by ShowDialog, so it is caught by polling the open forms; its
        // title is read and the form closed.
        RunShown(f => { title = f.Text; f.Close(); }, "PAVINGABOUT");

        Assert.Equal("ALDETIX | Мощение", title);
    }

    [Fact]
    public void Grip_rotation_of_the_base_marker_rebuilds_the_region()
    {
        int before = Tiles(Area(Rectangle(0, 0, 4, 4)));
        // The only block reference is the base marker.
        string marker = Regex.Match(Listing(), @"BlockReference (\w+)").Groups[1].Value;

        // Grip 1 of the marker dragged to 0,0.5 turns it to point along +y, 90° from the x axis,
        // which the rot=1.570796 check below confirms.
        string output = TestHost.Type("GRIPMOVE", marker, "1", "0,0.5");

        // Worked totals: 799 tiles before the turn, 800 after.
        Assert.Equal(20 * 20 + 19 * 21, before); // 39 rows of 0.103 m in 4 m, the odd ones start with a half: 21 pieces
        Assert.Equal(20 * 21 + 19 * 20, Tiles(output)); // turned 90° about 0,0 the rows run at y 0 to -4: rows -1, -3 .. -39 are odd
        Assert.Matches(@"block ALDETIX_PAVING_BASE at \(0,0,0\) rot=1\.570796", Listing());
    }

    [Fact]
    public void Grip_move_refused_over_repainted_tiles_puts_the_marker_back()
    {
        Area(Rectangle(0, 0, 4, 4));
        // A single repaint of tile 0:0 with the dialog's default choice.
        Run(new[] { (Func<Form, DialogResult>)Ok }, "PAVINGPAINT", "0.1,0.05", "");
        string marker = Regex.Match(Listing(), @"BlockReference (\w+)").Groups[1].Value;

        // Grip 0 moves the marker to 1,1; the message box shown over the repainted tiles is
        // answered No.
        string output = RunShown(f => f.DialogResult = DialogResult.No, "GRIPMOVE", marker, "0", "1,1");

        Assert.Contains("Раскладка не перестроена: отменено", output);
        // The marker is back at the origin with no rotation.
        Assert.Matches(@"block ALDETIX_PAVING_BASE at \(0,0,0\) rot=0 ", Listing());
    }
}
