/*
 * Lets the user click tiles of a region one after another, setting each to the given material type
 * and redrawing the region after every change. Each accepted click runs in its own transaction, in
 * this order: rebuild the layout to find the tile under the point, record an override keyed by
 * tile id, erase and redraw the region's tagged entities, then save the model. The loop ends when
 * the point prompt returns any status but OK.
 */
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Dialogs;
using Strings;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace App.PaverLayout;

internal static class PlacementCommand {
    public static void RunPlacementLoop(Database database, Editor ed, PavingRegionModel model, string type) {
        while (true) {
            PromptPointResult result = ed.GetPoint(StringTable.Text374());

            if (result.Status != PromptStatus.OK)
                break;

            using (Transaction tr = database.TransactionManager.StartTransaction()) {
                LayoutResult index = LayoutGenerator.BuildLayout(model.Input, new PavingRegionBuilder());
                // Converts the picked point from UCS to world coordinates to match the layout.
                Point3d point = result.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                TilePiece tile = LayoutGenerator.FindPieceAt(model.Input, index, new Vector2(point.X, point.Y));

                if (tile == null) {
                    ed.WriteMessage(StringTable.Text375());
                    // Nothing changed, but committing still closes the transaction normally.
                    tr.Commit();
                    continue;
                }

                model.Input.MaterialOverrides[tile.Id] = type;
                PavingDrawer.EraseTagged(database, tr, model.Id);
                // The layout is rebuilt after the override so the new material is drawn; the first
                // layout served only for hit-testing.
                PavingDrawer.DrawPaving(database, tr, model, LayoutGenerator.BuildLayout(model.Input, new PavingRegionBuilder()));
                RegionStore.SaveRegion(database, tr, model);
                tr.Commit();
            }

            ed.Regen();
        }
    }
}
