/*
 * Turns arrays of Pt2 points into lightweight polylines in the given space. Each polyline is
 * registered with the transaction and tagged with an id and role through EntityTagger. Rings are
 * closed, and open runs with fewer than two points are skipped.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Adds lightweight polyline geometry to model space.</summary>
internal static class PrimitiveDrawer
{
    /// <summary>Adds a closed 2D polyline from model-space corner points.</summary>
    public static void AddRing(BlockTableRecord space, Transaction tr, Pt2[] ring,
        ObjectId layer, string id, string role)
    {
        var polyline = new Polyline(ring.Length);
        for (int j = 0; j < ring.Length; j++)
        {
            // Zero bulge and zero start and end widths give straight segments with no width.
            polyline.AddVertexAt(j, new Point2d(ring[j].X, ring[j].Y), 0, 0, 0);
        }

        // Closing joins the last vertex back to the first, so the ring does not need a repeated
        // end point.
        polyline.Closed = true;
        polyline.LayerId = layer;
        space.AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);
        EntityTagger.Tag(polyline, id, role);
    }

    /// <summary>Adds an open 2D polyline from model-space vertices.</summary>
    public static void AddOpen(BlockTableRecord space, Transaction tr, Pt2[] pts, ObjectId layer, string id, string role)
    {
        // One point or none cannot form a segment, so nothing is added or tagged.
        if (pts.Length < 2)
        {
            return;
        }

        var pl = new Polyline(pts.Length);
        for (int i = 0; i < pts.Length; i++)
        {
            pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        }

        pl.LayerId = layer;
        space.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        EntityTagger.Tag(pl, id, role);
    }
}
