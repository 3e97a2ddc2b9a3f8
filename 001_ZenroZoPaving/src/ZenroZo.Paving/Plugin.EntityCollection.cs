/*
 * Collects the ids of every entity in the current space whose first XData tag equals the given
 * region id. Each object is opened read-only in the caller's transaction.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using AcadDb = Autodesk.AutoCAD.DatabaseServices.Database;

namespace App.PaverLayout;

internal static class EntityFinder
{
	public static List<ObjectId> FindEntityIdsByTag(AcadDb database, Transaction transaction, string regionId)
	{
		var ids = new List<ObjectId>();
		var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
		foreach (ObjectId id in space)
		{
			Entity? entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
			// Objects that are not entities fail the cast and are skipped.
			if (entity != null && XDataHelper.ReadFirstTag(entity) == regionId)
			{
				ids.Add(id);
			}
		}

		return ids;
	}
}
