/*
 * Writes one passage model's results into the current space of a drawing inside the caller's
 * transaction: corridors, footprints, axis traces, the centerline, violation spans and a stamp
 * block, each switched on or off by settings. Every appended entity goes through Append, which
 * sets its layer and writes XData carrying the model Id. Erase and CaptureStampOffset find earlier
 * output by reading that tag back with TagOf. Draw fixes the order: register the app name and
 * layers, save the stamp's dragged position, erase the old output, then draw everything afresh.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.VehiclePassage.Cad;
using ZenroZo.VehiclePassage.Core.Check;
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Kinematics;
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.VehiclePassage.Core.Report;
using ZenroZo.VehiclePassage.Core.Sweep;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Выводит проезд в текущее пространство и помечает каждый объект
/// расширенными данными приложения AppName с Id модели. По этой метке
/// повторный вывод той же модели удаляет прежний и заменяет его.
/// </summary>
internal static class PassageDrawer
{
    /// <summary>
    /// Registered application name under which the model Id is stored; output written under another
    /// name would not be found by TagOf or Erase.
    /// </summary>
    public const string AppName = "ALDETIX_PASSAGE";

    // Высота текста штампа на бумаге, мм.
    private const double StampTextMm = 2.5;

    /// <summary>Удаляет предыдущий вывод этой модели, чтобы обновление заменяло, а не накапливало.</summary>
    public static void Erase(Database db, Transaction tr, string modelId)
    {
        // Only the current space is scanned, so output left in another space is not erased.
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity == null || entity.IsErased)
            {
                continue;
            }

            if (TagOf(entity) != modelId)
            {
                continue;
            }

            // Entities are opened for read and upgraded only when their tag matches, which avoids
            // write opens on unrelated objects.
            entity.UpgradeOpen();
            entity.Erase();
        }
    }

    public static void Draw(
        Database db,
        Transaction tr,
        PassageModel model,
        ICenterline path,
        IList<VehicleState> states,
        IList<ChainLink> links,
        Core.Sweep.SweepResult sweep,
        CheckSummary summary)
    {
        // The app name must be registered before Tag writes XData under it, and the layers must
        // exist before Append assigns them.
        EnsureRegApp(db, tr);
        LayerFactory.EnsureAll(db, tr, model.Settings);

        PassageSettings settings = model.Settings;
        // With plot scale 500, the 2.5 mm paper height becomes 2.5 × 0.5 = 1.25 m in the model.
        double textHeight = Annotation.TextHeight(settings.PlotScale, StampTextMm);

        // Перетащенный пользователем штамп запоминается как смещение от якоря перед
        // Erase: иначе обновление возвращало бы его на место по умолчанию.
        if (settings.DrawStamp)
        {
            CaptureStampOffset(db, tr, model, path, textHeight);
        }

        // Runs after CaptureStampOffset, which needs the old stamp reference to still be present.
        Erase(db, tr, model.Id);

        string prefix = settings.LayerPrefix;

        // Each layer name is the settings prefix plus a LayerFactory suffix, the same names
        // EnsureAll created above.
        if (settings.DrawWheelCorridor)
        {
            DrawCorridor(db, tr, model, sweep.WheelCorridor,
                prefix + LayerFactory.WheelCorridor,
                settings.HatchWheelCorridor, settings.WheelTransparency);
        }

        if (settings.DrawBodyCorridor)
        {
            DrawCorridor(db, tr, model, sweep.BodyCorridor,
                prefix + LayerFactory.BodyCorridor,
                settings.HatchBodyCorridor, settings.BodyTransparency);
        }

        // Коридор запаса выводится только контуром, без штриховки.
        if (settings.DrawClearanceCorridor)
        {
            // Hatch is off here, so the transparency argument has no effect.
            DrawCorridor(db, tr, model, sweep.ClearanceCorridor,
                prefix + LayerFactory.ClearanceCorridor, false, 0);
        }

        if (settings.DrawFootprints)
        {
            DrawFootprints(db, tr, model, states, links);
        }

        if (settings.DrawAxes)
        {
            DrawAxes(db, tr, model, states, links);
        }

        if (settings.DrawPath)
        {
            DrawPath(db, tr, model, path);
        }

        if (settings.DrawViolations)
        {
            DrawViolations(db, tr, model, path, summary);
        }

        if (settings.DrawStamp)
        {
            DrawStamp(db, tr, model, path, states, summary, textHeight);
        }
    }

    /// <summary>
    /// Якорь штампа: начало пути, смещённое влево от направления движения
    /// на пять высот текста.
    /// </summary>
    private static Vec2 StampAnchor(ICenterline path, double textHeight)
    {
        // Example: heading 0 gives the left normal (0, 1), so with text height 1.25 the anchor
        // sits 6.25 above the path start.
        Vec2 start = path.PointAt(0.0);
        Vec2 ndir = Vec2.FromAngle(path.HeadingAt(0.0)).Left();
        return start + ndir * (textHeight * 5.0);
    }

    private static void CaptureStampOffset(Database db, Transaction tr,
                                            PassageModel model, ICenterline path, double textHeight)
    {
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null || br.IsErased || TagOf(br) != model.Id)
            {
                continue;
            }

            BlockTableRecord def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            // The definition name prefix picks out the stamp among this model's tagged references;
            // the first match wins.
            if (def == null || !def.Name.StartsWith("Проезд_Штамп_", StringComparison.Ordinal))
            {
                continue;
            }

            Vec2 anchor = StampAnchor(path, textHeight);
            // Stored on the model so DrawStamp puts the new stamp at the same offset from the
            // anchor, which follows the path start if that moves. If no stamp is found, the
            // previous offset stays.
            model.StampOffsetX = br.Position.X - anchor.X;
            model.StampOffsetY = br.Position.Y - anchor.Y;
            return;
        }
    }

    private static void DrawStamp(Database db, Transaction tr,
                                   PassageModel model, ICenterline path,
                                   IList<VehicleState> states, CheckSummary summary,
                                   double textHeight)
    {
        IList<StampLine> lines = StampLayout.Build(model.Vehicle, path, states, summary);
        string layer = model.Settings.LayerPrefix + LayerFactory.Stamp;

        // The block definition is not an entity in the space, so Erase does not remove it; only
        // the reference is replaced.
        ObjectId def = StampDrawer.EnsureDefinition(db, tr, lines, textHeight, layer);

        Vec2 anchor = StampAnchor(path, textHeight);
        Point3d point = new Point3d(
            anchor.X + model.StampOffsetX,
            anchor.Y + model.StampOffsetY,
            0.0);

        // Only the returned reference is tagged here, which is what CaptureStampOffset and Erase
        // look for next time.
        Tag(StampDrawer.Insert(db, tr, def, lines, point, textHeight, layer), model.Id);
    }

    private static void DrawCorridor(
        Database db,
        Transaction tr,
        PassageModel model,
        IList<Poly> corridor,
        string layer,
        bool hatch,
        int transparencyPercent)
    {
        foreach (Poly polygon in corridor)
        {
            // Polygons with fewer than three vertices cannot enclose an area and are skipped.
            if (polygon.Count < 3)
            {
                continue;
            }

            Polyline line = ToPolyline(polygon, 0.0);
            Append(db, tr, line, layer, model.Id);

            if (!hatch)
            {
                continue;
            }

            // The solid hatch is a separate entity from the outline and gets its own tag, so Erase
            // removes both.
            Autodesk.AutoCAD.DatabaseServices.Hatch h = new Autodesk.AutoCAD.DatabaseServices.Hatch();
            // The hatch is appended to the space before its pattern, loop and evaluation are set.
            Append(db, tr, h, layer, model.Id);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            // Non-associative, so the hatch keeps its own boundary and is not tied to the outline
            // polyline.
            h.Associative = false;
            AppendLoop(h, polygon);
            h.EvaluateHatch(true);
            h.Transparency = PercentTransparency(transparencyPercent);
        }
    }

    private static void DrawFootprints(
        Database db,
        Transaction tr,
        PassageModel model,
        IList<VehicleState> states,
        IList<ChainLink> links)
    {
        string layer = model.Settings.LayerPrefix + LayerFactory.Footprints;
        // The picker returns indices into states, chosen from FootprintStep and FootprintAngleDeg.
        IList<int> picked = FootprintPicker.Pick(
            states, model.Settings.FootprintStep, model.Settings.FootprintAngleDeg);

        foreach (int index in picked)
        {
            var footprint = FootprintBuilder.Build(states[index], links);
            foreach (Poly polygon in footprint.Bodies)
            {
                if (polygon.Count < 3)
                {
                    continue;
                }

                Polyline line = ToPolyline(polygon, 0.0);
                Append(db, tr, line, layer, model.Id);
            }
        }
    }

    private static void DrawAxes(
        Database db,
        Transaction tr,
        PassageModel model,
        IList<VehicleState> states,
        IList<ChainLink> links)
    {
        string layer = model.Settings.LayerPrefix + LayerFactory.Axes;
        // След эквивалентной оси каждого звена по всем положениям.
        for (int link = 0; link < links.Count; link++)
        {
            // Links without a unit get neither a trace nor axle segments.
            VehicleUnit unit = links[link].Unit;
            if (unit == null)
            {
                continue;
            }

            // The trace follows the point at EquivalentAxleDist along the unit's local x axis,
            // placed in world coordinates for each state through that link's pose.
            double axleOffset = VehicleGeometry.EquivalentAxleDist(unit);
            Polyline axis = new Polyline();
            int vertex = 0;
            for (int i = 0; i < states.Count; i++)
            {
                Vec2 point = states[i].Poses[link].ToWorld(new Vec2(axleOffset, 0.0));
                axis.AddVertexAt(vertex, new Point2d(point.X, point.Y), 0.0, 0.0, 0.0);
                vertex++;
            }
            // With fewer than two states there is no segment; the polyline was never added to the
            // database, so it is disposed here rather than by the transaction.
            if (vertex < 2)
            {
                // Полилиния меньше чем из двух вершин не выводится.
                axis.Dispose();
                continue;
            }
            Append(db, tr, axis, layer, model.Id);
        }

        // В выбранных положениях — отрезок от передней кромки звена до точки на его длине.
        IList<int> picked = FootprintPicker.Pick(
            states, model.Settings.FootprintStep, model.Settings.FootprintAngleDeg);
        foreach (int index in picked)
        {
            VehicleState state = states[index];
            for (int link = 0; link < links.Count; link++)
            {
                VehicleUnit unit = links[link].Unit;
                if (unit == null)
                {
                    continue;
                }

                UnitPose pose = state.Poses[link];
                Vec2 front = pose.FrontEdge;
                // The segment runs from the pose's front edge to the local point at the unit's
                // length along its x axis.
                Vec2 rear = pose.ToWorld(new Vec2(unit.Length, 0.0));
                Line axle = new Line(
                    new Point3d(front.X, front.Y, 0.0),
                    new Point3d(rear.X, rear.Y, 0.0));
                Append(db, tr, axle, layer, model.Id);
            }
        }
    }

    private static void DrawPath(Database db, Transaction tr, PassageModel model, ICenterline path)
    {
        // Около 500 отрезков по длине пути, но шаг не меньше 0.2 м.
        double step = System.Math.Max(path.Length / 500.0, 0.2);
        IList<double> stations = PathSampler.SampleUniform(path, step);
        // A path sampled to fewer than two stations yields no polyline.
        if (stations.Count < 2)
        {
            return;
        }

        Polyline line = new Polyline();
        for (int i = 0; i < stations.Count; i++)
        {
            Vec2 point = path.PointAt(stations[i]);
            line.AddVertexAt(i, new Point2d(point.X, point.Y), 0.0, 0.0, 0.0);
        }

        string layer = model.Settings.LayerPrefix + LayerFactory.Path;
        Append(db, tr, line, layer, model.Id);
    }

    private static void DrawViolations(Database db, Transaction tr, PassageModel model,
        ICenterline path, CheckSummary summary)
    {
        if (summary.Violations.Count == 0)
        {
            return;
        }

        string layer = model.Settings.LayerPrefix + LayerFactory.Violation;
        foreach (Core.Check.Violation violation in summary.Violations)
        {
            double span = violation.ToStation - violation.FromStation;
            // A single-sample run has zero span and is marked with a zero-length Line at its
            // station.
            if (span <= 0.0)
            {
                Vec2 point = path.PointAt(violation.FromStation);
                Line mark = new Line(
                    new Point3d(point.X, point.Y, 0.0),
                    new Point3d(point.X, point.Y, 0.0));
                Append(db, tr, mark, layer, model.Id);
                continue;
            }

            // Samples the path from FromStation to ToStation: the delegate shifts the local
            // distance d by FromStation, and SagTolerance is passed on to the densifier.
            IList<Vec2> points = CurveDensifier.Sample(
                delegate(double d) { return path.PointAt(violation.FromStation + d); },
                span,
                model.Settings.SagTolerance);
            if (points.Count < 2)
            {
                continue;
            }

            Polyline line = new Polyline();
            for (int i = 0; i < points.Count; i++)
            {
                line.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0.0, 0.0, 0.0);
            }

            Append(db, tr, line, layer, model.Id);
        }
    }

    private static void Tag(Entity entity, string modelId)
    {
        // Group code 1001 carries the registered app name and 1000 the model Id string; TagOf
        // reads them back in that order.
        entity.XData = new ResultBuffer(
            new TypedValue(1001, AppName),
            new TypedValue(1000, modelId));
    }

    /// <summary>
    /// Returns the first string value after the app-name group, or null when the entity has no data
    /// for AppName or no string follows.
    /// </summary>
    internal static string TagOf(Entity entity)
    {
        ResultBuffer buffer = entity.GetXDataForApplication(AppName);
        if (buffer == null)
        {
            return null;
        }

        bool appSeen = false;
        foreach (TypedValue value in buffer)
        {
            if (value.TypeCode == 1001)
            {
                appSeen = true;
                continue;
            }

            if (appSeen && value.TypeCode == 1000)
            {
                return value.Value as string;
            }
        }

        return null;
    }

    private static void EnsureRegApp(Database db, Transaction tr)
    {
        RegAppTable table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The record is added only once; an existing one is reused.
        if (table.Has(AppName))
        {
            return;
        }

        table.UpgradeOpen();
        RegAppTableRecord record = new RegAppTableRecord { Name = AppName };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    private static Polyline ToPolyline(Poly polygon, double elevation)
    {
        Polyline polyline = new Polyline();
        for (int i = 0; i < polygon.Count; i++)
        {
            polyline.AddVertexAt(i,
                new Point2d(polygon.Points[i].X, polygon.Points[i].Y),
                0.0, 0.0, 0.0);
        }

        // The outline is always closed, so a vertex list without a repeated endpoint still forms a
        // shape.
        polyline.Closed = true;
        polyline.Elevation = elevation;
        return polyline;
    }

    private static void AppendLoop(Autodesk.AutoCAD.DatabaseServices.Hatch hatch, Poly polygon)
    {
        Point2dCollection points = new Point2dCollection(polygon.Count);
        DoubleCollection bulges = new DoubleCollection(polygon.Count);
        for (int i = 0; i < polygon.Count; i++)
        {
            points.Add(new Point2d(polygon.Points[i].X, polygon.Points[i].Y));
            // Zero bulges make every loop edge straight, matching the polygon's straight sides.
            bulges.Add(0.0);
        }

        hatch.AppendLoop(HatchLoopTypes.Outermost, points, bulges);
    }

    /// <summary>
    /// Процент прозрачности (ограничен 0–90) переводится в альфу AutoCAD,
    /// где 255 — полностью непрозрачно.
    /// </summary>
    private static Transparency PercentTransparency(int percent)
    {
        // The percentage is clamped to 0–90 and inverted into alpha; for example, 20% gives
        // round(0.8 × 255) = 204, and 150% is clamped to 90.
        int clamped = System.Math.Min(90, System.Math.Max(0, percent));
        byte alpha = (byte)System.Math.Round((100 - clamped) / 100.0 * 255.0);
        return new Transparency(alpha);
    }

    private static void Append(Database db, Transaction tr, Entity entity, string layer, string modelId)
    {
        // Layer and tag are set before the entity joins the space. It is then registered with the
        // transaction so it is committed or rolled back with the rest.
        entity.Layer = layer;
        Tag(entity, modelId);
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        space.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
    }
}
