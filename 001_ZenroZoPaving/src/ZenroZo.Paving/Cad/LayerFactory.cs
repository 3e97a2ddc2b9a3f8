/*
 * Returns the id of the layer with the given name. If it is missing, the layer is created with
 * default properties inside the caller's transaction; the table is opened for write only in that
 * case.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Paving.Cad
{
    internal static class LayerFactory
    {
        public const string PavingLayer = "ALDETIX_Мощение";

        public static ObjectId Ensure(Database db, Transaction tr, string name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has(name))
                return table[name];

            table.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name };
            var id = table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }
    }
}
