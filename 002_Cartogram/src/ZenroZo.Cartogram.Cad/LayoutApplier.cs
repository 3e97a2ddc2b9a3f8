using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Layout;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Resolves the label layout of a diagram, moves every label to its resolved
/// position and redraws the leaders.
///
/// LabelAnchors.TryAnchor yields the label's base anchor; the label's current position is
/// the centre of its extents. The layout is resolved from the current positions, then
/// untangled against the base anchors.</summary>
internal static class LayoutApplier
{
    /// <summary>
    /// Returns the count from Settle, or 0 when fewer than two labels take part in the layout.
    /// </summary>
    public static int Apply(Database db, Transaction tr, CartogramModel model)
    {
        // All leaders are erased first and redrawn only for labels kept below, so repeated runs
        // never stack duplicates.
        EraseOldLeaders(db, tr, model);

        // These lists are parallel: index i refers to the same label in each.
        var labels = new List<BlockReference>();
        var boxes = new List<LabelBox>();
        var centers = new List<Pt2>();
        var anchors = new List<Pt2>();
        var haveManual = new List<bool>();
        var roles = new List<string>();
        var keys = new List<string>();

        foreach (var id in EntityTagger.Find(db, tr, model.Id))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference reference
                || !LabelBlocks.IsLabelInsert(reference)
                || !LabelBlocks.TryExtents(tr, reference, out Extents3d extents))
            {
                continue;
            }

            double labelWidth = extents.MaxPoint.X - extents.MinPoint.X;
            double labelHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
            // A zero-size box cannot take part in the layout, so the label stays where it is and
            // gets no leader.
            if (labelWidth <= 0 || labelHeight <= 0)
            {
                continue;
            }

            string role = EntityTagger.RoleOf(reference);
            string key = EntityTagger.KeyOf(reference);
            // A label with no base anchor in the model is neither moved nor given a leader.
            if (!LabelAnchors.TryAnchor(model, role, key, out Pt2 baseAnchor))
            {
                continue;
            }

            labels.Add(reference);
            boxes.Add(new LabelBox
            {
                Center = new Pt2((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5),
                Width = labelWidth,
                Height = labelHeight
            });
            // The position before layout, used later to compute each label's move.
            centers.Add(new Pt2((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5));
            anchors.Add(baseAnchor);
            roles.Add(role);
            keys.Add(key);
            haveManual.Add(HasManualOffset(model, role, key));
        }

        // A single label has nothing to collide with, so it is not moved; only its leader is
        // redrawn, with the same threshold as below.
        if (labels.Count < 2)
        {
            if (labels.Count == 1)
            {
                var singleTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var singleSpace = (BlockTableRecord)tr.GetObject(singleTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                DrawLeader(singleSpace, tr, model, labels[0], anchors[0], roles[0], keys[0],
                    model.Style.ElevationHeightMm * Annotation.ModelPerPaperMm(db, model.Style.PlotScale));
            }

            return 0;
        }

        // The shift step follows the diagram grid; the leader threshold is a paper size in model units.
        double stepModel = model.StepX * model.Style.MaxShiftFactor;
        // For example, a 2.5 mm elevation height at 0.5 model units per paper mm gives a leader
        // threshold of 1.25 model units.
        double modelPerPaperMm = Annotation.ModelPerPaperMm(db, model.Style.PlotScale);
        double leaderThreshold = model.Style.ElevationHeightMm * modelPerPaperMm;

        // The layout must be resolved before Untangle and Settle, which both work on the resolved
        // positions; the last out value is not used.
        var resolved = LabelLayout.Resolve(boxes, stepModel, model.Style.LayoutIterations, haveManual, out _);

        LabelLayout.Untangle(anchors, resolved, boxes, roles, haveManual, stepModel, model.Style.LayoutIterations);
        int settled = LabelLayout.Settle(boxes, resolved, haveManual);

        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        for (int i = 0; i < labels.Count; i++)
        {
            double dx = resolved[i].X - centers[i].X;
            double dy = resolved[i].Y - centers[i].Y;
            // Moves under 1e-9 count as none, so rounding noise never touches the stored auto
            // shift.
            if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
            {
                LabelBlocks.MoveBy(tr, labels[i], new Vector3d(dx, dy, 0));
                // The auto shift accumulates across runs. For example, a previous (2, 0) plus this
                // move (1, -1) stores (3, -1), which OffsetHarvester later subtracts.
                if (!EntityTagger.TryAutoShift(labels[i], out double previousX, out double previousY))
                {
                    previousX = 0;
                    previousY = 0;
                }

                EntityTagger.SetAutoShift(labels[i], previousX + dx, previousY + dy);
            }

            // Every kept label gets its leader redrawn, moved or not, because all old leaders were
            // erased above.
            DrawLeader(space, tr, model, labels[i], anchors[i], roles[i], keys[i], leaderThreshold);
        }

        return settled;
    }

    /// <summary>Draws the leader from the anchor to the label's insertion point when the label
    /// is far enough away. A node label is joined at the end of its shelf.</summary>
    internal static void DrawLeader(BlockTableRecord space, Transaction tr, CartogramModel model, BlockReference reference, Pt2 anchor, string role, string key, double threshold)
    {
        LeaderDrawer.DrawIfDragged(space, tr, anchor, reference.Position,
            model.Rotation, ShelfHalf(model, role, reference), threshold, reference.LayerId, model.Id, EntityTagger.LeaderKey(key, role));
    }

    /// <summary>
    /// Only node labels have a shelf; half its length is the arm scaled by the insert's X scale,
    /// and 0 makes ShelfJoin use the insertion point.
    /// </summary>
    private static double ShelfHalf(CartogramModel model, string role, BlockReference reference)
        => role == "node-block" ? BlockDefFactory.Arm(model.Style) * reference.ScaleFactors.X : 0;

    /// <summary>True when the cell or node label carries a manual offset.</summary>
    private static bool HasManualOffset(CartogramModel model, string role, string key)
    {
        // A cell key carries the cell Number, which is searched for, not a list index.
        if (role == "cell-block")
        {
            int number = EntityTagger.IndexFromKey(key, 'c');
            if (number < 0)
            {
                return false;
            }

            foreach (var cell in model.Cells)
            {
                if (cell.Number == number)
                {
                    return cell.LabelOffset != null;
                }
            }

            return false;
        }

        // Every role other than cell-block is read as a node key, whose number indexes
        // model.Nodes; an index out of range means no manual offset.
        int idx = EntityTagger.IndexFromKey(key, 'n');
        return idx >= 0 && idx < model.Nodes.Count && model.Nodes[idx].NodeOffset != null;
    }

    private static void EraseOldLeaders(Database db, Transaction tr, CartogramModel model)
    {
        foreach (var id in EntityTagger.Find(db, tr, model.Id))
        {
            // Only Line entities tagged "leader" under this model's id are erased.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity
                || entity is not Line || EntityTagger.RoleOf(entity) != "leader")
            {
                continue;
            }

            entity.UpgradeOpen();
            entity.Erase();
        }
    }
}
