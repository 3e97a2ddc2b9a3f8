/*
 * Turns a drawing object into a 2D point list for the kinematics, dropping Z. Feature lines give
 * their own points. Alignments are sampled over a station range. Other curves are densified piece
 * by piece through CurveDensifier with the given sag tolerance. Every successful branch ends in
 * Finish, which drops consecutive near-duplicate points and sets an error when fewer than two
 * remain.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using ZenroZo.VehiclePassage.Core.Geom;
using ZenroZo.VehiclePassage.Core.Kinematics;

using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Читает из чертежа линию пути и переводит её в ломаную для кинематики.
///
/// Чтение идёт внутри уже открытой транзакции и никогда её не закрывает.
/// </summary>
internal static class PathReader
{
    public static PathReadResult Read(Transaction tr, ObjectId id, double sag)
    {
        var result = new PathReadResult();
        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
        if (entity == null)
        {
            result.Error = "Объект не найден.";
            return result;
        }

        // Характерная линия Civil 3D: её точки берутся как есть, без сгущения
        if (entity is FeatureLine featureLine)
        {
            foreach (Point3d p in featureLine.GetPoints(FeatureLinePointType.AllPoints))
                result.Points.Add(new Vec2(p.X, p.Y));
            return Finish(result);
        }

        // Трасса берётся целиком, от начальной до конечной станции
        if (entity is Alignment alignment)
        {
            result.AlignmentName = alignment.Name;
            result.AlignmentStart = alignment.StartingStation;
            result.AlignmentEnd = alignment.EndingStation;
            result.Points.AddRange(ReadAlignment(alignment, alignment.StartingStation, alignment.EndingStation, sag));
            return Finish(result);
        }

        var curve = entity as Curve;
        if (curve == null)
        {
            result.Error = "Такой объект нельзя использовать как путь. " +
                           "Подойдут полилиния, отрезок, дуга, сплайн, характерная линия или трасса.";
            return result;
        }

        // The curve's length from start to end parameter; the marks below are offsets measured
        // from the start.
        double length = curve.GetDistanceAtParameter(curve.EndParam)
                      - curve.GetDistanceAtParameter(curve.StartParam);

        // Вершины полилинии - границы кусков: иначе сгущение проходит мимо излома
        var marks = new List<double> { 0.0 };
        // Polyline vertices sit at integer parameters. For example, a three-segment polyline with
        // EndParam 3 adds marks at vertices 1 and 2, giving four marks and three pieces.
        if (curve is Polyline)
            for (int i = 1; i < curve.EndParam; i++)
                marks.Add(curve.GetDistanceAtParameter(i) - curve.GetDistanceAtParameter(curve.StartParam));
        marks.Add(length);

        for (int k = 0; k + 1 < marks.Count; k++)
        {
            double from = marks[k];
            // Each piece is sampled in local distance d from 0 to its own length and shifted by
            // from to get points on the whole curve.
            List<Vec2> pts = CurveDensifier.Sample(d =>
            {
                Point3d p = curve.GetPointAtDist(from + d);
                return new Vec2(p.X, p.Y);
            }, marks[k + 1] - from, sag);

            // A boundary point repeated between neighbouring pieces is removed later in Finish.
            result.Points.AddRange(pts);
        }

        return Finish(result);
    }

    /// <summary>
    /// Читает из трассы участок станций [<paramref name="fromStation"/>; <paramref name="toStation"/>]
    /// как ломаную. Если конец участка не дальше начала, точек нет и результат
    /// возвращается с ошибкой.
    /// </summary>
    public static PathReadResult ReadAlignmentRange(
        Transaction tr,
        ObjectId id,
        double fromStation,
        double toStation,
        double sag)
    {
        var result = new PathReadResult();

        // Unlike Read, this accepts only an alignment; any other object fails with an error.
        if (tr.GetObject(id, OpenMode.ForRead) is not Alignment alignment)
        {
            result.Error = "Выбранный объект - не трасса.";
            return result;
        }

        result.AlignmentName = alignment.Name;
        result.AlignmentStart = fromStation;
        result.AlignmentEnd = toStation;

        result.Points.AddRange(ReadAlignment(alignment, fromStation, toStation, sag));
        return Finish(result);
    }

    private static List<Vec2> ReadAlignment(Alignment alignment, double from, double to, double sag)
    {
        double span = to - from;
        // A zero or reversed range gives no points, so Finish reports fewer than two points.
        if (span <= 0.0) return new List<Vec2>();

        return CurveDensifier.Sample(d =>
        {
            double x = 0.0, y = 0.0;
            // Offset 0 takes the point on the alignment itself at that station.
            alignment.PointLocation(from + d, 0.0, ref x, ref y);
            return new Vec2(x, y);
        }, span, sag);
    }

    private static PathReadResult Finish(PathReadResult result)
    {
        var cleaned = new List<Vec2>();
        foreach (Vec2 p in result.Points)
            if (cleaned.Count == 0 || cleaned[cleaned.Count - 1].Distance(p) > 1e-7)
                cleaned.Add(p);
        result.Points = cleaned;

        // An earlier error is kept; the point-count error is set only when no other reason was
        // given.
        if (result.Error == null && result.Points.Count < 2)
            result.Error = "В выбранной линии меньше двух различных точек.";

        return result;
    }
}
