/*
 * Asks the user for a point and returns its X and Y converted from the current UCS to world
 * coordinates, or null if the prompt is not OK.
 */
using ZenroZo.Paving.Core.Geom;
using Autodesk.AutoCAD.EditorInput;

namespace ZenroZo.Paving.Cad;

internal static class PointInput
{
    public static Pt2? Pick(Editor ed, string prompt)
    {
        PromptPointResult res = ed.GetPoint(prompt);
        if (res.Status != PromptStatus.OK) return null;
        var wcs = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        return new Pt2(wcs.X, wcs.Y);
    }
}
