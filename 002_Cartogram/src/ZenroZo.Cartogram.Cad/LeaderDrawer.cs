using ZenroZo.Cartogram.Core.Geom;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Leaders are drawn when a label has been moved away from its anchor, so the label
/// stays readable together with its anchor. Each leader is tagged with the role "leader".</summary>
internal static class LeaderDrawer
{
    /// <summary>True when the label has been moved far enough from its anchor to need a leader.</summary>
    public static bool IsDragged(Pt2 anchor, Point3d at, double threshold)
    {
        double dx = at.X - anchor.X;
        double dy = at.Y - anchor.Y;
        // The comparison is strict. For example, anchor (0, 0), label (3, 4) and threshold 5 give
        // a distance of 5, so no leader is drawn.
        return Math.Sqrt(dx * dx + dy * dy) > threshold;
    }

    /// <summary>Draws anchor→point when the label is far enough from it. <paramref name="shelfHalf"/> is half the label's shelf length,
    /// zero for labels without a shelf.</summary>
    /// <returns>Whether a leader was drawn.</returns>
    public static bool DrawIfDragged(BlockTableRecord space, Transaction tr, Pt2 anchor, Point3d at, double rotation,
        double shelfHalf, double threshold, ObjectId layer, string cartogramId, string key)
    {
        if (!IsDragged(anchor, at, threshold))
        {
            return false;
        }

        // The leader runs from the anchor to the shelf end, or to the insertion point for labels
        // without a shelf.
        AddLine(space, tr, new Point3d(anchor.X, anchor.Y, 0), ShelfJoin(anchor, at, rotation, shelfHalf), layer, cartogramId, key);
        return true;
    }

    /// <summary>Where a leader joins a label with a shelf: the end of the shelf facing the
    /// anchor, along the diagram rotation. <paramref name="shelfHalf"/> is zero for anything
    /// without a shelf, and then the insertion point is returned.</summary>
    public static Point3d ShelfJoin(Pt2 anchor, Point3d at, double rotation, double shelfHalf)
    {
        if (shelfHalf <= 0)
        {
            return at;
        }

        double ux = Math.Cos(rotation);
        double uy = Math.Sin(rotation);
        // The sign of the anchor's projection on the rotation direction picks the shelf end facing
        // it, and a tie picks the positive end. For example, rotation 0, shelfHalf 2, label (10,
        // 0) and anchor (15, 5) give a join at (12, 0).
        bool above = (anchor.X - at.X) * ux + (anchor.Y - at.Y) * uy >= 0;
        double s = above ? shelfHalf : -shelfHalf;
        return new Point3d(at.X + s * ux, at.Y + s * uy, 0);
    }

    /// <summary>Straight line between two model-space points; tagged leader.</summary>
    public static void DrawLine(BlockTableRecord space, Transaction tr, Pt2 from, Pt2 to,
        ObjectId layer, string cartogramId, string key)
    {
        AddLine(space, tr, new Point3d(from.X, from.Y, 0), new Point3d(to.X, to.Y, 0),
            layer, cartogramId, key);
    }

    private static void AddLine(BlockTableRecord space, Transaction tr, Point3d from, Point3d to,
        ObjectId layer, string cartogramId, string key)
    {
        var line = new Line(from, to)
        {
            LayerId = layer
        };
        space.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
        // The "leader" role is what EraseOldLeaders looks for on the next layout run.
        EntityTagger.Tag(line, cartogramId, "leader", key);
    }
}
