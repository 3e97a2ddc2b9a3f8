/*
 * Registers the paving commands in AutoCAD (about, catalog, create, edit, refresh, place, erase,
 * burst, report), builds a ribbon at load time, and attaches a grip overrule on load and detaches
 * it on unload. Most commands run through RunTransacted, which locks the active document, opens
 * one transaction, runs the body, commits, and writes any exception to the command line instead of
 * rethrowing it. Create and edit both end in RunDialogAndRebuild, which connects editor callbacks
 * to the layout dialog and replaces the stored input only after the user confirms. Paint and
 * report first gather data in one transaction, then show forms and do placement, table insertion
 * or export outside it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using ZenroZo.Paving.Core.Model;
using App.PaverLayout;
using Dialogs;
using Strings;
using AcadDBMgd = Autodesk.AutoCAD.DatabaseServices;

using DocManager = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AdskApp     = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ZenroZo.Paving
{
    /// <summary>
    /// Initialize and Terminate are the load and unload hooks, and the overrule attached in
    /// Initialize is detached in Terminate.
    /// </summary>
    public class PavingExtension : IExtensionApplication
    {
        public void Initialize()
        {
            // BuildRibbon is passed as a delegate rather than called here, so the factory decides
            // when the ribbon is built.
            ApplicationUiFactory.InitializeRibbon(BuildRibbon);

            BlockRotateGripOverrule.Attach();
        }

        /// <summary>
        /// Only the overrule is detached here; nothing is removed from the ribbon.
        /// </summary>
        public void Terminate() => BlockRotateGripOverrule.Detach();

        private static void BuildRibbon()
        {
            var tab = ApplicationUiFactory.CreateRibbonTab();
            // With no tab the ribbon is silently skipped, and the commands stay available from the
            // command line.
            if (tab is null) return;

            // The panel gets three kinds of content: one large button, a row of two buttons, and
            // six more buttons added through AddRowPanel.
            var regionPanel = ApplicationUiFactory.CreateRibbonPanel(tab, StringTable.Text047(), StringTable.Text048());

            regionPanel.Source.Items.Add(ApplicationUiFactory.CreateLargeButton(
                StringTable.Text048(), StringTable.Text049(), StringTable.Text050()));

            regionPanel.Source.Items.Add(ApplicationUiFactory.CreateRibbonRow(new RibbonItem[]
            {
                ApplicationUiFactory.CreateButton(StringTable.Text051(), StringTable.Text052(),
                    StringTable.Text053()),
                ApplicationUiFactory.CreateButton(StringTable.Text054(), StringTable.Text055(),
                    StringTable.Text056()),
            }));

            // Unlike the two items above, this row is handed the panel itself rather than being
            // added to regionPanel.Source.Items.
            ApplicationUiFactory.AddRowPanel(
                regionPanel,
                new RibbonItem[]
                {
                    ApplicationUiFactory.CreateButton(StringTable.Text057(), StringTable.Text058(),
                        StringTable.Text059()),
                    ApplicationUiFactory.CreateButton(StringTable.Text060(), StringTable.Text061(),
                        StringTable.Text062()),
                    ApplicationUiFactory.CreateButton(StringTable.Text063(), StringTable.Text064(),
                        StringTable.Text065()),
                    ApplicationUiFactory.CreateButton(StringTable.Text066(), StringTable.Text067(),
                        StringTable.Text068()),
                    ApplicationUiFactory.CreateButton(StringTable.Text069(), StringTable.Text070(),
                        StringTable.Text071()),
                    ApplicationUiFactory.CreateButton(StringTable.Text072(), StringTable.Text073(),
                        StringTable.Text074()),
                });
        }

        [CommandMethod("PAVINGABOUT")]
        public void About()
        {
            // This dialog is shown with its own ShowDialog rather than AdskApp.ShowModalDialog,
            // and its result is ignored.
            using var dialog = new AboutDialog();
            dialog.ShowDialog();
        }

        [CommandMethod("PAVINGCATALOG")]
        public void Catalog()
        {
            // The catalog runs with no transaction and no document lock.
            using var frm = new PaverCatalogForm();
            AdskApp.ShowModalDialog(frm);
        }

        [CommandMethod("PAVING")]
        public void Add()
        {
            RunTransacted((db, tr, ed) =>
            {
                // A null mode means the mode form was not closed with OK; the lambda returns and
                // RunTransacted commits an empty transaction.
                var mode = PickCreationMode();
                if (mode is null) return;

                // The GUID becomes the region's Id, which erase and burst later use to find the
                // entities tagged for this region.
                var model = new PavingRegionModel { Id = Guid.NewGuid().ToString(StringTable.Text391()) };
                model.Input.Mode = mode.Value;
                switch (mode)
                {
                    // In this mode the areas are picked directly, and the origin is the first
                    // point of the first area, so an empty result throws here; RunTransacted
                    // reports it and the transaction is never committed.
                    case PanelMode.None:
                        var candidates = BoundaryExtractor.PickBoundary(ed, tr);
                        if (candidates is null) return;
                        model.Input.Areas = candidates;
                        model.Input.Origin = candidates[0][0];
                        break;
                    // Every other mode uses one border path plus the settings dialog.
                    default:
                        var path = BoundarySelector.SelectBoundary(ed, tr);
                        if (path is null) return;
                        model.Input.Settings.Border = path;
                        // This origin is provisional; it is overwritten below from the dialog's
                        // border, because the dialog can pick a different path through
                        // PatternSource.
                        model.Input.Origin = path.Points[0];
                        var surveyDlg = new SettingsDialog(model.Input.Settings, mode.Value);
                        try
                        {
                            // The closure captures surveyDlg so that picking a path in the drawing
                            // is done through StartUserInteraction on this dialog's handle.
                            surveyDlg.PatternSource = () => PickPathFromDialog(ed, tr, surveyDlg);
                            // Cancelling returns before the settings are copied, and the finally
                            // block still disposes the dialog.
                            if (AdskApp.ShowModalDialog(surveyDlg) != System.Windows.Forms.DialogResult.OK)
                                return;
                            // The dialog's Options replace the settings object as a whole rather
                            // than being merged into it.
                            model.Input.Settings = surveyDlg.Options;
                            model.Input.Origin = surveyDlg.Options.Border.Points[0];
                        }
                        finally { surveyDlg.Dispose(); }
                        break;
                }
                // Both branches meet here with Input.Mode, Origin and either Areas or Settings
                // filled in.
                RunDialogAndRebuild(db, tr, ed, model);
            });
        }

        [CommandMethod("PAVINGEDIT")]
        public void Edit()
        {
            RunTransacted((db, tr, ed) =>
            {
                // A null model means no region was picked, so nothing changes and the empty
                // transaction commits.
                var model = RegionPicker.PickRegion(db, tr, ed);
                if (model is null) return;
                RunDialogAndRebuild(db, tr, ed, model);
            });
        }

        /// <summary>
        /// The layout dialog gets five callbacks that reach back into the editor: a point prompt,
        /// two angle pickers, a path picker and a preview. The model's input changes only if the
        /// dialog returns OK and ConfirmReplace agrees; either refusal returns before the
        /// description is written.
        /// </summary>
        private static void RunDialogAndRebuild(
            AcadDBMgd.Database db, AcadDBMgd.Transaction tr, Editor ed, PavingRegionModel model)
        {
            using (var dialog = new PaverLayoutDialog(model.Input))
            {
                dialog.gapProvider = () =>
                {
                    // StartUserInteraction on the dialog's handle lets the user pick in the
                    // drawing while the modal dialog is open; disposing its result hands control
                    // back to the dialog.
                    using (ed.StartUserInteraction(dialog.Handle))
                        return PointPicker.PromptPoint(ed, StringTable.Text399());
                };
                dialog.readAngleSource = () => PointPicker2.PickAngle(ed, dialog);
                dialog.readSecondAngleSource = () => PointPicker2.PickEntityAngle(ed, tr, dialog);
                dialog.patternFormFactory = owner => PickPathFromDialog(ed, tr, owner);
                // The preview is drawn from whatever input the dialog passes in, not from
                // model.Input, which is still unchanged at this point.
                dialog.resultCallback = input => LayoutPreview.ShowLayoutPreview(ed, dialog, input);
                if (AdskApp.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                    return;

                // ConfirmReplace compares the stored input with the dialog's; declining keeps
                // model.Input as it was.
                if (!RegionPicker.ConfirmReplace(model.Input, dialog.GetInput()))
                    return;

                model.Input = dialog.GetInput();
            }

            ed.WriteMessage(RegionPicker.DescribeRegion(db, tr, model));
        }

        /// <summary>
        /// Shared by the settings dialog and the layout dialog so that both pick a path the same
        /// way.
        /// </summary>
        private static Polyline2 PickPathFromDialog(
            Editor ed, AcadDBMgd.Transaction tr, System.Windows.Forms.Form owner)
        {
            using (ed.StartUserInteraction(owner.Handle))
                return BoundarySelector.SelectBoundary(ed, tr);
        }

        private static PanelMode? PickCreationMode()
        {
            using var dialog = new ModeSelectForm();
            // The cast gives the conditional a nullable type, so any result other than OK yields
            // null.
            return AdskApp.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK
                ? (PanelMode?)null
                : dialog.SelectedMode;
        }

        [CommandMethod("PAVINGUPDATE")]
        public void Update()
        {
            RunTransacted((db, tr, ed) =>
            {
                var model = RegionPicker.PickRegion(db, tr, ed);
                if (model is null) return;

                // Regions in mode None have no border path to resolve, so they go straight to the
                // description.
                if (model.Input.Mode != PanelMode.None)
                {
                    var input = model.Input;
                    // Edits go to a copy so the original stays intact for the ConfirmReplace
                    // comparison and remains in place if the user backs out.
                    var refreshed = input.Copy();
                    try
                    {
                        // ResolveBoundary re-reads the saved border from the drawing and throws
                        // InvalidOperationException when it cannot be reused, which leads to the
                        // prompt below.
                        refreshed.Settings.Border = BoundarySelector.ResolveBoundary(db, tr, input.Settings.Border);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Path is gone or can't be reused. Ask the user whether to pick
                        // a replacement.
                        ed.WriteMessage(StringTable.Text008() + ex.Message
                            + StringTable.Text392());

                        var result = System.Windows.Forms.MessageBox.Show(
                            ex.Message + StringTable.Text393(),
                            StringTable.Text048(),
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Question);

                        // Answering No, or picking nothing below, returns with model.Input
                        // untouched; the transaction still commits, but with no changes.
                        if (result != System.Windows.Forms.DialogResult.Yes)
                            return;

                        Polyline2? picked = BoundarySelector.SelectBoundary(ed, tr);
                        if (picked is null)
                            return;

                        refreshed.Settings.Border = picked;
                    }

                    // The same confirmation step as the dialog path, comparing the old input with
                    // the refreshed copy.
                    if (!RegionPicker.ConfirmReplace(input, refreshed))
                        return;

                    model.Input = refreshed;
                }

                ed.WriteMessage(RegionPicker.DescribeRegion(db, tr, model));
            });
        }

        [CommandMethod("PAVINGPAINT")]
        public void Paint()
        {
            // The document is fetched here as well because it is needed outside RunTransacted, for
            // the later lock and the error report.
            var doc = DocManager.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            try
            {
                PavingRegionModel? model = null;
                // The lambda only assigns the captured local, so the transaction has committed and
                // closed before the picker form and the placement loop run.
                RunTransacted((db, tr, ed) =>
                    model = RegionPicker.PickRegion(db, tr, ed));
                if (model is null) return;

                string layoutName;
                using (var dialog = new LayoutPickerForm(model.Input))
                {
                    // Both a cancelled form and an OK with no selected layout name abort the
                    // command.
                    if (AdskApp.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK
                        || dialog.SelectedLayoutName is null) return;
                    layoutName = dialog.SelectedLayoutName;
                }

                // The placement loop receives the database and editor but no transaction, and it
                // runs under this document lock only.
                using (doc.LockDocument())
                    PlacementCommand.RunPlacementLoop(doc.Database, doc.Editor, model,
                                              layoutName);
            }
            catch (System.Exception ex) { Report(doc.Editor, ex); }
        }

        [CommandMethod("PAVINGERASE")]
        public void Erase()
        {
            RunTransacted((db, tr, ed) =>
            {
                var model = RegionPicker.PickRegion(db, tr, ed);
                if (model is null) return;
                // Tagged entities are erased before the stored region is deleted, and both happen
                // in one transaction, so if the deletion throws, the erasures are discarded as
                // well.
                PavingDrawer.EraseTagged(db, tr, model.Id);
                RegionStore.DeleteRegion(db, tr, model.Id);
                ed.WriteMessage(StringTable.Text394());
            });
        }

        [CommandMethod("PAVINGBURST")]
        public void Burst()
        {
            RunTransacted((db, tr, ed) =>
            {
                var model = RegionPicker.PickRegion(db, tr, ed);
                if (model is null) return;
                // Unlike erase, the entities stay in the drawing: the stored region is deleted and
                // each tagged object is opened for write so its tag data can be cleared; objects
                // that are not entities are skipped by the pattern match.
                RegionStore.DeleteRegion(db, tr, model.Id);
                foreach (var polyId in EntityFinder.FindEntityIdsByTag(db, tr, model.Id))
                {
                    if (tr.GetObject(polyId, AcadDBMgd.OpenMode.ForWrite)
                        is AcadDBMgd.Entity ent)
                        XDataHelper.ClearTaggedData(ent);
                }
                ed.WriteMessage(StringTable.Text395());
            });
        }

        [CommandMethod("PAVINGREPORT")]
        public void ShowReport()
        {
            var doc = DocManager.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            try
            {
                // The rows stay null when there are no regions or every region failed, which the
                // check after the transaction relies on.
                List<SummaryRow>? rows = null;
                RunTransacted((db, tr, ed) =>
                {
                    var regions = RegionStore.LoadAllRegions(db, tr);
                    if (regions.Count == 0)
                    {
                        ed.WriteMessage(StringTable.Text384());
                        return;
                    }

                    var usageItems = new List<LayoutEntry>();
                    foreach (var model in regions)
                    {
                        try
                        {
                            // Each region's layout is generated again from its stored input with a
                            // new builder.
                            var result = LayoutGenerator.BuildLayout(
                                model.Input, new PavingRegionBuilder());
                            usageItems.Add(new LayoutEntry
                            {
                                Input = model.Input,
                                Cells = result,
                            });
                        }
                        catch (LayoutLimitException ex)
                        {
                            // Skip this region from the aggregate, but surface the reason on the
                            // command line so the user knows which region is missing and why.
                            ed.WriteMessage(StringTable.Text396() + model.Input.Name
                                + StringTable.Text397() + ex.Message + StringTable.Text008());
                        }
                    }

                    // Reached when every region threw LayoutLimitException.
                    if (usageItems.Count == 0)
                    {
                        ed.WriteMessage(StringTable.Text398());
                        return;
                    }

                    rows = SummaryBuilder.Build(usageItems);
                });

                if (rows is null)
                    return;

                using var dialog = new SummaryForm(rows);
                if (AdskApp.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                    return;

                // When confirmed, the summary is inserted as a table; otherwise the form's title
                // decides whether anything is exported.
                if (dialog.IsConfirmed())
                {
                    // The point is picked outside any transaction, and the insertion then gets a
                    // new one.
                    var points = doc.Editor.GetPoint(StringTable.Text075());
                    if (points.Status != PromptStatus.OK)
                        return;

                    RunTransacted((db, tr, ed) =>
                        TableBuilder.InsertTable(db, tr, points.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem), rows, dialog.GetPercent()));
                    return;
                }

                // Only these two titles lead to an export; any other title ends the command with
                // no output.
                if (dialog.GetTitle() == StringTable.Text076() || dialog.GetTitle() == StringTable.Text077())
                {
                    string fmt = dialog.GetTitle();
                    // The default file name joins a fixed prefix with the chosen title, and the
                    // filter is picked from the same title.
                    using var fileDialog = new System.Windows.Forms.SaveFileDialog
                    {
                        Filter = fmt == StringTable.Text076()
                            ? StringTable.Text079()
                            : StringTable.Text078(),
                        FileName = StringTable.Text080() + fmt,
                    };
                    if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;

                    // The title chosen at the check above also selects the writer here, CSV for
                    // one title and the report format for the other.
                    if (fmt == StringTable.Text076())
                        SummaryExporter.SaveCsv(fileDialog.FileName, rows, dialog.GetPercent());
                    else
                        SummaryExporter.SaveReport(fileDialog.FileName, rows, dialog.GetPercent());

                    doc.Editor.WriteMessage(StringTable.Text081() + fileDialog.FileName + StringTable.Text008());
                }
            }
            catch (System.Exception ex)
            {
                Report(doc.Editor, ex);
            }
        }

        private static void RunTransacted(
            Action<AcadDBMgd.Database, AcadDBMgd.Transaction, Editor> body)
        {
            var doc = DocManager.DocumentManager.MdiActiveDocument;
            // With no active document the body never runs, and callers that depend on captured
            // results see them unset.
            if (doc is null) return;

            try
            {
                // The lock is taken before the transaction and released after it is disposed. If
                // the body throws, Commit is skipped, so disposing the uncommitted transaction
                // discards its changes; the exception is then reported here rather than rethrown.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    body(doc.Database, tr, doc.Editor);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Report(doc.Editor, ex); }
        }

        /// <summary>
        /// Wraps the exception message in string-table text so that every command reports failures
        /// in the same form.
        /// </summary>
        private static void Report(Editor ed, System.Exception ex)
            => ed.WriteMessage(StringTable.Text082() + ex.Message + StringTable.Text008());
    }
}
