/*
 * Returns the id of the text style record named by a StringTable key, adding an annotative record
 * to the text style table when none exists.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Resources;

namespace Cartogram
{
    /// <summary>
    /// Текстовый стиль надписей на чертеже.
    /// </summary>
    internal static class TextStyleFactory
    {
        public const string CartogramLabel = "Картограмма";
        /// <summary>
        /// Шрифт надписей, соответствующий ГОСТ 2.304.
        /// </summary>
        private const string FontFileName = "GOST Common Italic.ttf";

        /// <summary>
        /// Возвращает ObjectId созданного, или найденного по её имени, текстового стиля.
        /// </summary>
        public static ObjectId GetOrCreateTextStyle(Database db, Transaction tr)
        {
            TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // An existing record is returned unchanged, with no check of its font or annotative
            // flag.
            if (styles.Has(StringTable.GetString48())) return styles[StringTable.GetString48()];

            styles.UpgradeOpen();
            TextStyleTableRecord style = new TextStyleTableRecord();
            style.Name = StringTable.GetString48();
            style.Annotative = AnnotativeStates.True;
            style.XScale = 1.0;
            // A text size of 0 leaves the height unfixed by the style, so each text sets its own
            // height, as AddCaption does.
            style.TextSize = 0.0;
            // If setting the font file throws, the exception is swallowed and the style is still
            // added without that font.
            try
            {
                style.FileName = StringTable.GetString448();
            }
            catch (Exception)
            {
            }
            ObjectId styleId = styles.Add(style);
            tr.AddNewlyCreatedDBObject(style, true);
            return styleId;
        }
    }
}
