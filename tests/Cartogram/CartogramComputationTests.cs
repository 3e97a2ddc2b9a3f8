using Cartogram;
using Cartogram2;
using StandIn;
using Xunit;
using ZenroZo.Cartogram.Core.Model;
using Point2D = Cartogram.Point2D;

namespace ZenroZo.Tests.Cartogram;

/// <summary>
/// The cartogram's computation on two TIN surfaces typed into the stand-in host (TINSURFACE): a flat existing ground
/// z=0 over 0..60 x 0..20, and a design surface over two 20 m squares: a pyramid 4 m high over 0..20 (its corners on
/// the ground) and a plane w=(x-50)/10 over 40..60 (cut west of x=50, fill east of it).
/// By hand: squares method splits the plane's square by the zero line, fill 100 and cut 100 m3, and sees only the
/// pyramid's zero corners; the mean method averages each square's corners to 0; the exact method adds the pyramid,
/// 400*4/3 = 533.33 m3 of fill.
/// </summary>
public class CartogramComputationTests
{
    /// <summary>
    /// Loading the assembly registers its commands with the host before any surface is typed. Each
    /// quoted argument after the name is one triangle, given as three x,y,z points.
    /// </summary>
    internal static void MakeSurfaces()
    {
        TestHost.Load(typeof(MapRegion).Assembly);
        TestHost.NewDrawing();
        TestHost.Type("TINSURFACE", "Факт", "0,0,0 60,0,0 60,20,0", "0,0,0 60,20,0 0,20,0", "");
        TestHost.Type("TINSURFACE", "Проект",
            "0,0,0 20,0,0 10,10,4", "20,0,0 20,20,0 10,10,4", "20,20,0 0,20,0 10,10,4", "0,20,0 0,0,0 10,10,4",
            "40,0,-1 60,0,1 60,20,1", "40,0,-1 60,20,1 40,20,-1", "");
    }

    /// <summary>
    /// Extracts both named surfaces as triangles and tiles them on 20 m squares anchored at 0,0.
    /// minFillPercent is turned into a ratio, so the default 25 becomes 0.25.
    /// </summary>
    internal static MapRegion Run(Channel mode, int minFillPercent = 25)
    {
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var fact = TinSurfaceHelper.ExtractSurfaceTriangles(tr, TinSurfaceHelper.FindSurfaceId(db, tr, "Факт"), out _);
        var project = TinSurfaceHelper.ExtractSurfaceTriangles(tr, TinSurfaceHelper.FindSurfaceId(db, tr, "Проект"), out _);
        return TilingEngine.RunTiling(new TilingRequest
        {
            FirstShape = new TriangleGrid(fact),
            SecondShape = new TriangleGrid(project),
            Grid = new GridFrame(new Point2D(0, 0), 20, 20, 0),
            Mode = mode,
            MinFillRatio = minFillPercent / 100.0
        });
    }

    /// <summary>
    /// The method number is cast to Channel, so 0, 1 and 2 pick the squares, mean and exact
    /// methods. The exact fill of 633.333 is the plane's 100 plus the pyramid's 533.33. Two cells
    /// are expected, which fits the 20..40 square having no design triangles.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 100)]
    [InlineData(1, 0, 0)]
    [InlineData(2, 633.333, 100)]
    public void EachMethodGivesTheHandCheckedFillAndCut(int method, double fill, double cut)
    {
        MakeSurfaces();
        var region = Run((Channel)method);
        Assert.Equal(fill, region.TotalFillVolume, 2);
        Assert.Equal(cut, region.TotalCutVolume, 2);
        Assert.Equal(2, region.Cells.Count);
    }

    /// <summary>One square whose work is -2, -2, 2, 0 at its corners from 0,0 on: the squares method splits it from the
    /// zero corner 0,20 to 20,10, fill 100 m2 * 2/3 m and cut 300 m2 * 1 m.</summary>
    [Fact]
    public void SquaresSplitACellWhoseZeroLineStartsAtACorner()
    {
        // Tracing the split: the east edge runs from -2 at 20,0 to 2 at 20,20, so zero falls at
        // 20,10. The fill triangle 0,20 / 20,20 / 20,10 covers 100 m2 with corner work 0, 2 and 0,
        // a mean of 2/3 m, which gives 66.667 m3.
        TestHost.Load(typeof(MapRegion).Assembly);
        TestHost.NewDrawing();
        TestHost.Type("TINSURFACE", "Факт", "0,0,0 20,0,0 20,20,0", "0,0,0 20,20,0 0,20,0", "");
        TestHost.Type("TINSURFACE", "Проект", "0,0,-2 20,0,-2 20,20,2", "0,0,-2 20,20,2 0,20,0", "");
        // Channel.None is the squares method here, the same as method 0 in the theory.
        var region = Run(Channel.None);
        Assert.Equal(66.667, region.TotalFillVolume, 2);
        Assert.Equal(300, region.TotalCutVolume, 2);
    }
}

/// <summary>
/// Tiles a uniform 1 m design over flat ground in the secondary mode and checks how cells are laid
/// out, numbered, saved and labelled.
/// </summary>
public class CartogramCellTests
{
    /// <summary>Ground z=0 over 0..w+20 x 0..40; design z=1 over 0..w x 0..40 and a hidden part over w..w+20.</summary>
    private static void MakeSurfaces(int w)
    {
        // The two triangles marked H form the strip w..w+20, and the cells stop at x = w, as the
        // six cells for w = 60 show.
        TestHost.Load(typeof(MapRegion).Assembly);
        TestHost.NewDrawing();
        TestHost.Type("TINSURFACE", "Факт", $"0,0,0 {w + 20},0,0 {w + 20},40,0", $"0,0,0 {w + 20},40,0 0,40,0", "");
        TestHost.Type("TINSURFACE", "Проект", $"0,0,1 {w},0,1 {w},40,1", $"0,0,1 {w},40,1 0,40,1",
            $"{w},0,1 {w + 20},0,1 {w + 20},40,1 H", $"{w},0,1 {w + 20},40,1 {w},40,1 H", "");
    }

