/*
 * Prompts for a point, maps it from UCS to world coordinates and returns its X and Y, or null if
 * the prompt status is not OK.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace App.PaverLayout;

internal static class PointPicker
{
	public static Vector2? PromptPoint(Editor editor, string message)
	{
		PromptPointResult pointPrompt = editor.GetPoint(message);
		if (pointPrompt.Status != PromptStatus.OK)
		{
			return null;
		}

		Point3d point = pointPrompt.Value.TransformBy(editor.CurrentUserCoordinateSystem);
		return new Vector2(point.X, point.Y);
	}
}
