// Stand-in of the Map component's AcMapCoordsysCoreMgd (Autodesk.Gis.Map.CoordinateSystem): the code of the
// coordinate system assigned to the drawing by MAPCSASSIGN (the host's built-in, stubs/AutoCAD/Host.Basemap.cs,
// keeps it in the named-object dictionary under "MAPCS"); empty when none is assigned.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Gis.Map.CoordinateSystem
{
    public sealed class AcMapCoordsysCore
    {
        public string GetCoordinateSystem(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                string code = nod.Contains("MAPCS")
                    ? ((Xrecord)tr.GetObject(nod.GetAt("MAPCS"), OpenMode.ForRead)).Data.AsArray()[0].Value as string
                    : null;
                tr.Commit();
                return code ?? string.Empty;
            }
        }
    }
}
