/*
 * Lets the user drag a preview of a block reference, together with its attributes, to a new point,
 * and draws a line from a fixed base point toward the preview. The constructor clones the block's
 * geometry and attributes once, in world coordinates. Sampler moves those clones by the step
 * between each new cursor point and the last accepted one. WorldDraw then draws the line and the
 * clones. When the drag ends, callers read the final point from GetCurrentPoint and call
 * ClearEntities to dispose the clones, which this class owns.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Resources;
namespace Cartogram
{
    internal sealed class BlockMoveJig : DrawJig
    {
        /// <summary>
        /// World-space clones built by BlockTextHelpers.CloneBlockEntitiesWithAttributes. This
        /// class never adds them to a database, so they stay alive until ClearEntities disposes
        /// them.
        /// </summary>
        private readonly List<Entity> _entities;
        private readonly Point3d _basePoint;
        private readonly double _margin;
        private readonly double _width;
        /// <summary>
        /// Starts at the block's insertion point, where the clones already sit. Because of this,
        /// the first sampled offset moves the clones relative to their real location.
        /// </summary>
        private Point3d _currentPoint;
        public BlockMoveJig(Transaction transaction, BlockReference reference, Point3d basePoint, double margin, double width)
        {
            _entities = BlockTextHelpers.CloneBlockEntitiesWithAttributes(transaction, reference);
            _basePoint = basePoint;
            _margin = margin;
            _width = width;
            _currentPoint = reference.Position;
        }
        public Point3d GetCurrentPoint()
        {
            return _currentPoint;
        }
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions options = new JigPromptPointOptions(StringTable.GetString438());
            options.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted;
            options.BasePoint = _basePoint;
            options.UseBasePoint = true;
            PromptPointResult result = prompts.AcquirePoint(options);
            // Any status other than OK ends the drag as Cancel. This includes the null response
            // that the options accept, such as pressing Enter.
            if (result.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            // A cursor that has moved less than the global point tolerance gives NoChange, so the
            // preview is not redrawn.
            if (result.Value.DistanceTo(_currentPoint) < Tolerance.Global.EqualPoint)
            {
                return SamplerStatus.NoChange;
            }
            // The clones are moved by the step, not to an absolute point. For example, with the
            // current point (10,0) and a new point (12,3), the offset is (2,3), every clone shifts
            // by (2,3), and (12,3) becomes the current point.
            Vector3d offset = result.Value - _currentPoint;
            _currentPoint = result.Value;
            Matrix3d displacement = Matrix3d.Displacement(offset);
            for (int index = 0; index < _entities.Count; index++)
            {
                _entities[index].TransformBy(displacement);
            }
            return SamplerStatus.OK;
        }
        protected override bool WorldDraw(WorldDraw draw)
        {
            // The line runs from the base point to the point that
            // LeaderLineWriter.OffsetPointAlongAngle derives from the base point, the current
            // cursor point, the margin and the width.
            draw.Geometry.WorldLine(_basePoint, LeaderLineWriter.OffsetPointAlongAngle(new Point2D(_basePoint.X, _basePoint.Y), _currentPoint, _margin, _width));
            for (int index = 0; index < _entities.Count; index++)
            {
                draw.Geometry.Draw(_entities[index]);
            }
            return true;
        }
        /// <summary>
        /// Disposes every clone and empties the list, so after this call WorldDraw draws only the
        /// line. Call it once the drag is finished.
        /// </summary>
        public void ClearEntities()
        {
            for (int index = 0; index < _entities.Count; index++)
            {
                if (_entities[index] != null)
                {
                    _entities[index].Dispose();
                }
            }
            _entities.Clear();
        }
    }
}
