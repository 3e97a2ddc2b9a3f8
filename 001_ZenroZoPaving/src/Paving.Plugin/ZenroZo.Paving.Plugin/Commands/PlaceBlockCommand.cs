/*
 * Adds a rotation grip to block references that carry a paving xdata marker. Attach installs one
 * process-wide overrule, filtered by xdata application name, and switches overruling on; Detach
 * removes and disposes it. During a drag, MoveGripPointsAt turns the block. When grips are
 * released, OnGripStatusChanged writes the block's position and rotation into the stored region
 * model under a document lock and asks for confirmation. On refusal or error it restores the
 * stored origin and rotation and reports the problem.
 */
using System;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Strings;

namespace App.PaverLayout
{
    /// <summary>
    /// Adds a rotation grip to placed paving blocks. Dragging it turns the block about
    /// its placement point so the grip follows the cursor. When the drag ends, the
    /// stored region takes over the new placement; if that is rejected, the block is
    /// put back where it was.
    /// </summary>
    internal sealed class BlockRotateGripOverrule : GripOverrule
    {
        /// <summary>
        /// The one installed overrule; null means it is not attached.
        /// </summary>
        private static BlockRotateGripOverrule s_instance;

        /// <summary>
        /// Installs the overrule if it is off, leaves it alone otherwise; the overrule
        /// is global to the process.
        /// </summary>
        public static void Attach()
        {
            if (s_instance != null)
                return;

            s_instance = new BlockRotateGripOverrule();
            // Limits the overrule to entities that carry xdata for this registered application
            // name.
            s_instance.SetXDataFilter(StringTable.Text346());

            Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), s_instance, true);
            // Enables overrules for the whole process; Detach does not reset this flag.
            Overrule.Overruling = true;
        }

        public static void Detach()
        {
            if (s_instance == null)
                return;

            Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), s_instance);
            s_instance.Dispose();
            s_instance = null;
        }

        private static bool IsPavingBlock(Entity entity)
        {
            var block = entity as BlockReference;
            if (block == null)
                return false;

            // The second xdata tag must equal the marker; Subdivide reads the first tag as the
            // region id.
            return XDataHelper.ReadSecondTag(block) == StringTable.Text347();
        }

        private static Point3d RotationHandle(BlockReference block)
        {
            // Half a unit along the block's own X axis, in drawing space.
            return new Point3d(0.5, 0, 0).TransformBy(block.BlockTransform);
        }

        public override void GetGripPoints(
            Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize,
            Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // The default grips are collected first, so the rotation grip is added after them.
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);

            var block = entity as BlockReference;
            if (block == null || !IsPavingBlock(block))
                return;

            Point3d handle = RotationHandle(block);
            var grip = new RotationGrip();
            grip.GripPoint = handle;
            // Anchor keeps the grip's starting position for the whole drag.
            grip.Anchor = handle;
            grips.Add(grip);
        }

        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var block = entity as BlockReference;
            if (block == null || !IsPavingBlock(block))
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }

            var drag = new GripDataCollection();
            RotationGrip rotation = null;

            foreach (GripData grip in grips)
            {
                var candidate = grip as RotationGrip;
                if (candidate != null)
                    rotation = candidate;
                else
                    drag.Add(grip);
            }

            // Ordinary grips on the block keep their default behaviour.
            if (drag.Count > 0)
                base.MoveGripPointsAt(entity, drag, offset, bitFlags);

            if (rotation == null)
                return;

            // The rotation grip tracks its own move and then rotates the block about
            // its placement point, so the drag handle follows the cursor.
            Point3d previous = rotation.Anchor;
            // The offset is applied to the fixed Anchor rather than the last GripPoint, so each
            // call computes the position from where the drag started.
            Point3d current = previous + offset;
            rotation.GripPoint = current;

            // Heading from the insertion point to the cursor; delta is the turn that points the
            // block's X axis at the cursor. Example: block at (0,0) with rotation 0 and cursor at
            // (0,1) gives an angle of π/2 and a quarter turn.
            double angle = System.Math.Atan2(current.Y - block.Position.Y, current.X - block.Position.X);
            double delta = angle - block.Rotation;

            if (System.Math.Abs(delta) < 1e-12)
                return;

            // Rotating about Position keeps the insertion point fixed.
            entity.TransformBy(Matrix3d.Rotation(delta, Vector3d.ZAxis, block.Position));
        }

        public override void OnGripStatusChanged(Entity entity, GripStatus status)
        {
            base.OnGripStatusChanged(entity, status);

            // Acts only once the grip edit has finished, not during the drag.
            if (status != GripStatus.GripsDone)
                return;
            if (!IsPavingBlock(entity))
                return;

            try
            {
                // Neither cancellation nor any other exception escapes this method; each is
                // reported to the active document's command line.
                Subdivide((BlockReference)entity);
            }
            catch (OperationCanceledException)
            {
                Document cancelDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (cancelDoc != null)
                    cancelDoc.Editor.WriteMessage(StringTable.Text348());
            }
            catch (System.Exception ex)
            {
                Document errDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (errDoc != null)
                    errDoc.Editor.WriteMessage(StringTable.Text349() + ex.Message + StringTable.Text008());
            }
        }

        /// <summary>
        /// Returns silently when the block has no database, no first tag or there is no active
        /// document.
        /// </summary>
        private static void Subdivide(BlockReference moved)
        {
            Database database = moved.Database;
            if (database == null)
                return;

            string sectionGuid = XDataHelper.ReadFirstTag(moved);
            if (string.IsNullOrEmpty(sectionGuid))
                return;

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                return;

            // The lock covers both the update transaction and any restore made in the catch.
            using (document.LockDocument())
            {
                LayoutInput preDragState = null;

                try
                {
                    using (Transaction tr = database.TransactionManager.StartTransaction())
                    {
                        PavingRegionModel model = RegionStore.LoadRegion(database, tr, sectionGuid);

                        // Returns before a snapshot is taken, so nothing is restored.
                        if (model == null)
                            return;

                        // The stored layout as of placement is the rollback snapshot.
                        preDragState = model.Input.Copy();

                        // The block is reopened through the transaction to read its dragged
                        // position and rotation.
                        var block = (BlockReference)tr.GetObject(moved.ObjectId, OpenMode.ForRead);
                        // These assignments change model.Input in place, which is why the copy
                        // above must come first.
                        model.Input.Origin = new Vector2(block.Position.X, block.Position.Y);
                        model.Input.Rotation = block.Rotation;

                        if (!RegionPicker.ConfirmReplace(preDragState, model.Input))
                            throw new OperationCanceledException(StringTable.Text350());

                        document.Editor.WriteMessage(RegionPicker.DescribeRegion(database, tr, model));
                        tr.Commit();
                    }

                    return;
                }
                catch
                {
                    // The block has already been dragged; restore the previous
                    // placement and orientation as well.
                    if (preDragState != null)
                        RestorePreDragPlacement(database, moved, preDragState);

                    throw;
                }
            }
        }

        private static void RestorePreDragPlacement(Database database, BlockReference moved, LayoutInput preDragState)
        {
            // An erased block is left alone.
            if (moved.ObjectId.IsErased)
                return;

            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                var reverted = (BlockReference)tr.GetObject(moved.ObjectId, OpenMode.ForWrite);
                // Only X, Y and rotation are restored; Z and scale keep their current values.
                reverted.Position = new Point3d(preDragState.Origin.X, preDragState.Origin.Y, reverted.Position.Z);
                reverted.Rotation = preDragState.Rotation;
                tr.Commit();
            }
        }

        /// <summary>
        /// Grip type recognised by MoveGripPointsAt, with Anchor as the drag's fixed reference.
        /// </summary>
        private sealed class RotationGrip : GripData
        {
            public Point3d Anchor { get; set; }
        }
    }
}
