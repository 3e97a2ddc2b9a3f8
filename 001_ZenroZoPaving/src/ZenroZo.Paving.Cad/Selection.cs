using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Paving.Cad;

internal static class Selection
{
    /// <summary>Returns all entity ids in the current space tagged with the given region id.</summary>
    public static List<ObjectId> FindByRegion(Database db, Transaction tr, string regionId)
    {
        var ids = new List<ObjectId>();
        // Only the current space is scanned, not other layouts. Every object is opened, so the
        // cost grows with the size of the space.
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            if (EntityTagger.GetRegionId(ent) == regionId) ids.Add(id);
        }
        return ids;
    }
}
