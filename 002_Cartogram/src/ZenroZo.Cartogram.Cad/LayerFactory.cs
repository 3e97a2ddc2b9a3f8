/*
 * Makes sure a named layer exists in the drawing, within the caller's transaction, and returns its
 * id. A missing layer is created with an ACI colour, an optional line weight and an optional
 * linetype. If the linetype is not in the drawing, it is loaded from acadiso.lin. If that lookup
 * or load fails, the layer keeps its default linetype.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Создание слоёв карты объёмов. Существующий слой возвращается без изменений.</summary>
internal static class LayerFactory
{
    /// <summary>Создаёт слой (если нет) и применяет цвет, вес и тип линии.</summary>
    public static ObjectId Ensure(Database db, Transaction tr, LayerStyle style)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as it is, so a changed style only affects layers created
        // after the change.
        if (table.Has(style.LayerName))
        {
            return table[style.LayerName];
        }

        // The table is opened for read and only upgraded to write when a record really has to be
        // added.
        table.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = style.LayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, style.ColorIndex)
        };
        // A negative weight in the style leaves the record's default line weight.
        if (style.LineWeight >= 0)
        {
            record.LineWeight = (LineWeight)style.LineWeight;
        }

        // A null id, from an empty name or a failed load, leaves the default linetype in place.
        var ltype = EnsureLinetype(db, tr, style.Linetype);
        if (!ltype.IsNull)
        {
            record.LinetypeObjectId = ltype;
        }

        var id = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }

    private static ObjectId EnsureLinetype(Database db, Transaction tr, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return ObjectId.Null;
        }

        var ltTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        if (ltTable.Has(name))
        {
            return ltTable[name];
        }

        try
        {
            // The file may not define this name, so the table is read again and checked after
            // loading.
            db.LoadLineTypeFile(name, "acadiso.lin");
            ltTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            return ltTable.Has(name) ? ltTable[name] : ObjectId.Null;
        }
        catch (System.Exception)
        {
            // Any load failure becomes a null id, so a missing linetype never stops the layer from
            // being created.
            return ObjectId.Null;
        }
    }
}
