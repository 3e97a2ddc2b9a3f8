/*
 * Builds every drawing entity of one cartogram region in the model space of the given database,
 * inside the caller's transaction. DrawCartogram first registers the XData application and
 * resolves one layer per style entry plus a text style, then hands these ids to the hatch, grid,
 * label and table builders in turn. Label layout runs last and only when the style asks for it.
 * Nothing is committed here; the caller owns the transaction and decides whether the result is
 * kept.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;

namespace Cartogram
{
    internal static class CartogramDrawer
    {
        /// <summary>
        /// Returns 0 when AutoLayout is off; otherwise it returns whatever
        /// BlockLabelLayout.ArrangeBlockReferences reports after the labels and table already
        /// exist.
        /// </summary>
        public static int DrawCartogram(Database database, Transaction transaction, MapRegion region)
        {
            // Registering the application name must come first, because the builders below attach
            // XData under it, and AutoCAD refuses XData for an unregistered application.
            XDataHelper.EnsureRegApp(database, transaction);
            StyleSettings style = region.Style;
            // All layer ids are resolved up front so each builder receives ready ObjectIds and
            // none of them has to look up styles itself.
            ObjectId gridLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.Grid);
            ObjectId zeroLineLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.ZeroLine);
            ObjectId contourLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.Contour);
            ObjectId volumesLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.Volumes);
            ObjectId projectElevationLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.ProjectElevation);
            ObjectId factElevationLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.FactElevation);
            ObjectId workElevationLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.WorkElevation);
            ObjectId nodesLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.Nodes);
            ObjectId fillHatchLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.FillHatch);
            ObjectId cutHatchLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.CutHatch);
            ObjectId fillOverlayLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.FillOverlay);
            ObjectId cutOverlayLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.CutOverlay);
            ObjectId textStyle = TextStyleFactory.GetOrCreateTextStyle(database, transaction);
            // This passes the Volumes style again, so the table is drawn with the same layer
            // settings as the volume labels.
            ObjectId tableLayer = LayerStyleTables.GetOrCreateLayer(database, transaction, style.Volumes);
            // Hatches are built from the cells' cut and fill parts and carry their own XData tags,
            // separate from the grid polylines drawn next.
            HatchBuilder.AddHatchLayers(database, transaction, region, fillHatchLayer, cutHatchLayer, fillOverlayLayer, cutOverlayLayer);
            DrawGridLines(database, transaction, region, gridLayer, zeroLineLayer, contourLayer);
            CartogramLabelWriter.DrawCartogramLabels(database, transaction, region, volumesLayer, projectElevationLayer, factElevationLayer, workElevationLayer, nodesLayer, textStyle);
            CartogramTableBuilder.InsertCartogram(database, transaction, region, tableLayer, textStyle);
            // With auto layout off, labels stay at their stored offsets and no layout pass is
            // made.
            if (!style.AutoLayout)
            {
                return 0;
            }
            return BlockLabelLayout.ArrangeBlockReferences(database, transaction, region);
        }

        /// <summary>
        /// Draws the outline and holes of each cell shape on the grid layer and its zero lines on
        /// the zero-line layer. It then draws the region's outer and inner rings on the contour
        /// layer. Every polyline is tagged with the region identifier and a kind string.
        /// </summary>
        private static void DrawGridLines(Database database, Transaction transaction, MapRegion region, ObjectId gridLayer, ObjectId zeroLineLayer, ObjectId contourLayer)
        {
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because every polyline below is appended to it.
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (Cartogram2.GridCell cell in region.Cells)
            {
                // A cell without a shape is skipped entirely, including its zero lines.
                if (cell.Shape != null)
                {
                    PolylineBuilder.AddClosedPolyline(modelSpace, transaction, cell.Shape.Outer, gridLayer, region.Identifier, Resources.StringTable.GetString420());
                    foreach (Point2D[] hole in cell.Shape.Holes)
                    {
                        PolylineBuilder.AddClosedPolyline(modelSpace, transaction, hole, gridLayer, region.Identifier, Resources.StringTable.GetString420());
                    }
                    // Zero lines are drawn as open polylines, unlike the closed cell outlines and
                    // holes.
                    foreach (Point2D[] ring in cell.ZeroLines)
                    {
                        PolylineBuilder.AddOpenPolyline(modelSpace, transaction, ring, zeroLineLayer, region.Identifier, Resources.StringTable.GetString421());
                    }
                }
            }
            // The contour rings belong to the region, not to cells, so they are drawn once after
            // the cell loop.
            foreach (Point2D[] outerRing in region.OuterRings)
            {
                PolylineBuilder.AddClosedPolyline(modelSpace, transaction, outerRing, contourLayer, region.Identifier, Resources.StringTable.GetString422());
            }
            foreach (Point2D[] innerRing in region.InnerRings)
            {
                PolylineBuilder.AddClosedPolyline(modelSpace, transaction, innerRing, contourLayer, region.Identifier, Resources.StringTable.GetString422());
            }
        }
    }
}
