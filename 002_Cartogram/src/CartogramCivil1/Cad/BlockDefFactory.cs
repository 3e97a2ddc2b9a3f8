using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core = ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Создание определений блоков подписей. Один блок содержит несколько меток
/// с разными тегами атрибутов. Координаты задаются в миллиметрах чертежа и
/// масштабируются при вставке.
/// </summary>
internal static class BlockDefFactory
{
    /// <summary>Теги атрибутов подписи горизонталей.</summary>
    public const string TagProject = "PR";     // проектная отметка
    public const string TagFact = "FK";        // фактическая отметка
    public const string TagWork = "RB";        // рабочая отметка

    /// <summary>Теги атрибутов заливки и выемки.</summary>
    public const string TagNumber = "NUM";     // номер фигуры
    public const string TagFill = "NAS";       // насыпь, m3
    public const string TagCut = "VYM";        // выемка, m3
    public const string TagArea = "PL";        // площади, м2

    /// <summary>
    /// GapX, GapY, CharWidth and ArmDownFactor are fractions of the text height, so the whole
    /// layout scales with it. For example, at a height of 2.5 mm GapX gives a 0.875 mm offset.
    /// </summary>
    private const double GapX = 0.35;           // отступ текста от точки, в высотах
    private const double GapY = 0.18;
    private const double CharWidth = 0.7;       // средняя ширина символа, в высотах
    private const double ArmDownFactor = 1.3;   // вертикальное плечо отметки, в высотах

    /// <summary>
    /// Вернуть блок знака уровня. Имя включает идентификатор карты, поэтому у
    /// разных карт блоки не пересекаются.
    /// </summary>
    public static ObjectId EnsureNode(Database db, Transaction tr, Core.StyleSettings settings,
        ObjectId textStyleId, ObjectId projectLayer, ObjectId factLayer, ObjectId workLayer,
        ObjectId markLayer, string cartogramId)
    {
        // The name depends on the settings as well as the map id. A block that already has this
        // name is returned unchanged and is not rebuilt.
        var name = Core.LabelBlockNaming.NodeName(cartogramId, settings);
        if (TryFind(db, tr, name, out var existing))
            return existing;

        var rec = Create(db, tr, name);
        var height = settings.ElevationHeightMm;

        // Project is placed above right of the point with its baseline at +GapY. Fact is placed
        // below right with its top at -GapY. Work is placed above left and right-aligned, so it
        // ends GapX before the point.
        AddDefinition(rec, tr, TagProject, "Проектная отметка", height, GapX * height, GapY * height,
            TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, projectLayer, textStyleId);
        AddDefinition(rec, tr, TagFact, "Фактическая отметка", height, GapX * height, -GapY * height,
            TextHorizontalMode.TextLeft, TextVerticalMode.TextTop, factLayer, textStyleId);
        AddDefinition(rec, tr, TagWork, "Рабочая отметка", height, -GapX * height, GapY * height,
            TextHorizontalMode.TextRight, TextVerticalMode.TextBase, workLayer, textStyleId);

        AddMark(rec, tr, settings, markLayer);
        return rec.ObjectId;
    }

    /// <summary>
    /// Знак отметки — тонкий крестик: горизонтальное плечо по ширине чисел,
    /// вертикальное — с выносом за точку.
    /// </summary>
    private static void AddMark(BlockTableRecord rec, Transaction tr,
        Core.StyleSettings settings, ObjectId layer)
    {
        // For example, at a height of 2.5 mm the vertical arm reaches 3.25 mm above and 3.25 mm
        // below the point.
        var down = settings.ElevationHeightMm * ArmDownFactor;       // вертикальный вынос, мм

        AddLine(rec, tr, new Point3d(-Arm(settings), 0, 0), new Point3d(Arm(settings), 0, 0), layer);
        AddLine(rec, tr, new Point3d(0, down, 0), new Point3d(0, -down, 0), layer);
    }

    /// <summary>
    /// Полудлина горизонтального плеча отметки, мм. Рассчитана на число из
    /// четырёх знаков и знаков дробной части.
    /// </summary>
    public static double Arm(Core.StyleSettings settings)
    {
        // A negative digit count is treated as 0, so the arm is never shorter than four
        // characters.
        int digits = settings.ElevationDigits < 0 ? 0 : settings.ElevationDigits;
        int chars = 4 + digits;    // «1.23» / «123.45...»
        // For example, a height of 2.5 with 2 digits gives 6 chars, and the half-length is 2.5 *
        // (6 * 0.7 + 0.35) = 11.375 mm.
        return settings.ElevationHeightMm * (chars * CharWidth + GapX);
    }

    /// <summary>
    /// Вернуть блок подписи объёмов и площадей ячейки.
    /// </summary>
    public static ObjectId EnsureCell(Database db, Transaction tr, Core.StyleSettings settings,
        ObjectId textStyleId, ObjectId volumeLayer, string cartogramId)
    {
        var name = Core.LabelBlockNaming.CellName(cartogramId, settings);
        if (TryFind(db, tr, name, out var existing))
            return existing;

        var rec = Create(db, tr, name);
        var height = settings.VolumeHeightMm;
        var step = height * 1.4;                         // шаг строк блока объёмов

        // Набор строк собирается по выбранным полям: номер, насыпь над
        // выемкой, площади. Блок центрируется по числу выбранных строк.
        int lines = (settings.ShowCellNumber ? 1 : 0) + (settings.ShowVolumes ? 2 : 0)
                  + (settings.ShowAreas ? 1 : 0);
        // This centres the stack on the origin. With 4 lines and step 2.8 the rows sit at 4.2,
        // 1.4, -1.4 and -4.2.
        double startY = (lines - 1) * step * 0.5;        // у первой строки плюс пол-шага
        int row = 0;

        // row advances only when a line is added, so rows stay contiguous whichever fields are
        // off. The order is always number, fill, cut, areas.
        if (settings.ShowCellNumber)
            AddDefinition(rec, tr, TagNumber, "Номер фигуры", height, 0, startY - step * row++,
                TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, volumeLayer, textStyleId);
        if (settings.ShowVolumes)
        {
            AddDefinition(rec, tr, TagFill, "Насыпь", height, 0, startY - step * row++,
                TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, volumeLayer, textStyleId);
            AddDefinition(rec, tr, TagCut, "Выемка", height, 0, startY - step * row++,
                TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, volumeLayer, textStyleId);
        }
        // This is always the last row, so row is not advanced.
        if (settings.ShowAreas)
            AddDefinition(rec, tr, TagArea, "Площади", height, 0, startY - step * row,
                TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, volumeLayer, textStyleId);

        return rec.ObjectId;
    }

