/*
 * Returns the id of the named text style, creating it when it is missing as an annotative style
 * with width factor 1 and text size 0. A text size of 0 leaves height unfixed, so each text sets
 * its own. An existing style is returned unchanged.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Cartogram.Cad
{
    internal static class TextStyleFactory
    {
        public const string StyleName = "Картограмма";

        private const string FontFile = "GOST Common Italic.ttf";

        public static ObjectId Ensure(Database db, Transaction tr)
        {
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (table.Has(StyleName))
            {
                return table[StyleName];
            }
            table.UpgradeOpen();
            var record = new TextStyleTableRecord();
            record.Name = StyleName;
            record.Annotative = AnnotativeStates.True;
            record.XScale = 1.0;
            record.TextSize = 0;
            // If assigning the font file throws, the exception is swallowed and the record is
            // still added with its default font.
            try
            {
                record.FileName = FontFile;
            }
            catch (Exception)
            {
            }
            ObjectId id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }
    }
}
