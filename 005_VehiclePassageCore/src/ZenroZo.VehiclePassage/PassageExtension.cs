/*
 * Adds the "Проезд ТС" panel to the shared ribbon and implements five commands. PASSAGE loads the
 * saved defaults and the vehicle library, then shows the passage dialog under one document lock
 * and one transaction. The dialog's path button picks an entity inside that same transaction. The
 * command then reads the chosen path, using a station range when the path is an alignment, and
 * passes the model and its points to PassageService.Build. PASSAGEUPDATE and PASSAGEERASE get a
 * passage through the tag read from a picked entity and load its model from PassageStore. Changes
 * are committed only on success, and any uncommitted transaction is rolled back when it is
 * disposed. Defaults and user vehicles are stored as JSON files in ProfileFolder.
 */
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Windows;
using ZenroZo.Sdk;
using ZenroZo.VehiclePassage.Cad;
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.VehiclePassage.Ui;

using AdskApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ZenroZo.VehiclePassage
{
    /// <summary>
    /// Модуль «Проезд ТС»: панель на вкладке ZenroZo и команды построения, обновления и удаления
    /// проезда, настроек по умолчанию и библиотеки машин.
    /// </summary>
    public class PassageExtension : IExtensionApplication
    {
        /// <summary>Папка файлов пользователя: машины и настройки по умолчанию.</summary>
        internal static string ProfileFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aldetix", "VehiclePassage");

        /// <summary>
        /// These paths are recomputed on every access, so a change to ProfileFolder applies to the
        /// next command.
        /// </summary>
        private static string VehiclesPath => Path.Combine(ProfileFolder, "vehicles.json");
        private static string SettingsPath => Path.Combine(ProfileFolder, "settings.json");

        public void Initialize()
        {
            AldetixRibbon.WhenReady(BuildRibbon);
        }

        public void Terminate() { }

        private static void BuildRibbon()
        {
            RibbonTab tab = AldetixRibbon.EnsureTab();
            // With no tab, the panel is not built and no message is shown.
            if (tab == null)
            {
                return;
            }

            RibbonPanel panel = AldetixRibbon.EnsurePanel(tab, "ZENROZO_PASSAGE_PANEL", "Проезд ТС");
            // The second argument of each button repeats the name of a command declared below, so
            // renaming a command needs the same change here.
            panel.Source.Items.Add(AldetixRibbon.MakeButton("Проезд", "PASSAGE", "passage_build"));
            panel.Source.Items.Add(AldetixRibbon.MakeColumn(
                AldetixRibbon.MakeSmallButton("Обновить", "PASSAGEUPDATE", "passage_update"),
                AldetixRibbon.MakeSmallButton("Удалить", "PASSAGEERASE", "passage_erase"),
                AldetixRibbon.MakeSmallButton("Настройки", "PASSAGESETTINGS", "passage_settings")));
            panel.Source.Items.Add(AldetixRibbon.MakeButton("Машины", "PASSAGELIBRARY", "passage_library"));
        }

        /// <summary>
        /// PASSAGE - построить проезд: машина, путь и параметры в диалоге, расчёт и вывод в транзакции
        /// чертежа, итог - в окне отчёта.
        /// </summary>
        [CommandMethod("PASSAGE")]
        public void Build()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, the command returns without a message.
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            PassageSettings defaults = LoadDefaults();
            // A new library is built on every run. It reads the built-in resource and the current
            // user file, so vehicles saved in PASSAGELIBRARY show up here.
            IList<Vehicle> vehicles = new VehicleLibrary(VehiclesPath).All().ToList();

            // The lock and the transaction must span the whole dialog, because the path button's
            // callback reads entities through tr while the dialog is open.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PassageDialog dialog = null;
                // The lambda captures the variable, not its value. By the time the button runs it,
                // dialog holds the form, which PickPath needs as the owner window.
                dialog = new PassageDialog(vehicles, () => PickPath(ed, tr, dialog, defaults.SagTolerance), defaults);
                using (dialog)
                {
                    // Returning on cancel disposes the transaction without a commit, so nothing is
                    // written.
                    if (AdskApp.ShowModalDialog(dialog) != DialogResult.OK)
                    {
                        ed.WriteMessage("\nПостроение отменено.");
                        return;
                    }

                    Vehicle vehicle = dialog.SelectedVehicle;
                    // FromHandle returns Null for an empty handle or for a handle the drawing no
                    // longer has. Both cases end in the message below.
                    ObjectId pathId = FromHandle(db, dialog.PathHandle);
                    if (vehicle == null || pathId.IsNull)
                    {
                        ed.WriteMessage(vehicle == null ? "\nМашина не выбрана." : "\nЛиния пути не выбрана.");
                        return;
                    }

                    PassageSettings settings = dialog.BuildSettings();
                    // Допуск прогиба задаётся только в настройках по умолчанию
                    settings.SagTolerance = defaults.SagTolerance;

                    // The id is a GUID in "N" format: 32 hex digits with no hyphens. PathHandle is
                    // stored so PASSAGEUPDATE can read the line again.
                    var model = new PassageModel
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Vehicle = vehicle,
                        Settings = settings,
                        PathHandle = dialog.PathHandle,
                    };
                    PathReadResult read;
                    // Only an alignment stores a station range. For any other path, StationFrom
                    // and StationTo stay 0, and the whole line is read.
                    if (dialog.PathIsAlignment)
                    {
                        model.StationFrom = dialog.StationFrom;
                        model.StationTo = dialog.StationTo;
                        read = PathReader.ReadAlignmentRange(tr, pathId, model.StationFrom, model.StationTo, settings.SagTolerance);
                    }
                    else
                    {
                        read = PathReader.Read(tr, pathId, settings.SagTolerance);
                    }

                    // Failing here also leaves the transaction uncommitted.
                    if (!read.Ok)
                    {
                        ed.WriteMessage("\n" + read.Error);
                        return;
                    }

                    Finish(ed, tr, PassageService.Build(db, tr, model, read.Points));
                }
            }
        }

        /// <summary>
        /// PASSAGEUPDATE - перестроить выбранный проезд по сохранённой модели.
        /// </summary>
        [CommandMethod("PASSAGEUPDATE")]
        public void Update()
        {
            // As with PASSAGE, the update is committed only when Finish sees a successful result.
            RunOnPicked("\nВыберите объект проезда для обновления: ", (db, tr, ed, model) =>
                Finish(ed, tr, PassageService.Update(db, tr, model)));
        }

        /// <summary>
        /// PASSAGEERASE - удалить выбранный проезд и его запись; линия пути остаётся.
        /// </summary>
        [CommandMethod("PASSAGEERASE")]
        public void EraseCommand()
        {
            RunOnPicked("\nВыберите объект проезда для удаления: ", (db, tr, ed, model) =>
            {
                PassageService.Erase(db, tr, model);
                // Erasing commits unconditionally. RunOnPicked leaves committing to the action,
                // and without this call the erase would be rolled back.
                tr.Commit();
                ed.WriteMessage("\nПроезд «" + model.Vehicle.Name + "» удалён.");
            });
        }

        /// <summary>
        /// PASSAGESETTINGS - настройки по умолчанию для следующих построений.
        /// </summary>
        [CommandMethod("PASSAGESETTINGS")]
        public void Settings()
        {
            // The dialog starts from the current defaults. The file is written only on OK with a
            // non-null Result, so cancelling leaves the saved defaults unchanged.
            using (SettingsDialog dialog = new SettingsDialog(LoadDefaults()))
            {
                if (AdskApp.ShowModalDialog(dialog) == DialogResult.OK && dialog.Result != null)
                {
                    // File.WriteAllText throws if the folder is missing, so the folder is created
                    // first.
                    Directory.CreateDirectory(ProfileFolder);
                    File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dialog.Result, PassageJson.Options));
                }
            }
        }

        /// <summary>
        /// PASSAGELIBRARY - библиотека машин.
        /// </summary>
        [CommandMethod("PASSAGELIBRARY")]
        public void Library()
        {
            using (LibraryDialog dialog = new LibraryDialog(new VehicleLibrary(VehiclesPath)))
            {
                // The dialog result is ignored, because VehicleLibrary writes the user file itself
                // on each add, remove or import.
                AdskApp.ShowModalDialog(dialog);
            }
        }

        private static PassageSettings LoadDefaults()
        {
            // With no file, the defaults are the initializers in PassageSettings.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<PassageSettings>(File.ReadAllText(SettingsPath), PassageJson.Options)
                : new PassageSettings();
        }

        /// <summary>Фиксирует удачный расчёт и показывает его итог.</summary>
        private static void Finish(Editor ed, Transaction tr, BuildResult result)
        {
            // On failure, the message goes to the command line and the transaction stays
            // uncommitted, so the caller's disposal rolls back anything drawn. The report is shown
            // in both cases.
            if (result.Ok)
            {
                tr.Commit();
            }
            else
            {
                ed.WriteMessage("\n" + result.Message);
            }

            using (ReportDialog report = new ReportDialog(result.ToText()))
            {
                AdskApp.ShowModalDialog(report);
            }
        }

        /// <summary>Выбор объекта проезда и загрузка его модели по метке в расширенных данных.</summary>
        private static void RunOnPicked(string prompt, Action<Database, Transaction, Editor, PassageModel> action)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The pick happens before the lock and transaction are opened. A cancelled pick
            // returns silently.
            PromptEntityResult picked = ed.GetEntity(prompt);
            if (picked.Status != PromptStatus.OK)
            {
                return;
            }

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // GetEntity returns only entities, so the cast holds. A missing tag or a tag with
                // no stored model both end in the same message.
                string id = PassageDrawer.TagOf((Entity)tr.GetObject(picked.ObjectId, OpenMode.ForRead));
                PassageModel model = id == null ? null : PassageStore.Load(db, tr, id);
                if (model == null)
                {
                    ed.WriteMessage("\nЭто не объект проезда.");
                    return;
                }

                // The action must commit its own changes, because this method only disposes the
                // transaction.
                action(db, tr, ed, model);
            }
        }

        /// <summary>Выбор линии пути по кнопке диалога: полилиния, отрезок, дуга, характерная линия или трасса.</summary>
        private static PathPick PickPath(Editor ed, Transaction tr, Form owner, double sag)
        {
            // StartUserInteraction hides the modal dialog owned by this handle while the user
            // picks, and restores it when disposed.
            using (ed.StartUserInteraction(owner.Handle))
            {
                PromptEntityResult picked = ed.GetEntity("\nВыберите линию пути: ");
                if (picked.Status != PromptStatus.OK)
                {
                    // Null tells the dialog that picking was cancelled.
                    return null;
                }

                var entity = (Entity)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
                var pick = new PathPick { Handle = entity.Handle.ToString() };
                // The path is read once here so the dialog can show an error, and for an alignment
                // its name and station limits, before the user confirms.
                PathReadResult read = PathReader.Read(tr, picked.ObjectId, sag);
                pick.Error = read.Error;
                // Cases are tried in order, and the first matching type wins. Any other entity
                // gets the label "Кривая".
                pick.Kind = entity switch
                {
                    Alignment => "Трасса",
                    FeatureLine => "Характерная линия",
                    Polyline => "Полилиния",
                    Line => "Отрезок",
                    Arc => "Дуга",
                    _ => "Кривая",
                };
                pick.AlignmentName = read.AlignmentName;
                pick.StationStart = read.AlignmentStart;
                pick.StationEnd = read.AlignmentEnd;
                return pick;
            }
        }

        private static ObjectId FromHandle(Database db, string handle)
        {
            // Handle.ToString writes hexadecimal, so base 16 parses it back; for example, "2A5"
            // gives 677. A string that is not hex makes Convert.ToInt64 throw.
            return !string.IsNullOrEmpty(handle)
                && db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId id) ? id : ObjectId.Null;
        }
    }
}
