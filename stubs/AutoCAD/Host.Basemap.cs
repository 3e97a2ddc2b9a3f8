// Stand-in of the host's own commands that Basemap (003) relies on: MAPCSASSIGN (the Map component's command that
// assigns the drawing's coordinate system; kept under "MAPCS" in the named-object dictionary, read by the stand-in
// AcMapCoordsysCoreMgd) and GEOGRAPHICLOCATION (the drawing's geolocation data: system, design and reference point).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace StandIn
{
    public static partial class Host
    {
        [Builtin("MAPCSASSIGN")]
        private static void MapCsAssign()
        {
            var code = Document.Editor.GetString("\nКод системы координат: ");
            if (code.Status != PromptStatus.OK || code.StringResult.Length == 0 || !InLibrary(code.StringResult)) return;
            var db = Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var xr = new Xrecord { Data = new ResultBuffer(new TypedValue(1, code.StringResult)) };
                nod.SetAt("MAPCS", xr);
                tr.AddNewlyCreatedDBObject(xr, true);
                tr.Commit();
            }
            Write("\nСистема координат чертежа: " + code.StringResult);
        }

        [Builtin("GEOGRAPHICLOCATION")]
        private static void GeographicLocation()
        {
            var ed = Document.Editor;
            var code = ed.GetString("\nКод системы координат: ");
            if (code.Status != PromptStatus.OK || code.StringResult.Length == 0 || !InLibrary(code.StringResult)) return;
            var design = ed.GetPoint("\nТочка чертежа: ");
            if (design.Status != PromptStatus.OK) return;
            var reference = ed.GetPoint("\nДолгота,широта этой точки: ");
            if (reference.Status != PromptStatus.OK) return;
            var db = Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var data = new GeoLocationData
                {
                    BlockTableRecordId = db.CurrentSpaceId,
                    CoordinateSystem = code.StringResult,
                    DesignPoint = design.Value,
                    ReferencePoint = reference.Value,
                };
                data.PostToDb();
                tr.AddNewlyCreatedDBObject(data, true);
                tr.Commit();
            }
            Write("\nГеопривязка задана: " + code.StringResult);
        }

        /// <summary>Whether the Map component's library (bin/Map/cs-library.txt) holds the code; the only systems it offers.</summary>
        private static bool InLibrary(string code)
        {
            string library = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "Map", "cs-library.txt");
            if (File.ReadLines(library).Any(line => !line.StartsWith("#") && string.Equals(line.Split('|')[0], code, StringComparison.OrdinalIgnoreCase))) return true;
            Write("\nСистема координат " + code + " отсутствует в библиотеке.");
            return false;
        }
    }
}
