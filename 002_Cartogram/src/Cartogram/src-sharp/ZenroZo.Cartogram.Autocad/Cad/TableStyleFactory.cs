/*
 * Returns the id of the named table style, creating it in the table style dictionary when it is
 * missing. A new style gets the given text style, centred alignment and two grid line weights. An
 * existing style is returned unchanged, so these settings are not reapplied to it.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Cartogram.Cad
{
    internal static class TableStyleFactory
    {
        public const string StyleName = "Картограмма";

        public static ObjectId Ensure(Database db, Transaction tr, ObjectId textStyleId)
        {
            var style = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            if (style.Contains(StyleName))
            {
                return style.GetAt(StyleName);
            }
            // The dictionary was opened for read, so it is upgraded before the new style is added
            // to it.
            style.UpgradeOpen();
            var table = new TableStyle();
            table.SetTextStyle(textStyleId, 1);
            table.SetAlignment(CellAlignment.MiddleCenter, 1);
            table.SetGridLineWeight(LineWeight.LineWeight050, 45, 1);
            table.SetGridLineWeight(LineWeight.LineWeight018, 18, 1);
            ObjectId id = style.SetAt(StyleName, table);
            tr.AddNewlyCreatedDBObject(table, true);
            return id;
        }
    }
}
