/*
 * Converts drawing coordinates to longitude and latitude: GridSampler.Build runs
 * CoordSystemService.ToLonLat only at an n by n grid of drawing points. The resulting WarpGrid
 * maps any other point by bilinear interpolation inside its cell and derives a lon/lat GeoBox from
 * all nodes. GeoLocationCs reads the drawing's geolocation, either as a system code or as
 * diagnostic text.
 */
using System;
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Geo
{
    // Рамка в геодезических координатах, градусы.
    internal sealed class GeoBox
    {
        /// <summary>
        /// The arguments run min lon, min lat, max lon, max lat; their ordering is not checked.
        /// </summary>
        public GeoBox(double minLon, double minLat, double maxLon, double maxLat)
        {
            MinLon = minLon;
            MinLat = minLat;
            MaxLon = maxLon;
            MaxLat = maxLat;
        }

        public double MinLon { get; }
        public double MinLat { get; }
        public double MaxLon { get; }
        public double MaxLat { get; }
    }

    // Проекция тайловой сетки источника.
    internal enum MercatorKind
    {
        // EPSG:3857, сферический Меркатор (OSM и большинство сервисов).
        Spherical,
        // EPSG:3395, Меркатор на эллипсоиде WGS84.
        Elliptical
    }

    // Система координат из данных геопривязки чертежа (GEOGRAPHICLOCATION) - запасной источник кода СК.
    internal static class GeoLocationCs
    {
        public static string ReadCode(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                GeoLocationData data = Open(db);
                // Empty, not null, when the drawing has no geolocation or its geolocation names no
                // system.
                string code = data == null ? string.Empty : data.CoordinateSystem ?? string.Empty;
                tr.Commit();
                return code;
            }
        }

        public static string Describe(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                GeoLocationData data;
                try
                {
                    data = Open(db);
                }
                catch (Exception ex)
                {
                    // A read error is returned as text instead of being thrown; the uncommitted
                    // transaction is aborted when it is disposed.
                    return "GEOLOCATION: не читается - " + Describe(ex);
                }
                if (data == null)
                {
                    return "GEOLOCATION: геопривязки в чертеже нет.";
                }
                // The design point is shown with three decimals and the reference point with six,
                // using invariant dots.
                string text = string.Format(CultureInfo.InvariantCulture,
                    "GEOLOCATION: система \"{0}\", точка чертежа ({1:F3}, {2:F3}) = ({3:F6}, {4:F6})",
                    data.CoordinateSystem, data.DesignPoint.X, data.DesignPoint.Y, data.ReferencePoint.X, data.ReferencePoint.Y);
                tr.Commit();
                return text;
            }
        }

        // Текст ошибки без обёртки рефлексии.
        public static string Describe(Exception ex)
        {
            // For example, a TargetInvocationException wrapping another that wraps an
            // InvalidOperationException gives "InvalidOperationException: " followed by the
            // innermost message.
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex.GetType().Name + ": " + ex.Message;
        }

        private static GeoLocationData Open(Database db)
        {
            ObjectId id = db.GeoDataObjectId;
            // A null id means the drawing has no geolocation.
            if (id.IsNull)
            {
                return null;
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                GeoLocationData data = (GeoLocationData)tr.GetObject(id, OpenMode.ForRead);
                tr.Commit();
                return data;
            }
        }
    }

    // Сетка узлов "чертёж -> долгота/широта": пересчёт идёт только в узлах, внутри ячейки - билинейно.
    internal static class GridSampler
    {
        public static WarpGrid Build(CoordSystemService cs, string csCode, double minX, double minY, double maxX, double maxY, int nodes)
        {
            // At least two nodes per side keep n - 1 above zero; nodes 1 samples only the corners.
            int n = Math.Max(2, nodes);
            double[,] lon = new double[n, n];
            double[,] lat = new double[n, n];
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    // Nodes are evenly spaced and include both edges: minX 0, maxX 1000 and n 5
                    // give x 0, 250, 500, 750 and 1000.
                    double x = minX + (maxX - minX) * i / (n - 1);
                    double y = minY + (maxY - minY) * j / (n - 1);
                    // The first index runs along X and the second along Y, which is how WarpGrid
                    // reads them.
                    cs.ToLonLat(csCode, x, y, out lon[i, j], out lat[i, j]);
                }
            }
            return new WarpGrid(minX, minY, maxX, maxY, lon, lat);
        }
    }

    internal sealed class WarpGrid
    {
        private readonly double _minX, _minY, _stepX, _stepY;
        private readonly double[,] _lon, _lat;
        private readonly int _n;

        public WarpGrid(double minX, double minY, double maxX, double maxY, double[,] lon, double[,] lat)
        {
            // n comes from the first dimension; the arrays are taken as square, as Build makes
            // them.
            _n = lon.GetLength(0);
            _minX = minX;
            _minY = minY;
            // A zero extent gives step 0, which Map treats as staying in the first cell.
            _stepX = (maxX - minX) / (_n - 1);
            _stepY = (maxY - minY) / (_n - 1);
            _lon = lon;
            _lat = lat;
        }

        // Рамка по всем узлам сетки: с учётом сближения меридианов, а не только по углам.
        public GeoBox Bounds()
        {
            double minLon = double.MaxValue, minLat = double.MaxValue, maxLon = double.MinValue, maxLat = double.MinValue;
            foreach (double v in _lon) { minLon = Math.Min(minLon, v); maxLon = Math.Max(maxLon, v); }
            foreach (double v in _lat) { minLat = Math.Min(minLat, v); maxLat = Math.Max(maxLat, v); }
            return new GeoBox(minLon, minLat, maxLon, maxLat);
        }

        public void Map(double x, double y, out double lon, out double lat)
        {
            // u is the position counted in cells: minX 0, step 250 and x 600 give u 2.4, cell i 2
            // and fu 0.4.
            double u = _stepX == 0 ? 0 : (x - _minX) / _stepX;
            double v = _stepY == 0 ? 0 : (y - _minY) / _stepY;
            // Clamping to n - 2 keeps i + 1 inside the arrays. Points beyond the frame extrapolate
            // from the edge cell: with n 5, x 1100 gives i 3 and fu 1.4.
            int i = Math.Min(_n - 2, Math.Max(0, (int)Math.Floor(u)));
            int j = Math.Min(_n - 2, Math.Max(0, (int)Math.Floor(v)));
            double fu = u - i, fv = v - j;
            lon = Bilinear(_lon, i, j, fu, fv);
            lat = Bilinear(_lat, i, j, fu, fv);
        }

        private static double Bilinear(double[,] a, int i, int j, double fu, double fv)
        {
            // The four weights sum to 1, so fu and fv of 0 return node a[i, j] itself.
            return a[i, j] * (1 - fu) * (1 - fv) + a[i + 1, j] * fu * (1 - fv)
                 + a[i, j + 1] * (1 - fu) * fv + a[i + 1, j + 1] * fu * fv;
        }
    }
}
