/*
 * Checks the paving core without the host: inputs are built in memory, laid out by LayoutGenerator
 * with the region builder, then read back as pieces, warnings, JSON or a summary. Input gives a 1
 * m square with 0.2 by 0.1 tiles and two fallback materials. Linear turns it into a 10 m border
 * line with band settings. Most expected numbers follow from those sizes.
 */
using App.PaverLayout;
using Dialogs;
using Xunit;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Tests.Paving;

/// <summary>The rules the paving jobs rest on: the layout schemes, the linear modes, the stored JSON, the summary.</summary>
public class PavingRuleTests
{
    /// <summary>
    /// Counter-clockwise corners from the origin.
    /// </summary>
    private static Vector2[] Square(double side) => [new(0, 0), new(side, 0), new(side, side), new(0, side)];

    /// <summary>
    /// Defaults: a 1 m square and tiles 0.2 long and 0.1 wide; materials A and B alternate when no
    /// sequence is given.
    /// </summary>
    private static LayoutInput Input(LayoutScheme scheme, double side = 1, double length = 0.2, double width = 0.1) => new()
    {
        Name = "S", TileWidth = length, TileHeight = width, TileThickness = 0.06, Scheme = scheme,
        Areas = { Square(side) },
        Materials = { new Material { Name = "A", Color = 1 }, new Material { Name = "B", Color = 2 } },
        FallbackMaterials = { "A", "B" },
    };

    private static LayoutResult Build(LayoutInput input) => LayoutGenerator.BuildLayout(input, new PavingRegionBuilder());

    /// <summary>
    /// The square is dropped and a border from 0,0 to 10,0 is used instead; the bulge sits on the
    /// first point, so a nonzero value bends that single segment into an arc.
    /// </summary>
    private static LayoutInput Linear(PanelMode mode, LayoutScheme scheme, ViewLayer side, double bulge = 0)
    {
        var input = Input(scheme);
        input.Mode = mode;
        input.Areas.Clear();
        input.Settings = new TileSettings { BandWidth = 1, RowCount = 3, Side = side };
        input.Settings.Border.Points.AddRange([new Vector2(0, 0), new Vector2(10, 0)]);
        input.Settings.Border.Bulges.AddRange([bulge, 0]);
        return input;
    }

    [Fact]
    public void Every_area_scheme_covers_the_region_exactly()
    {
        // Two cells in a 2 by 2 pattern, the second shifted up by 1.
        var custom = new TilePattern { Width = 2, Height = 2, Cells = { new PatternCell(), new PatternCell { OffsetY = 1 } } };
        foreach (var scheme in new[] { LayoutScheme.Grid, LayoutScheme.RunningHalf, LayoutScheme.RunningThird, LayoutScheme.Herringbone90, LayoutScheme.Herringbone45, LayoutScheme.Custom })
        {
            var input = Input(scheme);
            input.Pattern = custom;
            var result = Build(input);

            Assert.Empty(result.Warnings);
            // Pieces must sum to the square's 1 m² to three places, so there is no gap or overlap.
            Assert.Equal(1.0, result.Pieces.Sum(p => p.Area), 3);
            // Only grid and custom lay unclipped pieces on this square; every other scheme cuts at
            // the edges.
            Assert.Equal(scheme != LayoutScheme.Grid && scheme != LayoutScheme.Custom, result.Pieces.Any(p => p.IsClipped));
        }
        // 5 columns of 0.2 by 10 rows of 0.1.
        Assert.Equal(50, Build(Input(LayoutScheme.Grid)).Pieces.Count);
    }

    [Fact]
    public void Colours_go_by_rows_by_the_matrix_and_by_single_tile_overrides()
    {
        var input = Input(LayoutScheme.Grid);
        // Without sequences, fallback materials go by row: even rows A, odd rows B.
        Assert.All(Build(input).Pieces, p => Assert.Equal(p.Row % 2 == 0 ? "A" : "B", p.MaterialName));

        // One sequence switches colouring to columns: column 0 B, column 1 A, and so on; the 0:0
        // override then turns that piece from B to A, colour 1.
        input.MaterialSequences.Add(["B", "A"]);
        input.MaterialOverrides["0:0"] = "A";
        var pieces = Build(input).Pieces;

        Assert.All(pieces.Where(p => p.Id != "0:0"), p => Assert.Equal(p.Column % 2 == 0 ? "B" : "A", p.MaterialName));
        Assert.Equal(1, pieces.Single(p => p.Id == "0:0").ColorArgb);
    }

