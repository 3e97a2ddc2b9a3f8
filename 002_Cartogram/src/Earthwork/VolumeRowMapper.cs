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
                row.Number = cell.Column;
                row.Group = cell.Row;
                row.Kind = cell.Band;
                row.X = cell.Value;
                row.Y = cell.Offset;
                row.Z = cell.Population;
                row.Weight = cell.Area;
                rows.Add(row);
            }

            return rows;
        }
    }
}
