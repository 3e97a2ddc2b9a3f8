/*
 * Persists paving region models in the drawing database. Save serializes a model to JSON with
 * PavingModelJson, splits the text into 250-character Text cells of one Xrecord, and stores it
 * under the model's Id in a named dictionary inside the named objects dictionary. Load joins those
 * cells back in order and parses them. LoadAll does this for each dictionary entry and skips
 * entries that are not Xrecords with data. All methods work inside a transaction the caller
 * supplies and commits.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Paving.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Paving.Cad;

internal static class PavingStore
{
    public const string DictName = "ALDETIX_PAVING";
    private const int ChunkSize = 250; // xrecord string cell limit is 255 chars

    public static void Save(Database db, Transaction tr, PavingRegionModel model)
    {
        if (string.IsNullOrEmpty(model.Id))
            throw new InvalidOperationException("PavingRegionModel.Id должен быть присвоен до сохранения.");
        DBDictionary dict = EnsureDictionary(db, tr);
        string json = PavingModelJson.Save(model);
        var chunks = new List<TypedValue>();
        // The loop cuts the JSON into consecutive slices. For example, 600 characters become cells
        // of 250, 250 and 100 characters.
        for (int i = 0; i < json.Length; i += ChunkSize)
        {
            int n = Math.Min(ChunkSize, json.Length - i);
            chunks.Add(new TypedValue((int)DxfCode.Text, json.Substring(i, n)));
        }
        var xr = new Xrecord { Data = new ResultBuffer(chunks.ToArray()) };
        // EnsureDictionary returns the dictionary opened for read, so it is upgraded before
        // writing. SetAt with an Id that already exists replaces that entry.
        dict.UpgradeOpen();
        dict.SetAt(model.Id, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    public static PavingRegionModel? Load(Database db, Transaction tr, string id)
    {
        DBDictionary? dict = FindDictionary(db, tr);
        if (dict is null || !dict.Contains(id)) return null;
        if (tr.GetObject(dict.GetAt(id), OpenMode.ForRead) is not Xrecord xr || xr.Data is null) return null;
        var sb = new System.Text.StringBuilder();
        // Only Text cells are appended, in stored order, which rebuilds the JSON that Save split.
        foreach (TypedValue tv in xr.Data)
            if (tv.TypeCode == (int)DxfCode.Text) sb.Append((string)tv.Value!);
        return PavingModelJson.Load(sb.ToString());
    }

    public static List<PavingRegionModel> LoadAll(Database db, Transaction tr)
    {
        var list = new List<PavingRegionModel>();
        DBDictionary? dict = FindDictionary(db, tr);
        if (dict is null) return list;
        foreach (DBDictionaryEntry entry in dict)
        {
            PavingRegionModel? m = Load(db, tr, entry.Key);
            if (m is not null) list.Add(m);
        }
        return list;
    }

    public static void Remove(Database db, Transaction tr, string id)
    {
        DBDictionary? dict = FindDictionary(db, tr);
        // Removing an unknown Id, or removing from a drawing without the dictionary, does nothing.
        if (dict is null || !dict.Contains(id)) return;
        dict.UpgradeOpen();
        dict.Remove(id);
    }

    private static DBDictionary? FindDictionary(Database db, Transaction tr)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(DictName)) return null;
        return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
    }

    /// <summary>
    /// The dictionary is created only on the first save. Later calls return the existing one,
    /// opened for read.
    /// </summary>
    private static DBDictionary EnsureDictionary(Database db, Transaction tr)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(DictName))
            return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        nod.UpgradeOpen();
        var dict = new DBDictionary();
        nod.SetAt(DictName, dict);
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }
}
