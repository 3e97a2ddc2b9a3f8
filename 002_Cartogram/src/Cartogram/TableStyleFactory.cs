/*
 * Returns the id of the drawing's table style stored under a StringTable key, creating the style
 * the first time it is needed. A new style gets the passed text style, centred alignment and two
 * grid line weights for data rows. It is then stored in the dictionary and registered with the
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Resources;

namespace Cartogram
{
    /// <summary>
    /// Стиль таблицы на чертеже.
    /// </summary>
    internal static class TableStyleFactory
    {
        public const string TableStyleLabel = "Картограмма";

        /// <summary>
        /// Возвращает ObjectId созданного, или найденного по её имени, стиля таблицы.
        /// </summary>
        public static ObjectId GetOrCreateTableStyle(Database db, Transaction tr, ObjectId textStyleId)
        {
            DBDictionary styles = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            // An existing entry is returned as it is, so textStyleId and the settings below are
            // not applied to it.
            if (styles.Contains(StringTable.GetString48())) return styles.GetAt(StringTable.GetString48());

            styles.UpgradeOpen();
            TableStyle style = new TableStyle();
            style.SetTextStyle(textStyleId, (int)RowType.DataRow);
            style.SetAlignment(CellAlignment.MiddleCenter, (int)RowType.DataRow);
            style.SetGridLineWeight(LineWeight.LineWeight050, 45, (int)RowType.DataRow); // Внешние границы
            style.SetGridLineWeight(LineWeight.LineWeight018, 18, (int)RowType.DataRow); // Внутренние линии
            ObjectId styleId = styles.SetAt(StringTable.GetString48(), style);
            tr.AddNewlyCreatedDBObject(style, true);
            return styleId;
        }
    }
}
