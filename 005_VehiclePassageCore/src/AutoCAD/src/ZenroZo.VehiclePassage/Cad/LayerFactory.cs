/*
 * Creates the output layers on demand from a prefix plus a fixed suffix and takes their colors
 * from PassageSettings; EnsureAll covers every suffix, and each call leaves layers that already
 * exist untouched.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Слои, на которых лежит вывод проезда; имя слоя — префикс из настроек плюс суффикс.
/// </summary>
internal static class LayerFactory
{
    public const string Path = "Путь";
    public const string BodyCorridor = "Коридор_кузов";
    public const string WheelCorridor = "Коридор_колеса";
    public const string ClearanceCorridor = "Коридор_запас";
    public const string Footprints = "Отпечатки";
    public const string Axes = "Оси";
    public const string Violation = "Нарушение";
    public const string Stamp = "Штамп";

    /// <summary>Создаёт слой, если его нет, и возвращает его Id. Цвет задаётся только новому слою.</summary>
    public static ObjectId Ensure(Database db, Transaction tr, string prefix, string suffix, int colorIndex)
    {
        string name = prefix + suffix;
        LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as is, so changes to its color survive later runs.
        if (table.Has(name))
        {
            return table[name];
        }

        // The table is opened for read first and upgraded only when a layer has to be added.
        table.UpgradeOpen();
        LayerTableRecord layer = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex)
        };
        ObjectId id = table.Add(layer);
        // Registers the new record with the transaction so it is committed or rolled back with it.
        tr.AddNewlyCreatedDBObject(layer, true);
        return id;
    }

    public static void EnsureAll(Database db, Transaction tr, PassageSettings settings)
    {
        // Path, Axes and Stamp share AxisColor, and the clearance corridor reuses BodyColor.
        string prefix = settings.LayerPrefix;
        Ensure(db, tr, prefix, Path, settings.AxisColor);
        Ensure(db, tr, prefix, BodyCorridor, settings.BodyColor);
        Ensure(db, tr, prefix, WheelCorridor, settings.WheelColor);
        Ensure(db, tr, prefix, ClearanceCorridor, settings.BodyColor);
        Ensure(db, tr, prefix, Footprints, settings.FootprintColor);
        Ensure(db, tr, prefix, Axes, settings.AxisColor);
        Ensure(db, tr, prefix, Violation, settings.ViolationColor);
        Ensure(db, tr, prefix, Stamp, settings.AxisColor);
    }
}
