using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Draws the Hatch for cut (red) and fill (blue) zones.
///
/// The cut and fill parts of all cells are united per zone via ClipperBridge and
/// split into separate regions (outer ring plus holes); each region gets its own
/// hatch so holes stay unfilled.
/// </summary>
internal static class HatchDrawer
{
    public static void Draw(Database db, Transaction tr, CartogramModel model,
        ObjectId fillLayer, ObjectId cutLayer, ObjectId fillOverlayLayer, ObjectId cutOverlayLayer)
    {
        var style = model.Style;
        if (!style.HatchCut && !style.HatchFill && !style.HatchOverlayEnabled)
            return;

        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        var modelPerPaper = Annotation.ModelPerPaperMm(db, style.PlotScale);
        var rotationDeg = model.Rotation * 180.0 / System.Math.PI;
        var overlayTransparency = OverlayTransparency(style.OverlayTransparencyPercent);

        var cutParts = new List<Polygon2>();
        var fillParts = new List<Polygon2>();
        foreach (var cell in model.Cells)
        {
            cutParts.AddRange(cell.CutParts);
            fillParts.AddRange(cell.FillParts);
        }

        DrawZone(db, space, tr, model, cutParts, cutLayer, cutOverlayLayer, style.HatchCut,
            style.CutHatchScaleMm, rotationDeg + style.CutHatchAngleDeg, modelPerPaper,
            style.HatchOverlayEnabled, style.CutOverlay.ColorIndex, overlayTransparency,
            EntityTagger.RoleCutHatch, EntityTagger.RoleCutOverlay);
        DrawZone(db, space, tr, model, fillParts, fillLayer, fillOverlayLayer, style.HatchFill,
            style.FillHatchScaleMm, rotationDeg + style.FillHatchAngleDeg, modelPerPaper,
            style.HatchOverlayEnabled, style.FillOverlay.ColorIndex, overlayTransparency,
            EntityTagger.RoleFillHatch, EntityTagger.RoleFillOverlay);
    }

    private static void DrawZone(Database db, BlockTableRecord space, Transaction tr,
        CartogramModel model, List<Polygon2> parts, ObjectId patternLayer, ObjectId overlayLayer,
        bool drawPattern, double scaleMm, double angleDeg, double scale, bool drawOverlay,
        short overlayColor, Transparency transparency, string patternRole, string overlayRole)
    {
        if (parts.Count == 0 || (!drawPattern && !drawOverlay))
            return;
        var union = ClipperBridge.Union(ClipperBridge.ToPaths(parts));
        var regions = ClipperBridge.ToPolygons(union);
        foreach (var poly in regions)
        {
            if (poly.Area < 1e-6)
                continue;
            if (drawPattern)
                AddPatternHatch(db, space, tr, poly, model.Id, patternLayer, patternRole, scaleMm, angleDeg, scale);
            if (drawOverlay)
                AddOverlay(space, tr, poly, model.Id, overlayLayer, overlayRole, overlayColor, transparency);
        }
    }

    /// <summary>
    /// Draws the CUT/FILL hatch as a user-defined line pattern ("_USER"): the angle follows the
    /// grid rotation plus the style angle, the spacing is the style's paper size in mm scaled to
    /// model units. The outer ring is appended first, then the holes; the hatch is evaluated and
    /// then tagged with the cartogram id and role.
    /// </summary>
    private static void AddPatternHatch(Database db, BlockTableRecord space, Transaction tr, Polygon2 poly,
        string modelId, ObjectId layer, string role, double scaleMm, double angleDeg, double scale)
    {
        var hatch = new Hatch();
        if (!layer.IsNull)
            hatch.LayerId = layer;

        space.AppendEntity(hatch);
        tr.AddNewlyCreatedDBObject(hatch, true);

        hatch.PatternAngle = angleDeg * System.Math.PI / 180.0;
        hatch.PatternSpace = scaleMm * scale;
        hatch.SetHatchPattern(HatchPatternType.UserDefined, "_USER");
        hatch.Associative = false;

        // Outer first, holes after.
        AppendLoop(hatch, poly.Outer, HatchLoopTypes.Outermost);
        for (int i = 0; i < poly.Holes.Length; i++)
            AppendLoop(hatch, poly.Holes[i], HatchLoopTypes.Default);

        hatch.EvaluateHatch(true);

        EntityTagger.Tag(hatch, modelId, role);
    }

    /// <summary>
    /// Colored measurement overlay: one SOLID hatch per region with an explicit ACI color
    /// and transparency so the cell remains readable. Tagged with the overlay role
    /// (fill-overlay/cut-overlay).
    /// </summary>
    private static void AddOverlay(BlockTableRecord space, Transaction tr, Polygon2 poly,
        string modelId, ObjectId layer, string role, short colorIndex, Transparency transparency)
    {
        var hatch = new Hatch();
        if (!layer.IsNull)
            hatch.LayerId = layer;
        hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
        hatch.Transparency = transparency;

        space.AppendEntity(hatch);
        tr.AddNewlyCreatedDBObject(hatch, true);

        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        AppendLoop(hatch, poly.Outer, HatchLoopTypes.Outermost);
        for (int i = 0; i < poly.Holes.Length; i++)
            AppendLoop(hatch, poly.Holes[i], HatchLoopTypes.Default);
        hatch.EvaluateHatch(true);

        EntityTagger.Tag(hatch, modelId, role);
    }

    private static Transparency OverlayTransparency(double percent)
    {
        double clamped = System.Math.Min(90.0, System.Math.Max(0.0, percent));
        // Alpha: 255 = opaque, 0 = fully transparent.
        return new Transparency((byte)System.Math.Round((100.0 - clamped) / 100.0 * 255.0));
    }

    private static void AppendLoop(Hatch hatch, Pt2[] ring, HatchLoopTypes type)
    {
        var pts = new Point2dCollection(ring.Length);
        var bulges = new DoubleCollection(ring.Length);
        for (int i = 0; i < ring.Length; i++)
        {
            pts.Add(new Point2d(ring[i].X, ring[i].Y));
            bulges.Add(0.0);
        }
        hatch.AppendLoop(type, pts, bulges);
    }
}
