/*
 * Keeps one BasemapJob per drawing in the named objects dictionary under a fixed key. Each method
 * works inside the caller's transaction and leaves committing to the caller.
 */
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.Basemap.Core.Job;

namespace ZenroZo.Basemap.Cad
{
    // Задание подложки в чертеже: Xrecord словаря именованных объектов, JSON частями по 250 символов.
    internal static class DrawingStore
    {
        private const string Key = "ZENROZO_BASEMAP";
        private const int Chunk = 250;

        public static BasemapJob Load(Database db, Transaction tr)
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(Key))
            {
                // Null means the drawing has no saved job.
                return null;
            }

            Xrecord record = (Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForRead);
            StringBuilder json = new StringBuilder();
            // The text parts are joined back into the full JSON in their stored order.
            foreach (TypedValue value in record.Data)
            {
                json.Append((string)value.Value);
            }
            return JsonSerializer.Deserialize<BasemapJob>(json.ToString());
        }

        public static void Save(Database db, Transaction tr, BasemapJob job)
        {
            string json = JsonSerializer.Serialize(job);
            ResultBuffer data = new ResultBuffer();
            // A 600-character JSON becomes parts of 250, 250 and 100 characters.
            for (int i = 0; i < json.Length; i += Chunk)
            {
                data.Add(new TypedValue((int)DxfCode.Text, json.Substring(i, System.Math.Min(Chunk, json.Length - i))));
            }

            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // An existing record is reused by replacing its data, so saving twice still leaves one
            // record.
            if (nod.Contains(Key))
            {
                ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = data;
                return;
            }

            Xrecord record = new Xrecord { Data = data };
            nod.SetAt(Key, record);
            // The new record is registered with the transaction after the dictionary takes it.
            tr.AddNewlyCreatedDBObject(record, true);
        }

        public static void Remove(Database db, Transaction tr)
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (nod.Contains(Key))
            {
                // The entry leaves the dictionary first and the record is then erased; if no job
                // was saved, nothing changes.
                ObjectId id = nod.Remove(Key);
                tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
        }
    }
}
