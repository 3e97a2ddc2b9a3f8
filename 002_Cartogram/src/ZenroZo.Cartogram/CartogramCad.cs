/*
 * Lays out cartogram label blocks in an AutoCAD/Civil 3D drawing, draws the geometry that goes
 * with them, and feeds moved labels back into the region model. BlockLabelLayout collects the
 * block references tagged through XData with a region's identifier. It computes shifts with
 * LabelLayout, or with PointSpreader as a fallback, moves the blocks, adds each shift to the
 * block's point XData and draws leader lines through LeaderLineWriter. LabelOffsetApplier works
 * the other way: it reads the positions of tagged blocks and tables, subtracts that stored shift
 * and solves new label offsets into the MapRegion. PolylineBuilder, SummaryTableBuilder and
 * TinSurfaceHelper append polylines and tables, or read TIN surfaces, inside the caller's
 * transaction. PickSurfaceName is the exception and opens its own.
 */
using System; using System.Collections.Generic; using System.Globalization;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;
using Resources;
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using TinSurfaceTriangle = Autodesk.Civil.DatabaseServices.TinSurfaceTriangle;
namespace Cartogram
{
    /// <summary>
    /// Places the attribute-bearing label blocks of one MapRegion so they overlap less, then
    /// redraws their leader lines.
    /// </summary>
    internal static class BlockLabelLayout
    {
        /// <summary>
        /// Returns the conflict count reported by LabelLayout, or by PointSpreader in the fallback,
        /// and 0 when no block qualifies. The transaction must allow writes, because blocks are
        /// moved, XData is rewritten and lines are erased and appended.
        /// </summary>
        public static int ArrangeBlockReferences(Database db, Transaction tr, MapRegion region)
        {
            // Old leader lines are erased before anything else, so a rerun rebuilds them instead
            // of stacking new lines on top of old ones. They stay erased even when the method
            // returns 0 early.
            EraseLeaderLines(db, tr, region);
            // These lists run in parallel by index. Every accepted block adds exactly one entry to
            // each list, so any new filter must skip all of the adds together.
            var blocks = new List<BlockReference>();
            var sizes = new List<Dimensions>();
            var centers = new List<Point2D>();
            var anchors = new List<Point2D>();
            var hasPosition = new List<bool>();
            var kinds = new List<string>();
            var keys = new List<string>();
            foreach (var id in XDataHelper.FindEntitiesWithXDataValue(db, tr, region.Identifier))
            {
                var block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                // A block is dropped if it is not a cartogram block or has no attribute extents,
                // because its size and centre come from those extents.
                if (block == null || !BlockTextHelpers.IsCartogramBlock(block) || !BlockTextHelpers.TryGetAttributeExtents(tr, block, out var extents)) continue;
                var width = extents.MaxPoint.X - extents.MinPoint.X;
                var height = extents.MaxPoint.Y - extents.MinPoint.Y;
                // Degenerate extents with no width or height are skipped, since they give the
                // layout nothing to separate.
                if (width <= 0 || height <= 0) continue;
                var kind = XDataHelper.GetSecondXDataString(block);
                var key = XDataHelper.GetThirdXDataString(block);
                // The anchor is the model point the label belongs to. A block whose kind and key
                // resolve to no anchor is left where it is.
                if (!ElevationEditor.TryGetElevation(region, kind, key, out var anchor)) continue;
                blocks.Add(block);
                sizes.Add(new Dimensions { Center = new Point2D((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5), Width = width, Height = height });
                centers.Add(new Point2D((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5));
                anchors.Add(anchor);
                kinds.Add(kind);
                keys.Add(key);
                hasPosition.Add(HasPosition(region, kind, key));
            }
            // If nothing qualifies, nothing is moved or drawn.
            if (blocks.Count == 0) return 0;
            // This is the largest distance a label may move, for example CellWidth 10 times
            // MaxShiftFactor 0.5 gives 5 drawing units.
            var maxShift = region.CellWidth * region.Style.MaxShiftFactor;
            // Converts millimetres on paper into drawing units at the style's plot scale. Label
            // heights and the layout gap are multiplied by it.
            var annotationScale = AnnotationScale2.ToAnnotationSize(db, region.Style.PlotScale);
            var placements = new List<PlacementInfo>(blocks.Count);
            for (int index = 0; index < blocks.Count; index++)
            {
                // A block with no point XData is treated as never having been shifted.
                if (!XDataHelper.TryGetPointXData(blocks[index], out var offsetX, out var offsetY))
                {
                    offsetX = 0;
                    offsetY = 0;
                }
                // InsertionOffset is the insertion point measured from the extents centre, for
                // example Position (12,5) with centre (10,4) gives (2,1).
                placements.Add(new PlacementInfo
                {
                    Anchor = anchors[index],
                    Center = centers[index],
                    Width = sizes[index].Width,
                    Height = sizes[index].Height,
                    AutoShift = new Point2D(offsetX, offsetY),
                    HasPosition = hasPosition[index],
                    Kind = kinds[index],
                    InsertionOffset = new Point2D(blocks[index].Position.X - centers[index].X, blocks[index].Position.Y - centers[index].Y),
                    LeaderOffset = GetLeaderOffset(region, kinds[index], blocks[index]),
                    Rotation = region.Rotation,
                    LabelHeight = GetLabelHeight(region, kinds[index], annotationScale)
                });
            }
            // Exactly one of layout and spread is non-null after the try/catch, and the move loop
            // below picks its source by testing layout.
            List<Point2D> spread = null;
            LabelLayout layout;
            int conflicts;
            try
            {
                // The third argument is 0.15 times the annotation scale, so it follows the plot
                // scale in the same way the label heights do.
                layout = LabelLayout.Create(placements, maxShift, 0.15 * annotationScale);
                conflicts = layout.ConflictCount();
            }
            catch (ArgumentException)
            {
                // When LabelLayout.Create rejects the input with ArgumentException, PointSpreader
                // takes over. It relaxes the label boxes while holding blocks flagged in
                // hasPosition in place, swaps pairs whose leaders cross, then refines the result
                // and counts what still overlaps.
                layout = null;
                spread = PointSpreader.RelaxWithPinned(sizes, maxShift, region.Style.LayoutIterations, hasPosition, out _);
                PointSpreader.SwapCrossingPairs(anchors, spread, sizes, kinds, hasPosition, maxShift, region.Style.LayoutIterations);
                conflicts = PointSpreader.RefineAndCount(sizes, spread, hasPosition);
            }
            var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            var modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            for (int index = 0; index < blocks.Count; index++)
            {
                // In the fallback the shift is the spread point minus the current centre, for
                // example spread (15,8) and centre (12,8) give dx 3.
                var dx = layout != null ? layout.Labels()[index].Anchor().X : spread[index].X - centers[index].X;
                var dy = layout != null ? layout.Labels()[index].Anchor().Y : spread[index].Y - centers[index].Y;
                // Shifts below 1e-9 are ignored, so unmoved blocks keep their geometry and XData
                // untouched.
                if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                {
                    BlockTextHelpers.MoveBlockWithAttributes(tr, blocks[index], new Vector3d(dx, dy, 0));
                    if (!XDataHelper.TryGetPointXData(blocks[index], out var storedX, out var storedY))
                    {
                        storedX = 0;
                        storedY = 0;
                    }
                    // The XData holds the running total of automatic shifts, for example stored
                    // (1,0) plus dx 3 gives (4,0). LabelOffsetApplier subtracts this total so
                    // these moves are not read back as user edits.
                    XDataHelper.SetPointXData(blocks[index], storedX + dx, storedY + dy);
                }
                // In the fallback every block gets a leader attempt, which AppendLabelForBlock
                // drops when the block is close to its anchor. With a layout, a line is drawn only
                // when the label reports a leader end.
                if (layout == null)
                {
                    AppendLabelForBlock(modelSpace, tr, region, blocks[index], anchors[index], kinds[index], keys[index], GetLabelHeight(region, kinds[index], annotationScale));
                }
                else if (layout.Labels()[index].Leader().HasValue)
                {
                    // The line goes from the model anchor to the layout's leader point, on the
                    // block's layer. It is tagged with the region identifier and the concatenated
                    // key and kind, so EraseLeaderLines can find it later.
                    LeaderLineWriter.AddLeaderLine(modelSpace, tr, anchors[index], layout.Labels()[index].Leader().Value, blocks[index].LayerId, region.Identifier, XDataHelper.ConcatKeys(keys[index], kinds[index]));
                }
            }
            return conflicts;
        }
        /// <summary>
        /// Draws a leader from the anchor to the block's current insertion point. The label height
        /// acts as the minimum distance, so a block within one label height of its anchor gets no
        /// line.
        /// </summary>
        internal static void AppendLabelForBlock(
            BlockTableRecord space, Transaction tr, MapRegion region,
            BlockReference block, Point2D anchor, string kind, string key, double labelHeight)
        {
            LeaderLineWriter.TryAddLeaderLine(space, tr, anchor, block.Position, region.Rotation, GetLeaderOffset(region, kind, block), labelHeight,
                block.LayerId, region.Identifier, XDataHelper.ConcatKeys(key, kind));
        }
        /// <summary>
        /// Kind GetString432 uses the volume text height and every other kind uses the elevation
        /// height, for example 2.0 mm at a scale of 0.5 gives 1.0.
        /// </summary>
        private static double GetLabelHeight(MapRegion region, string kind, double scale) =>
            (kind == StringTable.GetString432() ? region.Style.VolumeHeightMm : region.Style.ElevationHeightMm) * scale;
        /// <summary>
        /// Only kind GetString149 gets a nonzero offset: the label width from the style times the
        /// block's X scale, so the leader ends at the label's edge rather than its insertion point.
        /// </summary>
        private static double GetLeaderOffset(MapRegion region, string kind, BlockReference block)
        {
            if (kind != StringTable.GetString149()) return 0;
            return CellLabelWriter.CalculateLabelWidth(region.Style) * block.ScaleFactors.X;
        }
        /// <summary>
        /// Reports whether the model already holds a LabelOffset for this label, which pins it
        /// during the fallback relaxation. Cells are found by CellNumber from the 'c' suffix, nodes
        /// by list index from the 'n' suffix, and a missing or unparsable suffix gives false.
        /// </summary>
        private static bool HasPosition(MapRegion region, string kind, string key)
        {
            if (kind == StringTable.GetString432())
            {
                int column = XDataHelper.ParseIndexSuffix(key, 'c');
                if (column < 0) return false;
                foreach (Cartogram2.GridCell cell in region.Cells)
                {
                    // The first cell with a matching number decides, even if a later cell has the
                    // same number.
                    if (cell.CellNumber == column) return cell.LabelOffset != null;
                }
                return false;
            }
            int node = XDataHelper.ParseIndexSuffix(key, 'n');
            return node >= 0 && node < region.Nodes.Count && region.Nodes[node].LabelOffset != null;
        }
        /// <summary>
        /// Removes only Line entities whose second XData string is the tag AddLine writes, so
        /// blocks, tables and polylines sharing the region identifier stay.
        /// </summary>
        private static void EraseLeaderLines(
            Database db, Transaction tr, MapRegion region)
        {
            foreach (var id in XDataHelper.FindEntitiesWithXDataValue(db, tr, region.Identifier))
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity is Line && XDataHelper.GetSecondXDataString(entity) == StringTable.GetString433())
                {
                    // The entity was opened for read and must be upgraded before Erase.
                    entity.UpgradeOpen();
                    entity.Erase();
                }
            }
        }
    }
    /// <summary>
    /// Creates the leader lines and gives them the XData that EraseLeaderLines looks for.
    /// </summary>
    internal static class LeaderLineWriter
    {
        /// <summary>
        /// The comparison is strict, so a point at exactly minDistance does not count as beyond it.
        /// </summary>
        public static bool IsBeyondDistance(Point2D anchor, Point3d position, double minDistance)
        {
            double dx = position.X - anchor.X, dy = position.Y - anchor.Y;
            return Math.Sqrt(dx * dx + dy * dy) > minDistance;
        }
        public static bool TryAddLeaderLine(
            BlockTableRecord space, Transaction tr, Point2D anchor,
            Point3d position, double angle, double offset, double minDistance,
            ObjectId layerId, string tag, string key)
        {
            // Returns false without drawing when the block sits within minDistance of its anchor.
            if (!IsBeyondDistance(anchor, position, minDistance)) return false;
            AddLine(space, tr,
              new Point3d(anchor.X, anchor.Y, 0),
              OffsetPointAlongAngle(anchor, position, angle, offset),
              layerId, tag, key);
            return true;
        }
        /// <summary>
        /// Moves the end point by offset along the direction of angle, toward the side where the
        /// anchor lies. Example: angle 0, anchor (0,0), position (10,0), offset 2 gives a dot
        /// product of -10, so the shift is -2 and the result is (8,0).
        /// </summary>
        public static Point3d OffsetPointAlongAngle(
            Point2D anchor, Point3d position, double angle, double offset)
        {
            // With no offset the position is returned as is, Z included. Otherwise Z is set to 0.
            if (offset <= 0) return position;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double shift = (anchor.X - position.X) * cos + (anchor.Y - position.Y) * sin >= 0 ? offset : -offset;
            return new Point3d(position.X + shift * cos, position.Y + shift * sin, 0);
        }
        public static void AddLeaderLine(
            BlockTableRecord space, Transaction tr,
            Point2D start, Point2D end,
            ObjectId layerId, string tag, string key) => AddLeaderLineSegment(space, tr, start, end, layerId, tag, key);
        public static void AddLeaderLineSegment(
            BlockTableRecord space, Transaction tr,
            Point2D start, Point2D end,
            ObjectId layerId, string tag, string key)
        {
            AddLine(space, tr, new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0), layerId, tag, key);
        }
        /// <summary>
        /// The line is added to the space and registered with the transaction before XData is
        /// written. Its second XData value is the GetString433 tag that marks leader lines.
        /// </summary>
        private static void AddLine(
            BlockTableRecord space, Transaction tr,
            Point3d start, Point3d end,
            ObjectId layerId, string tag, string key)
        {
            var line = new Line(start, end) { LayerId = layerId };
            space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            XDataHelper.SetXDataWithTag(line, tag, StringTable.GetString433(), key);
        }
    }
    /// <summary>
    /// Reads where the user has placed tagged blocks and tables and stores the matching label
    /// offsets in the MapRegion model.
    /// </summary>
    internal static class LabelOffsetApplier
    {
        /// <summary>
        /// Returns how many cells, nodes or table origins got a new offset object. It returns 0
        /// when the region has no style or the annotation scale is not positive.
        /// </summary>
        public static int ApplyLabelOffsets(
            Database db, Transaction tr, MapRegion region)
        {
            var style = region.Style;
            if (style == null) return 0;
            double scale = AnnotationScale2.ToAnnotationSize(db, style.PlotScale);
            if (scale <= 0) return 0;
            int applied = 0;
            foreach (var id in XDataHelper.FindEntitiesWithXDataValue(db, tr, region.Identifier))
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null) continue;
                string kind = XDataHelper.GetSecondXDataString(entity), key = XDataHelper.GetThirdXDataString(entity);
                // Entities with no key, or that are neither a block reference nor a table, have no
                // usable position and are skipped.
                if (string.IsNullOrEmpty(key) || !TryGetPosition(entity, out var position)) continue;
                if (!XDataHelper.TryGetPointXData(entity, out var storedX, out var storedY)) { storedX = 0; storedY = 0; }
                // Removes the automatic shift recorded by ArrangeBlockReferences, for example
                // position (20,5) with stored (3,0) gives (17,5).
                position = new Point2D(position.X - storedX, position.Y - storedY);
                // The kind picks the target: GetString432 for cells, GetString149 for nodes,
                // GetString314 for the table origin. Any other kind is ignored.
                if (kind == StringTable.GetString432()) applied += ApplyCellOffset(region, style, key, position, scale);
                else if (kind == StringTable.GetString149()) applied += ApplyNodeOffset(region, style, key, position, scale);
                else if (kind == StringTable.GetString314()) applied += ApplyOriginOffset(region, style, position, scale);
            }
            return applied;
        }
        /// <summary>
        /// The table origin comes from CartogramTableBuilder, and nothing changes if that layout
        /// cannot be built.
        /// </summary>
        private static int ApplyOriginOffset(
            MapRegion region, StyleSettings style, Point2D position, double scale)
        {
            if (!CartogramTableBuilder.TryBuildLayout(region, scale, out var origin, out var report)) return 0;
            var solved = Cartogram2.Transform.SolveHandleOffset(origin, 0, 0, region.TableOffset, scale, region.Rotation, position, style.VolumeHeightMm);
            // A change is counted only when SolveHandleOffset returns a different object from the
            // current offset.
            if (ReferenceEquals(solved, region.TableOffset)) return 0;
            region.TableOffset = solved;
            return 1;
        }
        private static int ApplyNodeOffset(
            MapRegion region, StyleSettings style, string key, Point2D position, double scale)
        {
            // The node index comes from the 'n' suffix and is range-checked before the list is
            // indexed.
            int index = XDataHelper.ParseIndexSuffix(key, 'n');
            if (index < 0 || index >= region.Nodes.Count) return 0;
            var node = region.Nodes[index];
            var solved = Cartogram2.Transform.SolveHandleOffset(new Point2D(node.X, node.Y), 0, 0, node.LabelOffset, scale, region.Rotation, position, style.ElevationHeightMm);
            if (ReferenceEquals(node.LabelOffset, solved)) return 0;
            node.LabelOffset = solved;
            return 1;
        }
        private static int ApplyCellOffset(
            MapRegion region, StyleSettings style, string key, Point2D position, double scale)
        {
            // Cells are matched on CellNumber, not on list position, and the first match is used.
            int column = XDataHelper.ParseIndexSuffix(key, 'c');
            if (column < 0) return 0;
            Cartogram2.GridCell cell = null;
            foreach (Cartogram2.GridCell candidate in region.Cells)
            {
                if (candidate.CellNumber == column) { cell = candidate; break; }
            }
            if (cell == null) return 0;
            var anchor = GetLabelAnchor(cell);
            if (anchor == null) return 0;
            var solved = Cartogram2.Transform.SolveHandleOffset(anchor.Value, 0, 0, cell.LabelOffset, scale, region.Rotation, position, style.VolumeHeightMm);
            if (ReferenceEquals(cell.LabelOffset, solved)) return 0;
            cell.LabelOffset = solved;
            return 1;
        }
        /// <summary>
        /// Treats a stored centroid of exactly (0,0) as unset and falls back to the centroid of the
        /// outer ring. It returns null when there is no shape to compute one from.
        /// </summary>
        public static Point2D? GetLabelAnchor(Cartogram2.GridCell cell)
        {
            if (cell.CentroidX == 0 && cell.CentroidY == 0)
            {
                if (cell.Shape == null) return null;
                var centroid = PolygonMath.Centroid(cell.Shape.Outer);
                return new Point2D(centroid.X, centroid.Y);
            }
            return new Point2D(cell.CentroidX, cell.CentroidY);
        }
        /// <summary>
        /// Only block references and tables report a position, which is their insertion point.
        /// </summary>
        private static bool TryGetPosition(Entity entity, out Point2D position)
        {
            position = new Point2D(0, 0);
            if (entity is BlockReference block)
            {
                position = new Point2D(block.Position.X, block.Position.Y);
                return true;
            }
            if (entity is Table table)
            {
                position = new Point2D(table.Position.X, table.Position.Y);
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Adds straight-segment polylines with zero bulge and width, tagged with two XData values
    /// through SetXData.
    /// </summary>
    internal static class PolylineBuilder
    {
        public static void AddClosedPolyline(BlockTableRecord space, Transaction tr, Point2D[] points, ObjectId layerId, string tag, string key)
        {
            var polyline = new Polyline(points.Length);
            for (int index = 0; index < points.Length; index++)
            {
                polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0, 0, 0);
            }
            // The closing segment joins the last vertex back to the first.
            polyline.Closed = true;
            polyline.LayerId = layerId;
            space.AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);
            XDataHelper.SetXData(polyline, tag, key);
        }
        public static void AddOpenPolyline(BlockTableRecord space, Transaction tr, Point2D[] points, ObjectId layerId, string tag, string key)
        {
            // Fewer than two points cannot form a segment, so nothing is added.
            if (points.Length < 2) return;
            var polyline = new Polyline(points.Length);
            for (int index = 0; index < points.Length; index++)
            {
                polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0, 0, 0);
            }
            polyline.LayerId = layerId;
            space.AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);
            XDataHelper.SetXData(polyline, tag, key);
        }
    }
    /// <summary>
    /// Builds AutoCAD tables whose text height follows the plot scale and whose column widths
    /// follow the longest text in each column.
    /// </summary>
    internal static class SummaryTableBuilder
    {
        /// <summary>
        /// TextHeightMm is paper millimetres. CharWidthFactor and CellPadding are fractions of the
        /// text height used to size columns.
        /// </summary>
        private const double TextHeightMm = 2.5, CharWidthFactor = 0.75, CellPadding = 0.4;
        /// <summary>
        /// Writes one row per mapped export row, using the first region's style for sizing.
        /// Invariant culture keeps the decimal separator the same whatever the machine's locale.
        /// </summary>
        public static void AppendSummaryTable(BlockTableRecord space, Transaction tr, Point3d position, IList<MapRegion> regions)
        {
            var rows = ExportRowMapper.MapRows(regions);
            string[] headers = { StringTable.GetString162(), StringTable.GetString163(), StringTable.GetString164(), StringTable.GetString165() };
            var cells = new List<string[]>(rows.Count);
            foreach (var row in rows)
            {
                cells.Add(new[]
                {
                    row.Label, row.Category,
                    row.UpperBound.ToString(StringTable.GetString105(), CultureInfo.InvariantCulture),
                    row.LowerBound.ToString(StringTable.GetString105(), CultureInfo.InvariantCulture)
                });
            }
            AppendTable(space, tr, CreateTable(space.Database, position, headers, cells, GetFirstStyle(regions)));
        }
        /// <summary>
        /// Writes one row per volume row of a single region, formatting X and Y with GetString92
        /// and Z and Weight with GetString105.
        /// </summary>
        public static void AppendDetailTable(BlockTableRecord space, Transaction tr, Point3d position, MapRegion region)
        {
            var rows = VolumeRowMapper.ToVolumeRows(region);
            string[] headers = { StringTable.GetString167(), StringTable.GetString168(), StringTable.GetString169(), StringTable.GetString440(), StringTable.GetString441(), StringTable.GetString442(), StringTable.GetString443() };
            var cells = new List<string[]>(rows.Count);
            foreach (var row in rows)
            {
                cells.Add(new[]
                {
                    row.Number.ToString(CultureInfo.InvariantCulture),
                    row.Group.ToString(CultureInfo.InvariantCulture),
                    row.Kind.ToString(CultureInfo.InvariantCulture),
                    row.X.ToString(StringTable.GetString92(), CultureInfo.InvariantCulture),
                    row.Y.ToString(StringTable.GetString92(), CultureInfo.InvariantCulture),
                    row.Z.ToString(StringTable.GetString105(), CultureInfo.InvariantCulture),
                    row.Weight.ToString(StringTable.GetString105(), CultureInfo.InvariantCulture)
                });
            }
            AppendTable(space, tr, CreateTable(space.Database, position, headers, cells, region.Style));
        }
        /// <summary>
        /// Returns null for a null or empty list or a style-less first region, and CreateTable then
        /// falls back to plot scale 500.
        /// </summary>
        private static StyleSettings GetFirstStyle(IList<MapRegion> regions) =>
            regions != null && regions.Count > 0 && regions[0].Style != null ? regions[0].Style : null;
        private static Table CreateTable(
            Database db, Point3d position, string[] headers,
            IList<string[]> rows, StyleSettings style)
        {
            // For example an annotation size of 0.5 gives a text height of 1.25 drawing units.
            double textHeight = TextHeightMm * AnnotationScale2.ToAnnotationSize(db, style == null ? 500d : style.PlotScale);
            // The negated test also catches NaN, which a plain `<= 0` check would let through.
            if (!(textHeight > 0)) textHeight = 1;
            var table = new Table();
            // Row 0 holds the headers, so the data rows start at index 1.
            table.SetSize(rows.Count + 1, headers.Length);
            table.Position = position;
            for (int column = 0; column < headers.Length; column++) table.Cells[0, column].TextString = headers[column];
            for (int row = 0; row < rows.Count; row++)
            {
                // Every row array needs at least headers.Length entries, or this indexing throws.
                for (int column = 0; column < headers.Length; column++) table.Cells[row + 1, column].TextString = rows[row][column];
            }
            table.Cells.TextHeight = textHeight;
            table.Cells.Alignment = CellAlignment.MiddleCenter;
            table.SetRowHeight(textHeight * 2);
            for (int column = 0; column < headers.Length; column++)
            {
                int maxLength = headers[column].Length;
                for (int row = 0; row < rows.Count; row++)
                {
                    if (rows[row][column] != null && rows[row][column].Length > maxLength)
                        maxLength = rows[row][column].Length;
                }
                // For example textHeight 1.25 and a longest entry of 10 characters give 1.25 *
                // (7.5 + 0.8) = 10.375.
                table.Columns[column].Width = textHeight * (maxLength * CharWidthFactor + 2 * CellPadding);
            }
            return table;
        }
        /// <summary>
        /// GenerateLayout runs after the table is in the database so the cell sizes set above take
        /// effect.
        /// </summary>
        private static void AppendTable(
            BlockTableRecord space, Transaction tr, Table table)
        {
            space.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            table.GenerateLayout();
        }
    }
    internal static class TinSurfaceHelper
    {
        /// <summary>
        /// Non-TIN surfaces fail the `as` cast and are left out of the list.
        /// </summary>
        public static List<string> GetSurfaceNames(
            Database db, Transaction tr)
        {
            var names = new List<string>();
            var civilDocument = CivilDocument.GetCivilDocument(db);
            foreach (ObjectId id in civilDocument.GetSurfaceIds())
            {
                var surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (surface != null) names.Add(surface.Name);
            }
            return names;
        }
        /// <summary>
        /// Prompts the user to pick a TIN surface and returns its name, or null if the prompt is
        /// cancelled. It opens and commits its own transaction, so it needs none from the caller.
        /// </summary>
        public static string PickSurfaceName(
            Editor editor, Database db)
        {
            var options = new PromptEntityOptions(StringTable.GetString444());
            options.SetRejectMessage(StringTable.GetString445());
            options.AddAllowedClass(typeof(TinSurface), false);
            var result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK) return null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var surface = tr.GetObject(result.ObjectId, OpenMode.ForRead) as TinSurface;
                string name = surface == null ? null : surface.Name;
                tr.Commit();
                return name;
            }
        }
        /// <summary>
        /// Returns the first TIN surface whose name matches exactly with case-sensitive `==`, or
        /// ObjectId.Null if none does.
        /// </summary>
        public static ObjectId FindSurfaceId(
            Database db, Transaction tr, string name)
        {
            var civilDocument = CivilDocument.GetCivilDocument(db);
            foreach (ObjectId id in civilDocument.GetSurfaceIds())
            {
                var surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (surface != null && surface.Name == name) return id;
            }
            return ObjectId.Null;
        }
        public static TriangleMesh ExtractSurfaceTriangles(
            Transaction tr, ObjectId surfaceId, out Fingerprint fingerprint)
        {
            // The direct cast throws InvalidCastException if the id is not a TinSurface.
            var surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForRead);
            var vertices = new List<Point3D>();
            var indices = new List<int>();
            var lookup = new Dictionary<long, int>();
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (TinSurfaceTriangle triangle in surface.Triangles)
            {
                // Hidden triangles are skipped, so the mesh and the counts cover only visible
                // ones.
                if (!triangle.IsVisible) continue;
                indices.Add(AddVertex(vertices, lookup, triangle.Vertex1.Location, ref minZ, ref maxZ));
                indices.Add(AddVertex(vertices, lookup, triangle.Vertex2.Location, ref minZ, ref maxZ));
                indices.Add(AddVertex(vertices, lookup, triangle.Vertex3.Location, ref minZ, ref maxZ));
            }
            // TriangleCount is the index count divided by three. MinArea and MaxArea receive the
            // lowest and highest Z of the kept vertices, or 0 when there are none.
            fingerprint = new Fingerprint
            {
                Name = surface.Name,
                TriangleCount = indices.Count / 3,
                VertexCount = vertices.Count,
                MinArea = vertices.Count > 0 ? minZ : 0,
                MaxArea = vertices.Count > 0 ? maxZ : 0
            };
            return new TriangleMesh(vertices.ToArray(), indices.ToArray());
        }
        /// <summary>
        /// Returns the index of an existing vertex when the rounded XY key was seen before. In that
        /// case the first location's Z wins and the Z range is not updated.
        /// </summary>
        private static int AddVertex(
            List<Point3D> vertices, Dictionary<long, int> lookup,
            Point3d location, ref double minZ, ref double maxZ)
        {
            long key = MakeVertexKey(location.X, location.Y);
            if (lookup.TryGetValue(key, out int index)) return index;
            index = vertices.Count;
            vertices.Add(new Point3D(location.X, location.Y, location.Z));
            lookup[key] = index;
            if (location.Z < minZ) minZ = location.Z;
            if (location.Z > maxZ) maxZ = location.Z;
            return index;
        }
        /// <summary>
        /// Rounds to thousandths of a unit and puts X in the high 32 bits and the low 32 bits of Y
        /// in the low half. For example (2.0004, 3) gives (2000 &lt;&lt; 32) ^ 3000, and points
        /// closer than the rounding share one key.
        /// </summary>
        private static long MakeVertexKey(double x, double y)
        {
            long keyX = (long)Math.Round(x * 1000), keyY = (long)Math.Round(y * 1000);
            return (keyX << 32) ^ (keyY & 0xffffffffL);
        }
    }
}
