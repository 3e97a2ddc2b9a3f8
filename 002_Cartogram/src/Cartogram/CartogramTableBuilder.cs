/*
 * Builds a table for a map region, places it beside the region in model space, and turns it to the
 * region's rotation. InsertCartogram first calls TryBuildLayout, which builds a grid and an
 * EarthworkReport and maps the report's origin to a world insertion point through a GridFrame. If
 * the region has no cells or the grid has no segments, nothing is created. Otherwise the table is
 * appended, filled from the report items, positioned, laid out, and shifted by AlignToRegion and
 * then by the optional TableOffset. It is then tagged with the region identifier, and a caption
 * text is placed below it.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Cartogram2;
using Resources;

namespace Cartogram
{
    /// <summary>
    /// Создаёт и обновляет таблицу на чертеже.
    /// Трансформация координат таблицы соответствует трансформации области
    /// карты: та же СК и поворот.
    /// </summary>
    internal static class CartogramTableBuilder
    {
        /// <summary>
        /// Зазор между краем области карты и таблицей, мм.
        /// </summary>
        private const double TableGapMm = 5.0;
        private const string LayerSuffix = "_DATA";
        private const int ColumnIndex = 2;

        /// <summary>
        /// Создаёт таблицу на чертеже рядом с областью карты.
        /// </summary>
        public static void InsertCartogram(Database db, Transaction tr, MapRegion region, ObjectId layerId, ObjectId textStyleId)
        {
            // The result is the factor by which every millimetre size here, TableGapMm and the
            // style's VolumeHeightMm, is multiplied to get drawing units.
            double scale = AnnotationScale2.ToAnnotationSize(db, region.Style.PlotScale);
            // Расчёт компоновки и пути.
            if (!TryBuildLayout(region, scale, out Point2D insertPoint, out EarthworkReport report)) return;

            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because both the table and later the caption are
            // appended to it.
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            Table table = new Table();
            table.TableStyle = TableStyleFactory.GetOrCreateTableStyle(db, tr, textStyleId);
            modelSpace.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            FillTable(table, report);
            table.Position = new Point3d(insertPoint.X, insertPoint.Y, 0);
            // The direction is the unit vector of the region rotation, so a rotation of π/2 gives
            // (0, 1, 0) and the table's columns run along world Y.
            table.Direction = new Vector3d(Math.Cos(region.Rotation), Math.Sin(region.Rotation), 0);
            // Layout is generated after sizes, text and position are set, because AlignToRegion
            // reads cell extents and AddCaption reads the table Height.
            table.GenerateLayout();

            AlignToRegion(table, region, report, insertPoint);

            if (region.TableOffset != null)
            {
                // The position after alignment, together with the region's TableOffset, scale and
                // rotation, goes through Transform.TransformPoint, so the offset is applied on top
                // of the alignment shift.
                Point2D moved = Transform.TransformPoint(new Point2D(((BlockReference)table).Position.X, ((BlockReference)table).Position.Y), 0, 0, region.TableOffset, scale, region.Rotation);
                ((BlockReference)table).Position = new Point3d(moved.X, moved.Y, 0);
            }

            // A null layer id leaves the table's layer unchanged.
            if (!layerId.IsNull) ((Entity)table).LayerId = layerId;

            // The table gets the region identifier plus a tag, while the caption gets the same
            // identifier without the tag.
            XDataHelper.SetXDataWithTag(table, region.Identifier, StringTable.GetString314(), StringTable.GetString446());
            // The caption is added last because it is placed from the table's final Position and
            // Height.
            AddCaption(modelSpace, tr, region, table, layerId, textStyleId, report, scale);
        }


        /// <summary>
        /// Сдвигает таблицу так, чтобы колонка с делениями легла на край области карты.
        /// </summary>
        private static void AlignToRegion(Table table, MapRegion region, EarthworkReport report, Point2D insertPoint)
        {
            int column = FindAlignColumn(report);
            // -1 means no item qualifies, and the table stays at the insertion point.
            if (column < 0) return;

            double cos = Math.Cos(region.Rotation);
            double sin = Math.Sin(region.Rotation);
            // If the cell extents cannot be read, the table is left unaligned.
            if (!TryGetNearestEdge(table, column, cos, sin, out double edge)) return;

            GridFrame frame = new GridFrame(new Point2D(region.OriginX, region.OriginY), region.CellWidth, region.CellHeight, region.Rotation);
            // The target is the report point at that column's CumulativeVolume and zero, mapped to
            // the world through the same frame used for the insertion point.
            Point2D target = frame.ToWorld(report.CreatePoint(report.Items[column].CumulativeVolume, 0));
            // The shift is the target's projection on the rotation direction minus the cell edge.
            // For example, at rotation 0 with target.X = 120 and edge = 115, the table moves 5
            // units along X.
            double shift = target.X * cos + target.Y * sin - edge;
            // Shifts below 1E-09 are skipped, so the position is not rewritten for rounding noise.
            if (Math.Abs(shift) < 1E-09) return;
            ((BlockReference)table).Position = new Point3d(((BlockReference)table).Position.X + shift * cos, ((BlockReference)table).Position.Y + shift * sin, 0);
        }

        /// <summary>
        /// Наименьшая проекция углов первой ячейки колонки на заданное направление.
        /// </summary>
        private static bool TryGetNearestEdge(Table table, int column, double dirX, double dirY, out double edge)
        {
            edge = 0;
            Point3dCollection corners = new Point3dCollection();
            try
            {
                // Only the first-row cell of the column is measured, and any exception from the
                // extents query turns into a false result.
                table.GetCellExtents(0, column, true, corners);
            }
            catch (Exception)
            {
                return false;
            }
            if (corners.Count == 0) return false;
            // The minimum starts at Double.MaxValue, so the first corner always replaces it.
            double min = Double.MaxValue;
            foreach (Point3d corner in corners)
            {
                // This is the dot product with the direction. Corners at (10,0), (30,0), (10,5)
                // and (30,5) with direction (1,0) give an edge of 10.
                double projection = corner.X * dirX + corner.Y * dirY;
                if (projection < min) min = projection;
            }
            edge = min;
            return true;
        }

        /// <summary>
        /// Индекс первой колонки без подписи, описание которой отличается от служебного, или -1.
        /// </summary>
        private static int FindAlignColumn(EarthworkReport report)
        {
            for (int i = 0; i < report.Items.Length; i++)
            {
                // A captioned column merges both rows, so only uncaptioned columns, minus one
                // excluded description, are alignment candidates.
                if (!report.Items[i].HasCaption() && report.Items[i].Description != StringTable.GetString317()) return i;
            }
            return -1;
        }

        /// <summary>
        /// Рассчитывает компоновку таблицы и точку её вставки.
        /// </summary>
        public static bool TryBuildLayout(MapRegion region, double scale, out Point2D insertPoint, out EarthworkReport report)
        {
            // Both outputs are set first so that a false result still leaves them defined, as
            // (0,0) and null.
            insertPoint = new Point2D(0, 0);
            report = null;
            if (region.Cells.Count == 0) return false;

            // The gap is scaled, so a scale of 0.5 gives 2.5 drawing units.
            EarthworkInput input = GridBuilder.BuildGrid(region, TableGapMm * scale);
            if (input.Segments.Length == 0) return false;

            report = EarthworkCalculator.BuildReport(input, region.Style.VolumeHeightMm * scale);
            GridFrame frame = new GridFrame(new Point2D(region.OriginX, region.OriginY), region.CellWidth, region.CellHeight, region.Rotation);
            // The report's (0, 0) point, mapped through the region origin, cell size and rotation,
            // becomes the table's insertion point.
            insertPoint = frame.ToWorld(report.CreatePoint(0, 0));
            return true;
        }

        /// <summary>
        /// Заполняет таблицу содержимым компоновки.
        /// </summary>
        private static void FillTable(Table table, EarthworkReport report)
        {
            // Each report item gets one column. The extra rows are then deleted from the top while
            // more than two remain and deletion is allowed, which leaves two header rows.
            table.SetSize(4, report.Items.Length);
            while (table.NumRows > 2 && table.CanDeleteRows(0, 1)) table.DeleteRows(0, 1);

            for (int row = 0; row < table.NumRows; row++)
            {
                ((CellRange)table.Rows[row]).Style = StringTable.GetString447();
            }
            // Cell margins are 0.2 of the report scale, so a scale of 2.5 gives margins of 0.5.
            table.HorizontalCellMargin = report.Scale * 0.2;
            table.VerticalCellMargin = report.Scale * 0.2;

            for (int col = 0; col < report.Items.Length; col++)
            {
                // Each column is as wide as its item's Volume, so the table widths follow the
                // report.
                table.Columns[col].Width = report.Items[col].Volume;
            }
            // All rows share the report's TopWidth as their height.
            table.SetRowHeight(report.TopWidth);
            table.SetTextHeight(report.Scale, 1);

            FillHeaders(table, report);
        }

        /// <summary>
        /// Заполняет заголовки колонок.
        /// </summary>
        private static void FillHeaders(Table table, EarthworkReport report)
        {
            for (int col = 0; col < report.Items.Length; col++)
            {
                CostLine item = report.Items[col];
                // An uncaptioned item shows its Description in row 0 and its Note in row 1.
                if (!item.HasCaption())
                {
                    table.Cells[0, col].TextString = item.Description;
                    table.Cells[1, col].TextString = item.Note;
                    ((CellRange)table.Cells[0, col]).Alignment = CellAlignment.MiddleCenter;
                    ((CellRange)table.Cells[1, col]).Alignment = CellAlignment.MiddleCenter;
                    continue;
                }
                // A captioned item merges rows 0 and 1 of its column into one cell holding
                // vertical text sized by SlopeRise.
                table.MergeCells(CellRange.Create(table, 0, col, 1, col));
                table.Cells[0, col].TextString = item.Caption;
                ((CellRange)table.Cells[0, col]).Alignment = CellAlignment.MiddleCenter;
                table.SetTextHeight(0, col, report.SlopeRise);
                table.SetTextRotation(0, col, RotationAngle.Degrees090);
            }
        }

        /// <summary>
        /// Добавляет под таблицей подпись области карты.
        /// </summary>
        private static void AddCaption(BlockTableRecord modelSpace, Transaction tr, MapRegion region, Table table, ObjectId layerId, ObjectId textStyleId, EarthworkReport report, double scale)
        {
            double cos = Math.Cos(region.Rotation);
            double sin = Math.Sin(region.Rotation);
            // The caption sits one table height plus the scaled gap away from the table position.
            double offset = table.Height + TableGapMm * scale;
            // The vector (sin, -cos) is the table direction turned by -90°. At rotation 0 the
            // caption moves straight down by the offset.
            Point3d position = new Point3d(((BlockReference)table).Position.X + offset * sin, ((BlockReference)table).Position.Y - offset * cos, 0);
            DBText caption = new DBText();
            caption.TextString = SummaryFormatter.Summarize(region);
            // The caption height equals the report scale, matching the table's text height.
            caption.Height = report.Scale;
            caption.TextStyleId = textStyleId;
            caption.Rotation = region.Rotation;
            caption.Position = position;
            if (!layerId.IsNull) ((Entity)caption).LayerId = layerId;
            modelSpace.AppendEntity(caption);
            tr.AddNewlyCreatedDBObject(caption, true);
            XDataHelper.SetXData(caption, region.Identifier, StringTable.GetString314());
        }
    }
}
