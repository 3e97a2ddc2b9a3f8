/*
 * Holds the outcome of one passage build and turns it into panel text. On failure the text is just
 * the message. On success it shows path length, step count and one line per violated check, or a
 * single no-violations line when both counts are zero.
 */
using ZenroZo.VehiclePassage.Core.Check;
using ZenroZo.VehiclePassage.Core.Report;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Результат расчёта для панели: либо готовый текст сводки, либо причина отказа.
/// </summary>
internal sealed class BuildResult
{
    public bool Ok;
    public string? Message;

    public int StateCount;
    public double PathLength;
    public CheckSummary? Summary;

    public string ToText()
    {
        // Failure returns Message as is. The success branch reads Summary without a check, relying
        // on PassageService.Build setting it whenever Ok is true.
        if (!Ok) return Message!;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Длина пути: " + StampLayout.Number(PathLength) + " м");
        sb.AppendLine("Шагов расчёта: " + StateCount);
        if (Summary!.RadiusViolationCount > 0)
            sb.AppendLine("Радиус меньше допустимого: " + Summary.RadiusViolationCount + " уч., " +
                          StampLayout.Number(Summary.RadiusViolationLength) + " м");
        if (Summary.FoldViolationCount > 0)
            sb.AppendLine("Складывание сверх предела: " + Summary.FoldViolationCount + " уч., " +
                          StampLayout.Number(Summary.FoldViolationLength) + " м");
        if (Summary.RadiusViolationCount == 0 && Summary.FoldViolationCount == 0)
            sb.AppendLine("Нарушений нет.");
        return sb.ToString();
    }
}