    [Fact]
    public void Impossible_schemes_warn_and_oversized_areas_throw()
    {
        // A 0.3 m tile against the 0.1 m width gives a herringbone warning, Custom without a
        // pattern warns, and a 1000 m square, 5000 by 10000 = 50 million pieces at this size,
        // throws the limit exception instead.
        Assert.Contains("Ёлочка невозможна", Build(Input(LayoutScheme.Herringbone90, length: 0.3)).Warnings.Single());
        Assert.Contains("Своя схема не задана", Build(Input(LayoutScheme.Custom)).Warnings.Single());
        Assert.Throws<LayoutLimitException>(() => Build(Input(LayoutScheme.Grid, side: 1000)));
    }

    [Fact]
    public void Band_mode_lays_a_band_of_the_set_width_on_the_chosen_side()
    {
        // Side First lays the band to one side of the line; side None centres it.
        var left = Build(Linear(PanelMode.First, LayoutScheme.Grid, ViewLayer.First));
        var centred = Build(Linear(PanelMode.First, LayoutScheme.RunningHalf, ViewLayer.None));

        // 10 m of line by the 1 m band width.
        Assert.Equal(10.0, left.Pieces.Sum(p => p.Area), 6);
        Assert.Equal(10.0, centred.Pieces.Sum(p => p.Area), 6);
        var ys = left.Pieces.SelectMany(p => p.Polygon).Select(v => v.Y).ToList();
        Assert.Equal(1.0, ys.Max() - ys.Min(), 6);
        // Centred means half the width on each side: y from -0.5 to 0.5.
        Assert.Equal(0.5, centred.Pieces.SelectMany(p => p.Polygon).Max(v => v.Y), 6);
    }

    [Fact]
    public void Row_mode_lays_the_set_number_of_rows_along_lines_and_arcs()
    {
        // Row mode: 3 rows of 0.1 m make a 0.3 m band, 10 m long, 3 m² in all.
        var straight = Build(Linear(PanelMode.Second, LayoutScheme.RunningHalf, ViewLayer.First));
        var ys = straight.Pieces.SelectMany(p => p.Polygon).Select(v => Math.Abs(v.Y)).ToList();
        Assert.Equal(0.3, ys.Max(), 6);
        Assert.Equal(3.0, straight.Pieces.Sum(p => p.Area), 3);

        var arc = Build(Linear(PanelMode.Second, LayoutScheme.Grid, ViewLayer.First, bulge: 0.4));
        var arcYs = arc.Pieces.SelectMany(p => p.Polygon).Select(v => v.Y).ToList();
        Assert.Equal(-2.0, arcYs.Min(), 6); // the arc's sagitta: bulge 0.4 x chord 10 / 2; radius 7.25, centre 5,5.25
        Assert.Equal(0.3 * 5.25 / 7.25, arcYs.Max(), 4); // the band's inner end, 0.3 from 0,0 towards the centre
        Assert.Equal(4 * Math.Atan(0.4) / 2 * (7.25 * 7.25 - 6.95 * 6.95), arc.Pieces.Sum(p => p.Area), 0.01); // the ring's sector, less its chords

        // Herringbone is refused in row mode with an ArgumentException.
        Assert.Throws<ArgumentException>(() => Build(Linear(PanelMode.Second, LayoutScheme.Herringbone90, ViewLayer.First)));
    }

