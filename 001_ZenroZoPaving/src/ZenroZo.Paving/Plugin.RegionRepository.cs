/*
 * Stores paving region models as JSON, one Xrecord per region, keyed by region Id inside a
 * sub-dictionary of the named objects dictionary. Saving splits the JSON into text chunks and
 * loading joins them again. LoadAllRegions calls LoadRegion for each key. OpenExisting only reads
 * and yields null when the sub-dictionary is missing, while Open creates it on first save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.Paving.Core.Model;
using Strings;
using AcadDb = Autodesk.AutoCAD.DatabaseServices.Database;

namespace App.PaverLayout;

internal static class RegionStore
{
	public const string DictionaryName = "ALDETIX_PAVING";
	/// <summary>
	/// Maximum number of characters in each Xrecord text value.
	/// </summary>
	private const int XrecordStringChunkLength = 250;

	public static void SaveRegion(AcadDb database, Transaction transaction, PavingRegionModel region)
	{
		if (string.IsNullOrEmpty(region.Id))
		{
			throw new InvalidOperationException(StringTable.Text388());
		}

		DBDictionary repository = Open(database, transaction);
		string json = PavingModelJson.Save(region);
		var buffers = new List<TypedValue>();
		// Example: 600 characters become chunks of 250, 250 and 100; empty JSON produces an
		// Xrecord with no values.
		for (int offset = 0; offset < json.Length; offset += XrecordStringChunkLength)
		{
			int length = Math.Min(XrecordStringChunkLength, json.Length - offset);
			buffers.Add(new TypedValue(1, json.Substring(offset, length)));
		}

		var record = new Xrecord { Data = new ResultBuffer(buffers.ToArray()) };
		// Open returns an existing dictionary read-only, so it is upgraded before SetAt; a newly
		// created one is already writable.
		if (!repository.IsWriteEnabled)
		{
			repository.UpgradeOpen();
		}

		// Saving again with the same Id rebinds that key to the new record.
		repository.SetAt(region.Id, record);
		transaction.AddNewlyCreatedDBObject(record, true);
	}

	public static PavingRegionModel? LoadRegion(AcadDb database, Transaction transaction, string id)
	{
		DBDictionary? repository = OpenExisting(database, transaction);
		if (repository == null || !repository.Contains(id))
		{
			return null;
		}

		Xrecord? record = transaction.GetObject(repository.GetAt(id), OpenMode.ForRead) as Xrecord;
		if (record == null || record.Data == null)
		{
			return null;
		}

		var json = new StringBuilder();
		foreach (TypedValue value in record.Data)
		{
			// Only text values (type code 1, as SaveRegion writes them) are joined, in stored
			// order.
			if (value.TypeCode == (int)DxfCode.Text)
			{
				json.Append((string)value.Value);
			}
		}

		return PavingModelJson.Load(json.ToString());
	}

	public static List<PavingRegionModel> LoadAllRegions(AcadDb database, Transaction transaction)
	{
		var regions = new List<PavingRegionModel>();
		DBDictionary? repository = OpenExisting(database, transaction);
		if (repository == null)
		{
			return regions;
		}

		// Entries that are not Xrecords with data are skipped rather than failing the whole load.
		foreach (DBDictionaryEntry entry in repository)
		{
			PavingRegionModel? region = LoadRegion(database, transaction, entry.Key);
			if (region != null)
			{
				regions.Add(region);
			}
		}

		return regions;
	}

	public static void DeleteRegion(AcadDb database, Transaction transaction, string id)
	{
		DBDictionary? repository = OpenExisting(database, transaction);
		if (repository == null || !repository.Contains(id))
		{
			return;
		}

		repository.UpgradeOpen();
		repository.Remove(id);
	}

	private static DBDictionary? OpenExisting(AcadDb database, Transaction transaction)
	{
		var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
		if (!namedObjects.Contains(StringTable.Text346()))
		{
			return null;
		}

		return (DBDictionary)transaction.GetObject(namedObjects.GetAt(StringTable.Text346()), OpenMode.ForRead);
	}

	private static DBDictionary Open(AcadDb database, Transaction transaction)
	{
		var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
		if (namedObjects.Contains(StringTable.Text346()))
		{
			return (DBDictionary)transaction.GetObject(namedObjects.GetAt(StringTable.Text346()), OpenMode.ForRead);
		}

		// The named objects dictionary was opened for read above, so it must be upgraded before
		// the new sub-dictionary is added.
		namedObjects.UpgradeOpen();
		var repository = new DBDictionary();
		namedObjects.SetAt(StringTable.Text346(), repository);
		transaction.AddNewlyCreatedDBObject(repository, true);
		return repository;
	}
}
