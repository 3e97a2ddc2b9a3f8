/*
 * Returns the id of the named layer, first adding it to the layer table in the caller's
 * transaction if it is missing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Strings;

namespace App.PaverLayout;

internal static class LayerHelper {
    public const string LayerName = "ALDETIX_Мощение";

    public static ObjectId EnsureLayer(Database database, Transaction tr, string name) {
        LayerTable table = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);

        if (table.Has(name))
            return table[name];

        // The table is opened for write only when a record must be added.
        table.UpgradeOpen();
        LayerTableRecord record = new LayerTableRecord {Name = name};
        ObjectId id = table.Add(record);

        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }
}
