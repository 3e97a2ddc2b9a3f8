/*
 * Lists Civil 3D TIN surfaces, lets the user pick one, finds one by name, and reads a surface's
 * visible triangles into an indexed TinMesh along with a fingerprint of its counts and elevation
 * range. SurfaceNames, FindSurface and Read work inside a transaction the caller opened. PickName
 * opens and commits its own. Read welds vertices by plan position rounded to thousandths, so
 * corners shared by neighbouring triangles become one mesh vertex.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Core.Tin;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using TinSurfaceTriangle = Autodesk.Civil.DatabaseServices.TinSurfaceTriangle;

namespace ZenroZo.Cartogram.Cad
{
    internal static class SurfaceReader
    {
        /// <summary>
        /// Collects the names of every surface id that opens as a TinSurface and skips the rest;
        /// duplicate names are kept in enumeration order.
        /// </summary>
        public static List<string> SurfaceNames(Database db, Transaction tr)
        {
            var names = new List<string>();
            var ids = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).GetSurfaceIds();
            foreach (ObjectId id in ids)
            {
                TinSurface surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (surface != null)
                {
                    names.Add(surface.Name);
                }
            }
            return names;
        }

        /// <summary>
        /// Returns null when the prompt is cancelled or fails, or when the picked object does not
        /// open as a TinSurface.
        /// </summary>
        public static string PickName(Editor editor, Database db)
        {
            var options = new PromptEntityOptions("\nУкажите поверхность в чертеже: ");
            options.SetRejectMessage("\nНужна TIN-поверхность Civil 3D.");
            options.AddAllowedClass(typeof(TinSurface), false);
            PromptEntityResult picked = editor.GetEntity(options);
            if (picked.Status != PromptStatus.OK)
            {
                return null;
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surface = tr.GetObject(picked.ObjectId, OpenMode.ForRead) as TinSurface;
                string name = surface == null ? null : surface.Name;
                tr.Commit();
                return name;
            }
        }

        /// <summary>
        /// Returns the id of the first TinSurface whose name matches exactly, using case-sensitive
        /// string equality, or ObjectId.Null when none matches.
        /// </summary>
        public static ObjectId FindSurface(Database db, Transaction tr, string name)
        {
            var ids = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).GetSurfaceIds();
            foreach (ObjectId id in ids)
            {
                TinSurface surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (surface != null && surface.Name == name)
                {
                    return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Hidden triangles are skipped, and each visible triangle adds three indices into the
        /// welded vertex list. A surface with no visible triangles yields empty arrays and a
        /// fingerprint whose elevations are both 0.
        /// </summary>
        public static TinMesh Read(
            Transaction tr,
            ObjectId surfaceId,
            out SurfaceFingerprint fingerprint)
        {
            var surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForRead);
            var vertices = new List<Pt3>();
            var triangles = new List<int>();
            var map = new Dictionary<long, int>();
            // These start at the opposite extremes so the first vertex added sets both of them.
            var minz = double.MaxValue;
            var maxz = double.MinValue;
            foreach (TinSurfaceTriangle tri in surface.Triangles)
            {
                if (!tri.IsVisible)
                {
                    continue;
                }
                triangles.Add(AddVertex(vertices, map, tri.Vertex1.Location, ref minz, ref maxz));
                triangles.Add(AddVertex(vertices, map, tri.Vertex2.Location, ref minz, ref maxz));
                triangles.Add(AddVertex(vertices, map, tri.Vertex3.Location, ref minz, ref maxz));
            }
            fingerprint = new SurfaceFingerprint();
            fingerprint.Name = surface.Name;
            fingerprint.TriangleCount = triangles.Count / 3;
            fingerprint.VertexCount = vertices.Count;
            // Without vertices the sentinels would still hold MaxValue and MinValue, so 0 is
            // reported instead.
            fingerprint.MinElevation = vertices.Count == 0 ? 0 : minz;
            fingerprint.MaxElevation = vertices.Count == 0 ? 0 : maxz;
            return new TinMesh(vertices.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// When a point's key is already mapped, the existing index is returned and its Z is
        /// ignored, so the first Z seen at a plan position wins. Only newly added vertices widen
        /// the elevation range.
        /// </summary>
        private static int AddVertex(
            List<Pt3> vertices,
            Dictionary<long, int> map,
            Autodesk.AutoCAD.Geometry.Point3d p,
            ref double minZ,
            ref double maxZ)
        {
            var key = Key(p.X, p.Y);
            int index;
            if (map.TryGetValue(key, out index))
            {
                return index;
            }
            index = vertices.Count;
            vertices.Add(new Pt3(p.X, p.Y, p.Z));
            map[key] = index;
            if (p.Z < minZ)
            {
                minZ = p.Z;
            }
            if (p.Z > maxZ)
            {
                maxZ = p.Z;
            }
            return index;
        }

        /// <summary>
        /// Coordinates are rounded to 0.001 units: x, and x in the high 32 bits; ky is masked to
        /// its low 32 bits so a negative ky does not sign-extend over kx. For example, x = 1.2344
        /// and y = -0.001 give kx = 1234 and ky = -1, so the key is (1234 &lt;&lt; 32) ^
        /// 0xFFFFFFFF.
        /// </summary>
        private static long Key(double x, double y)
        {
            var kx = (long)System.Math.Round(x * 1000);
            var ky = (long)System.Math.Round(y * 1000);
            return (kx << 32) ^ (ky & 0xFFFFFFFFL);
        }
    }
}
