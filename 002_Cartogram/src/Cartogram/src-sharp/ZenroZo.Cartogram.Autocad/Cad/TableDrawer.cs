/*
 * Draws a cartogram model's Form 6 volume table as an AutoCAD Table in model space, with a
 * one-line summary text under it. Draw calls TryAnchor to get the layout and the grid anchor. It
 * then creates the table with the ensured table style, sizes and fills it through Build and Fill,
 * turns it to the model rotation, and calls SnapToGrid. SnapToGrid slides the table along the
 * rotated axis so the first data column's left edge sits on that column's grid position. Any
 * stored user offset is applied after snapping; the table is then layered and tagged, and the
 * summary is placed using the table's generated height.
 */
using System;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Grid;
using ZenroZo.Cartogram.Core.Layout;
using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Core.Report;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Cartogram.Cad
{
    internal static class TableDrawer
    {
        /// <summary>
        /// Paper millimetres, converted with mmToModel; used both as the Form6Builder margin and as
        /// the gap between the table and the summary text.
        /// </summary>
        private const double MarginMm = 5;
        private const string DataCellStyle = "_DATA";
        /// <summary>
        /// The number of rows left after Build trims the table: row 0 holds fill values and row 1
        /// holds cut values.
        /// </summary>
        private const int ServiceRows = 2;

        /// <summary>
        /// Nothing is drawn when TryAnchor fails, which happens when the model has no cells or the
        /// report has no columns.
        /// </summary>
        public static void Draw(
            Database db, Transaction tr, CartogramModel model, ObjectId layer, ObjectId textStyleId)
        {
            double mmToModel = Annotation.ModelPerPaperMm(db, model.Style.PlotScale);
            Pt2 anchor;
            Form6Layout layout;
            if (!TryAnchor(model, mmToModel, out anchor, out layout))
            {
                return;
            }

            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(
                blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var table = new Table();
            table.TableStyle = TableStyleFactory.Ensure(db, tr, textStyleId);

            modelSpace.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);

            Build(table, layout);
            table.Position = new Point3d(anchor.X, anchor.Y, 0);
            // A unit vector at the model rotation, so the table's rows run along the grid's
            // rotated X axis.
            table.Direction = new Vector3d(
                Math.Cos(model.Rotation),
                Math.Sin(model.Rotation),
                0);
            // SnapToGrid reads cell extents and DrawSummary reads table.Height, so both run after
            // the layout is generated.
            table.GenerateLayout();
            SnapToGrid(table, model, layout, anchor);

            // The stored offset moves the table away from its snapped position; without one the
            // snapped position stays.
            if (model.TableOffset != null)
            {
                var abs = LabelGeometry.Canonical(
                    new Pt2(table.Position.X, table.Position.Y),
                    0,
                    0,
                    model.TableOffset,
                    mmToModel,
                    model.Rotation);
                table.Position = new Point3d(abs.X, abs.Y, 0);
            }

            if (!layer.IsNull)
            {
                table.LayerId = layer;
            }

            EntityTagger.Tag(table, model.Id, "table", "t");
            DrawSummary(modelSpace, tr, model, table, layer, textStyleId, layout, mmToModel);
        }

        /// <summary>
        /// Leaves the table where it is when there is no data column or its cell extents are
        /// unavailable. Only the position along the rotation axis changes; the perpendicular
        /// position is untouched.
        /// </summary>
        private static void SnapToGrid(Table table, CartogramModel model, Form6Layout layout, Pt2 gridAnchor)
        {
            int column = FirstDataColumn(layout);
            if (column < 0)
            {
                return;
            }
            double cos = Math.Cos(model.Rotation);
            double sin = Math.Sin(model.Rotation);
            double edge;
            if (!TryLeftEdgeAlongAxis(table, column, cos, sin, out edge))
            {
                return;
            }
            var grid = new GridSpec(
                new Pt2(model.OriginX, model.OriginY), model.StepX, model.StepY, model.Rotation);
            Pt2 zero = grid.ToWorld(layout.ToGrid(layout.Columns[column].Offset, 0));
            // The target position projected onto the axis, minus the current left edge. For
            // example, with rotation 0, zero.X = 105 and edge = 100, the shift is 5 and the table
            // moves 5 units along X.
            var shift = zero.X * cos + zero.Y * sin - edge;
            // Near-zero shifts are ignored so the position is not rewritten for rounding noise.
            if (Math.Abs(shift) < 1e-9)
            {
                return;
            }
            table.Position = new Point3d(
                table.Position.X + shift * cos,
                table.Position.Y + shift * sin,
                0);
        }

        /// <summary>
        /// Projects each corner of the row-0 cell in the given column onto the (cos, sin) axis and
        /// keeps the smallest value as the left edge. Returns false when GetCellExtents throws or
        /// returns no points.
        /// </summary>
        private static bool TryLeftEdgeAlongAxis(
            Table table, int column, double cos, double sin, out double edge)
        {
            edge = 0;
            var points = new Point3dCollection();
            try
            {
                table.GetCellExtents(0, column, true, points);
            }
            catch (Exception)
            {
                return false;
            }
            if (points.Count == 0)
            {
                return false;
            }
            double minimum = double.MaxValue;
            foreach (Point3d p in points)
            {
                double value = p.X * cos + p.Y * sin;
                if (value < minimum)
                {
                    minimum = value;
                }
            }
            edge = minimum;
            return true;
        }

        /// <summary>
        /// The first column that is neither merged nor carries the literal heading "Насыпь" in its
        /// fill cell; -1 when no column qualifies.
        /// </summary>
        private static int FirstDataColumn(Form6Layout layout)
        {
            for (int index = 0; index < layout.Columns.Length; index++)
            {
                if (!layout.Columns[index].IsMerged && layout.Columns[index].Fill != "Насыпь")
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// On failure, anchor is left at (0, 0) and layout is null. On success, the anchor is the
        /// layout's grid origin (0, 0) mapped through the model grid into world coordinates.
        /// </summary>
        public static bool TryAnchor(
            CartogramModel model,
            double mmToModel,
            out Pt2 anchor,
            out Form6Layout layout)
        {
            anchor = new Pt2(0, 0);
            layout = null;
            if (model.Cells.Count == 0)
            {
                return false;
            }
            double rowHeightModel = model.Style.VolumeHeightMm * mmToModel;
            var report = Form6Builder.Build(model, MarginMm * mmToModel);
            if (report.Columns.Length == 0)
            {
                return false;
            }
            layout = Form6LayoutBuilder.Build(report, rowHeightModel);
            var grid = new GridSpec(
                new Pt2(model.OriginX, model.OriginY),
                model.StepX,
                model.StepY,
                model.Rotation);
            anchor = grid.ToWorld(layout.ToGrid(0, 0));
            return true;
        }

        /// <summary>
        /// Deletes rows from the top of the four-row table until two remain or no more can be
        /// deleted. Every remaining row then gets the data cell style. Cell margins are 20% of the
        /// text height, so a text height of 2.5 gives margins of 0.5.
        /// </summary>
        private static void Build(Table table, Form6Layout layout)
        {
            table.SetSize(4, layout.Columns.Length);
            while (table.NumRows > ServiceRows
                   && table.CanDeleteRows(0, 1))
            {
                table.DeleteRows(0, 1);
            }
            for (int r = 0; r < table.NumRows; r++)
            {
                table.Rows[r].Style = DataCellStyle;
            }
            table.HorizontalCellMargin = layout.TextHeight * 0.2;
            table.VerticalCellMargin = layout.TextHeight * 0.2;
            for (int c = 0; c < layout.Columns.Length; c++)
            {
                table.Columns[c].Width = layout.Columns[c].Width;
            }
            table.SetRowHeight(layout.RowHeight);
            table.SetTextHeight(layout.TextHeight, 1);
            Fill(table, layout);
        }

        /// <summary>
        /// A regular column puts Fill in row 0 and Cut in row 1. A merged column spans both rows
        /// with one vertical text at the merged text height.
        /// </summary>
        private static void Fill(Table table, Form6Layout layout)
        {
            for (int c = 0; c < layout.Columns.Length; c++)
            {
                Form6Column column = layout.Columns[c];
                if (!column.IsMerged)
                {
                    table.Cells[0, c].TextString = column.Fill;
                    table.Cells[1, c].TextString = column.Cut;
                    table.Cells[0, c].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[1, c].Alignment = CellAlignment.MiddleCenter;
                }
                else
                {
                    // Rows 0 and 1 of column c are joined, so the merged text occupies the whole
                    // column height.
                    table.MergeCells(CellRange.Create(table, 0, c, 1, c));
                    table.Cells[0, c].TextString = column.Merged;
                    table.Cells[0, c].Alignment =
                        CellAlignment.MiddleCenter;
                    table.SetTextHeight(0, c, layout.MergedTextHeight);
                    table.SetTextRotation(0, c, RotationAngle.Degrees090);
                }
            }
        }

        /// <summary>
        /// The summary is placed a distance of table height plus margin along (sin, -cos),
        /// perpendicular to the table direction. With rotation 0, a height of 20 and a margin of 5
        /// model units, it lands at (X, Y - 25) relative to the table position.
        /// </summary>
        private static void DrawSummary(
            BlockTableRecord space,
            Transaction tr,
            CartogramModel model,
            Table table,
            ObjectId layer,
            ObjectId textStyleId,
            Form6Layout layout,
            double mmToModel)
        {
            double cos = Math.Cos(model.Rotation);
            double sin = Math.Sin(model.Rotation);
            double up = table.Height + MarginMm * mmToModel;
            var point = new Point3d(
                table.Position.X + up * sin,
                table.Position.Y - up * cos,
                0);
            var text = new DBText();
            text.TextString = Form6Summary.Text(model);
            text.Height = layout.TextHeight;
            text.TextStyleId = textStyleId;
            text.Rotation = model.Rotation;
            text.Position = point;
            if (!layer.IsNull)
            {
                text.LayerId = layer;
            }
            space.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            EntityTagger.Tag(text, model.Id, "table");
        }
    }
}
