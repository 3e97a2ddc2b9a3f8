/*
 * Reads and writes this program's XData on AutoCAD entities and finds entities by it. Data is
 * written under one registered application name as a 1001 entry followed by 1000 strings: a first
 * and second string, an optional tag, and optionally a point string marked by a prefix. Readers
 * address these strings by position among the 1000 entries, so the write order fixes how
 * EraseTaggedLines and others interpret them. Helpers build and parse short index keys such as a
 * prefix letter plus a number. Model-space scans find or erase entities whose XData contains a
 * given string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Cartogram
{
    internal static class XDataHelper
    {
        /// <summary>
        /// Also exposed as ModelRecordStore.CartogramAppName.
        /// </summary>
        public const string AppNameKey = "ALDETIX_CARTOGRAM";
        public const string GridKey = "grid";
        public const string CellKey = "cell";
        public const string NodeKey = "node";
        public const string ZeroKey = "zero";
        public const string ContourKey = "contour";
        public const string FillHatchKey = "fill-hatch";
        public const string CutHatchKey = "cut-hatch";
        public const string LeaderKey = "leader";
        public const string NodeMarkerKey = "node-marker";
        public const string FillOverlayKey = "fill-overlay";
        public const string CutOverlayKey = "cut-overlay";
        public const string TableKey = "table";
        public const string TableCode = "t";
        public const string NodeBlockKey = "node-block";
        public const string CellBlockKey = "cell-block";
        public const string NodePrKey = "node-pr";
        public const string NodeFkKey = "node-fk";
        public const string NodeRbKey = "node-rb";

        /// <summary>
        /// Idempotent: the application is added only when the table does not already contain it,
        /// and the table is upgraded to write only in that case.
        /// </summary>
        public static void EnsureRegApp(Database database, Transaction transaction)
        {
            RegAppTable table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (table.Has(Resources.StringTable.GetString419()))
            {
                return;
            }
            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = Resources.StringTable.GetString419();
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Assigning entity.XData replaces any data this application already stored on the entity,
        /// so the tag and point strings from earlier calls are lost.
        /// </summary>
        public static void SetXData(Entity entity, string kind, string identifier)
        {
            SetXDataWithTag(entity, kind, identifier, null);
        }

        /// <summary>
        /// A null or empty tag is left out entirely, giving two strings instead of three, so
        /// GetThirdXDataString then returns null.
        /// </summary>
        public static void SetXDataWithTag(Entity entity, string kind, string identifier, string tag)
        {
            ResultBuffer buffer = new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, Resources.StringTable.GetString419()),
                new TypedValue(1000, kind),
                new TypedValue(1000, identifier)
            });
            if (!string.IsNullOrEmpty(tag))
            {
                buffer.Add(new TypedValue(1000, tag));
            }
            entity.XData = buffer;
        }

        public static void SetXDataWithPoint(Entity entity, string kind, string identifier, string tag, double x, double y)
        {
            SetXDataWithTag(entity, kind, identifier, tag);
            SetPointXData(entity, x, y);
        }

        /// <summary>
        /// Rebuilds the buffer from the existing first three strings and drops the third when it is
        /// itself a point string, so repeated calls keep only one point. Example: [a, b] becomes
        /// [a, b, pt1]; calling again reads pt1 as the third string, drops it, and writes [a, b,
        /// pt2].
        /// </summary>
        public static void SetPointXData(Entity entity, double x, double y)
        {
            string first = GetXDataString(entity, 0);
            string second = GetSecondXDataString(entity);
            string third = GetThirdXDataString(entity);
            ResultBuffer buffer = new ResultBuffer(new TypedValue[]
            {
                new TypedValue(1001, Resources.StringTable.GetString419()),
                new TypedValue(1000, first),
                new TypedValue(1000, second)
            });
            if (!string.IsNullOrEmpty(third) && !third.StartsWith(Resources.StringTable.GetString423(), StringComparison.Ordinal))
            {
                buffer.Add(new TypedValue(1000, third));
            }
            buffer.Add(new TypedValue(1000, FormatPoint(x, y)));
            entity.XData = buffer;
        }

        /// <summary>
        /// Returns the first 1000 string that starts with the point prefix and parses. Strings that
        /// do not parse are skipped, and scanning goes on.
        /// </summary>
        public static bool TryGetPointXData(Entity entity, out double x, out double y)
        {
            x = 0;
            y = 0;
            ResultBuffer buffer = entity.GetXDataForApplication(Resources.StringTable.GetString419());
            if (buffer == null)
            {
                return false;
            }
            ResultBufferEnumerator enumerator = buffer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue value = enumerator.Current;
                if (value.TypeCode == 1000)
                {
                    string text = value.Value as string;
                    if (text != null && text.StartsWith(Resources.StringTable.GetString423(), StringComparison.Ordinal) && TryParsePoint(text, out x, out y))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string FormatPoint(double x, double y)
        {
            // Invariant culture keeps the decimal separator independent of the user's locale, so
            // values written on one machine parse on another.
            return Resources.StringTable.GetString423() + x.ToString(Resources.StringTable.GetString362(), CultureInfo.InvariantCulture) + Resources.StringTable.GetString363() + y.ToString(Resources.StringTable.GetString362(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The caller has already checked the prefix; it is cut off by length, and the rest is
        /// split at the first ';'. Both halves must parse, and NumberStyles.Float accepts signs,
        /// decimals and exponents.
        /// </summary>
        private static bool TryParsePoint(string text, out double x, out double y)
        {
            x = 0;
            y = 0;
            string body = text.Substring(Resources.StringTable.GetString423().Length);
            int separator = body.IndexOf(';');
            if (separator < 0)
            {
                return false;
            }
            return double.TryParse(body.Substring(0, separator), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(body.Substring(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        }

        public static string GetSecondXDataString(Entity entity)
        {
            return GetXDataString(entity, 1);
        }

        public static string GetThirdXDataString(Entity entity)
        {
            return GetXDataString(entity, 2);
        }

        /// <summary>
        /// The index counts only 1000 entries, so the 1001 application name never shifts positions;
        /// index 0 is the first string. Returns null when the application has no data or fewer
        /// strings exist.
        /// </summary>
        private static string GetXDataString(Entity entity, int index)
        {
            ResultBuffer buffer = entity.GetXDataForApplication(Resources.StringTable.GetString419());
            if (buffer == null)
            {
                return null;
            }
            int current = 0;
            ResultBufferEnumerator enumerator = buffer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue value = enumerator.Current;
                if (value.TypeCode == 1000)
                {
                    if (current == index)
                    {
                        return (string)value.Value;
                    }
                    current++;
                }
            }
            return null;
        }

        public static string MakeIndexedKey(int index)
        {
            return Resources.StringTable.GetString424() + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string MakeNumberedTag(int index)
        {
            return Resources.StringTable.GetString425() + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string ConcatKeys(string first, string second)
        {
            return first + Resources.StringTable.GetString426() + second;
        }

        /// <summary>
        /// The first character must equal prefix and the remainder must parse as an integer.
        /// Example: ("c12", 'c') gives 12, ("x12", 'c') and ("c", 'c') give -1, and ("c-3", 'c')
        /// gives -3, which callers reject with their index &lt; 0 checks.
        /// </summary>
        public static int ParseIndexSuffix(string key, char prefix)
        {
            if (string.IsNullOrEmpty(key) || key[0] != prefix)
            {
                return -1;
            }
            int index;
            if (!int.TryParse(key.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                return -1;
            }
            return index;
        }

        /// <summary>
        /// Compares the text with every 1000 string of this application using exact ordinal
        /// equality, whatever its position.
        /// </summary>
        public static bool HasXDataValue(Entity entity, string text)
        {
            ResultBuffer buffer = entity.GetXDataForApplication(Resources.StringTable.GetString419());
            if (buffer == null)
            {
                return false;
            }
            ResultBufferEnumerator enumerator = buffer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue value = enumerator.Current;
                if (value.TypeCode == 1000 && (string)value.Value == text)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only model space is scanned, and every object in it is opened for read, so the cost
        /// grows with the size of the drawing.
        /// </summary>
        public static List<ObjectId> FindEntitiesWithXDataValue(Database database, Transaction transaction, string text)
        {
            List<ObjectId> result = new List<ObjectId>();
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    continue;
                }
                if (HasXDataValue(entity, text))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        public static void EraseEntitiesWithXDataValue(Database database, Transaction transaction, string text)
        {
            // Ids are collected first and erased afterwards, so model space is not modified while
            // it is being enumerated.
            foreach (ObjectId id in FindEntitiesWithXDataValue(database, transaction, text))
            {
                Entity entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
                entity.Erase();
            }
        }
    }
}
