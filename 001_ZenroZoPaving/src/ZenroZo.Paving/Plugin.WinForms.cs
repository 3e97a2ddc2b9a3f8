/*
 * Builds a summary table with a title row, a header row and one row per SummaryRow. It appends the
 * table to the current space on the layer named by StringTable.Text376, then tags it with XData.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.PaverLayout;
using Strings;
using AcadDb = Autodesk.AutoCAD.DatabaseServices.Database;

namespace Dialogs;

internal static class TableBuilder
{
	public static void InsertTable(AcadDb database, Transaction transaction, Point3d insertionPoint, List<SummaryRow> rows, double offset)
	{
		// Registers the XData application first, because SetTaggedData writes XData to the table
		// at the end.
		XDataHelper.EnsureRegApp(database, transaction);
		ObjectId tableLayer = LayerHelper.EnsureLayer(database, transaction, StringTable.Text376());

		var table = new Table();
		table.TableStyle = database.Tablestyle;
		// Two extra rows hold the title and headers; for example, 3 summary rows give a 5-row
		// table.
		table.SetSize(rows.Count + 2, SummaryExporter.Headers.Length);
		table.Position = insertionPoint;
		table.LayerId = tableLayer;
		table.Cells[0, 0].TextString = StringTable.Text389();
		for (int column = 0; column < SummaryExporter.Headers.Length; column++)
		{
			table.Cells[1, column].TextString = SummaryExporter.Headers[column];
		}

		for (int row = 0; row < rows.Count; row++)
		{
			// The offset is passed to each row's cell conversion; the data rows start at table row
			// 2.
			string[] values = SummaryExporter.ToCells(rows[row], offset);
			for (int column = 0; column < values.Length; column++)
			{
				table.Cells[row + 2, column].TextString = values[column];
			}
		}

		table.GenerateLayout();
		var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
		space.AppendEntity(table);
		transaction.AddNewlyCreatedDBObject(table, true);
		XDataHelper.SetTaggedData(table, StringTable.Text390(), StringTable.Text387());
	}
}
