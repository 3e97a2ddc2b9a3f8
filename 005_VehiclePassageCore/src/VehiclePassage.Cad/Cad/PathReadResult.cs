using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Результат чтения линии пути из чертежа: готовая ломаная или причина отказа.
/// </summary>
internal sealed class PathReadResult
{
    public List<Vec2> Points = new();

    /// <summary>Описание причины отказа: почему линия пути не годится.</summary>
    public string? Error;

    /// <summary>
    /// Both conditions are needed, because an error can be set while points are present.
    /// </summary>
    public bool Ok => Error == null && Points.Count >= 2;

    /// <summary>
    /// Если путь снят с трассы, сюда кладутся имя трассы и диапазон станций.
    /// </summary>
    public string? AlignmentName;
    /// <summary>
    /// Start and end are meaningful only when AlignmentName is set.
    /// </summary>
    public double AlignmentStart;
    public double AlignmentEnd;
}
