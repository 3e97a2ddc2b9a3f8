/*
 * Stores MapRegion models in the drawing as JSON kept in Xrecords. The Xrecords live in a
 * dictionary under the Named Objects Dictionary, one entry per model identifier. SaveModel
 * serialises the model and splits the JSON into text chunks, and LoadModel joins the chunks back
 * in order before deserialising. The dictionary is created only on save; the read paths treat a
 * missing dictionary as "no models".
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;

namespace Cartogram
{
    internal static class ModelRecordStore
    {
        public const string CartogramAppName = XDataHelper.AppNameKey;
        /// <summary>
        /// Maximum characters per group-code-1 string in the Xrecord, so no single value grows with
        /// the size of the model.
        /// </summary>
        private const int ChunkSize = 250;

        /// <summary>
        /// Example: a 620-character JSON string is stored as three values of 250, 250 and 120
        /// characters. SetAt with an identifier that already exists replaces the stored entry.
        /// </summary>
        public static void SaveModel(Database database, Transaction transaction, MapRegion model)
        {
            DBDictionary dictionary = GetOrCreateModelDictionary(database, transaction);
            string json = ModelJson.Serialize(model);
            List<TypedValue> values = new List<TypedValue>();
            for (int start = 0; start < json.Length; start += ChunkSize)
            {
                int length = Math.Min(ChunkSize, json.Length - start);
                values.Add(new TypedValue(1, json.Substring(start, length)));
            }
            Xrecord record = new Xrecord();
            record.Data = new ResultBuffer(values.ToArray());
            // An existing dictionary comes back open for read, while a newly created one is
            // already write-enabled, so the upgrade is conditional.
            if (!dictionary.IsWriteEnabled)
            {
                dictionary.UpgradeOpen();
            }
            dictionary.SetAt(model.Identifier, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Returns null when the dictionary, the entry or its data is missing, or when the entry is
        /// not an Xrecord. Only code-1 values are concatenated, in buffer order, and any other
        /// values are ignored.
        /// </summary>
        public static MapRegion LoadModel(Database database, Transaction transaction, string identifier)
        {
            DBDictionary dictionary = GetModelDictionary(database, transaction);
            if (dictionary == null || !dictionary.Contains(identifier))
            {
                return null;
            }
            Xrecord record = transaction.GetObject(dictionary.GetAt(identifier), OpenMode.ForRead) as Xrecord;
            if (record == null || record.Data == null)
            {
                return null;
            }
            StringBuilder json = new StringBuilder();
            ResultBufferEnumerator enumerator = record.Data.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue value = enumerator.Current;
                if (value.TypeCode == 1)
                {
                    json.Append((string)value.Value);
                }
            }
            return ModelJson.Deserialize(json.ToString());
        }

        /// <summary>
        /// Entries that load as null are skipped, so the list may be shorter than the dictionary.
        /// Without a dictionary, the method returns an empty list.
        /// </summary>
        public static List<MapRegion> LoadAllModels(Database database, Transaction transaction)
        {
            List<MapRegion> models = new List<MapRegion>();
            DBDictionary dictionary = GetModelDictionary(database, transaction);
            if (dictionary == null)
            {
                return models;
            }
            foreach (DBDictionaryEntry entry in dictionary)
            {
                MapRegion model = LoadModel(database, transaction, entry.Key);
                if (model != null)
                {
                    models.Add(model);
                }
            }
            return models;
        }

        /// <summary>
        /// Does nothing when the dictionary or the identifier is absent. Otherwise it only removes
        /// the dictionary entry.
        /// </summary>
        public static void RemoveModel(Database database, Transaction transaction, string identifier)
        {
            DBDictionary dictionary = GetModelDictionary(database, transaction);
            if (dictionary == null || !dictionary.Contains(identifier))
            {
                return;
            }
            dictionary.UpgradeOpen();
            dictionary.Remove(identifier);
        }

        /// <summary>
        /// The dictionary key is the same string-table value that XDataHelper uses as the
        /// registered XData application name.
        /// </summary>
        private static DBDictionary GetModelDictionary(Database database, Transaction transaction)
        {
            DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!namedObjects.Contains(Resources.StringTable.GetString419()))
            {
                return null;
            }
            return (DBDictionary)transaction.GetObject(namedObjects.GetAt(Resources.StringTable.GetString419()), OpenMode.ForRead);
        }

        private static DBDictionary GetOrCreateModelDictionary(Database database, Transaction transaction)
        {
            DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (namedObjects.Contains(Resources.StringTable.GetString419()))
            {
                return (DBDictionary)transaction.GetObject(namedObjects.GetAt(Resources.StringTable.GetString419()), OpenMode.ForRead);
            }
            // The Named Objects Dictionary is upgraded to write only on this creating path.
            namedObjects.UpgradeOpen();
            DBDictionary dictionary = new DBDictionary();
            namedObjects.SetAt(Resources.StringTable.GetString419(), dictionary);
            transaction.AddNewlyCreatedDBObject(dictionary, true);
            return dictionary;
        }
    }
}
