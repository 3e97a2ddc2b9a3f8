/*
 * Lets the user recolor single tiles of a paving region by clicking them until Enter or cancel.
 * Each click runs in its own transaction. The layout is generated to find the tile under the
 * point, and the color override is stored under that tile's key. The region's graphics are then
 * erased, redrawn from a fresh layout and saved with the model.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZenroZo.Paving.Core.Clip;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Paving.Cad
{
    internal static class PaintPicker
    {
        public static void Run(Database db, Editor ed, PavingRegionModel model, string colorName)
        {
            while (true)
            {
                var pick = ed.GetPoint("\nПлитка для перекраски (Enter - выход): ");
                if (pick.Status != PromptStatus.OK)
                    return;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var result = LayoutEngine.Generate(model.Input, new Clipper2Bridge());
                    var hit = LayoutEngine.HitTest(model.Input, result,
                        new Pt2(pick.Value.X, pick.Value.Y));
                    // A miss commits the empty transaction and asks again without redrawing.
                    if (hit == null)
                    {
                        ed.WriteMessage("\nВ этой точке плитки нет.\n");
                        tr.Commit();
                        continue;
                    }

                    // A second click on the same tile overwrites its earlier override.
                    model.Input.Overrides[hit.Key] = colorName;
                    PavingDrawer.EraseGraphics(db, tr, model.Id);
                    var regenerated = LayoutEngine.Generate(model.Input, new Clipper2Bridge());
                    PavingDrawer.Draw(db, tr, model, regenerated);
                    PavingStore.Save(db, tr, model);
                    tr.Commit();
                }
                // Экран обновляется после фиксации транзакции.
                ed.Regen();
            }
        }
    }
}
