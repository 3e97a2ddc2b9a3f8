/*
 * Keeps each cartogram model as JSON text inside an Xrecord, filed under the model id in the
 * ALDETIX_CARTOGRAM dictionary of the drawing's named objects dictionary. Save creates that
 * dictionary when it is missing. Load, LoadAll and Remove only look it up, and return null, an
 * empty list or nothing when it does not exist. Every method works inside the transaction it is
 * given.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Core = ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Хранение модели карты в XRECORD словаря именованных объектов. Модель
/// сериализуется в JSON целиком.
/// </summary>
internal static class CartogramStore
{
    /// <summary>Имя словаря в словаре именованных объектов.</summary>
    public const string DictName = "ALDETIX_CARTOGRAM";

    /// <summary>
    /// The JSON is split into Text values of at most this many characters: a 600-character string
    /// becomes pieces of 250, 250 and 100.
    /// </summary>
    private const int ChunkSize = 250;   // запись XRECORD ограничена по длине

    /// <summary>Сохранить модель под её идентификатором.</summary>
    public static void Save(Database db, Transaction tr, Core.CartogramModel model)
    {
        var dict = EnsureDictionary(db, tr);
        string json = Core.ModelJson.Save(model);

        var values = new List<TypedValue>();
        for (int i = 0; i < json.Length; i += ChunkSize)
            values.Add(new TypedValue((int)DxfCode.Text, json.Substring(i, Math.Min(ChunkSize, json.Length - i))));

        var xr = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
        // The dictionary comes back opened for read, so it must be upgraded before SetAt.
        dict.UpgradeOpen();
        // An entry already stored under the same id is replaced.
        dict.SetAt(model.Id, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    /// <summary>Загрузить модель по идентификатору; null, если её нет.</summary>
    public static Core.CartogramModel? Load(Database db, Transaction tr, string id)
    {
        var dict = FindDictionary(db, tr);
        if (dict == null || !dict.Contains(id))
            return null;

        // An entry that is not an Xrecord, or has no data, is treated as missing.
        if (tr.GetObject(dict.GetAt(id), OpenMode.ForRead) is not Xrecord xr || xr.Data == null)
            return null;

        var sb = new System.Text.StringBuilder();
        // Only Text values are joined, in stored order, which rebuilds the JSON string that Save
        // split.
        foreach (TypedValue v in xr.Data)
        {
            if (v.TypeCode == (int)DxfCode.Text)
                sb.Append((string)v.Value);
        }
        return Core.ModelJson.Load(sb.ToString());
    }

    /// <summary>Все карты чертежа.</summary>
    public static List<Core.CartogramModel> LoadAll(Database db, Transaction tr)
    {
        var result = new List<Core.CartogramModel>();
        var dict = FindDictionary(db, tr);
        if (dict == null)
            return result;
        foreach (DBDictionaryEntry entry in dict)
        {
            // Entries for which Load returns null are left out of the result.
            var model = Load(db, tr, entry.Key);
            if (model != null)
                result.Add(model);
        }
        return result;
    }

    /// <summary>Удалить карту из словаря.</summary>
    public static void Remove(Database db, Transaction tr, string id)
    {
        var dict = FindDictionary(db, tr);
        if (dict == null || !dict.Contains(id))
            return;
        dict.UpgradeOpen();
        dict.Remove(id);
    }

    private static DBDictionary? FindDictionary(Database db, Transaction tr)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName))
            return null;
        return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
    }

    private static DBDictionary EnsureDictionary(Database db, Transaction tr)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(DictName))
            return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);

        // The named objects dictionary is opened for write only when the cartogram dictionary has
        // to be added.
        nod.UpgradeOpen();
        var dict = new DBDictionary();
        nod.SetAt(DictName, dict);
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }
}
