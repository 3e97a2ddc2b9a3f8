/*
 * Draws one cartogram from its model into model space, inside the caller's transaction. First it
 * registers the application used for entity tagging and makes sure every layer and the text style
 * exist. Then it draws the hatching, the cell grid with zero lines and the contour rings, the
 * labels, and the table, in that order. When auto layout is switched on, it finishes by running
 * the layout step and returns that step's result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Core = ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Cartogram.Cad;

/// <summary>
/// Отрисовка одной карты по её модели.
/// </summary>
internal static class Drawer
{
    /// <summary>
    /// Построить штриховку, геометрию, подписи и таблицу по модели, создав
    /// недостающие слои и текстовый стиль. При включённой авторасстановке
    /// возвращает результат <see cref="LayoutApplier.Apply"/>, иначе 0.
    /// </summary>
    public static int Draw(Database db, Transaction tr, Core.CartogramModel model)
    {
        EntityTagger.EnsureRegApp(db, tr);
        var settings = model.Style;
        var gridLayer = LayerFactory.Ensure(db, tr, settings.Grid);
        var zeroLayer = LayerFactory.Ensure(db, tr, settings.ZeroLine);
        var contourLayer = LayerFactory.Ensure(db, tr, settings.Contour);
        var volumeLayer = LayerFactory.Ensure(db, tr, settings.Volumes);
        var projectLayer = LayerFactory.Ensure(db, tr, settings.ProjectElevation);
        var factLayer = LayerFactory.Ensure(db, tr, settings.FactElevation);
        var workLayer = LayerFactory.Ensure(db, tr, settings.WorkElevation);
        var nodeLayer = LayerFactory.Ensure(db, tr, settings.Nodes);

        var fillHatchLayer = LayerFactory.Ensure(db, tr, settings.FillHatch);
        var cutHatchLayer = LayerFactory.Ensure(db, tr, settings.CutHatch);
        var fillShadingLayer = LayerFactory.Ensure(db, tr, settings.FillOverlay);
        var cutShadingLayer = LayerFactory.Ensure(db, tr, settings.CutOverlay);

        var textStyleId = TextStyleFactory.Ensure(db, tr);
        // The table uses the same volumes layer settings as the volume labels.
        var tagLayer = LayerFactory.Ensure(db, tr, settings.Volumes);

        HatchDrawer.Draw(db, tr, model, fillHatchLayer, cutHatchLayer, fillShadingLayer, cutShadingLayer);
        DrawCommonGeometry(db, tr, model, gridLayer, zeroLayer, contourLayer);
        LabelDrawer.Draw(db, tr, model, volumeLayer, projectLayer, factLayer, workLayer, nodeLayer, textStyleId);
        TableDrawer.Draw(db, tr, model, tagLayer, textStyleId);

        return settings.AutoLayout ? LayoutApplier.Apply(db, tr, model) : 0;
    }

    private static void DrawCommonGeometry(Database db, Transaction tr, Core.CartogramModel model,
        ObjectId gridLayer, ObjectId zeroLayer, ObjectId contourLayer)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Model space is opened for write because every ring and segment is appended to it.
        var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        foreach (var c in model.Cells)
        {
            // Cells without a polygon add nothing, neither their grid ring nor their zero lines.
            if (c.Poly == null)
                continue;
            // Each primitive is tagged with the model id and its kind: "grid", "zero" or
            // "contour".
            PrimitiveDrawer.AddRing(space, tr, c.Poly.Outer, gridLayer, model.Id, "grid");
            foreach (var hole in c.Poly.Holes)
                PrimitiveDrawer.AddRing(space, tr, hole, gridLayer, model.Id, "grid");
            foreach (var seg in c.ZeroSegments)
                PrimitiveDrawer.AddOpen(space, tr, seg, zeroLayer, model.Id, "zero");
        }

        // The outer and inner contour rings both go on the contour layer.
        foreach (var ring in model.OuterRings)
            PrimitiveDrawer.AddRing(space, tr, ring, contourLayer, model.Id, "contour");
        foreach (var ring in model.InnerRings)
            PrimitiveDrawer.AddRing(space, tr, ring, contourLayer, model.Id, "contour");
    }
}
