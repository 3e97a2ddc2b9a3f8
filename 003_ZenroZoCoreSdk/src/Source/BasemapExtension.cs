/*
 * Adds a ribbon panel and commands to AutoCAD that build, rebuild, erase and configure a raster
 * basemap in the active drawing. BASEMAP gets the drawing's coordinate system, offering to assign
 * one through MAPCSASSIGN if it has none. It then loops a dialog in which the user can pick an
 * area several times, and builds inside a document lock and a transaction that is committed only
 * on success. BASEMAPUPDATE and BASEMAPERASE work from the job stored in the drawing; an update
 * erases the old raster and rebuilds in the same transaction. RunBuild, shared by build and
 * update, wraps BasemapService with a progress window and turns cancellation into a false result.
 * Settings are read again from the default path on each command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.Basemap.Cad;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Basemap.Ui;
using ZenroZo.Geo;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using ZenroZo.Sdk;
using Autodesk.Windows;

namespace ZenroZo.Basemap
{
    /// <summary>
    /// Implements IExtensionApplication, so AutoCAD calls Initialize when the assembly loads and
    /// Terminate when it unloads; the CommandMethod attributes on the instance methods register the
    /// commands.
    /// </summary>
    public class BasemapExtension : IExtensionApplication
    {
        public void Initialize()
        {
            // The ribbon is built later, through the callback passed to WhenReady, rather than
            // inside Initialize itself.
            AldetixRibbon.WhenReady(BuildRibbon);
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release on unload.
        /// </summary>
        public void Terminate() { }

        private static void BuildRibbon()
        {
            RibbonTab tab = AldetixRibbon.EnsureTab();
            // If EnsureTab yields no tab, no panel is added and the commands stay reachable only
            // by typing them.
            if (tab == null)
            {
                return;
            }

            RibbonPanel panel = AldetixRibbon.EnsurePanel(tab, "ZENROZO_BASEMAP_PANEL", "Диспетчер карт");
            // The second argument of each button is the command it runs, matching a CommandMethod
            // name in this class.
            panel.Source.Items.Add(AldetixRibbon.MakeButton("Подложка", "BASEMAP", "basemap_build"));
            // The four small buttons are stacked in one column beside the large BASEMAP button.
            panel.Source.Items.Add(AldetixRibbon.MakeColumn(
                AldetixRibbon.MakeSmallButton("Обновить", "BASEMAPUPDATE", "basemap_update"),
                AldetixRibbon.MakeSmallButton("Удалить", "BASEMAPERASE", "basemap_erase"),
                AldetixRibbon.MakeSmallButton("Настройки", "BASEMAPSETTINGS", "basemap_settings"),
                AldetixRibbon.MakeSmallButton("О модуле", "BASEMAPABOUT", "basemap_about")));
        }

        /// <summary>
        /// Карточка модуля.
        /// </summary>
        [CommandMethod("BASEMAPABOUT")]
        public void About()
        {
            // Shown modally; the using block disposes the form after it closes.
            using (AboutDialog dialog = new AboutDialog())
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// BASEMAP - построить подложку: источник из каталога, охват окном либо рамкой
        /// выбранных объектов, построение в транзакции чертежа.
        /// </summary>
        [CommandMethod("BASEMAP")]
        public void Build()
        {
            // With no active document there is no drawing to work on, so the command quietly does
            // nothing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            CoordSystemService service = new CoordSystemService();
            // Reading the settings here means changes saved by BASEMAPSETTINGS take effect on the
            // next run without a restart.
            BasemapSettings settings = new BasemapSettingsStore(BasemapSettingsStore.DefaultPath).Load();

            // An empty code means the drawing has no coordinate system. AssignThroughProduct
            // writes its own messages, so a null from it just ends the command.
            string csCode = service.ActiveCode(db);
            if (string.IsNullOrEmpty(csCode))
            {
                csCode = AssignThroughProduct(ed, service, db);
                if (string.IsNullOrEmpty(csCode))
                {
                    return;
                }
            }

            IList<TileSource> sources = SourceCatalog.Load(SourceCatalog.DefaultUserPath);
            // Initial zoom level offered by the dialog; the user's choice comes back through
            // SelectedZoom.
            int defaultZoom = 16;

            // Stays null until a pick succeeds, and is checked again once the dialog closes.
            PickedArea area = null;
            TileSource source;
            int zoom;
            using (BasemapDialog dialog = new BasemapDialog(sources, settings, defaultZoom))
            {
                DialogResult result;
                // Retry from the dialog means the user asked to pick an area: the dialog closes,
                // the pick happens in the drawing, and Run reopens it. Any other result ends the
                // loop.
                for (;;)
                {
                    result = dialog.Run();
                    if (result != DialogResult.Retry)
                    {
                        break;
                    }

                    // A failed pick prints its error and reopens the dialog, keeping whatever area
                    // was picked before.
                    PickedArea picked = PickArea(doc, ed, dialog.Request, dialog.Margin);
                    if (!picked.Ok)
                    {
                        ed.WriteMessage("\n" + picked.Error);
                        continue;
                    }

                    area = picked;
                    // The geodetic box only feeds the dialog's sketch; the job itself keeps
                    // drawing coordinates.
                    GeoBox box = ToGeoBox(service, csCode, area, settings.GridNodes);
                    dialog.SetArea(box, Describe(area));
                }

                // Any result other than OK cancels, even if an area was already picked.
                if (result != DialogResult.OK)
                {
                    ed.WriteMessage("\nПостроение отменено.");
                    return;
                }

                source = dialog.SelectedSource;
                zoom = dialog.SelectedZoom;
            }

            // Covers the case where the user pressed OK without ever picking an area.
            if (area is null)
            {
                ed.WriteMessage("\nОбласть не задана, построение отменено.");
                return;
            }

            // The lock and the transaction span the whole build. If RunBuild returns false, the
            // transaction is disposed without Commit and everything it wrote is rolled back.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BasemapJob job = new BasemapJob
                {
                    SourceId = source.Id,
                    MinX = area.MinX, MinY = area.MinY, MaxX = area.MaxX, MaxY = area.MaxY,
                    Zoom = zoom, CsCode = csCode
                };

                if (RunBuild(db, tr, ed, service, settings, job, source))
                {
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// BASEMAPUPDATE - перестроить подложку по сохранённому заданию. Прежняя вставка
        /// удаляется в той же транзакции; при неудаче транзакция не фиксируется и
        /// прежняя подложка остаётся без изменений.
        /// </summary>
        [CommandMethod("BASEMAPUPDATE")]
        public void Update()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            CoordSystemService service = new CoordSystemService();
            BasemapSettings settings = new BasemapSettingsStore(BasemapSettingsStore.DefaultPath).Load();

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The job saved with the drawing holds the source, extent, zoom and coordinate
                // system code; null means the drawing has no stored basemap.
                BasemapJob job = DrawingStore.Load(db, tr);
                if (job is null)
                {
                    ed.WriteMessage("\nПодложка не найдена, используйте BASEMAP.");
                    tr.Commit();
                    return;
                }

                IList<TileSource> sources = SourceCatalog.Load(SourceCatalog.DefaultUserPath);
                TileSource source = null;
                // Linear search by Id in which the first match wins. A source since removed from
                // the catalog leaves source null.
                foreach (TileSource candidate in sources)
                {
                    if (candidate.Id == job.SourceId)
                    {
                        source = candidate;
                        break;
                    }
                }

                if (source is null)
                {
                    ed.WriteMessage("\nИсточник " + job.SourceId + " отсутствует в каталоге.");
                    tr.Commit();
                    return;
                }

                // Erasing before the rebuild, in the same transaction, means a failed RunBuild
                // rolls the erase back too, and the old raster survives.
                RasterInserter.Erase(db, tr, job);

                if (RunBuild(db, tr, ed, service, settings, job, source))
                {
                    tr.Commit();
                }
                else
                {
                    ed.WriteMessage("\nОбновление отменено - прежняя подложка сохранена без изменений.");
                }
            }
        }

        /// <summary>
        /// BASEMAPERASE - удалить подложку чертежа.
        /// </summary>
        [CommandMethod("BASEMAPERASE")]
        public void EraseCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BasemapJob job = DrawingStore.Load(db, tr);
                if (job is null)
                {
                    ed.WriteMessage("\nПодложка не найдена.");
                    tr.Commit();
                    return;
                }

                // The inserted raster is erased first and the stored job removed afterwards, so a
                // later BASEMAPUPDATE finds nothing. The image file itself is not touched.
                RasterInserter.Erase(db, tr, job);
                DrawingStore.Remove(db, tr);
                ed.WriteMessage("\nПодложка удалена. Файл " + job.FileName + " остался на диске.");
                tr.Commit();
            }
        }

        /// <summary>
        /// Выбор области подложки: окном либо рамкой выбранных объектов с отступом margin.
        /// </summary>
        private static PickedArea PickArea(Document doc, Editor ed, AreaRequest request, double margin)
        {
            // A window pick needs no transaction. A selection pick reads entities, so it gets its
            // own lock and transaction, and only that path uses margin. This runs while the dialog
            // loop is active, outside any build transaction.
            if (request == AreaRequest.DrawBoundary)
            {
                return AreaPicker.ByWindow(ed);
            }

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                PickedArea area = AreaPicker.BySelection(ed, tr, margin);
                tr.Commit();
                return area;
            }
        }

        private static string Describe(PickedArea area)
        {
            // Width and height of the area in drawing units, with no decimals and an invariant
            // culture; for example, 1234.6 by 500.2 gives "1235 x 500 м".
            double w = area.MaxX - area.MinX;
            double h = area.MaxY - area.MinY;
            return w.ToString("F0", CultureInfo.InvariantCulture) + " x "
                 + h.ToString("F0", CultureInfo.InvariantCulture) + " м";
        }

        /// <summary>
        /// У чертежа не назначена система координат: предлагается выбор из библиотеки и
        /// назначение командой MAPCSASSIGN. Возвращает назначенный код либо null при отказе.
        /// </summary>
        private static string AssignThroughProduct(Editor ed, CoordSystemService cs, Database db)
        {
            ed.WriteMessage("\nУ чертежа нет системы координат - без неё подложку не привязать.");

            IList<CsDefinition> library;
            try
            {
                // The coordinate system library may fail to load. The user is then told to assign
                // a system by hand, and null ends the build.
                library = cs.Library();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nНе удалось прочитать библиотеку систем координат: "
                    + GeoLocationCs.Describe(ex));
                ed.WriteMessage("\nНазначьте систему координат командой MAPCSASSIGN и повторите BASEMAP.");
                return null;
            }

            string code;
            using (CsPickDialog picker = new CsPickDialog(library))
            {
                // Both a cancelled picker and an empty selection count as refusal.
                if (picker.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(picker.SelectedCode))
                {
                    ed.WriteMessage("\nСистема координат не выбрана, построение отменено.");
                    return null;
                }

                code = picker.SelectedCode;
            }

            try
            {
                // Runs MAPCSASSIGN synchronously with the picked code as its argument; if the
                // command throws, the build is abandoned.
                ed.Command("_MAPCSASSIGN", code);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nMAPCSASSIGN не принял код " + code + ": "
                    + GeoLocationCs.Describe(ex));
                return null;
            }

            // The code is read back from the drawing to confirm the assignment took, and the
            // returned value is the one the drawing reports, not the picked one.
            string assigned = cs.ActiveCode(db);
            if (string.IsNullOrEmpty(assigned))
            {
                ed.WriteMessage("\nСистема координат " + code + " не назначилась. "
                    + "Назначьте её командой MAPCSASSIGN вручную и повторите BASEMAP.");
                return null;
            }

            ed.WriteMessage("\nНазначена система координат " + assigned + ".");
            return assigned;
        }

        /// <summary>
        /// Диагностика чтения СК: GEOLOCATION и код, возвращаемый продуктом.
        /// </summary>
        [CommandMethod("BASEMAPCSDIAG")]
        public void CoordSystemDiagnostics()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            // First prints how the drawing's GEOLOCATION data is read.
            ed.WriteMessage("\n" + GeoLocationCs.Describe(db));

            string interop;
            // The legacy probe may throw; catching it lets the remaining diagnostic lines still
            // print.
            try
            {
                interop = CoordSystemInteropProbe(db);
            }
            catch (System.Exception ex)
            {
                interop = "ошибка: " + ex.Message;
            }

            ed.WriteMessage("\nAcMapCoordsysCoreMgd (легаси Map Classic): " + interop);
            // Prints the code the build commands actually use, so it can be compared with the
            // legacy reading above.
            ed.WriteMessage("\nCoordSystemService.ActiveCode: " + Quoted(new CoordSystemService().ActiveCode(db)));
        }

        private static string CoordSystemInteropProbe(Database db)
        {
            return Quoted(new CoordSystemService().LegacyCode(db));
        }

        private static string Quoted(string value)
        {
            // Empty or null becomes "(пусто)", and anything else is wrapped in double quotes, so
            // an empty code can't be mistaken for a blank value.
            return string.IsNullOrEmpty(value) ? "(пусто)" : "\"" + value + "\"";
        }

        /// <summary>
        /// BASEMAPSETTINGS - диалог настроек подложки.
        /// </summary>
        [CommandMethod("BASEMAPSETTINGS")]
        public void Settings()
        {
            // The dialog opens on the current saved settings; nothing is written unless it closes
            // with OK.
            BasemapSettingsStore store = new BasemapSettingsStore(BasemapSettingsStore.DefaultPath);
            using (SettingsDialog dialog = new SettingsDialog(store.Load()))
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    store.Save(dialog.Result);
                }
            }
        }

        /// <summary>
        /// Само построение с окном прогресса. Возвращает true при успехе.
        /// </summary>
        private static bool RunBuild(Database db, Transaction tr, Editor ed, CoordSystemService cs,
            BasemapSettings settings, BasemapJob job, TileSource source)
        {
            // A new service is built on each call with the settings read by the calling command.
            BasemapService service = new BasemapService(cs, settings);

            using (ProgressDialog progress = new ProgressDialog("Загрузка подложки"))
            {
                // Show is modeless, so the window stays up while Build reports stage, done and
                // total through the callback and watches progress.Token for cancellation.
                progress.Show();
                try
                {
                    BuildOutcome outcome = service.Build(db, tr, job, source,
                        (done, total, stage) => progress.Report(done, total, stage), progress.Token);

                    // A failed outcome makes the caller skip Commit, so nothing from this build
                    // stays in the drawing.
                    if (!outcome.Ok)
                    {
                        ed.WriteMessage("\n" + outcome.Error);
                        return false;
                    }

                    ed.WriteMessage("\nПодложка построена: " + outcome.ImagePath);
                    // Missing tiles still count as success; only their areas of the image stay
                    // transparent.
                    if (outcome.MissingTiles > 0)
                    {
                        ed.WriteMessage("\nНе получено тайлов: " + outcome.MissingTiles
                            + " - эти места остались прозрачными.");
                    }

                    return true;
                }
                catch (System.OperationCanceledException)
                {
                    // Cancelling through the progress token ends up here; tiles already downloaded
                    // stay in the cache.
                    ed.WriteMessage("\nЗагрузка отменена. Скачанные тайлы остались в кэше.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Рамка в геодезических координатах по углам области - для эскиза диалога.
        /// </summary>
        private static GeoBox ToGeoBox(CoordSystemService cs, string csCode, PickedArea area, int nodes)
        {
            // The grid uses a quarter of the configured node count, but never fewer than 4; for
            // example, 32 gives 8, and 10 gives 4 because 10 / 4 is 2 in integer division.
            WarpGrid grid = GridSampler.Build(cs, csCode,
                area.MinX, area.MinY, area.MaxX, area.MaxY,
                System.Math.Max(4, nodes / 4));

            // Only two opposite corners are mapped, and the Min/Max below keep the box well
            // ordered even if the mapping reverses an axis.
            grid.Map(area.MinX, area.MinY, out double lonA, out double latA);
            grid.Map(area.MaxX, area.MaxY, out double lonB, out double latB);
            return new GeoBox(System.Math.Min(lonA, lonB), System.Math.Min(latA, latB),
                              System.Math.Max(lonA, lonB), System.Math.Max(latA, latB));
        }
    }
}
