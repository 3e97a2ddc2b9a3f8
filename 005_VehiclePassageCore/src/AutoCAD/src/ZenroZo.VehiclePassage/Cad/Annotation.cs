namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Размер аннотации по ватману: высота текста на бумаге задана, а в модели
/// она пропорциональна знаменателю масштаба листа.
/// </summary>
internal static class Annotation
{
    public static double ModelPerPaperMm(double plotScale)
    {
        // A non-positive scale falls back to 1:500. At 1:100, 2.5 mm on paper is 2.5 * 0.1 = 0.25
        // m in the model.
        return (plotScale <= 0 ? 500.0 : plotScale) / 1000.0;
    }

    public static double TextHeight(double plotScale, double paperMm)
    {
        return paperMm * ModelPerPaperMm(plotScale);
    }
}
