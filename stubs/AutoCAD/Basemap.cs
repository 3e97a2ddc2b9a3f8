// Stand-in of the AutoCAD API that Basemap (003) calls: raster image definitions and raster images (acdbmgd),
// the drawing's geolocation data (GEOGRAPHICLOCATION), Editor.Command (accoremgd) and the user folder system
// variables ROAMABLEROOTPREFIX / LOCALROOTPREFIX.
using System.Drawing;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using StandIn;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An image file attached to the drawing: kept in the image dictionary ACAD_IMAGE_DICT.</summary>
    public partial class RasterImageDef : DBObject
    {
        private const string DictionaryName = "ACAD_IMAGE_DICT";

        public string SourceFileName { get; set; }
        public Vector2d Size { get; private set; }

        /// <summary>Reads the image's size in pixels from the file.</summary>
        public void Load()
        {
            if (!File.Exists(SourceFileName)) throw new AcException(ErrorStatus.InvalidInput, "Файл не найден: " + SourceFileName);
            using (var image = Image.FromFile(SourceFileName)) Size = new Vector2d(image.Width, image.Height);
        }

        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            return nod.Contains(DictionaryName) ? nod.GetAt(DictionaryName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database db)
        {
            var id = GetImageDictionary(db);
            return id.IsNull ? ((DBDictionary)db.NamedObjectsDictionaryId.Target).SetAt(DictionaryName, new DBDictionary()) : id;
        }
    }

    /// <summary>An image placed in a space: the corner at Orientation.Origin, its bottom and left sides Xaxis, Yaxis.</summary>
    public partial class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; }
        public bool ShowImage { get; set; }

        public static void EnableReactors(bool enable) { }

        public void AssociateRasterDef(RasterImageDef definition) => ImageDefId = definition.ObjectId;

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var o = Orientation;
            return new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis };
        }

        internal override string Describe()
        {
            var file = (ImageDefId.IsNull || ImageDefId.IsErased) ? "(нет определения)"
                : ImageDefId.Target is RasterImageDef d ? FormattableString.Invariant($"{d.SourceFileName} ({d.Size.X}x{d.Size.Y} пикс.)") : "";
            return FormattableString.Invariant($"{file} угол {Orientation.Origin} ширина {Orientation.Xaxis.Length} высота {Orientation.Yaxis.Length}");
        }
    }

    /// <summary>The drawing's geographic location (GEOGRAPHICLOCATION): kept in the named-object dictionary.</summary>
    public partial class GeoLocationData : DBObject
    {
        internal const string DictionaryKey = "ACAD_GEOGRAPHICDATA";

        public ObjectId BlockTableRecordId { get; set; }
        public string CoordinateSystem { get; set; } = "";
        public Point3d DesignPoint { get; set; }
        public Point3d ReferencePoint { get; set; }

        /// <summary>Adds the data to the drawing (replacing any earlier) and returns its id.</summary>
        public ObjectId PostToDb()
        {
            var db = BlockTableRecordId.Database ?? throw new AcException(ErrorStatus.NullObjectId);
            return ((DBDictionary)db.NamedObjectsDictionaryId.Target).SetAt(DictionaryKey, this);
        }
    }

    public partial class Database
    {
        /// <summary>The geolocation data; Null when the drawing has none.</summary>
        public ObjectId GeoDataObjectId
        {
            get
            {
                var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
                return nod.Contains(GeoLocationData.DictionaryKey) ? nod.GetAt(GeoLocationData.DictionaryKey) : ObjectId.Null;
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        /// <summary>Runs a command inside the current one: the first argument names it, the others answer its prompts.</summary>
        public void Command(params object[] parameter)
        {
            var saved = Host.Input;
            Host.Input = new StringReader(string.Join("\n", parameter.Skip(1).Select(p => Convert.ToString(p, CultureInfo.InvariantCulture))) + "\n");
            try
            {
                if (!Host.Execute(Convert.ToString(parameter[0], CultureInfo.InvariantCulture)))
                    throw new AcException(ErrorStatus.InvalidInput, "Неизвестная команда " + parameter[0]);
            }
            finally { Host.Input = saved; }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        static Application()
        {
            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoCAD-StandIn");
            Variables["ROAMABLEROOTPREFIX"] = user + Path.DirectorySeparatorChar;
            Variables["LOCALROOTPREFIX"] = user + Path.DirectorySeparatorChar;
        }
    }
}