    /// <summary>Вставить ссылку на блок.</summary>
    public static BlockReference Insert(BlockTableRecord space, Transaction tr, ObjectId blockId,
        Point3d at, double mmToModel, double rotation, ObjectId layer)
    {
        // The uniform scale turns the block's millimetres into model units. The rotation turns the
        // labels and the mark together.
        var reference = new BlockReference(at, blockId)
        {
            ScaleFactors = new Scale3d(mmToModel, mmToModel, mmToModel),
            Rotation = rotation,
            LayerId = layer
        };
        space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        return reference;
    }

    /// <summary>
    /// Заполнить атрибуты ссылки. Значение берётся по тегу, положение — от
    /// определения атрибута в блоке.
    /// </summary>
    public static void FillAttributes(Database db, Transaction tr, BlockReference reference,
        ObjectId blockId, IDictionary<string, string> values, IDictionary<string, short>? colorByTag = null)
    {
        var definition = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
        foreach (ObjectId id in definition)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition att)
                continue;
            // Only definitions whose tag has a non-null value get an attribute. Any other label is
            // left out of this insertion.
            if (!values.TryGetValue(att.Tag, out var value) || value is null)
                continue;

            var reference2 = new AttributeReference();
            // The reference's BlockTransform carries the definition's position through the
            // insertion point, scale and rotation.
            reference2.SetAttributeFromBlock(att, reference.BlockTransform);
            reference2.TextString = value;
            reference2.LockPositionInBlock = true;
            // Only a positive colour index overrides the colour taken from the definition.
            if (colorByTag != null && colorByTag.TryGetValue(att.Tag, out var colorIndex) && colorIndex > 0)
                reference2.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            reference.AttributeCollection.AppendAttribute(reference2);
            tr.AddNewlyCreatedDBObject(reference2, true);

            // После AppendAttribute — иначе AdjustAlignment не срабатывает.
            reference2.AdjustAlignment(db);
        }
    }

    /// <summary>
    /// Удалить из таблицы блоков определения этой карты, на которые нет ссылок:
    /// результат прошлых запусков, если числовые настройки подписей изменились.
    /// </summary>
    public static void Purge(Database db, Transaction tr, string cartogramId, Core.StyleSettings settings)
    {
        var current = Core.LabelBlockNaming.NodeName(cartogramId, settings);
        var currentCell = Core.LabelBlockNaming.CellName(cartogramId, settings);
        // Only label blocks whose name contains this map's id part are examined. The two current
        // names are always kept.
        var idPart = Core.LabelBlockNaming.IdPart(cartogramId);
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            BlockTableRecord rec;
            // A record that cannot be opened is skipped, and the purge continues.
            try { rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); }
            catch (Exception) { continue; }

            var name = rec.Name;
            if (!Core.LabelBlockNaming.IsLabelBlockName(name))
                continue;
            if (name.IndexOf(idPart, StringComparison.Ordinal) < 0)
                continue;
            if (name == current || name == currentCell)
                continue;

            try
            {
                // A block that is still inserted anywhere is kept. Erase failures are swallowed so
                // that one block cannot stop the loop.
                if (rec.GetBlockReferenceIds(true, true).Count > 0)
                    continue;
                rec.UpgradeOpen();
                rec.Erase();
            }
            catch (Exception)
            {
                // Блок, который нельзя удалить, остаётся.
            }
        }
    }

    private static bool TryFind(Database db, Transaction tr, string name, out ObjectId id)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        id = ObjectId.Null;
        // On a miss, id stays ObjectId.Null.
        if (!table.Has(name))
            return false;
        id = table[name];
        return true;
    }

    private static BlockTableRecord Create(Database db, Transaction tr, string name)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // The origin is at zero, so attribute and line coordinates are offsets from the insertion
        // point.
        var rec = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
        table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return rec;
    }

    private static void AddDefinition(BlockTableRecord rec, Transaction tr, string tag,
        string prompt, double height, double x, double y,
        TextHorizontalMode horizontal, TextVerticalMode vertical,
        ObjectId layer, ObjectId textStyleId)
    {
        // The default text is the tag itself. The locked position keeps the text from being moved
        // apart from the block.
        var att = new AttributeDefinition
        {
            Tag = tag,
            Prompt = prompt,
            TextString = tag,
            Height = height,
            LayerId = layer,
            TextStyleId = textStyleId,
            LockPositionInBlock = true
        };
        LabelBlocks.Place(att, new Point3d(x, y, 0), horizontal, vertical);
        rec.AppendEntity(att);
        tr.AddNewlyCreatedDBObject(att, true);
    }

    private static void AddLine(BlockTableRecord rec, Transaction tr, Point3d from, Point3d to, ObjectId layer)
    {
        var line = new Line(from, to) { LayerId = layer };
        rec.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
    }
}
