/*
 * Stores passage models as JSON inside the drawing, one Xrecord per model keyed by its Id in a
 * sub-dictionary of the named objects dictionary, with the JSON split into text chunks. Save
 * creates that sub-dictionary on first use. Load, LoadAll and Remove only look it up and return
 * null, return an empty list or do nothing when it is absent. Every call works inside the caller's
 * open transaction and none of them commits it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Реестр проездов в словаре ALDETIX_PASSAGE внутри чертежа.
///
/// JSON разбивается на куски по 250 символов: длина строкового значения
/// группы DXF ограничена.
/// </summary>
internal static class PassageStore
{
    public const string DictName = "ALDETIX_PASSAGE";
    private const int ChunkSize = 250;

    public static void Save(Database db, Transaction tr, PassageModel model)
    {
        DBDictionary dict = EnsureDictionary(db, tr);
        string json = PassageJson.Save(model);

        var values = new List<TypedValue>();
        for (int pos = 0; pos < json.Length; pos += ChunkSize)
        {
            // The last chunk takes the remainder: a 600-character JSON gives chunks of 250, 250
            // and 100.
            int len = Math.Min(ChunkSize, json.Length - pos);
            values.Add(new TypedValue((int)DxfCode.Text, json.Substring(pos, len)));
        }

        var xrec = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
        if (!dict.IsWriteEnabled) dict.UpgradeOpen();
        // SetAt with an Id already in the dictionary replaces that entry, so saving a rebuilt
        // passage keeps one record per Id.
        dict.SetAt(model.Id, xrec);
        tr.AddNewlyCreatedDBObject(xrec, true);
    }

    /// <summary>Прочитать модель проезда по её идентификатору; null, если такой записи нет.</summary>
    public static PassageModel? Load(Database db, Transaction tr, string id)
    {
        DBDictionary? dict = FindDictionary(db, tr);
        if (dict == null || !dict.Contains(id)) return null;

        var xrec = tr.GetObject(dict.GetAt(id), OpenMode.ForRead) as Xrecord;
        if (xrec == null || xrec.Data == null) return null;

        var sb = new System.Text.StringBuilder();
        // Text values are joined in stored order and other type codes are ignored, which restores
        // the string that Save split.
        foreach (TypedValue tv in xrec.Data)
            if (tv.TypeCode == (int)DxfCode.Text) sb.Append(tv.Value as string);

        return PassageJson.Load(sb.ToString());
    }

    /// <summary>Все сохранённые проезды чертежа, в том порядке, в котором их перебирает словарь.</summary>
    public static IList<PassageModel> LoadAll(Database db, Transaction tr)
    {
        var list = new List<PassageModel>();
        DBDictionary? dict = FindDictionary(db, tr);
        if (dict == null) return list;

        foreach (DBDictionaryEntry entry in dict)
        {
            // Entries for which Load returns null are skipped instead of ending the listing.
            PassageModel? m = Load(db, tr, entry.Key);
            if (m != null) list.Add(m);
        }
        return list;
    }

    public static void Remove(Database db, Transaction tr, string id)
    {
        DBDictionary? dict = FindDictionary(db, tr);
        if (dict == null || !dict.Contains(id)) return;
        dict.UpgradeOpen();
        dict.Remove(id);
    }

    private static DBDictionary EnsureDictionary(Database db, Transaction tr)
    {
        // Opens for write only when the dictionary must be created. An existing one is returned
        // read-only, which is why Save checks IsWriteEnabled and upgrades it before SetAt.
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(DictName))
            return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);

        nod.UpgradeOpen();
        var dict = new DBDictionary();
        nod.SetAt(DictName, dict);
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }

    private static DBDictionary? FindDictionary(Database db, Transaction tr)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) return null;
        return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
    }
}
