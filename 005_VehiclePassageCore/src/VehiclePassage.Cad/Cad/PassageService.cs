using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.VehiclePassage.Core.Check;
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Kinematics;
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.VehiclePassage.Core.Report;
using ZenroZo.VehiclePassage.Core.Sweep;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Расчёт и перерисовка проезда.
///
/// Именно здесь склеиваются все слои: геометрия пути, кинематика машины,
/// траектория и зона воздействия. Команды решают только одно: какую линию взять.
/// </summary>
internal static class PassageService
{
    /// <summary>
    /// Построить проезд, нарисовать его и сохранить модель в чертеже.
    /// </summary>
    public static BuildResult Build(
        Database db,
        Transaction tr,
        PassageModel model,
        IList<Vec2> pathPoints)
    {
        PassageSettings s = model.Settings;

        // The vehicle is validated before any geometry work, so a bad vehicle leaves the drawing
        // untouched.
        IList<string> vehicleProblems = VehicleValidation.Check(model.Vehicle);
        if (vehicleProblems.Count > 0)
            return new BuildResult { Ok = false, Message = "Машина задана неверно: " + string.Join("; ", vehicleProblems) };

        // Скругление изломов пути минимальным радиусом поворота первого звена
        var points = new List<Vec2>(pathPoints);
        if (model.Settings.RoundCorners && model.Vehicle.Units.Count > 0)
        {
            double rMin = VehicleGeometry.MinTurnRadius(model.Vehicle.Units[0]);
            // An infinite minimum radius skips rounding, and the path is used as given.
            if (!double.IsInfinity(rMin))
            {
                var report = new RoundingReport();
                points = CornerRounder.Round(points, rMin, s.SagTolerance, report);
            }
        }

        // This check runs after rounding, so it covers the raw list as well as the rounded one.
        if (points.Count < 2)
            return new BuildResult { Ok = false, Message = "В линии пути меньше двух различных точек." };

        var path = new PolylineCenterline(points);
        // A setting value of 1 selects the rear axle. Any other value, including 0, selects the
        // front axle.
        LeadPoint lead = s.LeadPoint == 1 ? LeadPoint.RearAxle : LeadPoint.FrontAxle;

        IList<ChainLink> chain = KinematicChain.Build(model.Vehicle, lead);

        // Станции расчёта: при заданном равномерном шаге берётся он, иначе шаг
        // подбирается по углу поворота в пределах min/max
        IList<double> stations = s.UniformStep > 0
            ? PathSampler.SampleUniform(path, s.UniformStep)
            : PathSampler.Sample(path, s.AngleStepDeg, s.MinStep, s.MaxStep);

        IList<VehicleState> states = PassageSolver.Run(path, stations, chain, lead, s.PreRun);

        IList<Footprint> footprints = FootprintBuilder.BuildAll(states, chain);

        // The safety clearance widens the swept zone only when the clearance corridor is drawn.
        // Otherwise the margin is zero.
        double margin = s.DrawClearanceCorridor ? s.SafetyClearance : 0.0;
        SweepResult sweep = SweepBuilder.Build(footprints, margin);

        CheckSummary summary = PassageChecks.Run(path, states, chain);

        // The unrounded input points are stored, so a later Update rounds them afresh instead of
        // rounding an already rounded line.
        model.PathPoints = pathPoints;

        // Drawing and saving both run in the caller's transaction. Nothing is committed here.
        PassageDrawer.Draw(db, tr, model, path, states, chain, sweep, summary);
        PassageStore.Save(db, tr, model);

        return new BuildResult
        {
            Ok = true,
            StateCount = states.Count,
            PathLength = path.Length,
            Summary = summary,
        };
    }

    /// <summary>
    /// Перестроить проезд по сохранённым параметрам. Линия пути читается заново
    /// по сохранённому дескриптору; если её нет, берутся точки, сохранённые в модели.
    /// </summary>
    public static BuildResult Update(Database db, Transaction tr, PassageModel model)
    {
        IList<Vec2>? points = null;

        if (!string.IsNullOrEmpty(model.PathHandle))
        {
            ObjectId id = ResolveHandle(db, model.PathHandle);
            if (!id.IsNull && !id.IsErased)
            {
                // A station range is used only when its end exceeds its start. Otherwise the whole
                // object is read as the path.
                PathReadResult read = model.StationTo > model.StationFrom
                    ? PathReader.ReadAlignmentRange(tr, id, model.StationFrom, model.StationTo, model.Settings.SagTolerance)
                    : PathReader.Read(tr, id, model.Settings.SagTolerance);
                // On a failed read the stored points are used, and the read error is not reported.
                if (read.Ok) points = read.Points;
            }
        }

        if (points == null) points = model.PathPoints;

        if (points == null || points.Count < 2)
            return new BuildResult { Ok = false, Message = "Линия пути потеряна, и запасных точек в модели нет." };

        return Build(db, tr, model, points);
    }

    /// <summary>
    /// Снять зарисовку проезда вместе с записью в реестре. Сама линия пути не
    /// удаляется никогда: она принадлежит чертежу, а не проезду.
    /// </summary>
    public static void Erase(Database db, Transaction tr, PassageModel model)
    {
        PassageDrawer.Erase(db, tr, model.Id);
        // The store entry is removed even when nothing was drawn. Remove does nothing if the id is
        // absent.
        PassageStore.Remove(db, tr, model.Id);
    }

    private static ObjectId ResolveHandle(Database db, string handle)
    {
        try
        {
            // The handle is stored as hex text. A malformed or out-of-range string makes Convert
            // throw and ends as ObjectId.Null.
            return db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId id)
                ? id : ObjectId.Null;
        }
        catch (Exception)
        {
            return ObjectId.Null;
        }
    }
}
