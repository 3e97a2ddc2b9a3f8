/*
 * Writes the annotation of a region model into model space. Each visible grid cell and each node
 * with elevations gets a label block reference, which is tagged with xdata, filled with formatted
 * attribute text and joined to its anchor by a leader line. DrawCartogramLabels computes the
 * scaled sizes, creates the two block definitions, draws cell labels and then node labels, and
 * finally erases unused blocks. Numbers are formatted with the invariant culture, using digit
 * counts from the style. The kind tags written here are the ones BlockTextHelpers.IsCartogramBlock
 * and the grip overrule recognize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cartogram2;
using ZenroZo.Cartogram.Core.Model;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;
namespace Cartogram
{
    internal static class CartogramLabelWriter
    {
        public static void DrawCartogramLabels(Database database, Transaction transaction, MapRegion region, ObjectId cellLayerId, ObjectId firstAttributeLayerId, ObjectId secondAttributeLayerId, ObjectId thirdAttributeLayerId, ObjectId nodeLayerId, ObjectId textStyleId)
        {
            StyleSettings style = region.Style;
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Both heights are millimetre sizes from the style multiplied by the annotation scale
            // derived from the plot scale.
            double scale = AnnotationScale2.ToAnnotationSize(database, style.PlotScale);
            double elevationHeight = style.ElevationHeightMm * scale;
            double volumeHeight = style.VolumeHeightMm * scale;
            // The marker radius is 12% of the elevation text height. For example, a height of 2.5
            // gives a radius of 0.3.
            double markerRadius = elevationHeight * 0.12;
            ObjectId cellBlockId = CellLabelWriter.CreateCellBlock(database, transaction, style, textStyleId, firstAttributeLayerId, secondAttributeLayerId, thirdAttributeLayerId, nodeLayerId, region.Identifier);
            ObjectId volumeBlockId = CellLabelWriter.CreateVolumeBlock(database, transaction, style, textStyleId, cellLayerId, region.Identifier);
            // Cell labels use the block from CreateVolumeBlock, and node labels use the block from
            // CreateCellBlock.
            DrawCellLabels(database, modelSpace, transaction, region, volumeBlockId, cellLayerId, scale, volumeHeight);
            DrawNodeLabels(database, modelSpace, transaction, region, cellBlockId, nodeLayerId, scale, elevationHeight, markerRadius);
            // Unused blocks are cleaned up only after every label has been inserted.
            CellLabelWriter.EraseUnusedBlocks(database, transaction, region.Identifier, style);
        }
        private static void DrawCellLabels(Database database, BlockTableRecord modelSpace, Transaction transaction, MapRegion region, ObjectId blockId, ObjectId layerId, double scale, double textHeight)
        {
            StyleSettings style = region.Style;
            foreach (Cartogram2.GridCell cell in region.Cells)
            {
                // Cells without a shape, or with a hidden label, get no label.
                if (cell.Shape == null || cell.IsLabelHidden)
                {
                    continue;
                }
                // The centroid of the outer ring becomes the anchor and is also stored back on the
                // cell. The region model is therefore changed by drawing.
                Point2D centroid = PolygonMath.Centroid(cell.Shape.Outer);
                Point2D anchor = new Point2D(centroid.X, centroid.Y);
                cell.CentroidX = anchor.X;
                cell.CentroidY = anchor.Y;
                // The label point comes from the anchor, the cell's LabelOffset, the annotation
                // scale and the region rotation.
                Point2D labelPoint = Transform.TransformPoint(anchor, 0d, 0d, cell.LabelOffset, scale, region.Rotation);
                BlockReference reference = CellLabelWriter.InsertBlockReference(modelSpace, transaction, blockId, new Point3d(labelPoint.X, labelPoint.Y, 0d), scale, region.Rotation, layerId);
                string key = XDataHelper.MakeNumberedTag(cell.CellNumber);
                // The xdata holds the region identifier, the cell-label kind and the numbered key.
                // The leader gets the key+kind tag, which the grip overrule uses to erase it
                // later.
                XDataHelper.SetXDataWithTag(reference, region.Identifier, StringTable.GetString432(), key);
                CellLabelWriter.FillAttributes(database, transaction, reference, blockId, BuildRegionTextValues(cell, style), null);
                // Cell leaders are given a label width of 0, and their result is not checked.
                LeaderLineWriter.TryAddLeaderLine(modelSpace, transaction, anchor, new Point3d(labelPoint.X, labelPoint.Y, 0d), region.Rotation, 0d, textHeight, layerId, region.Identifier, XDataHelper.ConcatKeys(key, StringTable.GetString432()));
            }
        }
        private static void DrawNodeLabels(Database database, BlockTableRecord modelSpace, Transaction transaction, MapRegion region, ObjectId blockId, ObjectId layerId, double scale, double textHeight, double markerRadius)
        {
            StyleSettings style = region.Style;
            for (int index = 0; index < region.Nodes.Count; index++)
            {
                MapBounds node = region.Nodes[index];
                // Nodes without elevations, or with a hidden label, are skipped. The key comes
                // from the node's index in Nodes, so it depends on the order of that list.
                if (!node.HasElevations || node.IsLabelHidden)
                {
                    continue;
                }
                Point2D anchor = new Point2D(node.X, node.Y);
                string key = XDataHelper.MakeIndexedKey(index);
                Point2D labelPoint = Transform.TransformPoint(anchor, 0d, 0d, node.LabelOffset, scale, region.Rotation);
                Point3d insertPoint = new Point3d(labelPoint.X, labelPoint.Y, 0d);
                BlockReference reference = CellLabelWriter.InsertBlockReference(modelSpace, transaction, blockId, insertPoint, scale, region.Rotation, layerId);
                XDataHelper.SetXDataWithTag(reference, region.Identifier, StringTable.GetString149(), key);
                CellLabelWriter.FillAttributes(database, transaction, reference, blockId, BuildContourTextValues(node, style), BuildColorOverrides(node, style));
                // Node leaders are given the label width times the scale. The circle marker is
                // added only when TryAddLeaderLine returns true.
                if (!LeaderLineWriter.TryAddLeaderLine(modelSpace, transaction, anchor, insertPoint, region.Rotation, CellLabelWriter.CalculateLabelWidth(style) * scale, textHeight, layerId, region.Identifier, XDataHelper.ConcatKeys(key, StringTable.GetString149())))
                {
                    continue;
                }
                AddNodeMarker(modelSpace, transaction, anchor, layerId, region.Identifier, key, markerRadius);
            }
        }
        /// <summary>
        /// Three attribute values: the project elevation, the fact elevation, and the work value
        /// formatted by FormatWork, all with ElevationDigits.
        /// </summary>
        public static IDictionary<string, string> BuildContourTextValues(MapBounds node, StyleSettings style)
        {
            return new Dictionary<string, string>(3)
            {
                [StringTable.GetString410()] = FormatNumber(node.ProjectElevation, style.ElevationDigits),
                [StringTable.GetString411()] = FormatNumber(node.FactElevation, style.ElevationDigits),
                [StringTable.GetString412()] = FormatWork(node.WorkElevation, style)
            };
        }
        /// <summary>
        /// A colour override is added only for a negative work value. For example, -0.15 gets
        /// WorkCutColorIndex, while 0 and positive values keep the block's colour.
        /// </summary>
        private static IDictionary<string, short> BuildColorOverrides(MapBounds node, StyleSettings style)
        {
            Dictionary<string, short> colors = new Dictionary<string, short>(1);
            if (node.WorkElevation < 0d)
            {
                colors[StringTable.GetString412()] = style.WorkCutColorIndex;
            }
            return colors;
        }
        /// <summary>
        /// The cell number uses invariant digits. Fill and cut volumes each get their own
        /// string-table prefix. Fill and cut areas are joined by a separator. All volumes and areas
        /// use VolumeDigits.
        /// </summary>
        public static IDictionary<string, string> BuildRegionTextValues(Cartogram2.GridCell cell, StyleSettings style)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(4)
            {
                [StringTable.GetString413()] = cell.CellNumber.ToString(CultureInfo.InvariantCulture)
            };
            values[StringTable.GetString415()] = StringTable.GetString322() + cell.FillVolume.ToString(StringTable.GetString434() + style.VolumeDigits.ToString(), CultureInfo.InvariantCulture);
            values[StringTable.GetString416()] = StringTable.GetString321() + cell.CutVolume.ToString(StringTable.GetString434() + style.VolumeDigits.ToString(), CultureInfo.InvariantCulture);
            values[StringTable.GetString417()] = cell.FillArea.ToString(StringTable.GetString434() + style.VolumeDigits.ToString(), CultureInfo.InvariantCulture) + StringTable.GetString435() + cell.CutArea.ToString(StringTable.GetString434() + style.VolumeDigits.ToString(), CultureInfo.InvariantCulture);
            return values;
        }
        /// <summary>
        /// The numeric format is a string-table prefix followed by the digit count. For example,
        /// digits = 2 appends "2" to the prefix.
        /// </summary>
        private static string FormatNumber(double value, int digits)
        {
            return value.ToString(StringTable.GetString434() + digits.ToString(), CultureInfo.InvariantCulture);
        }
        private static string FormatWork(double value, StyleSettings style)
        {
            string text = FormatNumber(value, style.ElevationDigits);
            // Zero also gets the plus prefix. Negative values keep the sign produced by
            // formatting.
            if (style.ShowPlusForWork && value >= 0d)
            {
                text = StringTable.GetString322() + text;
            }
            return text;
        }
        /// <summary>
        /// Draws a circle at the anchor on the label layer, with Z set to 0. It is tagged with its
        /// own marker kind and the node key, so it can be found by region and key.
        /// </summary>
        private static void AddNodeMarker(BlockTableRecord modelSpace, Transaction transaction, Point2D center, ObjectId layerId, string regionId, string key, double radius)
        {
            Circle marker = new Circle(new Point3d(center.X, center.Y, 0d), Vector3d.ZAxis, radius);
            marker.LayerId = layerId;
            modelSpace.AppendEntity(marker);
            transaction.AddNewlyCreatedDBObject(marker, true);
            XDataHelper.SetXDataWithTag(marker, regionId, StringTable.GetString436(), key);
        }
    }
}
