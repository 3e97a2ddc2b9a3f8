using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Kinematics;

/// <summary>
/// Stations are arc lengths from the start, running from 0 to Length.
/// </summary>
internal interface ICenterline
{
    double Length { get; }

    /// <summary>Точка оси на длине дуги от начала.</summary>
    Vec2 PointAt(double station);

    /// <summary>Направление касательной (рад) в данной станции.</summary>
    double HeadingAt(double station);

    /// <summary>Кривизна оси (1/м) в данной станции; ноль на прямом участке.</summary>
    double CurvatureAt(double station);
}
