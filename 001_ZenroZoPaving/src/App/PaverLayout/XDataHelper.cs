/*
 * Manages the XData tag that links drawing entities to a paving region: the registered application
 * name, followed by ASCII strings with the region id first and a type second. EnsureRegApp must
 * run in the transaction before SetTaggedData, because AutoCAD rejects XData for an unregistered
 * application name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Strings;
using Exception = System.Exception;

namespace App.PaverLayout;

internal static class XDataHelper {
    public const string PavingAppName = "ALDETIX_PAVING";
    public const string TilesKey = "tiles";
    public const string FillKey = "fill";
    public const string BaseKey = "base";
    public const string TableKey = "table";

    public static void EnsureRegApp(Database database, Transaction tr) {
        RegAppTable table = (RegAppTable)tr.GetObject(database.RegAppTableId, OpenMode.ForRead);

        if (table.Has(StringTable.Text346()))
            return;

        table.UpgradeOpen();
        RegAppTableRecord record = new RegAppTableRecord {Name = StringTable.Text346()};
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    public static void SetTaggedData(Entity entity, string id, string type) {
        // Replaces this application's XData on the entity with exactly the id followed by the
        // type.
        entity.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.Text346()), new TypedValue((int)DxfCode.ExtendedDataAsciiString, id), new TypedValue((int)DxfCode.ExtendedDataAsciiString, type));
    }

    public static void ClearTaggedData(Entity entity) {
        // Giving only the application name removes this application's XData from the entity.
        entity.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.Text346()));
    }

    public static string ReadFirstTag(Entity entity) => ReadTag(entity, 0);
    public static string ReadSecondTag(Entity entity) => ReadTag(entity, 1);

    /// <summary>
    /// Counts only ASCII-string values, so index 0 is the id and 1 the type. Returns null when the
    /// entity has no XData for this application or holds fewer strings than requested.
    /// </summary>
    private static string? ReadTag(Entity entity, int index) {
        ResultBuffer? xData = entity.GetXDataForApplication(StringTable.Text346());

        if (xData is null)
            return null;

        int c = 0;
        ResultBufferEnumerator en = xData.GetEnumerator();

        while (en.MoveNext()) {
            TypedValue value = en.Current;

            if (value.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                continue;

            if (c++ == index)
                return (string)value.Value;
        }

        return null;
    }

}
