// Host built-in for the cartogram (002): TINSURFACE makes a Civil 3D TIN surface (stand-in) in model space from typed
// triangles, so that a user can give the cartogram its two surfaces.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>
        /// TINSURFACE: the surface's name, then one triangle a line: three points "x,y,z x,y,z x,y,z", with "H" after
        /// them for a hidden triangle; Enter ends. Prints the new surface's handle.
        /// </summary>
        [Builtin("TINSURFACE")]
        private static void TinSurfaceCommand()
        {
            var ed = Document.Editor;
            var db = Document.Database;
            var name = ed.GetString(new PromptStringOptions("\nИмя поверхности: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK || name.StringResult.Length == 0) return;
            var surface = new TinSurface { Name = name.StringResult };
            while (true)
            {
                Write("\nТреугольник (x,y,z x,y,z x,y,z [H]) или Enter: ");
                var line = ReadAnswer()?.Trim();
                if (string.IsNullOrEmpty(line)) break;
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var points = new Point3d[3];
                if (parts.Length < 3 || parts.Length > 4 || (parts.Length == 4 && !parts[3].Equals("H", StringComparison.OrdinalIgnoreCase))
                    || !Editor.TryParsePoint(parts[0], out points[0]) || !Editor.TryParsePoint(parts[1], out points[1]) || !Editor.TryParsePoint(parts[2], out points[2]))
                {
                    Write("\nТребуются три точки x,y,z.");
                    continue;
                }
                surface.AddTriangle(points[0], points[1], points[2], parts.Length == 3);
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                space.AppendEntity(surface);
                tr.AddNewlyCreatedDBObject(surface, true);
                tr.Commit();
            }
            Write($"\nПоверхность \"{surface.Name}\": {surface.Triangles.Count} треугольников, {surface.Handle}.");
        }
    }
}
