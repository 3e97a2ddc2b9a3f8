/*
 * Reacts to grip editing of block references that carry a given xdata application. When a grip
 * edit of a cartogram label block ends, it rebuilds that label's leader and stores the new label
 * offset in the owning region model. EnableOverrule and DisableOverrule keep at most one shared
 * instance registered. OnGripStatusChanged passes only finished grip edits of cartogram blocks to
 * ApplyGripEdit and reports any exception on the active editor. ApplyGripEdit does its work inside
 * one document-locked transaction: it finds the region, erases the old tagged lines, appends a
 * fresh label, updates the elevation entry and saves the region.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Cartogram2;
using Resources;
namespace Cartogram
{
    internal sealed class CartogramGripOverrule : GripOverrule
    {
        /// <summary>
        /// The single registered instance; null means nothing is registered.
        /// </summary>
        private static CartogramGripOverrule _instance;
        public static void EnableOverrule()
        {
            // A second call to Enable returns early, so the overrule is never added twice.
            if (_instance != null)
            {
                return;
            }
            _instance = new CartogramGripOverrule();
            _instance.SetXDataFilter(StringTable.GetString419());
            Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), _instance, true);
            Overrule.Overruling = true;
        }
        public static void DisableOverrule()
        {
            if (_instance == null)
            {
                return;
            }
            Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), _instance);
            _instance.Dispose();
            _instance = null;
        }
        public override void OnGripStatusChanged(Entity entity, GripStatus status)
        {
            base.OnGripStatusChanged(entity, status);
            // Intermediate grip statuses are ignored; only the end of a grip edit triggers the
            // update.
            if (status != GripStatus.GripsDone)
            {
                return;
            }
            if (!BlockTextHelpers.IsCartogramBlock(entity))
            {
                return;
            }
            try
            {
                ApplyGripEdit((BlockReference)entity);
            }
            catch (System.Exception ex)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null)
                {
                    document.Editor.WriteMessage(StringTable.GetString437() + ex.Message + StringTable.GetString8());
                }
            }
        }
        /// <summary>
        /// Does nothing unless the reference belongs to a database, its third xdata string (the
        /// key) is non-empty, and a document is active. The second xdata string supplies the label
        /// kind.
        /// </summary>
        internal static void ApplyGripEdit(BlockReference reference)
        {
            Database database = reference.Database;
            if (database == null)
            {
                return;
            }
            string kind = XDataHelper.GetSecondXDataString(reference);
            string key = XDataHelper.GetThirdXDataString(reference);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }
            using (document.LockDocument())
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    MapRegion region = null;
                    // The first region whose Identifier appears among the block's xdata values is
                    // used.
                    foreach (MapRegion candidate in ModelRecordStore.LoadAllModels(database, transaction))
                    {
                        if (XDataHelper.HasXDataValue(reference, candidate.Identifier))
                        {
                            region = candidate;
                            break;
                        }
                    }
                    // The transaction is aborted and nothing is changed when no region matches, or
                    // when the region holds no elevation for this kind and key.
                    if (region == null)
                    {
                        transaction.Abort();
                        return;
                    }
                    if (!ElevationEditor.TryGetElevation(region, kind, key, out Point2D anchor))
                    {
                        transaction.Abort();
                        return;
                    }
                    // The key+kind tag matches the one CartogramLabelWriter gives to leader lines.
                    // Erasing the old lines first stops the new label from leaving duplicate
                    // leaders behind.
                    ElevationEditor.EraseTaggedLines(database, transaction, region.Identifier, XDataHelper.ConcatKeys(key, kind));
                    double scale = AnnotationScale2.ToAnnotationSize(database, region.Style.PlotScale);
                    // The same sizing rule as the label writer: elevation height in millimetres
                    // times the annotation scale.
                    double textHeight = region.Style.ElevationHeightMm * scale;
                    BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // The reference is reopened for write through this transaction, rather than
                    // reusing the entity handed to the callback.
                    BlockReference editedReference = (BlockReference)transaction.GetObject(reference.ObjectId, OpenMode.ForWrite);
                    BlockLabelLayout.AppendLabelForBlock(modelSpace, transaction, region, editedReference, anchor, kind, key, textHeight);
                    // Stores the offset between the anchor and the block's new position, so the
                    // next full label run redraws the label where the user dropped it.
                    ElevationEditor.SetElevation(region, kind, key, anchor, new Point2D(editedReference.Position.X, editedReference.Position.Y), scale);
                    // Resets the block's point xdata to (0,0) once the position has been recorded
                    // in the region.
                    XDataHelper.SetPointXData(editedReference, 0d, 0d);
                    ModelRecordStore.SaveModel(database, transaction, region);
                    transaction.Commit();
                    return;
                }
            }
        }
    }
}
