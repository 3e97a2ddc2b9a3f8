using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Layout;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Identity-anchored label placement: a label block stays attached to the node or cell
/// it identifies, with a leader line back to its anchor. Pure layout lives in
/// Core.LabelGeometry; this class resolves the anchor for a block's identity key,
/// stores the harvested offset, and removes leader lines.
///
/// ALL writes happen inside the caller's transaction.
/// </summary>
internal static class LabelAnchors
{
    /// <summary>
    /// Resolves the rigid attach point for a block's identity key:
    ///  - cell-block: the cell's anchor via <see cref="OffsetHarvester.CellAnchor"/>;
    ///  - node-block: the node's coordinate itself.
    /// Returns false for other roles or when the cell/node is gone.
    /// </summary>
    public static bool TryAnchor(CartogramModel model, string role, string key, out Pt2 anchor)
    {
        anchor = new Pt2(0, 0);
        // An empty role or key yields no anchor.
        if (string.IsNullOrEmpty(role) || string.IsNullOrEmpty(key))
            return false;
        if (role == EntityTagger.RoleCellBlock)
        {
            var cell = FindCell(model, key);
            if (cell == null)
                return false;
            // When CellAnchor yields no value, the cell has no anchor and the call returns false.
            var centroid = OffsetHarvester.CellAnchor(cell);
            if (!centroid.HasValue)
                return false;
            anchor = centroid.Value;
            return true;
        }
        if (role == EntityTagger.RoleNodeBlock)
        {
            int nodeIndex = EntityTagger.IndexFromKey(key, 'n');
            // The key's index is checked against the current node count.
            if (nodeIndex < 0 || nodeIndex >= model.Nodes.Count)
                return false;
            anchor = new Pt2(model.Nodes[nodeIndex].X, model.Nodes[nodeIndex].Y);
            return true;
        }
        return false;
    }

    /// <summary>Harvests a placed block's offset from its anchor and stores it on the cell or node.</summary>
    public static void StoreOffset(CartogramModel model, string role, string key,
        Pt2 anchor, Pt2 at, double mmToModel)
    {
        // Unknown roles, and cells or nodes that no longer exist, are ignored without error.
        var style = model.Style;
        if (role == EntityTagger.RoleCellBlock)
        {
            var cell = FindCell(model, key);
            if (cell == null)
                return;
            // Cells harvest with the volume text height and nodes with the elevation text height.
            // The base offset is always 0,0.
            cell.LabelOffset = Offset(anchor, 0, 0, at, mmToModel, model.Rotation, style.VolumeHeightMm);
        }
        else if (role == EntityTagger.RoleNodeBlock)
        {
            int nodeIndex = EntityTagger.IndexFromKey(key, 'n');
            if (nodeIndex < 0 || nodeIndex >= model.Nodes.Count)
                return;
            model.Nodes[nodeIndex].NodeOffset = Offset(anchor, 0, 0, at, mmToModel, model.Rotation,
                style.ElevationHeightMm);
        }
    }

    /// <summary>
    /// Deletes THIS cartogram's leader line with the given key.
    /// Caller owns the transaction.
    /// </summary>
    public static void EraseLeader(Database db, Transaction tr, string cartogramId, string leaderKey)
    {
        // Every matching leader is erased, not only the first. Only Line entities with the leader
        // role and this exact key qualify.
        foreach (var id in EntityTagger.Find(db, tr, cartogramId))
        {
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity is not Line || EntityTagger.RoleOf(entity) != EntityTagger.RoleLeader
                || EntityTagger.KeyOf(entity) != leaderKey)
                continue;
            // Entities are opened for read first, so only matching leaders are upgraded to write
            // for Erase.
            entity.UpgradeOpen();
            entity.Erase();
        }
    }

    /// <summary>
    /// Placement expressed as a <see cref="LabelOffset"/> relative to the anchor.
    /// </summary>
    private static LabelOffset Offset(
        Pt2 anchor, double baseXmm, double baseYmm, Pt2 at,
        double mmToModel, double rotation, double heightMm)
    {
        return LabelGeometry.Harvest(anchor, baseXmm, baseYmm, null, mmToModel, rotation, at, heightMm);
    }

    /// <summary>Looks up a cell by the display number the "c{n}" key encodes.</summary>
    private static CartogramCell? FindCell(CartogramModel model, string key)
    {
        // The key holds the cell's display number, not its position in Cells. The first cell with
        // that number wins.
        int display = EntityTagger.IndexFromKey(key, 'c');
        if (display < 0)
            return null;
        foreach (var cell in model.Cells)
        {
            if (cell.Number == display)
                return cell;
        }
        return null;
    }
}
