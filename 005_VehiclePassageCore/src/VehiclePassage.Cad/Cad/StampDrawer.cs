using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using ZenroZo.VehiclePassage.Core.Report;

namespace ZenroZo.VehiclePassage.Cad;

/// <summary>
/// Рисует штамп на чертеже: определение блока с атрибутами и его вставку.
///
/// <para>
/// Подписи строк лежат в определении блока простым текстом, значения строк
/// задаются атрибутами вставки.
/// </para>
/// </summary>
internal static class StampDrawer
{
    public const string Prefix = "Проезд_Штамп_";

    /// <summary>
    /// Устойчивое имя определения блока штампа: один и тот же шаблон даёт одно и
    /// то же определение в любом чертеже, так что без перезаписи имя можно найти
    /// в таблице и использовать в разных проездах одного чертежа.
    /// </summary>
    public static string DefinitionName(IList<StampLine> lines, double textHeight)
    {
        // The name depends only on the labels, their order and the text height, not on values.
        // Passages that differ only in values therefore share one definition.
        uint hash = 2166136261u;
        foreach (StampLine line in lines)
        {
            hash = Mix(hash, line.Label ?? string.Empty);
            // The separator keeps label lists such as "ab","c" and "a","bc" from feeding the same
            // characters to the hash.
            hash = Mix(hash, "|");
        }
        // Height is written with four decimals in invariant culture, so the name does not vary
        // with the system locale.
        hash = Mix(hash, textHeight.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
        // The name is always the prefix followed by eight uppercase hex digits.
        return Prefix + hash.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static uint Mix(uint hash, string text)
    {
        foreach (char c in text)
        {
            hash ^= c;
            // uint multiplication wraps on overflow in the default unchecked context.
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>
    /// Создать определение блока штампа (если такого имени ещё нет в таблице).
    /// Строки штампа становятся атрибутами, значение задаёт вставка.
    /// </summary>
    public static ObjectId EnsureDefinition(
        Database db,
        Transaction tr,
        IList<StampLine> lines,
        double textHeight,
        string layer)
    {
        string defName = DefinitionName(lines, textHeight);

        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // An existing definition is returned as is. Layout changes below do not reach drawings
        // that already hold it.
        if (bt.Has(defName)) return bt[defName];

        bt.UpgradeOpen();
        var btr = new BlockTableRecord
        {
            Name = defName,
            Origin = Point3d.Origin,
        };
        ObjectId id = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        // Example: a height of 2.5 gives a line step of 4.5. Headings are 3.125 high with a 6.3
        // drop after them, and attribute values sit at x = 40.
        double lineStep = textHeight * 1.8;
        double y = 0.0;
        for (int i = 0; i < lines.Count; i++)
        {
            StampLine line = lines[i];
            // A heading is plain text with its value fixed in the definition. It gets no attribute
            // but still uses up a tag index.
            if (line.IsHeading)
            {
                var title = new DBText
                {
                    Position = new Point3d(0.0, y, 0.0),
                    Height = textHeight * 1.25,
                    TextString = line.Value,
                    Layer = layer,
                };
                btr.AppendEntity(title);
                tr.AddNewlyCreatedDBObject(title, true);
                y -= lineStep * 1.4;
                continue;
            }

            var label = new DBText
            {
                Position = new Point3d(0.0, y, 0.0),
                Height = textHeight,
                TextString = line.Label + ":",
                Layer = layer,
            };
            btr.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);

            var def = new AttributeDefinition
            {
                Position = new Point3d(textHeight * 16.0, y, 0.0),
                Height = textHeight,
                Tag = Tag(i),
                // Подсказка — подпись строки, значение по умолчанию — значение
                // строки; тег задаётся латиницей по номеру строки
                Prompt = line.Label,
                TextString = line.Value,
                Layer = layer,
                // Положение атрибута закреплено внутри блока
                LockPositionInBlock = true,
            };
            btr.AppendEntity(def);
            tr.AddNewlyCreatedDBObject(def, true);

            y -= lineStep;
        }

        return id;
    }

    /// <summary>
    /// Вставить штамп в заданную точку и передать значения строк в атрибуты с
    /// выравниванием.
    /// </summary>
    public static BlockReference Insert(
        Database db,
        Transaction tr,
        ObjectId definitionId,
        IList<StampLine> lines,
        Point3d position,
        double textHeight,
        string layer)
    {
        var reference = new BlockReference(position, definitionId)
        {
            Layer = layer,
        };

        // The reference goes into the current space and the transaction before any attributes are
        // attached.
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);

        foreach (ObjectId childId in (BlockTableRecord)tr.GetObject(definitionId, OpenMode.ForRead))
        {
            // A constant attribute takes its value from the definition and gets no instance.
            if (tr.GetObject(childId, OpenMode.ForRead) is not AttributeDefinition def ||
                def.Constant) continue;

            var instance = new AttributeReference();
            instance.SetAttributeFromBlock(def, reference.BlockTransform);
            instance.TextString = ValueFor(lines, def.Tag);
            reference.AttributeCollection.AppendAttribute(instance);
            tr.AddNewlyCreatedDBObject(instance, true);
            // Alignment is adjusted only after the attribute is in the transaction and carries its
            // final text.
            instance.AdjustAlignment(db);
        }

        return reference;
    }

    private static string Tag(int index) => "L" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tags are matched by index, so lines must come in the same order as when the definition was
    /// built. An unknown tag gets an empty value.
    /// </summary>
    private static string ValueFor(IList<StampLine> lines, string tag)
    {
        for (int i = 0; i < lines.Count; i++)
            if (Tag(i) == tag) return lines[i].Value ?? string.Empty;
        return string.Empty;
    }
}
