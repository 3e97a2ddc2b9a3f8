/*
 * Tests the passage core directly: vehicles come from a library file under a per-test folder, and
 * paths are plain point lists. Drive chains KinematicChain, PassageSolver at a 0.25 m sample step
 * and PassageChecks. Validation, corner rounding, the towed unit's track, sweep areas, radius and
 * fold checks, and the JSON and library storage are each checked against hand-worked numbers.
 */
using Xunit;
using ZenroZo.VehiclePassage.Core.Check;
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Kinematics;
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.VehiclePassage.Core.Sweep;

namespace ZenroZo.Tests.VehiclePassage;

/// <summary>The rules the passage jobs rest on: validation, rounding, kinematics, sweep, checks, storage.</summary>
public sealed class PassageRuleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "passage-rules-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Looks the vehicle up by Id among all the library offers; Single throws if the id is absent.
    /// </summary>
    private Vehicle BuiltIn(string id)
        => new VehicleLibrary(Path.Combine(_folder, "vehicles.json")).All().Single(v => v.Id == id).Clone();

    /// <summary>
    /// A lead-in point lead metres behind the origin, then one point per degree on a left-turning
    /// circle centred at 0,radius; Arc(4, 90) gives 92 points ending at 4,4.
    /// </summary>
    private static List<Vec2> Arc(double radius, double degrees, double lead = 10)
    {
        var points = new List<Vec2> { new Vec2(-lead, 0) };
        for (int i = 0; i <= degrees; i++)
        {
            double a = i * Math.PI / 180.0;
            points.Add(new Vec2(radius * Math.Sin(a), radius - radius * Math.Cos(a)));
        }
        return points;
    }

    private static (IList<VehicleState> States, IList<ChainLink> Chain, CheckSummary Summary) Drive(
        Vehicle vehicle, IList<Vec2> points, LeadPoint lead = LeadPoint.FrontAxle)
    {
        var path = new PolylineCenterline(points);
        IList<ChainLink> chain = KinematicChain.Build(vehicle, lead);
        // The path is sampled every 0.25 m, and the solver steps the chain over those samples from
        // the chosen lead point.
        IList<VehicleState> states = PassageSolver.Run(path, PathSampler.SampleUniform(path, 0.25), chain, lead, 0);
        return (states, chain, PassageChecks.Run(path, states, chain));
    }

    [Fact]
    public void Validation_NamesEachBrokenRule_AndPassesTheBuiltIns()
    {
        // Each vehicle the library offers, built-ins included, must pass with no messages.
        Assert.All(new VehicleLibrary(Path.Combine(_folder, "vehicles.json")).All(), v => Assert.Empty(VehicleValidation.Check(v)));

        Vehicle semi = BuiltIn("builtin-semi");
        // Five rules are broken on the semitrailer combination, each expected to give its own
        // message below.
        semi.Units[0].Axles[0].Dist = 5.5;
        semi.Units[0].Axles[0].MaxSteerAngle = 70;
        semi.Units[1].RearOverhang = 13;
        semi.Units[1].Hitch.OffsetOnTrailer = 11;
        // 180 itself is reported, so the upper bound is excluded.
        semi.Units[1].Hitch.MaxFoldAngle = 180;
        string errors = string.Join("\n", VehicleValidation.Check(semi));

        Assert.Contains("Тягач: управляемая ось должна стоять впереди неуправляемых.", errors);
        Assert.Contains("Тягач: максимальный угол поворота колёс должен быть в пределах от 0 до 60 градусов.", errors);
        Assert.Contains("Полуприцеп: сумма свесов не должна быть больше длины кузова.", errors);
        Assert.Contains("Полуприцеп: ось звена должна стоять позади точки сцепки.", errors);
        Assert.Contains("Полуприцеп: предельный угол складывания должен быть в пределах от 0 до 180 градусов.", errors);

        Vehicle truck = BuiltIn("builtin-drawbar");
        truck.Units[1].Hitch = null;
        // Without its hitch the trailer gives exactly that one message and nothing else.
        Assert.Equal(new[] { "Прицеп: у буксируемого звена нет сцепки." }, VehicleValidation.Check(truck));
    }

    [Fact]
    public void CornerRounder_PutsAnArcOfTheRadiusInTheCorner_OrASmallerOneWhenTheLegsAreShort()
    {
        var report = new RoundingReport();
        // A right-angle corner at 20,0 with 20 m legs and radius 5: the arc needs 5 m of each leg,
        // so it starts at 15,0, ends at 20,5 and centres at 15,5.
        List<Vec2> round = CornerRounder.Round(new[] { new Vec2(0, 0), new Vec2(20, 0), new Vec2(20, 20) }, 5, 0.01, report);

        Assert.Equal(new Vec2(15, 0).ToString(), round[1].ToString());
        Assert.Equal(new Vec2(20, 5).ToString(), round[round.Count - 2].ToString());
        // Every point between the tangent points lies on that circle.
        Assert.All(round.Skip(1).Take(round.Count - 2), p => Assert.Equal(5, p.Distance(new Vec2(15, 5)), 6));
        Assert.Equal(0, report.Reduced);

        report = new RoundingReport();
        // Legs of 4 m cannot hold 5 m tangents, so the radius is cut; the report counts one
        // reduction, with a smallest radius of 2.
        CornerRounder.Round(new[] { new Vec2(0, 0), new Vec2(4, 0), new Vec2(4, 4) }, 5, 0.01, report);
        Assert.Equal(1, report.Reduced);
        Assert.Equal(2, report.SmallestRadius, 6);
    }

    [Fact]
    public void TowedUnit_OnACircle_SettlesOnTheTractrixRadius()
    {
        // Сцепка над задней осью тягача, ведение по задней оси: сцепка идёт точно по окружности R,
        // ось полуприцепа с базой b выходит на окружность sqrt(R² - b²)
        Vehicle semi = BuiltIn("builtin-semi");
        semi.Units[1].Hitch.OffsetOnTractor = VehicleGeometry.EquivalentAxleDist(semi.Units[0]);
        double b = VehicleGeometry.TowedBase(semi.Units[1]);
        // 721 points, one per degree, make two full laps of a radius 20 circle centred at 0,20,
        // giving the trailer room to settle.
        List<Vec2> circle = Enumerable.Range(0, 721).Select(i => i * Math.PI / 180.0)
            .Select(a => new Vec2(20 * Math.Sin(a), 20 - 20 * Math.Cos(a))).ToList();

        var run = Drive(semi, circle, LeadPoint.RearAxle);

        Vec2 axle = run.States.Last().Poses[1].ToWorld(new Vec2(VehicleGeometry.EquivalentAxleDist(semi.Units[1]), 0));
        // Checked to one decimal against the steady radius.
        Assert.Equal(Math.Sqrt(400 - b * b), axle.Distance(new Vec2(0, 20)), 1);
    }

    [Fact]
    public void Sweep_OnAStraightRun_CoversBodyWidthTimesRunPlusLength_AndTheClearanceRing()
    {
        // A plain 5 by 2 m box on two axles, with no towed units.
        var unit = new VehicleUnit { Length = 5, Width = 2, FrontOverhang = 0.5, RearOverhang = 0.5 };
        unit.Axles.Add(new Axle { Dist = 1, Track = 1.6, WheelWidth = 0.2, WheelRadius = 0.4, Type = AxleType.Steered, MaxSteerAngle = 35 });
        unit.Axles.Add(new Axle { Dist = 4, Track = 1.6, WheelWidth = 0.2, WheelRadius = 0.4, Type = AxleType.Fixed });
        var vehicle = new Vehicle { Name = "Брусок", Units = { unit } };

        var run = Drive(vehicle, new[] { new Vec2(0, 0), new Vec2(30, 0) });
        // The footprints of every state are merged into corridors, with a 0.5 m clearance.
        SweepResult sweep = SweepBuilder.Build(FootprintBuilder.BuildAll(run.States, run.Chain), 0.5);

        // Body: 2 m wide over 30 m of travel plus 5 m of length.
        Assert.Equal(2 * 35, sweep.BodyCorridor.Sum(p => p.Area), 2);
        // The clearance ring around the 35 by 2 rectangle is its 74 m perimeter × 0.5 plus four
        // quarter circles of radius 0.5 (π × 0.25), so 70 + 37 + 0.785 ≈ 107.79.
        Assert.Equal(70 + 74 * 0.5 + Math.PI * 0.25, sweep.ClearanceCorridor.Sum(p => p.Area), 1);
    }

    [Fact]
    public void Checks_FlagATurnTighterThanTheMinimumRadius_AndAFoldPastTheLimit()
    {
        Vehicle car = BuiltIn("builtin-car");
        // A 4 m arc is tighter than the car's minimum radius: one violation, worst radius about 4;
        // an 8 m arc passes.
        CheckSummary tight = Drive(car, Arc(4, 90)).Summary;
        Assert.Equal(1, tight.RadiusViolationCount);
        Assert.Equal(4, tight.Violations.Single().Worst, 1);
        Assert.Equal(0, Drive(car, Arc(8, 90)).Summary.RadiusViolationCount);

        Vehicle semi = BuiltIn("builtin-semi");
        // A 10° fold limit on a 12 m quarter turn after a 30 m lead-in: the combination folds
        // further, and every violation is a fold.
        semi.Units[1].Hitch.MaxFoldAngle = 10;
        CheckSummary folded = Drive(semi, Arc(12, 90, 30)).Summary;
        Assert.True(folded.FoldViolationCount > 0 && folded.MaxFoldAngleDeg > 10);
        Assert.All(folded.Violations, v => Assert.Equal(ViolationKind.Fold, v.Kind));
        // With 80° allowed, the same drive is clean.
        semi.Units[1].Hitch.MaxFoldAngle = 80;
        Assert.Equal(0, Drive(semi, Arc(12, 90, 30)).Summary.FoldViolationCount);
    }

    [Fact]
    public void PassageJson_RoundTripsTheWholeModel()
    {
        // Each field carries a non-default value, fractional coordinates included.
        var model = new PassageModel
        {
            Id = "p1",
            Vehicle = BuiltIn("builtin-drawbar"),
            Settings = new PassageSettings { LeadPoint = 1, UniformStep = 0.5, LayerPrefix = "Тест_" },
            PathHandle = "2A",
            StationFrom = 120,
            StationTo = 200,
            PathPoints = new List<Vec2> { new Vec2(0, 0), new Vec2(40.125, -3.5) },
            StampOffsetX = 12.5,
            StampOffsetY = -4,
        };
        string json = PassageJson.Save(model);

        PassageModel loaded = PassageJson.Load(json);

        // Saving the loaded model must give the same string.
        Assert.Equal(json, PassageJson.Save(loaded));
        Assert.Equal(HitchKind.Drawbar, loaded.Vehicle.Units[1].Hitch.Kind);
        // Fractional coordinates come back unchanged.
        Assert.Equal(new Vec2(40.125, -3.5).ToString(), loaded.PathPoints[1].ToString());
    }

    [Fact]
    public void Library_ImportsAnExportedUserVehicle_SkipsTheBuiltIns()
    {
        var library = new VehicleLibrary(Path.Combine(_folder, "a", "vehicles.json"));
        // A copy of a built-in with a new Id and name is added as a user vehicle.
        Vehicle own = BuiltIn("builtin-truck");
        own.Id = "own";
        own.Name = "Самосвал";
        library.AddOrReplaceUser(own);
        string exported = Path.Combine(_folder, "export.json");
        library.Export(exported);

        var other = new VehicleLibrary(Path.Combine(_folder, "b", "vehicles.json"));
        // Import reports one vehicle, the user vehicle.
        Assert.Equal(1, other.Import(exported));

        // A fresh library on the same file shows the import was saved, and as a user vehicle.
        Vehicle imported = new VehicleLibrary(Path.Combine(_folder, "b", "vehicles.json")).All().Single(v => v.Id == "own");
        Assert.False(imported.IsBuiltIn);
        Assert.Equal("Самосвал", imported.Name);
    }
}
