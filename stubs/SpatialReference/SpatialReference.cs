// Stand-in of the Map component's AdSpatialReferenceMgd (Autodesk.Infrastructure.SpatialReferenceMgd): the
// coordinate-system library read from cs-library.txt beside this assembly, and transforms between its systems done
// by ProjNET. Only the members that ZenroZo.Geo.CoordSystemInterop reflects on.
using System.Globalization;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace Autodesk.Infrastructure.SpatialReferenceMgd
{
    public sealed class CoordinateReferenceSystemDefinition
    {
        public string Id { get; private set; }
        public string Description { get; private set; }
        public double LonMin { get; private set; }
        public double LonMax { get; private set; }
        public double LatMin { get; private set; }
        public double LatMax { get; private set; }
        internal string Wkt { get; private set; }

        public static CoordinateReferenceSystemDefinition[] LoadAll()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(CoordinateReferenceSystemDefinition).Assembly.Location), "cs-library.txt");
            var result = new List<CoordinateReferenceSystemDefinition>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(new[] { '|' }, 7);
                result.Add(new CoordinateReferenceSystemDefinition
                {
                    Id = f[0], Description = f[1],
                    LonMin = Number(f[2]), LonMax = Number(f[3]), LatMin = Number(f[4]), LatMax = Number(f[5]),
                    Wkt = f[6],
                });
            }
            return result.ToArray();
        }

        internal static CoordinateSystem Create(string id)
        {
            var definition = LoadAll().FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Система координат " + id + " отсутствует в библиотеке.");
            return (CoordinateSystem)new CoordinateSystemFactory().CreateFromWkt(definition.Wkt);
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }

    public sealed class CoordinateReferenceSystemTransformation
    {
        private readonly ICoordinateTransformation _transform;

        private CoordinateReferenceSystemTransformation(ICoordinateTransformation transform) { _transform = transform; }

        public static CoordinateReferenceSystemTransformation Load(string sourceId, string targetId) =>
            new CoordinateReferenceSystemTransformation(new CoordinateTransformationFactory().CreateFromCoordinateSystems(
                CoordinateReferenceSystemDefinition.Create(sourceId), CoordinateReferenceSystemDefinition.Create(targetId)));

        public void Transform(ref double x, ref double y)
        {
            (x, y) = _transform.MathTransform.Transform(x, y);
        }
    }
}
