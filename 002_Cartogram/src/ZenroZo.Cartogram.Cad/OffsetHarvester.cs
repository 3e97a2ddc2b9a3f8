/*
 * Walks every entity tagged with the model's id and reads the insertion point of each block
 * reference or table. It takes off any stored automatic shift and passes that position, with the
 * label's base anchor, to LabelGeometry.Harvest to get a LabelOffset. Cell labels are matched by
 * the number parsed from their key with 'c', node labels by the index parsed with 'n', and the
 * table writes the model's whole-table offset. An offset counts only when Harvest returns a
 * different object than the one stored. The returned number is therefore how many offsets were
 * replaced in the model.
 */
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Layout;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Records a user's manual move of a label as an offset from the drawn model.</summary>
internal static class OffsetHarvester
{
    /// <summary>Writes the offset for every cell or node label its drawn position has left,
    /// and the whole-table offset for the detailed table. The automatic shift stored on the
    /// label is taken off first, so only the manual move is recorded. Returns the count.</summary>
    public static int Harvest(Database db, Transaction tr, CartogramModel model)
    {
        StyleSettings settings = model.Style;
        // Without style settings there is no plot scale to convert with, so nothing is harvested.
        if (settings == null)
        {
            return 0;
        }

        // A non-positive factor means positions cannot be converted, so the pass stops with zero.
        double modelPerPaperMm = Annotation.ModelPerPaperMm(db, settings.PlotScale);
        if (modelPerPaperMm <= 0)
        {
            return 0;
        }

        int saved = 0;
        foreach (var id in EntityTagger.Find(db, tr, model.Id))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            string role = EntityTagger.RoleOf(entity);
            string key = EntityTagger.KeyOf(entity);
            // Entities that are not block references or tables, such as tagged leader lines, fail
            // TryPosition and are skipped.
            if (string.IsNullOrEmpty(key) || !TryPosition(entity, out Pt2 stored))
            {
                continue;
            }

            // Subtract the automatic shift the label carries: the offset must be relative
            // to the uncorrected anchor.
            if (!EntityTagger.TryAutoShift(entity, out double shiftX, out double shiftY))
            {
                // A label without a stored shift is taken at its drawn position.
                shiftX = 0;
                shiftY = 0;
            }

            // Example: a label drawn at (105, 52) with an automatic shift of (3, 2) is harvested
            // at (102, 50).
            var actual = new Pt2(stored.X - shiftX, stored.Y - shiftY);

            // Roles other than these three are ignored and add nothing to the count.
            if (role == "cell-block")
            {
                saved += HarvestCell(model, settings, key, actual, modelPerPaperMm);
            }
            else if (role == "node-block")
            {
                saved += HarvestNode(model, settings, key, actual, modelPerPaperMm);
            }
            else if (role == "table")
            {
                saved += HarvestTable(model, settings, actual, modelPerPaperMm);
            }
        }

        return saved;
    }

    private static int HarvestTable(CartogramModel model, StyleSettings settings, Pt2 actual, double mmToModel)
    {
        if (!TableDrawer.TryAnchor(model, mmToModel, out Pt2 anchor, out Form6Layout layout))
        {
            return 0;
        }

        LabelOffset offset = LabelGeometry.Harvest(anchor, 0, 0, model.TableOffset, mmToModel,
            model.Rotation, actual, settings.VolumeHeightMm);
        // The same reference coming back means there is nothing new to store.
        if (ReferenceEquals(offset, model.TableOffset))
        {
            return 0;
        }

        model.TableOffset = offset;
        return 1;
    }

    private static int HarvestNode(CartogramModel model, StyleSettings settings, string key, Pt2 actual, double mmToModel)
    {
        int idx = EntityTagger.IndexFromKey(key, 'n');
        // A negative index means the key did not parse. The bounds check keeps stale keys from
        // indexing past Nodes.
        if (idx < 0 || idx >= model.Nodes.Count)
        {
            return 0;
        }

        CartogramNode node = model.Nodes[idx];
        var baseAnchor = new Pt2(node.X, node.Y);
        LabelOffset offset = LabelGeometry.Harvest(baseAnchor, 0, 0, node.NodeOffset, mmToModel,
            model.Rotation, actual, settings.ElevationHeightMm);
        if (ReferenceEquals(offset, node.NodeOffset))
        {
            return 0;
        }

        node.NodeOffset = offset;
        return 1;
    }

    private static int HarvestCell(CartogramModel model, StyleSettings settings, string key, Pt2 actual, double mmToModel)
    {
        // The parsed value is compared with each cell's Number rather than used as a list
        // position. The first match wins.
        int column = EntityTagger.IndexFromKey(key, 'c');
        if (column < 0)
        {
            return 0;
        }

        CartogramCell cell = null;
        foreach (CartogramCell candidate in model.Cells)
        {
            if (candidate.Number == column)
            {
                cell = candidate;
                break;
            }
        }

        if (cell == null)
        {
            return 0;
        }

        Pt2? anchor = CellAnchor(cell);
        if (!anchor.HasValue)
        {
            // A null anchor comes from a cell with neither a stored anchor nor an outline.
            return 0;
        }

        LabelOffset offset = LabelGeometry.Harvest(anchor.Value, 0, 0, cell.LabelOffset, mmToModel,
            model.Rotation, actual, settings.VolumeHeightMm);
        if (ReferenceEquals(offset, cell.LabelOffset))
        {
            return 0;
        }

        cell.LabelOffset = offset;
        return 1;
    }

    /// <summary>The cell's stored label anchor, or the centroid of its outline when none is stored.</summary>
    public static Pt2? CellAnchor(CartogramCell cell)
    {
        // (0, 0) counts as "no anchor stored", so a real anchor exactly at the origin falls back
        // to the centroid.
        if (cell.AnchorX == 0 && cell.AnchorY == 0)
        {
            if (cell.Poly == null)
            {
                return null;
            }

            // Only the outer ring goes into the centroid.
            Pt2 center = GeomUtil.Centroid(cell.Poly.Outer);
            return new Pt2(center.X, center.Y);
        }

        return new Pt2(cell.AnchorX, cell.AnchorY);
    }

    /// <summary>XY of a block reference or a table's top-left.</summary>
    private static bool TryPosition(Entity entity, out Pt2 at)
    {
        // The out value defaults to the origin, so it is assigned even when false is returned.
        at = new Pt2(0, 0);
        if (entity is BlockReference reference)
        {
            at = new Pt2(reference.Position.X, reference.Position.Y);
            return true;
        }

        if (entity is Table table)
        {
            at = new Pt2(table.Position.X, table.Position.Y);
            return true;
        }

        return false;
    }
}
