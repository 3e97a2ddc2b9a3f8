/*
 * Draws a paving region into the drawing's current space inside the caller's transaction, and
 * erases its graphics again by region id. Draw first ensures the registered app and the paving
 * layer. It then emits either one SOLID hatch per tile colour or a single SOLID fill built from
 * the input loops. Finally it inserts a base marker block reference, and each created entity is
 * tagged with the model id and a role. EraseGraphics erases whatever Selection.FindByRegion
 * returns for a region id, and committing the transaction is left to the caller.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Paving.Cad
{
    internal static class PavingDrawer
    {
        /// <summary>
        /// EnsureBaseBlock reuses any existing definition with this name, so changing the marker
        /// geometry does not affect drawings that already contain the block.
        /// </summary>
        public const string BaseBlockName = "ALDETIX_PAVING_BASE";

        // Плитки рисуются штриховками SOLID, по одной на цвет. Если плиток больше
        // 100000 и детализация не задана, рисуется одна сплошная заливка контура.
        public static void Draw(Database db, Transaction tr, PavingRegionModel model, LayoutResult result)
        {
            // Runs before any Tag call below.
            EntityTagger.EnsureRegApp(db, tr);
            var layerId = LayerFactory.Ensure(db, tr, LayerFactory.PavingLayer);
            // The current space may be model or paper space; it is opened for write because
            // entities are appended to it.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            // The threshold is inclusive: 100000 tiles are drawn one by one, while 100001 tiles
            // without ForceDetail become a single fill.
            bool detailed = model.Input.ForceDetail || result.Tiles.Count <= 100000;
            if (detailed)
                DrawTiles(tr, space, layerId, model, result);
            else
                DrawFill(tr, space, layerId, model);

            DrawBaseMarker(db, tr, space, layerId, model);
        }

        private static void DrawTiles(Transaction tr, BlockTableRecord space, ObjectId layerId,
            PavingRegionModel model, LayoutResult result)
        {
            // Плитки группируются по цвету и пишутся штриховками SOLID с несколькими контурами.
            var byColor = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Pt2[]>>();
            foreach (var tile in result.Tiles)
            {
                // Grouping is by the full ARGB value, so two tiles that differ only in alpha get
                // separate hatches, even though both hatches end up with the same RGB colour.
                if (!byColor.TryGetValue(tile.ColorArgb, out var list))
                {
                    list = new System.Collections.Generic.List<Pt2[]>();
                    byColor[tile.ColorArgb] = list;
                }
                list.Add(tile.Poly);
            }

            foreach (var group in byColor)
            {
                var hatch = new Hatch();
                hatch.SetDatabaseDefaults();
                hatch.LayerId = layerId;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                // Alpha is dropped. For example, 0xFF336699 gives R=0x33, G=0x66 and B=0x99.
                hatch.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(
                    (byte)((group.Key >> 16) & 0xFF),
                    (byte)((group.Key >> 8) & 0xFF),
                    (byte)(group.Key & 0xFF));
                // As in DrawFill, the hatch joins the space and the transaction before its loops
                // are added.
                space.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                foreach (var poly in group.Value)
                    AppendLoop(hatch, poly);
                // The fill is evaluated once, after every tile outline of this colour has been
                // appended.
                hatch.EvaluateHatch(true);
                EntityTagger.Tag(hatch, model.Id, EntityTagger.RoleTiles);
            }
        }

        private static void DrawFill(Transaction tr, BlockTableRecord space, ObjectId layerId,
            PavingRegionModel model)
        {
            var hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            hatch.LayerId = layerId;
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            // Стиль Normal: вложенные контуры остаются выемками в заливке.
            hatch.HatchStyle = HatchStyle.Normal;
            space.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            // This path uses the input outlines rather than tiles, and it sets no colour beyond
            // the database defaults.
            foreach (var loop in model.Input.Loops)
                AppendLoop(hatch, loop);
            hatch.EvaluateHatch(true);
            EntityTagger.Tag(hatch, model.Id, EntityTagger.RoleFill);
        }

        private static void AppendLoop(Hatch hatch, Pt2[] loop)
        {
            // The loop must have at least one point, because loop[0] is read below.
            var vertices = new Point2dCollection(loop.Length);
            foreach (var point in loop)
                vertices.Add(new Point2d(point.X, point.Y));
            // Контур замыкается повторением первой вершины.
            vertices.Add(new Point2d(loop[0].X, loop[0].Y));
            // Every bulge is zero, so every edge is straight; the count includes the closing
            // vertex, giving a four-corner tile five vertices and five bulges.
            var bulges = new DoubleCollection(new double[vertices.Count]);
            hatch.AppendLoop(HatchLoopTypes.Default, vertices, bulges);
        }

        private static void DrawBaseMarker(Database db, Transaction tr, BlockTableRecord space,
            ObjectId layerId, PavingRegionModel model)
        {
            var blockId = EnsureBaseBlock(db, tr);
            var reference = new BlockReference(
                new Point3d(model.Input.BasePoint.X, model.Input.BasePoint.Y, 0.0), blockId);
            reference.LayerId = layerId;
            // Rotation is in radians and turns the block's 0.5-long +X stroke to the layout
            // direction.
            reference.Rotation = model.Input.AngleRad;
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            EntityTagger.Tag(reference, model.Id, EntityTagger.RoleBase);
        }

        // Отметка базы: крест и черта вдоль направления раскладки.
        private static ObjectId EnsureBaseBlock(Database db, Transaction tr)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (table.Has(BaseBlockName))
                return table[BaseBlockName];

            // Write access is requested only when the block has to be created, so the common path
            // keeps the table read-only.
            table.UpgradeOpen();
            var record = new BlockTableRecord { Name = BaseBlockName, Origin = Point3d.Origin };
            var id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            // The cross arms span 0.5 block units and the direction stroke is 0.5 long, and the
            // reference is inserted at scale 1.
            AddSegment(tr, record, -0.25, 0.0, 0.25, 0.0);
            AddSegment(tr, record, 0.0, -0.25, 0.0, 0.25);
            AddSegment(tr, record, 0.0, 0.0, 0.5, 0.0);
            return id;
        }

        private static void AddSegment(Transaction tr, BlockTableRecord record,
            double x0, double y0, double x1, double y1)
        {
            var line = new Line(new Point3d(x0, y0, 0.0), new Point3d(x1, y1, 0.0));
            record.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }

        public static void EraseGraphics(Database db, Transaction tr, string regionId)
        {
            var ids = Selection.FindByRegion(db, tr, regionId);
            foreach (var id in ids)
            {
                // Ids that do not open as entities are skipped, and entities are opened for write
                // because Erase needs it.
                if (!(tr.GetObject(id, OpenMode.ForWrite) is Entity entity))
                    continue;
                entity.Erase();
            }
        }
    }
}
