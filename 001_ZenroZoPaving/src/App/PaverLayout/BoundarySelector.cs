/*
 * Turns a picked or stored drawing entity into the 2D boundary form Polyline2: XY points, one
 * bulge per point, and the entity handle. SelectBoundary prompts for a line, arc or polyline and
 * converts it inside the caller's transaction. ResolveBoundary later finds the same entity again
 * by parsing the saved handle and converts it once more, so a stored boundary follows edits to its
 * source. Both paths end in ToBoundaryData, which rejects entities that are not flat in world XY
 * and results with fewer than two points, reporting failures as InvalidOperationException.
 */
using System.Globalization;
using ZenroZo.Paving.Core.Layout;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Strings;
using InvalidOperationException = System.InvalidOperationException;
using Math = System.Math;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace App.PaverLayout;

internal static class BoundarySelector {
    /// <summary>
    /// Returns null when the prompt ends with any status but OK, such as a cancel.
    /// </summary>
    public static Polyline2 SelectBoundary(Editor ed, Transaction tr) {
        PromptEntityOptions options = CreateEntityOptions(StringTable.Text360());
        PromptEntityResult result = ed.GetEntity(options);

        if (result.Status != PromptStatus.OK)
            return null;

        Entity entity = (Entity)tr.GetObject(result.ObjectId, OpenMode.ForRead);
        return ToBoundaryData(entity);
    }

    public static PromptEntityOptions CreateEntityOptions(string prompt) {
        PromptEntityOptions options = new PromptEntityOptions(prompt);

        options.SetRejectMessage(StringTable.Text361());
        // With exact match set to true, subclasses of these types are not accepted, so the prompt
        // only offers what ToBoundaryData converts.
        options.AddAllowedClass(typeof(Line), true);
        options.AddAllowedClass(typeof(Arc), true);
        options.AddAllowedClass(typeof(Polyline), true);

        return options;
    }

    public static Polyline2 ToBoundaryData(Entity entity) {
        // The handle string is parsed back as hex by ResolveBoundary.
        Polyline2 curve = new Polyline2 {Handle = entity.Handle.ToString()};

        if (entity is Line line) {
            // A sloped line is refused because dropping Z would change its length; Z differences
            // up to 1e-7 still count as flat.
            if (Math.Abs(line.StartPoint.Z - line.EndPoint.Z) > 1e-7)
                throw new InvalidOperationException(StringTable.Text362());

            curve.Points.Add(ToVector(line.StartPoint));
            curve.Points.Add(ToVector(line.EndPoint));
            // Bulges stay one per point, so this open two-point segment gets two zero entries.
            curve.Bulges.Add(0);
            curve.Bulges.Add(0);
        }
        else if (entity is Arc arc) {
            ValidateNormal(arc.Normal);
            curve.Points.Add(ToVector(arc.StartPoint));
            curve.Points.Add(ToVector(arc.EndPoint));
            // Bulge is tan of a quarter of the included angle; for example, a half circle (pi)
            // gives tan(pi/4) = 1. An arc with normal Z = -1 is seen mirrored from above, so the
            // sign flips to keep its turn direction in world XY.
            curve.Bulges.Add(Math.Tan(arc.TotalAngle / 4) * Math.Sign(arc.Normal.Z));
            curve.Bulges.Add(0);
        }
        else if (entity is Polyline pl) {
            ValidateNormal(pl.Normal);
            curve.IsClosed = pl.Closed;

            for (int i = 0; i < pl.NumberOfVertices; i++) {
                curve.Points.Add(ToVector(pl.GetPoint3dAt(i)));
                // The last vertex of an open polyline starts no segment, so its bulge is forced to
                // 0. On a closed polyline that bulge describes the closing segment back to vertex
                // 0. A downward normal flips the sign, as for arcs.
                curve.Bulges.Add(i == pl.NumberOfVertices - 1 && !curve.IsClosed ? 0 : pl.GetBulgeAt(i)*Math.Sign(pl.Normal.Z));
            }
        }
        else {
            throw new InvalidOperationException(StringTable.Text363());
        }

        // Catches, for example, a polyline with zero or one vertex.
        if (curve.Points.Count < 2)
            throw new InvalidOperationException(StringTable.Text364());

        return curve;
    }

    public static Polyline2 ResolveBoundary(Database database, Transaction tr, Polyline2 curve) {
        if (curve is null || string.IsNullOrEmpty(curve.Handle))
            throw new InvalidOperationException(StringTable.Text365());

        // The handle is parsed as hex, so "2A3" gives 675.
        if (!long.TryParse(curve.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long seed))
            throw new InvalidOperationException(StringTable.Text366());

        try {
            ObjectId source = database.GetObjectId(false, new Handle(seed), 0);

            // An erased source can still resolve by handle, so erasure is checked explicitly.
            if (source.IsNull || source.IsErased)
                throw new InvalidOperationException(StringTable.Text367());

            Entity entity = tr.GetObject(source, OpenMode.ForRead) as Entity;

            if (entity is null)
                throw new InvalidOperationException(StringTable.Text368());

            return ToBoundaryData(entity);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) {
            throw new InvalidOperationException(StringTable.Text369(), ex);
        }
    }

    private static Vector2 ToVector(Point3d point) => new Vector2(point.X, point.Y);

    internal static void ValidateNormal(Vector3d normal) {
        // Only normals within 1e-8 of (0,0,1) or (0,0,-1) pass, so the entity lies parallel to
        // world XY. The -1 case is covered by the bulge sign flips above.
        if (Math.Abs(normal.X) > 1e-8
            || Math.Abs(normal.Y) > 1e-8
            || Math.Abs(Math.Abs(normal.Z) - 1) > 1e-8)
            throw new InvalidOperationException(StringTable.Text370());
    }
}
