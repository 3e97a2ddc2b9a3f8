// Stand-in of Civil 3D's surfaces (AeccDbMgd) as the cartogram reads them: the document's surface ids and a TIN
// surface with its name and triangles (vertices, visibility). A surface is an entity of model space; the host's
// built-in TINSURFACE makes one from typed triangles.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        private readonly Database _db;
        private CivilDocument(Database db) { _db = db; }

        public static CivilDocument GetCivilDocument(Database db) => new CivilDocument(db);

        /// <summary>The surfaces of the drawing: the live surface entities of model space.</summary>
        public ObjectIdCollection GetSurfaceIds()
        {
            var ids = new ObjectIdCollection();
            var space = (BlockTableRecord)((BlockTable)_db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            foreach (ObjectId id in space)
                if (id.Target is Autodesk.Civil.DatabaseServices.TinSurface) ids.Add(id);
            return ids;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public partial class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public partial class TinSurfaceTriangle
    {
        internal TinSurfaceTriangle(TinSurfaceVertex v1, TinSurfaceVertex v2, TinSurfaceVertex v3, bool visible)
        {
            Vertex1 = v1; Vertex2 = v2; Vertex3 = v3; IsVisible = visible;
        }

        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
        public bool IsVisible { get; }
    }

    public partial class TinSurfaceTriangleCollection : IEnumerable<TinSurfaceTriangle>
    {
        private readonly List<TinSurfaceTriangle> _items;
        internal TinSurfaceTriangleCollection(List<TinSurfaceTriangle> items) { _items = items; }
        public int Count => _items.Count;
        public IEnumerator<TinSurfaceTriangle> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class TinSurface : Entity
    {
        private string _name = "";
        private List<TinSurfaceTriangle> _triangles = new List<TinSurfaceTriangle>();

        public string Name { get => _name; set => _name = value; }
        public TinSurfaceTriangleCollection Triangles => new TinSurfaceTriangleCollection(_triangles);

        /// <summary>Adds a triangle (the stand-in's way to build the surface); vertices at the same XY are shared.</summary>
        internal void AddTriangle(Point3d a, Point3d b, Point3d c, bool visible)
        {
            TinSurfaceVertex Vertex(Point3d p) =>
                _triangles.SelectMany(t => new[] { t.Vertex1, t.Vertex2, t.Vertex3 })
                    .FirstOrDefault(v => v.Location.X == p.X && v.Location.Y == p.Y) ?? new TinSurfaceVertex(p);
            _triangles.Add(new TinSurfaceTriangle(Vertex(a), Vertex(b), Vertex(c), visible));
        }

        internal override IEnumerable<Point3d> ExtentPoints() =>
            _triangles.SelectMany(t => new[] { t.Vertex1.Location, t.Vertex2.Location, t.Vertex3.Location });

        internal override string Describe() =>
            $"TIN surface \"{Name}\" {_triangles.Count} triangles ({_triangles.Count(t => !t.IsVisible)} hidden)";
    }
}
