/*
 * Converts between a label handle the user picks and the model data behind it. A label is
 * addressed by a kind string and a key. One kind selects a grid cell through a key of the form 'c'
 * plus cell number, and the other selects a node through 'n' plus list index. TryGetElevation
 * reports the current anchor point, and SetElevation turns a dragged point back into a stored
 * label offset using the region's rotation, the drawing scale and the label text height.
 * EraseTaggedLines removes model-space lines that carry a given region identifier and tag.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;

namespace Cartogram
{
    internal static class ElevationEditor
    {
        /// <summary>
        /// Any failure leaves point at (0,0) and returns false. This covers an empty kind or key,
        /// an unknown kind, a missing cell, a cell without an anchor, and a node index out of
        /// range. Example: with 5 nodes, "n3" yields node 3's X/Y, while "n7" and "x3" both return
        /// false.
        /// </summary>
        public static bool TryGetElevation(MapRegion region, string kind, string key, out Point2D point)
        {
            point = new Point2D(0, 0);
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (kind == Resources.StringTable.GetString432())
            {
                Cartogram2.GridCell cell = FindCell(region, key);
                if (cell == null)
                {
                    return false;
                }
                // The cell's anchor comes from LabelOffsetApplier and may be absent, in which case
                // the cell label cannot be located.
                System.Nullable<Point2D> anchor = LabelOffsetApplier.GetLabelAnchor(cell);
                if (!anchor.HasValue)
                {
                    return false;
                }
                point = anchor.Value;
                return true;
            }
            if (kind != Resources.StringTable.GetString149())
            {
                return false;
            }
            int index;
            // ParseIndexSuffix returns -1 for a wrong prefix or a non-integer suffix, so the
            // single range check below covers malformed keys too.
            index = XDataHelper.ParseIndexSuffix(key, 'n');
            if (index < 0 || index >= region.Nodes.Count)
            {
                return false;
            }
            point = new Point2D(region.Nodes[index].X, region.Nodes[index].Y);
            return true;
        }

        /// <summary>
        /// Unknown kinds, unknown cells and out-of-range node indices are ignored without any
        /// error. Cell labels are solved with VolumeHeightMm and node labels with
        /// ElevationHeightMm, so the same drag gives different offsets for the two kinds.
        /// </summary>
        public static void SetElevation(MapRegion region, string kind, string key, Point2D newPoint, Point2D basePoint, double scale)
        {
            StyleSettings style = region.Style;
            if (kind == Resources.StringTable.GetString432())
            {
                Cartogram2.GridCell cell = FindCell(region, key);
                if (cell == null)
                {
                    return;
                }
                // The current offset is passed as (0,0), so the solved offset depends only on the
                // new point, base point, scale, rotation and height.
                cell.LabelOffset = ComputeOffset(newPoint, 0, 0, basePoint, scale, region.Rotation, style.VolumeHeightMm);
                return;
            }
            if (kind != Resources.StringTable.GetString149())
            {
                return;
            }
            int index;
            index = XDataHelper.ParseIndexSuffix(key, 'n');
            if (index < 0 || index >= region.Nodes.Count)
            {
                return;
            }
            region.Nodes[index].LabelOffset = ComputeOffset(newPoint, 0, 0, basePoint, scale, region.Rotation, style.ElevationHeightMm);
        }

        /// <summary>
        /// Candidates come from FindEntitiesWithXDataValue, which matches the identifier against
        /// any XData string of the entity. Only Line entities are then kept, and only when their
        /// second string equals a fixed marker and their third string equals tag. Each entity is
        /// opened for read and upgraded to write only when it is erased.
        /// </summary>
        public static void EraseTaggedLines(Database database, Transaction transaction, string identifier, string tag)
        {
            foreach (ObjectId id in XDataHelper.FindEntitiesWithXDataValue(database, transaction, identifier))
            {
                Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                if (!(entity is Line))
                {
                    continue;
                }
                if (XDataHelper.GetSecondXDataString(entity) != Resources.StringTable.GetString433())
                {
                    continue;
                }
                if (XDataHelper.GetThirdXDataString(entity) != tag)
                {
                    continue;
                }
                entity.UpgradeOpen();
                entity.Erase();
            }
        }

        private static Cartogram2.Offset2D ComputeOffset(Point2D point, double offsetX, double offsetY, Point2D basePoint, double scale, double angle, double height)
        {
            return Cartogram2.Transform.SolveHandleOffset(point, offsetX, offsetY, null, scale, angle, basePoint, height);
        }

        /// <summary>
        /// Matches on CellNumber, not on position in the list. For example, "c12" returns the first
        /// cell numbered 12, or null if no cell has that number or the key does not start with 'c'.
        /// </summary>
        private static Cartogram2.GridCell FindCell(MapRegion region, string key)
        {
            int column = XDataHelper.ParseIndexSuffix(key, 'c');
            if (column < 0)
            {
                return null;
            }
            foreach (Cartogram2.GridCell cell in region.Cells)
            {
                if (cell.CellNumber == column)
                {
                    return cell;
                }
            }
            return null;
        }
    }
}
