using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Cartogram.Sampling;
using Cartogram2;
using ZenroZo.Cartogram.Core.Model;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Cartogram
{
    /// <summary>
    /// Start of the cartogram: the ribbon panel, the grip overrule of the labels and one command per job.
    /// </summary>
    public class CartogramExtension : IExtensionApplication
    {
        public void Initialize()
        {
            // The ribbon may not exist yet at load time, so building it is deferred until it is
            // ready.
            RibbonBuilder.RunWhenRibbonReady(BuildRibbon);
            CartogramGripOverrule.EnableOverrule();
        }

        public void Terminate()
        {
            // The overrule enabled in Initialize is switched off here.
            CartogramGripOverrule.DisableOverrule();
        }

        private static void BuildRibbon()
        {
            RibbonTab tab = RibbonBuilder.GetOrCreateTab();
            // With no tab nothing is added; the commands still work from the command line.
            if (tab == null)
            {
                return;
            }

            RibbonPanel panel = RibbonBuilder.GetOrCreatePanel(tab, "ZENROZO_CARTOGRAM_PANEL", "Картограмма");
            RibbonBuilder.AddItemsToPanel(panel,
                RibbonBuilder.CreateLargeButton("Картограмма", "CARTOGRAM", "cartogram"),
                RibbonBuilder.CreateRowPanel(
                    RibbonBuilder.CreateSmallButton("Пересчитать", "CARTOGRAMEDIT", "cartogram_edit"),
                    RibbonBuilder.CreateSmallButton("Удалить", "CARTOGRAMERASE", "cartogram_erase"),
                    RibbonBuilder.CreateSmallButton("Подпись", "CARTOGRAMLABEL", "cartogram_label")),
                RibbonBuilder.CreateRowPanel(
                    RibbonBuilder.CreateSmallButton("Ведомости", "CARTOGRAMSHEET", "cartogram_sheet"),
                    RibbonBuilder.CreateSmallButton("В Excel", "CARTOGRAMEXPORT", "cartogram_export"),
                    RibbonBuilder.CreateSmallButton("Оформление", "CARTOGRAMSTYLES", "cartogram_styles")),
                RibbonBuilder.CreateMenuButton("О модуле", "cartogram_about",
                    RibbonBuilder.CreateMenuItem("О модуле", "CARTOGRAMABOUT", "cartogram_about"),
                    RibbonBuilder.CreateMenuItem("Что нового", "CARTOGRAMNEWS", "cartogram_news")));
        }

        /// <summary>
        /// CARTOGRAM - построить картограмму: окно настроек (поверхности, сетка, границы, метод, оформление),
        /// расчёт, чертёж и модель в словаре чертежа.
        /// </summary>
        [CommandMethod("CARTOGRAM")]
        public void Create()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            List<string> names;
            // The surface names are read in a short transaction of their own, because the modal
            // dialog and its pickers run outside any document lock.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                names = TinSurfaceHelper.GetSurfaceNames(db, tr);
                tr.Commit();
            }

            var outer = new List<PolygonWithHoles>();
            var inner = new List<PolygonWithHoles>();
            var lines = new List<Point2D[]>();
            using (var form = new CartogramSettingsForm(names, new StyleSettingsRepository()))
            {
                form.surfacePicker = () => TinSurfaceHelper.PickSurfaceName(ed, db);
                form.basePointPicker = () => PickBasePoint(ed);
                form.anglePicker = () => PickAngle(ed);
                // Each picker adds to the lists captured here and returns the running count for
                // the form to show; the clearers empty the list and return 0.
                form.outerContourPicker = () => { PickCurves(ed, db, true, c => outer.Add(new PolygonWithHoles(c))); return outer.Count; };
                form.exclusionPicker = () => { PickCurves(ed, db, true, c => inner.Add(new PolygonWithHoles(c))); return inner.Count; };
                form.featureLinePicker = () => { PickCurves(ed, db, false, lines.Add); return lines.Count; };
                form.outerContourClearer = () => { outer.Clear(); return 0; };
                form.exclusionClearer = () => { inner.Clear(); return 0; };
                form.featureLineClearer = () => { lines.Clear(); return 0; };
                if (AcApp.ShowModalDialog(form) != DialogResult.OK)
                {
                    ed.WriteMessage("\nПостроение отменено.");
                    return;
                }

                var region = new MapRegion
                {
                    FactSurfaceName = form.FactSurfaceName(),
                    ProjectSurfaceName = form.ProjectSurfaceName(),
                    OriginX = form.OriginX(),
                    OriginY = form.OriginY(),
                    CellWidth = form.StepX(),
                    CellHeight = form.StepY(),
                    Rotation = form.RotationDegrees() * Math.PI / 180.0,
                    Method = form.SelectedMethod(),
                    RoundDigits = form.RoundDigits(),
                    MergeThreshold = form.MergeThreshold(),
                    Name = form.CartogramName(),
                    SoilName = form.SoilName(),
                    Style = form.BuildStyleSettings()
                };
                // Only the outer ring of each picked contour is stored; PolygonWithHoles is
                // rebuilt from the rings in Compute.
                region.OuterRings.AddRange(outer.Select(p => p.Outer));
                region.InnerRings.AddRange(inner.Select(p => p.Outer));
                region.FeatureLines.AddRange(lines);
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    MapRegion result = Compute(db, tr, ed, region);
                    if (result != null)
                    {
                        DrawAndSave(db, tr, ed, result);
                    }
                }
            }
        }

        /// <summary>
        /// CARTOGRAMEDIT - пересчитать указанную картограмму по её сохранённым настройкам: перенесённые подписи
        /// и скрытые подписи сохраняются, прежние объекты заменяются новыми.
        /// </summary>
        [CommandMethod("CARTOGRAMEDIT")]
        public void Edit()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                MapRegion old = PickModel(ed, db, tr, "\nУкажите объект картограммы: ");
                if (old == null)
                {
                    return;
                }

                // Label offsets are read from the drawing into the old model before it is
                // recomputed, so that TransferAttributes below can carry moved and hidden labels
                // over to the new cells.
                LabelOffsetApplier.ApplyLabelOffsets(db, tr, old);
                // On a null result the transaction is disposed without a commit, so the drawing
                // and the stored model stay as they were, including anything ApplyLabelOffsets
                // changed.
                MapRegion region = Compute(db, tr, ed, old);
                if (region == null)
                {
                    return;
                }

                // Keeping the old identifier makes the saved model replace the old record instead
                // of adding a second cartogram.
                region.Identifier = old.Identifier;
                region.TableOffset = old.TableOffset;
                ModelMatcher.TransferAttributes(old, region);
                // The new entities carry the same identifier as the old ones, so erasing by that
                // identifier has to come before drawing; in the other order the fresh drawing
                // would be erased too.
                XDataHelper.EraseEntitiesWithXDataValue(db, tr, old.Identifier);
                DrawAndSave(db, tr, ed, region);
            }
        }

        /// <summary>CARTOGRAMERASE - удалить указанную картограмму и её модель.</summary>
        [CommandMethod("CARTOGRAMERASE")]
        public void Erase()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                MapRegion region = PickModel(doc.Editor, db, tr, "\nУкажите объект картограммы: ");
                if (region == null)
                {
                    return;
                }

                // The entities are erased before the model record is removed, both inside the same
                // transaction.
                XDataHelper.EraseEntitiesWithXDataValue(db, tr, region.Identifier);
                ModelRecordStore.RemoveModel(db, tr, region.Identifier);
                tr.Commit();
                doc.Editor.WriteMessage("\nКартограмма «" + region.Name + "» удалена.");
            }
        }

        /// <summary>
        /// CARTOGRAMLABEL - перенести подпись картограммы; выноска перестраивается, положение запоминается в модели.
        /// </summary>
        [CommandMethod("CARTOGRAMLABEL")]
        public void MoveLabel()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var options = new PromptEntityOptions("\nУкажите подпись картограммы: ");
            options.SetRejectMessage("\nНужен блок подписи картограммы.");
            options.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult picked = ed.GetEntity(options);
            if (picked.Status != PromptStatus.OK)
            {
                return;
            }

            BlockReference block;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                block = (BlockReference)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
                MapRegion region = FindModel(db, tr, block);
                string kind = XDataHelper.GetSecondXDataString(block);
                if (region == null || !BlockTextHelpers.IsCartogramBlock(block)
                    || !ElevationEditor.TryGetElevation(region, kind, XDataHelper.GetThirdXDataString(block), out Point2D anchor))
                {
                    ed.WriteMessage("\nЭто не подпись картограммы.");
                    return;
                }

                // The width is non-zero only for labels whose second xdata string equals that
                // string-table entry, and it is scaled by the block's X scale.
                double width = kind == Resources.StringTable.GetString149() ? CellLabelWriter.CalculateLabelWidth(region.Style) * block.ScaleFactors.X : 0;
                var jig = new BlockMoveJig(tr, block, new Point3d(anchor.X, anchor.Y, 0), region.Rotation, width);
                PromptResult dragged = ed.Drag(jig);
                // The jig's temporary entities are cleared before the status is checked, so they
                // are removed on cancel as well.
                jig.ClearEntities();
                if (dragged.Status != PromptStatus.OK)
                {
                    return;
                }

                BlockTextHelpers.MoveBlockToPoint(tr, block, jig.GetCurrentPoint());
                tr.Commit();
            }

            // This runs after the commit, so the grip-edit handling sees the moved position
            // already written to the database.
            CartogramGripOverrule.ApplyGripEdit(block);
        }

        /// <summary>
        /// CARTOGRAMSHEET - ведомость на чертеже: форма 7 по всем картограммам или ведомость объёмов по фигурам
        /// указанной картограммы.
        /// </summary>
        [CommandMethod("CARTOGRAMSHEET")]
        public void Sheet()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var kind = new PromptKeywordOptions("\nВедомость");
            kind.Keywords.Add("Форма7");
            kind.Keywords.Add("Фигуры");
            kind.Keywords.Default = "Форма7";
            kind.AllowNone = true;
            PromptResult choice = ed.GetKeywords(kind);
            if (choice.Status != PromptStatus.OK && choice.Status != PromptStatus.None)
            {
                return;
            }

            // An empty reply (Enter) leaves StringResult different from "Фигуры", so it falls back
            // to the Форма7 default.
            bool cells = choice.StringResult == "Фигуры";
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<MapRegion> regions = ModelRecordStore.LoadAllModels(db, tr);
                MapRegion region = cells ? PickModel(ed, db, tr, "\nУкажите объект картограммы: ") : null;
                // In Фигуры mode PickModel has already explained a failed pick; the "no cartogram"
                // message is written only when the drawing holds no models at all.
                if (cells ? region == null : regions.Count == 0)
                {
                    if (regions.Count == 0)
                    {
                        ed.WriteMessage("\nВ чертеже нет картограмм.");
                    }
                    return;
                }

                PromptPointResult point = ed.GetPoint("\nТочка вставки ведомости: ");
                if (point.Status != PromptStatus.OK)
                {
                    return;
                }

                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                if (cells)
                {
                    // The insertion point is picked in UCS and converted to WCS before the table
                    // is placed in the current space.
                    SummaryTableBuilder.AppendDetailTable(space, tr, point.Value.TransformBy(ed.CurrentUserCoordinateSystem), region);
                }
                else
                {
                    SummaryTableBuilder.AppendSummaryTable(space, tr, point.Value.TransformBy(ed.CurrentUserCoordinateSystem), regions);
                }
                tr.Commit();
            }
        }

        /// <summary>CARTOGRAMEXPORT - ведомость объёмов указанной картограммы в файл Excel.</summary>
        [CommandMethod("CARTOGRAMEXPORT")]
        public void Export()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            MapRegion region;
            // The model is read in a transaction that is closed before the modal dialog opens; the
            // export then works only from the loaded model.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                region = PickModel(ed, db, tr, "\nУкажите объект картограммы: ");
                tr.Commit();
            }
            if (region == null)
            {
                return;
            }

            using (var form = new ModeSelectionForm())
            {
                if (AcApp.ShowModalDialog(form) != DialogResult.OK)
                {
                    return;
                }

                var rows = new List<object[]>();
                string[] headers;
                if (form.GetSelectedMode() == Cartogram2.Layout.Grid)
                {
                    EarthworkInput grid = GridBuilder.BuildGrid(region, 0);
                    // Each row below must follow the column order of these headers.
                    headers = new[] { "Графа", "Насыпь, м3", "Выемка, м3" };
                    for (int i = 0; i < grid.Segments.Length; i++)
                    {
                        rows.Add(new object[] { grid.Segments[i], grid.LeftDepths[i], grid.RightDepths[i] });
                    }
                }
                else
                {
                    headers = new[] { "№", "Колонка", "Строка", "S насыпь", "S выемка", "V насыпь", "V выемка" };
                    foreach (VolumeRow row in VolumeRowMapper.ToVolumeRows(region))
                    {
                        rows.Add(new object[] { row.Number, row.Group, row.Kind, row.X, row.Y, row.Z, row.Weight });
                    }
                }

                string folder = AppPaths.GetExportFolder();
                Directory.CreateDirectory(folder);
                // Characters that are invalid in a file name are removed, so a cartogram name that
                // is empty or made only of such characters leaves just the separator and time
                // stamp.
                string name = string.Join("", region.Name.Split(Path.GetInvalidFileNameChars()));
                // The file name is the cleaned name, then "+" when the second option is checked or
                // "_" otherwise, then a time stamp to the second, for example
                // name_yyyyMMdd-HHmmss.xlsx. A repeat within the same second reuses the path.
                string path = Path.Combine(folder, name + (form.IsSecondOptionChecked() ? "+" : "_")
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".xlsx");
                ZipExporter.Export(path, region.Name, headers, rows);
                ed.WriteMessage("\nВедомость сохранена: " + path);
            }
        }

        /// <summary>CARTOGRAMSTYLES - наборы оформления картограммы.</summary>
        [CommandMethod("CARTOGRAMSTYLES")]
        public void Styles()
        {
            using (var form = new PresetListForm(new StyleSettingsRepository()))
            {
                AcApp.ShowModalDialog(form);
            }
        }

        /// <summary>CARTOGRAMABOUT - карточка модуля.</summary>
        [CommandMethod("CARTOGRAMABOUT")]
        public void About()
        {
            using (var dialog = new StartupDialog())
            {
                AcApp.ShowModalDialog(dialog);
            }
        }

        /// <summary>CARTOGRAMNEWS - что нового в модуле.</summary>
        [CommandMethod("CARTOGRAMNEWS")]
        public void News()
        {
            // ToString(3) shows major.minor.build.
            using (var form = new TextViewForm("Картограмма " + typeof(CartogramExtension).Assembly.GetName().Version.ToString(3)
                + "\r\n\r\n- расчёт объёмов методом квадратов, по средней отметке и точный по поверхностям;"
                + "\r\n- перенос подписей ручкой и командой CARTOGRAMLABEL, пересчёт с сохранением их положения;"
                + "\r\n- ведомости по форме 7 и по фигурам, экспорт в Excel, наборы оформления."))
            {
                AcApp.ShowModalDialog(form);
            }
        }

        /// <summary>
        /// Runs the calculation for the settings held in <paramref name="settings"/> (surface names, grid, borders,
        /// method) and returns the new model with those settings, or null with the reason written.
        /// </summary>
        private static MapRegion Compute(Database db, Transaction tr, Editor ed, MapRegion settings)
        {
            ObjectId firstId = TinSurfaceHelper.FindSurfaceId(db, tr, settings.FactSurfaceName);
            ObjectId secondId = TinSurfaceHelper.FindSurfaceId(db, tr, settings.ProjectSurfaceName);
            if (firstId.IsNull || secondId.IsNull)
            {
                // If both surfaces are missing, only the fact surface is named.
                ed.WriteMessage("\nНет поверхности «" + (firstId.IsNull ? settings.FactSurfaceName : settings.ProjectSurfaceName) + "».");
                return null;
            }

            TriangleMesh first = TinSurfaceHelper.ExtractSurfaceTriangles(tr, firstId, out Fingerprint firstPrint);
            TriangleMesh second = TinSurfaceHelper.ExtractSurfaceTriangles(tr, secondId, out Fingerprint secondPrint);
            // A changed surface only produces a warning; the calculation still goes ahead with the
            // current triangles. A model with no stored fingerprint is never compared.
            if (settings.FactFingerprint != null && !settings.FactFingerprint.Matches(firstPrint))
            {
                ed.WriteMessage("\nПоверхность «" + settings.FactSurfaceName + "» изменилась.");
            }
            if (settings.ProjectFingerprint != null && !settings.ProjectFingerprint.Matches(secondPrint))
            {
                ed.WriteMessage("\nПоверхность «" + settings.ProjectSurfaceName + "» изменилась.");
            }

            MapRegion region;
            try
            {
                region = TilingEngine.RunTiling(new TilingRequest
                {
                    FirstShape = new TriangleGrid(first),
                    SecondShape = new TriangleGrid(second),
                    Grid = new GridFrame(new Point2D(settings.OriginX, settings.OriginY), settings.CellWidth, settings.CellHeight, settings.Rotation),
                    ReferenceRegions = settings.OuterRings.Select(r => new PolygonWithHoles(r)).ToList(),
                    SubtractRegions = settings.InnerRings.Select(r => new PolygonWithHoles(r)).ToList(),
                    CutLines = settings.FeatureLines,
                    Mode = settings.Method,
                    Precision = settings.RoundDigits,
                    MinFillRatio = settings.MergeThreshold,
                    Title = settings.Name,
                    Notes = settings.SoilName
                });
            }
            catch (System.Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
            {
                ed.WriteMessage("\n" + ex.Message);
                return null;
            }

            // RunTiling returns a new model, so the style and surface names from the settings must
            // be copied over or the next CARTOGRAMEDIT would lose them.
            region.Style = settings.Style;
            region.FactSurfaceName = settings.FactSurfaceName;
            region.ProjectSurfaceName = settings.ProjectSurfaceName;
            // The fingerprints are replaced by the ones just read, so the next recalculation is
            // compared against the surfaces of this run and not the first one.
            region.FactFingerprint = firstPrint;
            region.ProjectFingerprint = secondPrint;
            return region;
        }

        /// <summary>Draws the cartogram, stores its model, commits and reports the volumes.</summary>
        private static void DrawAndSave(Database db, Transaction tr, Editor ed, MapRegion region)
        {
            // This commits the caller's transaction, so callers must not commit again and must not
            // use the transaction afterwards.
            int conflicts = CartogramDrawer.DrawCartogram(db, tr, region);
            ModelRecordStore.SaveModel(db, tr, region);
            tr.Commit();
            ed.WriteMessage("\nКартограмма «" + region.Name + "»: фигур " + region.Cells.Count
                + ", насыпь " + region.TotalFillVolume.ToString("F1", CultureInfo.InvariantCulture)
                + " м3, выемка " + region.TotalCutVolume.ToString("F1", CultureInfo.InvariantCulture) + " м3. "
                + SummaryFormatter.Summarize(region));
            if (conflicts > 0)
            {
                ed.WriteMessage("\nПодписей с наложением: " + conflicts + ".");
            }
        }

        /// <summary>The model of the cartogram a picked entity belongs to (by its xdata), or null.</summary>
        private static MapRegion PickModel(Editor ed, Database db, Transaction tr, string prompt)
        {
            PromptEntityResult picked = ed.GetEntity(prompt);
            if (picked.Status != PromptStatus.OK)
            {
                return null;
            }

            MapRegion region = FindModel(db, tr, (Entity)tr.GetObject(picked.ObjectId, OpenMode.ForRead));
            if (region == null)
            {
                ed.WriteMessage("\nОбъект не принадлежит картограмме.");
            }
            return region;
        }

        private static MapRegion FindModel(Database db, Transaction tr, Entity entity)
        {
            // All models are loaded on every call; the first one whose identifier appears in the
            // entity's xdata wins, and null is returned when none match.
            return ModelRecordStore.LoadAllModels(db, tr).FirstOrDefault(m => XDataHelper.HasXDataValue(entity, m.Identifier));
        }

        private static RangeValues PickBasePoint(Editor ed)
        {
            PromptPointResult point = ed.GetPoint("\nБазовая точка сетки: ");
            Point3d world = point.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Minimum carries the world X of the picked point and Maximum its world Y. The point
            // is converted from UCS to WCS, and null is returned on cancel.
            return point.Status == PromptStatus.OK ? new RangeValues { Minimum = world.X, Maximum = world.Y } : null;
        }

        private static double? PickAngle(Editor ed)
        {
            PromptPointResult from = ed.GetPoint("\nНачало оси X сетки: ");
            if (from.Status != PromptStatus.OK)
            {
                return null;
            }

            PromptPointResult to = ed.GetPoint(new PromptPointOptions("\nНаправление оси X: ") { UseBasePoint = true, BasePoint = from.Value });
            if (to.Status != PromptStatus.OK)
            {
                return null;
            }
            Vector3d axis = to.Value.TransformBy(ed.CurrentUserCoordinateSystem) - from.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // The result is in degrees in (-180, 180]; the form value is turned into radians when
            // the region is built. For example, an axis from (0,0) to (1,1) gives 45. Two equal
            // points give 0.
            return Math.Atan2(axis.Y, axis.X) * 180.0 / Math.PI;
        }

        /// <summary>Adds the vertices of each selected polyline (closed ones only when <paramref name="closed"/>).</summary>
        private static void PickCurves(Editor ed, Database db, bool closed, Action<Point2D[]> add)
        {
            PromptSelectionResult selection = ed.GetSelection();
            if (selection.Status != PromptStatus.OK)
            {
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject selected in selection.Value)
                {
                    // Only lightweight polylines are taken, and other objects are skipped
                    // silently. Open polylines are skipped when closed is true. Only the vertices
                    // are kept, so an arc segment becomes the chord between its end vertices.
                    if (tr.GetObject(selected.ObjectId, OpenMode.ForRead) is Polyline polyline && (!closed || polyline.Closed))
                    {
                        var points = new Point2D[polyline.NumberOfVertices];
                        for (int i = 0; i < points.Length; i++)
                        {
                            Point2d vertex = polyline.GetPoint2dAt(i);
                            points[i] = new Point2D(vertex.X, vertex.Y);
                        }
                        add(points);
                    }
                }
                tr.Commit();
            }
        }
    }
}
