using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Marks every cartogram entity with xdata (app "ALDETIX_CARTOGRAM", a cartogram GUID
/// string, a role) so an update can find exactly its own entities and erase them
/// without touching anything else — including other cartograms on the same map.
/// </summary>
internal static class EntityTagger
{
    /// <summary>
    /// Xdata under this app name can only be written once the regapp exists in the database, so
    /// call EnsureRegApp in the same transaction before any Tag.
    /// </summary>
    public const string AppName = "ALDETIX_CARTOGRAM";

    // Roles.
    public const string RoleGrid = "grid";
    public const string RoleCell = "cell";          // cell polygon boundary line
    public const string RoleNode = "node";
    public const string RoleZeroLine = "zero";
    public const string RoleContour = "contour";
    public const string RoleFillHatch = "fill-hatch";
    public const string RoleCutHatch = "cut-hatch";
    public const string RoleLeader = "leader";
    public const string RoleNodeMarker = "node-marker";
    public const string RoleFillOverlay = "fill-overlay";
    public const string RoleCutOverlay = "cut-overlay";
    public const string RoleTable = "table";

    /// <summary>Key used for the table entities.</summary>
    public const string TableKey = "t";
    public const string RoleNodeBlock = "node-block";
    public const string RoleCellBlock = "cell-block";

    // Node value roles.
    public const string RoleNodeProject = "node-pr";
    public const string RoleNodeFact = "node-fk";
    public const string RoleNodeWork = "node-rb";

    /// <summary>
    /// Prefix of the xdata string that records the delta applied to an entity by box placement:
    /// "AS<dx>;<dy>" (invariant floats), appended after the cartogram/role/key strings so the
    /// lookups by position are unaffected.
    /// </summary>
    private const string AutoShiftPrefix = "AS";

    /// <summary>Registers the ALDETIX_CARTOGRAM regapp in the open transaction (idempotent).</summary>
    public static void EnsureRegApp(Database db, Transaction tr)
    {
        var regapps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (regapps.Has(AppName))
            return;
        // The table is opened for write only when the name is missing. Repeat calls stay
        // read-only.
        regapps.UpgradeOpen();
        var record = new RegAppTableRecord { Name = AppName };
        regapps.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>Tags an entity with the cartogram GUID and a role string.</summary>
    public static void Tag(Entity entity, string cartogramId, string role)
        => Tag(entity, cartogramId, role, null);

    /// <summary>
    /// Tags an entity with the cartogram GUID, a role, and an optional per-instance
    /// key string (see <see cref="NodeKey"/>, <see cref="CellKey"/>, <see cref="LeaderKey"/>).
    /// </summary>
    public static void Tag(Entity entity, string cartogramId, string role, string key)
    {
        var rb = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, cartogramId),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        // A null or empty key writes no third string. On such an entity, position 2 is free and
        // may later hold the auto-shift string instead (see SetAutoShift).
        if (!string.IsNullOrEmpty(key))
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, key));
        // Assigning XData replaces all of this app's strings on the entity, so any earlier
        // auto-shift string is dropped.
        entity.XData = rb;
    }

    /// <summary>
    /// Like <see cref="Tag(Entity, string, string, string)"/> but ALSO records how far box placement
    /// MOVED the entity (<paramref name="autoShiftX"/>/<paramref name="autoShiftY"/>, model units;
    /// 0,0 = not moved). The auto-shift string is appended after the existing strings.
    /// </summary>
    public static void Tag(Entity entity, string cartogramId, string role, string key,
        double autoShiftX, double autoShiftY)
    {
        Tag(entity, cartogramId, role, key);
        SetAutoShift(entity, autoShiftX, autoShiftY);
    }

    /// <summary>
    /// Sets the auto-shift delta on an already tagged entity: re-reads the existing strings and
    /// rewrites them in the same order, followed by the delta.
    /// </summary>
    public static void SetAutoShift(Entity entity, double dx, double dy)
    {
        // The entity must already be tagged. The id and role are read back from positions 0 and 1.
        var id = StringAt(entity, 0);       // [0] cartogram id
        var role = RoleOf(entity);           // [1] role
        var key = KeyOf(entity);             // [2] optional key
        // With no real key, position 2 holds a previous auto-shift string. Dropping it keeps a
        // single delta and stops it being rewritten as a key.
        if (key != null && key.StartsWith(AutoShiftPrefix, StringComparison.Ordinal) && ParseAutoShift(key, out _, out _))
            key = null;
        var rb = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, id),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        if (!string.IsNullOrEmpty(key))
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, key));
        // The delta always goes last, so the id, role and key keep their positions 0–2.
        rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, FormatAutoShift(dx, dy)));
        entity.XData = rb;
    }

    /// <summary>
    /// Reads the auto-shift delta box placement recorded on this entity, if any.
    /// </summary>
    public static bool TryAutoShift(Entity entity, out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        var rb = entity.GetXDataForApplication(AppName);
        if (rb == null)
            return false;
        foreach (var tv in rb)
        {
            // Every string is scanned, because the delta sits at position 2 or 3 depending on
            // whether a key exists.
            if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString
                || tv.Value is not string text
                || !text.StartsWith(AutoShiftPrefix, StringComparison.Ordinal))
                continue;
            if (ParseAutoShift(text, out dx, out dy))
                return true;
        }
        return false;
    }

    /// <summary>
    /// "R" round-trips the double exactly, and invariant culture keeps '.' as the decimal mark so
    /// ';' stays an unambiguous separator. For example, dx = 1.5, dy = -2 gives "AS1.5;-2".
    /// </summary>
    private static string FormatAutoShift(double dx, double dy)
        => AutoShiftPrefix + dx.ToString("R", CultureInfo.InvariantCulture) + ";" + dy.ToString("R", CultureInfo.InvariantCulture);

    private static bool ParseAutoShift(string text, out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        // Callers have already checked that the text starts with the prefix.
        var rest = text.Substring(AutoShiftPrefix.Length);
        var sep = rest.IndexOf(';');
        if (sep < 0)
            return false;
        // NumberStyles.Float accepts the sign and exponent forms that "R" can emit, such as
        // "1E-05".
        return double.TryParse(rest.Substring(0, sep), NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
            && double.TryParse(rest.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out dy);
    }

    /// <summary>The role string of an entity, or null if it isn't ours.</summary>
    public static string? RoleOf(Entity entity) => StringAt(entity, 1);

    /// <summary>The per-instance key string, or null if absent (grid/table/contour etc.).</summary>
    public static string? KeyOf(Entity entity) => StringAt(entity, 2);

    /// <summary>
    /// Only ASCII strings are counted; the regapp name is skipped. Index 0 is the id, 1 is the
    /// role, and 2 is the key or, without a key, the auto-shift string.
    /// </summary>
    private static string? StringAt(Entity entity, int index)
    {
        var rb = entity.GetXDataForApplication(AppName);
        if (rb == null)
            return null;
        int i = 0;
        foreach (var tv in rb)
        {
            if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                continue;
            if (i == index)
                return (string)tv.Value;
            i++;
        }
        return null;
    }

    /// <summary>Stable key for a field component: node by its index "n{i}".</summary>
    public static string NodeKey(int nodeIndex) => "n" + nodeIndex.ToString(CultureInfo.InvariantCulture);

    /// <summary>Stable key for a field component: cell by its display number "c{n}".</summary>
    public static string CellKey(int cellNumber) => "c" + cellNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>Key for a leader linking a label block (its key) to its branch endpoint.</summary>
    public static string LeaderKey(string labelKey, string role) => labelKey + "|" + role;

    /// <summary>
    /// Recovers the index a node (prefix 'n') or cell (prefix 'c') key encodes, or -1 if absent/mismatched.
    /// </summary>
    public static int IndexFromKey(string key, char prefix)
    {
        // "c12" with 'c' gives 12. "n3" with 'c', a bare "c", or a non-numeric tail gives -1.
        if (string.IsNullOrEmpty(key) || key[0] != prefix)
            return -1;
        return int.TryParse(key.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;
    }

    /// <summary>True when an entity carries our xdata tagged with this cartogram GUID.</summary>
    public static bool BelongsTo(Entity entity, string cartogramId)
    {
        var rb = entity.GetXDataForApplication(AppName);
        if (rb == null)
            return false;
        foreach (var tv in rb)
        {
            // Every string is compared with the id, not only position 0.
            if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString && (string)tv.Value == cartogramId)
                return true;
        }
        return false;
    }

    /// <summary>Collects the ObjectIds of this cartogram's entities in model space.</summary>
    public static List<ObjectId> Find(Database db, Transaction tr, string cartogramId)
    {
        var found = new List<ObjectId>();
        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Only model space is searched. Tagged entities inside other blocks or layouts are not
        // found.
        var space = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity != null && BelongsTo(entity, cartogramId))
                found.Add(id);
        }
        return found;
    }

    /// <summary>Erases this cartogram's entities (called within an open transaction).</summary>
    public static void EraseAll(Database db, Transaction tr, string cartogramId)
    {
        // Find returns a finished list before anything is erased, so model space is not modified
        // while it is being iterated.
        foreach (var id in Find(db, tr, cartogramId))
        {
            var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
            entity.Erase();
        }
    }
}
