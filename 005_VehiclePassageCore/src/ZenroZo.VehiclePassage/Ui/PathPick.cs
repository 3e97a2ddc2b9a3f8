namespace ZenroZo.VehiclePassage.Ui;

/// <summary>Результат выбора пути (полилиния или ось трассы с диапазоном).</summary>
internal sealed class PathPick
{
    public string Handle;
    public string Kind;
    public string AlignmentName; // для alignment
    /// <summary>
    /// Start and end stations bound the picked range along the alignment.
    /// </summary>
    public double StationStart;  // для alignment
    public double StationEnd;    // для alignment
    public string Error;
}