    [Fact]
    public void Stored_json_round_trips_and_reads_the_older_schema()
    {
        // Each optional field is set away from its default, so the round trip has to carry it.
        var input = Linear(PanelMode.First, LayoutScheme.Custom, ViewLayer.Second, bulge: 0.25);
        input.Settings.Border.Handle = "1F";
        input.Settings.StartOffset = 0.25;
        input.Settings.IsReversed = true;
        input.Pattern = new TilePattern { Width = 2, Height = 1, Cells = { new PatternCell { Rotated = true } } };
        input.MaterialSequences.Add(["A", "B"]);
        input.MaterialOverrides["C:0:0:0"] = "B";
        var model = new PavingRegionModel { Id = "r1", Input = input };

        string json = PavingModelJson.Save(model);
        var loaded = PavingModelJson.Load(json);

        // Saving the loaded model must reproduce the first string exactly.
        Assert.Equal(json, PavingModelJson.Save(loaded));
        Assert.Equal(PanelMode.First, loaded.Input.Mode);
        Assert.Equal("1F", loaded.Input.Settings.Border.Handle);
        Assert.True(loaded.Input.Pattern.Cells[0].Rotated);

        // A version 1 document: flat keys, loops as xs and ys arrays, colours with argb.
        var v1 = PavingModelJson.Load("{\"v\":1,\"id\":\"old\",\"sn\":\"S\",\"tl\":0.2,\"tw\":0.1,\"tt\":0.06,\"jm\":0.003,\"sch\":\"RunningThird\","
            + "\"ang\":0.5,\"bx\":1,\"by\":2,\"loops\":[{\"xs\":[0,1,1],\"ys\":[0,0,1]}],\"colors\":[{\"name\":\"A\",\"argb\":7}],\"rows\":[\"A\"],\"mode\":1}");
        // Despite "mode":1 in that document, the loaded panel mode is None.
        Assert.Equal(PanelMode.None, v1.Input.Mode);
        Assert.Equal(LayoutScheme.RunningThird, v1.Input.Scheme);
        Assert.Equal(3, v1.Input.Areas[0].Length);
        Assert.Equal(7, v1.Input.Materials[0].Color);

        // An unknown version 3 is rejected with a message naming it; a known version with an
        // unknown scheme name is rejected too.
        Assert.Contains("3", Assert.Throws<InvalidOperationException>(() => PavingModelJson.Load("{\"v\":3}")).Message);
        Assert.Throws<InvalidOperationException>(() => PavingModelJson.Load("{\"v\":2,\"sch\":\"Spiral\"}"));
    }

    [Fact]
    public void Summary_counts_whole_and_cut_tiles_per_size_and_colour_and_writes_the_csv()
    {
        var input = Input(LayoutScheme.RunningHalf);
        // RunningHalf on the 1 m square: 5 even rows of 5 whole tiles and 5 odd rows of 4 whole
        // tiles plus 2 halves, so 45 whole and 10 cut.
        var rows = SummaryBuilder.Build([new LayoutEntry { Input = input, Cells = Build(input) }]);

        Assert.Equal(["A", "B"], rows.Select(r => r.kind));
        Assert.Equal("200x100x60", rows[0].dimensions);
        Assert.Equal(1.0, rows.Sum(r => r.totalArea), 6);
        Assert.Equal(45, rows.Sum(r => r.plainCount));
        Assert.Equal(10, rows.Sum(r => r.specialCount));
        // Material A takes the even rows, 25 whole tiles.
        Assert.Equal(25, rows[0].plainCount + rows[0].specialCount);
        // A 5% margin: 25 × 1.05 = 26.25, rounded up to 27.
        Assert.Equal(27, rows[0].ComputeWithMargin(5));
        var longer = Input(LayoutScheme.RunningHalf, length: 0.3);
        // A second entry with 0.3 m tiles adds its own size, giving 2 sizes × 2 colours = 4 rows.
        Assert.Equal(4, SummaryBuilder.Build([new LayoutEntry { Input = input, Cells = Build(input) }, new LayoutEntry { Input = longer, Cells = Build(longer) }]).Count);

        string path = Path.GetTempFileName();
        try
        {
            SummaryExporter.SaveCsv(path, rows, 5);
            var bytes = File.ReadAllBytes(path);
            // The file starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var lines = File.ReadAllLines(path);
            Assert.Equal("Изделие;Размер, мм;Цвет;Целых, шт;Доборных, шт;Площадь, м2;Итого с запасом, шт", lines[0]);
            // Fields are split by semicolons, and the area is compared with a point as decimal
            // separator.
            Assert.Equal($"S;200x100x60;A;{rows[0].plainCount};{rows[0].specialCount};{rows[0].totalArea:F2};27".Replace(',', '.').Replace("Размер. мм", "Размер, мм"), lines[1]);
        }
        finally { File.Delete(path); }
    }
}