    /// <summary>
    /// Asserts that extraction returns only the two unmarked design triangles, so the H pair is
    /// left out. The step value sets both sides of each cell.
    /// </summary>
    private static MapRegion Run(int step, bool autoLayout = false)
    {
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var fact = TinSurfaceHelper.ExtractSurfaceTriangles(tr, TinSurfaceHelper.FindSurfaceId(db, tr, "Факт"), out _);
        var project = TinSurfaceHelper.ExtractSurfaceTriangles(tr, TinSurfaceHelper.FindSurfaceId(db, tr, "Проект"), out var print);
        Assert.Equal(2, print.TriangleCount);
        var region = TilingEngine.RunTiling(new TilingRequest
        {
            FirstShape = new TriangleGrid(fact),
            SecondShape = new TriangleGrid(project),
            Grid = new GridFrame(new Point2D(0, 0), step, step, 0),
            Mode = Channel.Secondary
        });
        // The layout flag is set on the region's style before any drawing, which lets the overlap
        // test compare both settings on the same region.
        region.Style.AutoLayout = autoLayout;
        tr.Commit();
        return region;
    }

    /// <summary>
    /// With w = 60 and 20 m steps, the common area of 60 x 40 gives 3 columns by 2 rows. Numbering
    /// walks each column with the top row first, so cell 1 is (0,1) and cell 2 is (0,0). Each cell
    /// is 400 m2 under 1 m of fill, which is 400 m3.
    /// </summary>
    [Fact]
    public void CellsAreTheSquaresOfTheCommonAreaNumberedByColumnsFromTheTop()
    {
        MakeSurfaces(60);
        var region = Run(20);
        var cells = region.Cells.OrderBy(c => c.CellNumber).ToList();
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, cells.Select(c => c.CellNumber));
        Assert.Equal(new[] { (0, 1), (0, 0), (1, 1), (1, 0), (2, 1), (2, 0) }, cells.Select(c => (c.ColumnIndex, c.RowIndex)));
        Assert.All(cells, c => Assert.Equal(400, c.Shape.NetArea, 6));
        Assert.All(cells, c => Assert.Equal(400, c.FillVolume, 6));
        Assert.Equal(3, GridBuilder.BuildGrid(region, 0).Segments.Length);
    }

    [Fact]
    public void TheModelComesBackFromTheDrawingAsItWasSaved()
    {
        // Offsets are set to explicit values, so the later checks can only pass if those values
        // were stored with the model.
        MakeSurfaces(40);
        var region = Run(20);
        region.Cells[0].LabelOffset = new Offset2D(1.5, -2);
        region.Nodes[0].LabelOffset = new Offset2D(3, 4);
        region.TableOffset = new Offset2D(-1, 0.25);
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Saving and loading run in separate transactions, so the load reads what the first
            // commit wrote.
            ModelRecordStore.SaveModel(db, tr, region);
            tr.Commit();
        }
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var loaded = ModelRecordStore.LoadModel(db, tr, region.Identifier);
            // Comparing the two JSON serializations checks every serialized field at once. The two
            // asserts after it spot-check the offsets edited above.
            Assert.Equal(ModelJson.Serialize(region), ModelJson.Serialize(loaded));
            Assert.Equal(-2, loaded.Cells[0].LabelOffset.Y);
            Assert.Equal(3, loaded.Nodes[0].LabelOffset.X);
        }
    }

    [Fact]
    public void AutoLayoutSeparatesLabelsThatOverlap()
    {
        // Each call starts a new drawing and draws the cartogram on 9 m cells over a 40 x 40 area,
        // so the cells are small and their labels crowd.
        int Overlaps(bool autoLayout)
        {
            MakeSurfaces(40);
            var region = Run(9, autoLayout);
            var db = Host.Document.Database;
            using var tr = db.TransactionManager.StartTransaction();
            CartogramDrawer.DrawCartogram(db, tr, region);
            // Table derives from BlockReference, so tables are filtered out and only the region's
            // other block references are measured by their attribute extents.
            var boxes = XDataHelper.FindEntitiesWithXDataValue(db, tr, region.Identifier)
                .Select(id => tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                .OfType<Autodesk.AutoCAD.DatabaseServices.BlockReference>().Where(b => !(b is Autodesk.AutoCAD.DatabaseServices.Table))
                .Select(b => BlockTextHelpers.TryGetAttributeExtents(tr, b, out var e) ? e : default).ToList();
            // Counts the pairs whose boxes overlap with positive width and height. The comparisons
            // are strict, so boxes that only share an edge are not counted.
            int count = 0;
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    if (boxes[i].MinPoint.X < boxes[j].MaxPoint.X && boxes[j].MinPoint.X < boxes[i].MaxPoint.X
                        && boxes[i].MinPoint.Y < boxes[j].MaxPoint.Y && boxes[j].MinPoint.Y < boxes[i].MaxPoint.Y) count++;
            return count;
        }

        // Auto layout must remove more than 40% of the overlapping pairs. The message shows both
        // counts if the check fails.
        int before = Overlaps(false), after = Overlaps(true);
        Assert.True(after < before * 0.6, before + " -> " + after);
    }
}
