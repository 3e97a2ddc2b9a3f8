using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Core.Report;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Cartogram.Cad;

/// <summary>Native AutoCAD Table objects for the report content rows 7-8.</summary>
internal static class SheetTableDrawer
{
    /// <summary>
    /// Text height is in paper mm, while CharWidth and CellMargin are fractions of the text height.
    /// </summary>
    private const double TextHeightMm = 2.5;
    private const double CharWidth = 0.75;
    private const double CellMargin = 0.4;

    /// <summary>Row 7 "Соотношение территорий работ". Sizes are in model units: every dimension is
    /// mm on paper times <see cref="Annotation.ModelPerPaperMm"/>(scale), so the table reads the
    /// same size whatever plot scale is configured.</summary>
    public static void DrawForm7(BlockTableRecord space, Transaction tr, Point3d at,
        IList<CartogramModel> models)
    {
        List<Form7Row> rows = Form7Builder.Build(models);
        var headers = new[] { "Территория", "Грунт", "Насыпь, м3", "Выемка, м3" };
        var cells = new List<string[]>(rows.Count);
        foreach (Form7Row row in rows)
        {
            // With the invariant culture and F0, volumes print as whole numbers whatever the
            // system locale.
            cells.Add(new[]
            {
                row.Territory,
                row.SoilName,
                row.FillVolume.ToString("F0", System.Globalization.CultureInfo.InvariantCulture),
                row.CutVolume.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        // The first model's style sizes the whole sheet; when it is null, Build falls back to a
        // plot scale of 500.
        Append(space, tr, Build(space.Database, at, headers, cells, Style(models)));
    }

    /// <summary>Row 8 "Регистр объёмов по ячейкам". See <see cref="DrawForm7"/> for the default
    /// sizes.</summary>
    public static void DrawCellRegister(BlockTableRecord space, Transaction tr, Point3d at,
        CartogramModel model)
    {
        List<CellRegisterRow> rows = CellRegisterBuilder.Build(model);
        var headers = new[] { "№", "Колонка", "Строка", "S насыпь", "S выемка", "V насыпь", "V выемка" };
        var cells = new List<string[]>(rows.Count);
        foreach (CellRegisterRow row in rows)
        {
            cells.Add(new[]
            {
                row.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.Column.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.Row.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.FillArea.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                row.CutArea.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                row.FillVolume.ToString("F0", System.Globalization.CultureInfo.InvariantCulture),
                row.CutVolume.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        Append(space, tr, Build(space.Database, at, headers, cells, model.Style));
    }

    /// <summary>The style of the first model, which is used for the whole sheet; null when
    /// there is none.</summary>
    private static StyleSettings Style(IList<CartogramModel> models)
        => models != null && models.Count > 0 && models[0].Style != null ? models[0].Style : null;

    /// <summary>Builds a raw AutoCAD Table at <paramref name="at"/>, header + rows. The model is not
    /// touched: call <c>GenerateLayout</c> once it is inside the block table.</summary>
    private static Table Build(Database db, Point3d at, string[] headers, IList<string[]> rows, StyleSettings style)
    {
        // A null style falls back to a plot scale of 500.
        double textHeight = TextHeightMm * Annotation.ModelPerPaperMm(db, style == null ? 500 : style.PlotScale);
        // The negated test also catches NaN, so any height that is not positive becomes 1 model
        // unit.
        if (!(textHeight > 0))
        {
            textHeight = 1.0;
        }

        var table = new Table();
        // One extra row holds the header; every data row needs at least as many strings as there
        // are headers, or the indexing below throws.
        table.SetSize(rows.Count + 1, headers.Length);
        table.Position = at;

        for (int c = 0; c < headers.Length; c++)
        {
            table.Cells[0, c].TextString = headers[c];
        }

        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < headers.Length; c++)
            {
                table.Cells[r + 1, c].TextString = rows[r][c];
            }
        }

        table.Cells.TextHeight = textHeight;
        table.Cells.Alignment = CellAlignment.MiddleCenter;
        // Every row is twice the text height.
        table.SetRowHeight(textHeight * 2.0);

        for (int c = 0; c < headers.Length; c++)
        {
            int longest = headers[c].Length;
            for (int r = 0; r < rows.Count; r++)
            {
                // Null cells are ignored, and the header length is the minimum width.
                if (rows[r][c] != null && rows[r][c].Length > longest)
                {
                    longest = rows[r][c].Length;
                }
            }

            // For example, a text height of 1.25 and 10 characters give 1.25 × (10 × 0.75 + 0.8) =
            // 10.375 model units.
            table.Columns[c].Width = textHeight * (longest * CharWidth + 2 * CellMargin);
        }

        return table;
    }

    private static void Append(BlockTableRecord space, Transaction tr, Table table)
    {
        space.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        // The layout is generated only once the table is in model space and the transaction, as
        // Build requires.
        table.GenerateLayout();
    }
}
