/*
 * Marks drawing entities with extended data under one registered application name, holding a
 * region id string and a role string, and reads those values back. EnsureRegApp must register the
 * name in the drawing before Tag runs, since AutoCAD rejects extended data for an unregistered
 * application.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Paving.Cad
{
    internal static class EntityTagger
    {
        public const string AppName = "ALDETIX_PAVING";

        /// <summary>
        /// Role values that Tag stores as the second string.
        /// </summary>
        public const string RoleTiles = "tiles";
        public const string RoleFill = "fill";
        public const string RoleBase = "base";
        public const string RoleTable = "table";

        public static void EnsureRegApp(Database db, Transaction tr)
        {
            var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(AppName))
                return;
            table.UpgradeOpen();
            var record = new RegAppTableRecord { Name = AppName };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        public static void Tag(Entity entity, string regionId, string role)
        {
            // Replaces any earlier data for this application. The order matters: readers take the
            // region id as the first string and the role as the second.
            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, regionId),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        }

        public static void Clear(Entity entity)
        {
            // A buffer holding only the application name, which AutoCAD treats as removing this
            // application's data from the entity.
            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName));
        }

        public static string GetRegionId(Entity entity)
        {
            return GetAsciiString(entity, 0);
        }

        public static string GetRole(Entity entity)
        {
            return GetAsciiString(entity, 1);
        }

        private static string GetAsciiString(Entity entity, int index)
        {
            var xdata = entity.GetXDataForApplication(AppName);
            if (xdata == null)
                return null;
            // Counts only ASCII string entries and skips the application name. Returns null when
            // the entity has no data for this application or has fewer strings than asked for.
            int found = 0;
            foreach (TypedValue value in xdata)
            {
                if (value.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                    continue;
                if (found == index)
                    return (string)value.Value;
                found++;
            }
            return null;
        }
    }
}
