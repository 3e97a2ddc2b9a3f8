/*
 * Two pick helpers that let the user work in the drawing while a Windows Forms dialog is open,
 * returning an angle in radians or null when a prompt is cancelled. PickAngle asks for two points,
 * converts them from the current UCS to world coordinates and measures the heading between them.
 * It repeats only the second prompt until the points differ. PickEntityAngle measures the tangent
 * of a picked curve at the point nearest the pick.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Strings;

namespace App.PaverLayout
{
    /// <summary>
    /// Lets the user show a direction in the drawing while a dialog is open.
    /// </summary>
    internal static class PointPicker2
    {
        /// <summary>Angle of the line between two picked points, or null if cancelled.</summary>
        public static double? PickAngle(Editor editor, System.Windows.Forms.Form owner)
        {
            using (editor.StartUserInteraction(owner.Handle))
            {
                PromptPointResult first = editor.GetPoint(StringTable.Text355());
                if (first.Status != PromptStatus.OK)
                    return null;

                var options = new PromptPointOptions(StringTable.Text356())
                {
                    UseBasePoint = true,
                    BasePoint = first.Value
                };

                // The first point is kept; each retry asks only for the second.
                while (true)
                {
                    PromptPointResult second = editor.GetPoint(options);
                    if (second.Status != PromptStatus.OK)
                        return null;

                    // GetPoint returns UCS coordinates; both points are transformed so the angle
                    // is measured in world XY.
                    Point3d from = first.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    Point3d to = second.Value.TransformBy(editor.CurrentUserCoordinateSystem);

                    double angle;
                    if (AngleMath.TryAngleBetween(new Vector2(from.X, from.Y), new Vector2(to.X, to.Y), out angle))
                        return angle;

                    // Reached when the points lie within 1e-9 of each other in both axes or a
                    // coordinate is not finite.
                    editor.WriteMessage(StringTable.Text357());
                }
            }
        }

        /// <summary>Direction of a picked curve at the point nearest the pick, or null if cancelled.</summary>
        public static double? PickEntityAngle(Editor editor, Transaction tr, System.Windows.Forms.Form owner)
        {
            using (editor.StartUserInteraction(owner.Handle))
            {
                PromptEntityResult picked = editor.GetEntity(BoundarySelector.CreateEntityOptions(StringTable.Text358()));
                if (picked.Status != PromptStatus.OK)
                    return null;

                var entity = (Entity)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
                BoundarySelector.ToBoundaryData(entity);

                var curve = (Curve)entity;
                // The pick point is moved from UCS to world; false keeps the closest point on the
                // curve itself rather than on an extension.
                Point3d closest = curve.GetClosestPointTo(picked.PickedPoint.TransformBy(editor.CurrentUserCoordinateSystem), false);
                Vector3d tangent = curve.GetFirstDerivative(closest);

                double angle;
                // A zero tangent gives no direction, so it throws instead of returning null.
                if (!AngleMath.TryAngleBetween(new Vector2(0, 0), new Vector2(tangent.X, tangent.Y), out angle))
                    throw new InvalidOperationException(StringTable.Text359());

                return angle;
            }
        }
    }
}
