/*
 * Looks up the layer named by a LayerStyle, or creates it with the style's colour, line weight and
 * linetype, loading the linetype on demand. An existing layer is returned unchanged, so the
 * style's settings apply only when the layer is first created. When a linetype cannot be found or
 * loaded, the new layer keeps its default linetype.
 */
using System;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Resources;
namespace Cartogram
{
    internal static class LayerStyleTables
    {
        public static ObjectId GetOrCreateLayer(Database database, Transaction transaction, LayerStyle layerStyle)
        {
            LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerStyle.LayerName))
            {
                return layerTable[layerStyle.LayerName];
            }
            layerTable.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord();
            layer.Name = layerStyle.LayerName;
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, layerStyle.ColorIndex);
            // A negative LineWeight in the style leaves the layer's default line weight in place.
            if (layerStyle.LineWeight >= 0)
            {
                layer.LineWeight = (LineWeight)layerStyle.LineWeight;
            }
            ObjectId linetypeId = GetOrLoadLinetype(database, transaction, layerStyle.Linetype);
            if (!linetypeId.IsNull)
            {
                layer.LinetypeObjectId = linetypeId;
            }
            ObjectId layerId = layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            return layerId;
        }
        /// <summary>
        /// Returns Null for an empty name, or when the linetype is neither in the table nor
        /// loadable from the string-table linetype file. Any exception raised while loading is
        /// swallowed.
        /// </summary>
        private static ObjectId GetOrLoadLinetype(Database database, Transaction transaction, string linetypeName)
        {
            if (string.IsNullOrEmpty(linetypeName))
            {
                return ObjectId.Null;
            }
            LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            if (linetypeTable.Has(linetypeName))
            {
                return linetypeTable[linetypeName];
            }
            try
            {
                database.LoadLineTypeFile(linetypeName, StringTable.GetString439());
                // The table is read again after loading, so the newly loaded record can be found
                // by name.
                LinetypeTable reloadedTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                if (reloadedTable.Has(linetypeName))
                {
                    return reloadedTable[linetypeName];
                }
            }
            catch (Exception)
            {
            }
            return ObjectId.Null;
        }
    }
}
