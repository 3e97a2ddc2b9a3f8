/*
 * Builds AutoCAD hatch entities in model space from a map region's grid cells. AddHatchLayers
 * gathers the cut and fill parts of every cell into two lists. It passes each list to
 * AddHatchGroup, which reshapes the parts into separate polygons and drops tiny ones. For each
 * remaining polygon it adds a user-defined pattern hatch, a predefined-pattern overlay hatch, or
 * both, on the given layers. Every hatch is created inside the caller's transaction and tagged
 * with the region identifier through XDataHelper.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;

namespace Cartogram
{
    internal static class HatchBuilder
    {
        public static void AddHatchLayers(Database database, Transaction transaction, MapRegion region, ObjectId fillHatchLayer, ObjectId cutHatchLayer, ObjectId fillOverlayLayer, ObjectId cutOverlayLayer)
        {
            StyleSettings style = region.Style;
            // Returns before model space is opened for write when none of the three outputs is
            // enabled.
            if (!style.HatchCut && !style.HatchFill && !style.HatchOverlayEnabled)
            {
                return;
            }
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // This factor is later multiplied by the hatch scale to set the pattern spacing.
            double annotationSize = AnnotationScale2.ToAnnotationSize(database, style.PlotScale);
            // Region rotation is in radians and is converted to degrees so the style's degree
            // angles can be added to it. For example, a rotation of π/6 gives 30°, and with a cut
            // angle of 45 the cut pattern runs at 75°.
            double rotationDeg = region.Rotation * 180 / Math.PI;
            // Computed once and shared by both groups.
            Transparency overlayTransparency = ToTransparency(style.OverlayTransparencyPercent);
            List<PolygonWithHoles> cutShapes = new List<PolygonWithHoles>();
            List<PolygonWithHoles> fillShapes = new List<PolygonWithHoles>();
            foreach (Cartogram2.GridCell cell in region.Cells)
            {
                cutShapes.AddRange(cell.CutParts);
                fillShapes.AddRange(cell.FillParts);
            }
            // Cut and fill each have their own layers, scale, angle, colour and tags, but share
            // the overlay switch and the transparency.
            AddHatchGroup(database, modelSpace, transaction, region, cutShapes, cutHatchLayer, cutOverlayLayer, style.HatchCut, style.CutHatchScaleMm, rotationDeg + style.CutHatchAngleDeg, annotationSize, style.HatchOverlayEnabled, style.CutOverlay.ColorIndex, overlayTransparency, Resources.StringTable.GetString427(), Resources.StringTable.GetString428());
            AddHatchGroup(database, modelSpace, transaction, region, fillShapes, fillHatchLayer, fillOverlayLayer, style.HatchFill, style.FillHatchScaleMm, rotationDeg + style.FillHatchAngleDeg, annotationSize, style.HatchOverlayEnabled, style.FillOverlay.ColorIndex, overlayTransparency, Resources.StringTable.GetString429(), Resources.StringTable.GetString430());
        }

        private static void AddHatchGroup(Database database, BlockTableRecord modelSpace, Transaction transaction, MapRegion region, List<PolygonWithHoles> shapes, ObjectId hatchLayer, ObjectId overlayLayer, bool drawHatch, double hatchScale, double angleDeg, double annotationSize, bool drawOverlay, short overlayColor, Transparency transparency, string hatchTag, string overlayTag)
        {
            // Because && binds tighter than ||, this skips the group when it has no shapes or when
            // neither hatch nor overlay is wanted.
            if (shapes.Count == 0 || !drawHatch && !drawOverlay)
            {
                return;
            }
            // Shapes go through ToRegion, Simplify and SplitToPolygons in turn, so one hatch pair
            // is made per resulting polygon rather than per cell part.
            foreach (PolygonWithHoles polygon in PolygonConverter.SplitToPolygons(PolygonConverter.Simplify(PolygonConverter.ToRegion(shapes))))
            {
                // Polygons whose net area is under 1e-6 square drawing units get no hatch at all.
                if (polygon.NetArea < 1e-06)
                {
                    continue;
                }
                if (drawHatch)
                {
                    AddPatternHatch(database, modelSpace, transaction, polygon, region.Identifier, hatchLayer, hatchTag, hatchScale, angleDeg, annotationSize);
                }
                if (drawOverlay)
                {
                    AddOverlayHatch(modelSpace, transaction, polygon, region.Identifier, overlayLayer, overlayTag, overlayColor, transparency);
                }
            }
        }

        private static void AddPatternHatch(Database database, BlockTableRecord modelSpace, Transaction transaction, PolygonWithHoles polygon, string identifier, ObjectId layerId, string tag, double scale, double angleDeg, double annotationSize)
        {
            Hatch hatch = new Hatch();
            if (!layerId.IsNull)
            {
                hatch.LayerId = layerId;
            }
            modelSpace.AppendEntity(hatch);
            transaction.AddNewlyCreatedDBObject(hatch, true);
            // PatternAngle takes radians, so the combined degree angle is converted back.
            hatch.PatternAngle = angleDeg * Math.PI / 180;
            // For example, a scale of 3 with an annotation size of 100 gives a line spacing of 300
            // drawing units.
            hatch.PatternSpace = scale * annotationSize;
            hatch.SetHatchPattern(HatchPatternType.UserDefined, Resources.StringTable.GetString431());
            hatch.Associative = false;
            // The outer boundary is appended first, then each hole as a Default loop.
            AppendLoop(hatch, polygon.Outer, HatchLoopTypes.Outermost);
            for (int i = 0; i < polygon.Holes.Length; i++)
            {
                AppendLoop(hatch, polygon.Holes[i], HatchLoopTypes.Default);
            }
            // Runs only after all loops are appended, so the fill is computed from the complete
            // boundary set.
            hatch.EvaluateHatch(true);
            XDataHelper.SetXData(hatch, identifier, tag);
        }

        private static void AddOverlayHatch(BlockTableRecord modelSpace, Transaction transaction, PolygonWithHoles polygon, string identifier, ObjectId layerId, string tag, short colorIndex, Transparency transparency)
        {
            Hatch hatch = new Hatch();
            if (!layerId.IsNull)
            {
                hatch.LayerId = layerId;
            }
            // Colour is an ACI index. Unlike the pattern hatch, no angle, spacing or associativity
            // is set here.
            hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            hatch.Transparency = transparency;
            modelSpace.AppendEntity(hatch);
            transaction.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, Resources.StringTable.GetString274());
            AppendLoop(hatch, polygon.Outer, HatchLoopTypes.Outermost);
            for (int i = 0; i < polygon.Holes.Length; i++)
            {
                AppendLoop(hatch, polygon.Holes[i], HatchLoopTypes.Default);
            }
            hatch.EvaluateHatch(true);
            XDataHelper.SetXData(hatch, identifier, tag);
        }

        /// <summary>
        /// Clamps the percentage to 0..90, then inverts it into an alpha byte where 255 is opaque.
        /// For example, 40 gives round(60/100 × 255) = 153, and the cap of 90 keeps alpha at 26 or
        /// higher.
        /// </summary>
        private static Transparency ToTransparency(double percent)
        {
            double clamped = Math.Min(90, Math.Max(0, percent));
            return new Transparency((byte)Math.Round((100 - clamped) / 100 * 255));
        }

        /// <summary>
        /// Copies each point into a Point2d with a bulge of 0, so every edge of the loop is
        /// straight.
        /// </summary>
        private static void AppendLoop(Hatch hatch, Point2D[] points, HatchLoopTypes loopType)
        {
            Point2dCollection vertices = new Point2dCollection(points.Length);
            DoubleCollection bulges = new DoubleCollection(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                vertices.Add(new Point2d(points[i].X, points[i].Y));
                bulges.Add(0);
            }
            hatch.AppendLoop(loopType, vertices, bulges);
        }
    }
}
