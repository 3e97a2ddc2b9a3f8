/*
 * Adds a draggable grip at the tip of block references tagged with role "base" and turns dragging
 * it into a rotation of the block about its insertion point. Register attaches one shared instance
 * to every BlockReference carrying the given XData application name, and Unregister detaches and
 * disposes it. While the user drags, MoveGripPointsAt rotates the block so its tip points toward
 * the cursor. When grip editing ends, OnGripStatusChanged calls Refresh, which copies the block's
 * position and rotation into the stored region model and rebuilds the layout in one transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Model;

namespace ZenroZo.Paving.Cad;

/// <summary>
/// Ручка-наконечник маркера базы: тянем острие - раскладка меняет направление.
/// </summary>
internal sealed class BaseGripOverrule : GripOverrule
{
    /// <summary>Ручка хранит исходное положение острия.</summary>
    private sealed class AngleGripData : GripData
    {
        /// <summary>
        /// Tip position when the grip was created. The drag offset is added to this stored point,
        /// so each move computes the new tip from the same starting point.
        /// </summary>
        public Point3d OriginalTip { get; set; }
    }

    /// <summary>
    /// The single registered instance; null means not registered, which lets Register and
    /// Unregister be called repeatedly without effect.
    /// </summary>
    private static BaseGripOverrule? _instance;

    public static void Register()
    {
        if (_instance != null) return;
        _instance = new BaseGripOverrule();
        // Only entities with XData under this application name reach the overrule; IsBaseMarker
        // narrows further to the "base" role.
        _instance.SetXDataFilter("ALDETIX_PAVING");
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), _instance, true);
        Overrule.Overruling = true;
    }

    public static void Unregister()
    {
        if (_instance == null) return;
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), _instance);
        _instance.Dispose();
        _instance = null;
    }

    private static bool IsBaseMarker(Entity entity)
    {
        return entity is BlockReference br && EntityTagger.GetRole(br) == "base";
    }

    /// <summary>Острие маркера в мировых координатах.</summary>
    private static Point3d TipOf(BlockReference reference)
    {
        // The tip is (0.5, 0, 0) in block coordinates. For example, an unscaled block at (10, 5)
        // rotated 90° has its tip at (10, 5.5).
        return new Point3d(0.5, 0, 0).TransformBy(reference.BlockTransform);
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize,
        int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        // The default grips are kept so the block still moves normally; the tip grip is appended
        // after them.
        base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        if (entity is not BlockReference reference || !IsBaseMarker(reference)) return;

        Point3d tip = TipOf(reference);
        grips.Add(new AngleGripData { GripPoint = tip, OriginalTip = tip });
    }

    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset,
        MoveGripPointsFlags bitFlags)
    {
        if (entity is not BlockReference reference || !IsBaseMarker(reference))
        {
            base.MoveGripPointsAt(entity, grips, offset, bitFlags);
            return;
        }

        // Default grips go to the base implementation; only the tip grip drives rotation. If
        // several tip grips arrive, the last one is used.
        var passthrough = new GripDataCollection();
        AngleGripData? angleGrip = null;
        foreach (GripData grip in grips)
        {
            if (grip is AngleGripData ag) angleGrip = ag;
            else passthrough.Add(grip);
        }
        if (passthrough.Count > 0) base.MoveGripPointsAt(entity, passthrough, offset, bitFlags);

        if (angleGrip == null) return;
        Point3d newTip = angleGrip.OriginalTip + offset;
        angleGrip.GripPoint = newTip; // ручка за курсором
        // The result is the rotation increment: the direction from the insertion point to the new
        // tip, minus the current rotation. With Position (0,0), Rotation 0 and new tip (0,1),
        // Atan2 gives π/2, so the block turns by π/2 about Position, which stays fixed.
        double angle = System.Math.Atan2(newTip.Y - reference.Position.Y, newTip.X - reference.Position.X) - reference.Rotation;
        if (System.Math.Abs(angle) < 1e-12) return;
        reference.TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, reference.Position));
    }

    public override void OnGripStatusChanged(Entity entity, GripStatus status)
    {
        base.OnGripStatusChanged(entity, status);
        // The layout is rebuilt only once, when grip editing finishes, not on every drag step.
        if (status != GripStatus.GripsDone || !IsBaseMarker(entity)) return;
        // Errors are printed to the editor rather than thrown out of the grip callback.
        try { Refresh((BlockReference)entity); }
        catch (System.Exception ex)
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\nРаскладка не перестроена: " + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Returns without action if there is no database, region id or active document. The document
    /// is locked because this runs from a grip callback. The block is read again through the
    /// transaction, its position and rotation become the model's base point and angle, and
    /// Rebuild's message is printed before commit.
    /// </summary>
    private static void Refresh(BlockReference reference)
    {
        Database db = reference.Database;
        if (db == null) return;
        string? regionId = EntityTagger.GetRegionId(reference);
        if (string.IsNullOrEmpty(regionId)) return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            PavingRegionModel? model = PavingStore.Load(db, tr, regionId!);
            if (model == null) { tr.Abort(); return; }
            var live = (BlockReference)tr.GetObject(reference.ObjectId, OpenMode.ForRead);
            model.Input.BasePoint = new Pt2(live.Position.X, live.Position.Y);
            model.Input.AngleRad = live.Rotation;
            doc.Editor.WriteMessage(PavingService.Rebuild(db, tr, model));
            tr.Commit();
        }
    }
}
