/*
 * Builds an AutoCAD table from paving report rows, adds it to the current space on its own layer,
 * and tags it as a report. Row 0 holds the title, row 1 the column headers, and each report row
 * fills one row below them, formatted by ReportWriters.ToCells with the reserve percentage.
 */
using System.Collections.Generic;
using ZenroZo.Paving.Core.Report;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Paving.Cad;

internal static class TableDrawer
{
    public static void Place(Database db, Transaction tr, Point3d origin, List<ReportRow> rows, double reservePercent)
    {
        EntityTagger.EnsureRegApp(db, tr);
        ObjectId layer = LayerFactory.Ensure(db, tr, "ALDETIX_Мощение");
        var t = new Table();
        t.TableStyle = db.Tablestyle;
        // The two extra rows are for the title and the headers.
        t.SetSize(rows.Count + 2, ReportWriters.Headers.Length);
        t.Position = origin;
        t.LayerId = layer;
        t.Cells[0, 0].TextString = "Ведомость мощения";
        for (int c = 0; c < ReportWriters.Headers.Length; c++)
            t.Cells[1, c].TextString = ReportWriters.Headers[c];
        for (int r = 0; r < rows.Count; r++)
        {
            string[] cells = ReportWriters.ToCells(rows[r], reservePercent);
            for (int c = 0; c < cells.Length; c++)
                t.Cells[r + 2, c].TextString = cells[c];
        }
        t.GenerateLayout();
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ms.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        EntityTagger.Tag(t, "report", "table");
    }
}
