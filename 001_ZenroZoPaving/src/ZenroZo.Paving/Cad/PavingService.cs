/*
 * Connects the layout engine to the drawing for commands that work on an existing paving region.
 * Rebuild generates the layout before touching the drawing, then erases the old graphics, draws
 * the new result and saves the model, all in the caller's transaction. Resolve finds which stored
 * region model a command should act on.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZenroZo.Paving.Core.Clip;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Paving.Cad
{
    internal static class PavingService
    {
        // Перестраивает раскладку из сохранённых входных данных: стирает прежнюю
        // графику, рисует заново и сохраняет модель. Если плиток слишком много,
        // чертёж не меняется и возвращается сообщение.
        public static string Rebuild(Database db, Transaction tr, PavingRegionModel model)
        {
            LayoutResult result;
            try
            {
                // Only PavingTooManyTilesException is caught, and it returns before EraseGraphics
                // runs.
                result = LayoutEngine.Generate(model.Input, new Clipper2Bridge());
            }
            catch (PavingTooManyTilesException ex)
            {
                return $"\nСлишком много плиток для раскладки: {ex.Message}\nУменьшите площадь или возьмите изделие крупнее.\n";
            }

            PavingDrawer.EraseGraphics(db, tr, model.Id);
            PavingDrawer.Draw(db, tr, model, result);
            PavingStore.Save(db, tr, model);

            // The message gives the tile count, then each warning on its own line.
            string message = "\nРаскладка построена: плиток " + result.Tiles.Count + ".\n";
            foreach (var warning in result.Warnings)
                message += warning + "\n";
            return message;
        }

        // Находит модель редактируемой раскладки: выбранный объект, если он принадлежит
        // раскладке, единственная раскладка в чертеже, либо уточнение указанием.
        public static PavingRegionModel Resolve(Database db, Transaction tr, Editor ed)
        {
            var pre = ed.SelectImplied();
            if (pre.Status == PromptStatus.OK)
            {
                // The first preselected object that carries a region id and is not a table decides
                // the region; the rest of the selection is ignored.
                foreach (SelectedObject selected in pre.Value)
                {
                    var entity = tr.GetObject(selected.ObjectId, OpenMode.ForRead) as Entity;
                    if (entity == null || !IsRegionEntity(entity))
                        continue;
                    var id = EntityTagger.GetRegionId(entity);
                    if (id != null)
                        return PavingStore.Load(db, tr, id);
                }
            }

            var all = PavingStore.LoadAll(db, tr);
            // With exactly one region stored, it is used without prompting.
            if (all.Count == 1)
                return all[0];
            if (all.Count == 0)
            {
                ed.WriteMessage("\nВ чертеже нет раскладок мощения.\n");
                return null;
            }

            var pick = ed.GetEntity("\nВыберите раскладку (щёлкните по мощению): ");
            if (pick.Status != PromptStatus.OK)
                return null;
            var entity2 = tr.GetObject(pick.ObjectId, OpenMode.ForRead) as Entity;
            // An untagged entity passes IsRegionEntity because its role is null, but GetRegionId
            // then returns null and the message below rejects it.
            var regionId = entity2 != null && IsRegionEntity(entity2) ? EntityTagger.GetRegionId(entity2) : null;
            if (regionId == null)
            {
                ed.WriteMessage("\nЭтот объект не относится к раскладке мощения.\n");
                return null;
            }
            return PavingStore.Load(db, tr, regionId);
        }

        // Таблица раскладки не считается её графикой.
        private static bool IsRegionEntity(Entity entity)
        {
            // Returns true for untagged entities as well; the region id check that follows filters
            // them out.
            return EntityTagger.GetRole(entity) != EntityTagger.RoleTable;
        }
    }
}
