/*
 * Copies the cells of a region, in the region's order, into one new VolumeRow each, in a list
 * presized to the cell count. Fields map as follows: column index to Group, row index to Kind,
 * fill and cut area to X and Y, and fill and cut volume to Z and Weight.
 */
using System.Collections.Generic;

namespace Cartogram2
{
    /// <summary>Переносит ячейки области в строки ведомости объёмов.</summary>
    internal static class VolumeRowMapper
    {
        public static List<VolumeRow> ToVolumeRows(MapRegion region)
        {
            var rows = new List<VolumeRow>(region.Cells.Count);

            foreach (GridCell cell in region.Cells)
            {
                var row = new VolumeRow();
                row.Number = cell.CellNumber;
                row.Group = cell.ColumnIndex;
                row.Kind = cell.RowIndex;
                row.X = cell.FillArea;
                row.Y = cell.CutArea;
                row.Z = cell.FillVolume;
                row.Weight = cell.CutVolume;
                rows.Add(row);
            }

            return rows;
        }
    }
}
