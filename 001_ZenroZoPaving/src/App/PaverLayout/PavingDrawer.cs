/*
 * Writes a computed paving layout into the current space as hatches, plus a small base-marker
 * block reference, all on one layer and tagged with the region id through XData. DrawPaving first
 * makes sure the XData application name and the layer exist. It then draws either one hatch per
 * tile colour or, for large undetailed layouts, a single outline hatch. EraseTagged removes every
 * entity carrying a region's tag, so a caller can erase and redraw a region in one transaction, as
 * the placement loop does.
 */
using System.Collections.Generic;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Strings;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace App.PaverLayout;

internal static class PavingDrawer {
    public const string PavingBaseName = "ALDETIX_PAVING_BASE";

    public static void DrawPaving(Database database, Transaction tr, PavingRegionModel model, LayoutResult scene) {
        XDataHelper.EnsureRegApp(database, tr);
        ObjectId layerId = LayerHelper.EnsureLayer(database, tr, StringTable.Text376());
        BlockTableRecord space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);

        // Per-tile hatches are drawn when the region is detailed or the piece count is within
        // LayoutGenerator.MaxItemCount; otherwise only the outline is drawn.
        if (model.Input.IsDetailed || scene.Pieces.Count <= LayoutGenerator.MaxItemCount)
            DrawTiles(tr, space, layerId, model, scene);
        else
            DrawOutline(tr, space, layerId, model, scene);

        // The base marker is skipped in Second mode.
        if (model.Input.Mode != PanelMode.Second)
            DrawBaseMarker(database, tr, space, layerId, model);
    }

    private static void DrawTiles(Transaction tr, BlockTableRecord space, ObjectId layerId, PavingRegionModel model, LayoutResult scene) {
        // Groups tile polygons by ARGB value, so each colour becomes one hatch with many loops.
        Dictionary<int, List<Vector2[]>> groups = new Dictionary<int, List<Vector2[]>>();

        foreach (TilePiece tile in scene.Pieces) {
            if (!groups.TryGetValue(tile.ColorArgb, out List<Vector2[]> list)) {
                list = new List<Vector2[]>();
                groups[tile.ColorArgb] = list;
            }

            list.Add(tile.Polygon);
        }

        foreach (KeyValuePair<int, List<Vector2[]>> group in groups) {
            Hatch hatch = new Hatch();

            hatch.SetDatabaseDefaults();
            hatch.LayerId = layerId;
            hatch.SetHatchPattern(HatchPatternType.PreDefined, StringTable.Text377());
            // Only the RGB bytes are used and alpha is dropped; 0xFF8040C0 gives red 0x80, green
            // 0x40 and blue 0xC0.
            hatch.Color = Color.FromRgb((byte)((group.Key >> 16) & 0xff), (byte)((group.Key >> 8) & 0xff), (byte)(group.Key & 0xff));
            // The hatch is appended and registered with the transaction before its loops are added
            // and evaluated.
            space.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            foreach (Vector2[] polygon in group.Value)
                AppendLoop(hatch, polygon);

            hatch.EvaluateHatch(true);
            // The region id plus a type string lets EraseTagged and the XData readers find this
            // hatch.
            XDataHelper.SetTaggedData(hatch, model.Id, StringTable.Text378());
        }
    }

    private static void DrawOutline(Transaction tr, BlockTableRecord space, ObjectId layerId, PavingRegionModel model,
        LayoutResult scene) {
        Hatch hatch = new Hatch();

        hatch.SetDatabaseDefaults();
        hatch.LayerId = layerId;
        hatch.SetHatchPattern(HatchPatternType.PreDefined, StringTable.Text377());
        // Normal style alternates fill for nested loops, so an outline inside another becomes a
        // hole.
        hatch.HatchStyle = HatchStyle.Normal;
        space.AppendEntity(hatch);
        tr.AddNewlyCreatedDBObject(hatch, true);

        // Uses the layout's outlines when there are any, else the input areas.
        foreach (Vector2[] polygon in scene.Outlines.Count > 0 ? scene.Outlines : model.Input.Areas) {
            AppendLoop(hatch, polygon);
        }

        hatch.EvaluateHatch(true);
        XDataHelper.SetTaggedData(hatch, model.Id, StringTable.Text379());
    }

    private static void AppendLoop(Hatch hatch, Vector2[] polygon) {
        Point2dCollection vertices = new Point2dCollection(polygon.Length);

        foreach (Vector2 vertex in polygon)
            vertices.Add(new Autodesk.AutoCAD.Geometry.Point2d(vertex.X, vertex.Y));

        // Repeats the first vertex to close the loop; an empty polygon throws here.
        vertices.Add(new Autodesk.AutoCAD.Geometry.Point2d(polygon[0].X, polygon[0].Y));

        // One zero bulge per vertex, so every loop edge is straight.
        DoubleCollection bulges = new DoubleCollection(new double[vertices.Count]);
        hatch.AppendLoop(HatchLoopTypes.Default, vertices, bulges);
    }

    private static void DrawBaseMarker(Database database, Transaction tr, BlockTableRecord space, ObjectId layerId, PavingRegionModel model) {
        ObjectId id = EnsureBaseBlock(database, tr);
        // Placed at the input origin and turned by the input rotation, so the marker's +X stroke
        // shows the layout direction.
        BlockReference reference = new BlockReference(new Point3d(model.Input.Origin.X, model.Input.Origin.Y, 0), id);

        reference.LayerId = layerId;
        reference.Rotation = model.Input.Rotation;
        space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        XDataHelper.SetTaggedData(reference, model.Id, StringTable.Text347());
    }

    private static ObjectId EnsureBaseBlock(Database database, Transaction tr) {
        BlockTable blocks = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);

        // The block definition is created once per drawing and reused by later markers.
        if (blocks.Has(StringTable.Text380()))
            return blocks[StringTable.Text380()];

        blocks.UpgradeOpen();
        BlockTableRecord record = new BlockTableRecord {
            Name = StringTable.Text380(),
            Origin = Point3d.Origin,
        };
        ObjectId id = blocks.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);

        // The block is a 0.5-wide cross at the origin plus a 0.5 stroke along +X.
        AddBlockLine(tr, record, -0.25, 0, 0.25, 0);
        AddBlockLine(tr, record, 0, -0.25, 0, 0.25);
        AddBlockLine(tr, record, 0, 0, 0.5, 0);
        return id;
    }

    private static void AddBlockLine(Transaction tr, BlockTableRecord record, double x0, double y0, double x1, double y1) {
        Line line = new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
        record.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
    }

    public static void EraseTagged(Database database, Transaction tr, string id) {
        foreach (ObjectId objectId in EntityFinder.FindEntityIdsByTag(database, tr, id)) {
            // Objects that do not open as Entity are skipped.
            Entity entity = tr.GetObject(objectId, OpenMode.ForWrite) as Entity;

            entity?.Erase();
        }
    }
}
