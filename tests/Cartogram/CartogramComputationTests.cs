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
    internal static void MakeSurfaces()
    {
        TestHost.Load(typeof(MapRegion).Assembly);
        TestHost.NewDrawing();
        TestHost.Type("TINSURFACE", "Факт", "0,0,0 60,0,0 60,20,0", "0,0,0 60,20,0 0,20,0", "");
        TestHost.Type("TINSURFACE", "Проект",
            "0,0,0 20,0,0 10,10,4", "20,0,0 20,20,0 10,10,4", "20,20,0 0,20,0 10,10,4", "0,20,0 0,0,0 10,10,4",
            "40,0,-1 60,0,1 60,20,1", "40,0,-1 60,20,1 40,20,-1", "");
    }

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

    [Theory]
    [InlineData(0, 100, 100)]
    [InlineData(1, 0, 0)]
    [InlineData(2, 633.333, 100)]
    public void EachMethodGivesTheHandCheckedFillAndCut(int method, double fill, double cut)
    {
        MakeSurfaces();
        var region = Run((Channel)method);
        Assert.Equal(fill, region.MaxX, 2);
        Assert.Equal(cut, region.MinXBound, 2);
        Assert.Equal(2, region.Cells.Count);
    }
}

public class CartogramScratch
{
    [Fact]
    public void Draw()
    {
        CartogramComputationTests.MakeSurfaces();
        var region = CartogramComputationTests.Run(Channel.Secondary);
        region.Style.AutoLayout = true;
        var db = Host.Document.Database;
        int conflicts;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            conflicts = CartogramDrawer.DrawCartogram(db, tr, region);
            ModelRecordStore.SaveModel(db, tr, region);
            tr.Commit();
        }
        System.Console.WriteLine("conflicts " + conflicts);
        System.Console.WriteLine(TestHost.Type("LIST"));
    }
}
