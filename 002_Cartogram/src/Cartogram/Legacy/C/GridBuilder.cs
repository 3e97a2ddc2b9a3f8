/*
 * Collapses a region's cells into per-column totals for an earthwork input. A first pass finds the
 * span of ColumnIndex and the lowest RowIndex. A second pass adds each cell's fill and cut volume
 * into its column slot and into the grand totals. The base point is then placed from the region's
 * cell size.
 */
namespace Cartogram2;

/// <summary>
/// Суммирование ячеек области по рядам.
/// </summary>
internal static class GridBuilder
{
    public static EarthworkInput BuildGrid(MapRegion region, double offset)
    {
        EarthworkInput result = new EarthworkInput();
        if (region.Cells.Count == 0)
        {
            result.Segments = new int[0];
            result.LeftDepths = new double[0];
            result.RightDepths = new double[0];
            return result;
        }

        int minRow = int.MaxValue;
        int maxRow = int.MinValue;
        int minBand = int.MaxValue;
        foreach (GridCell cell in region.Cells)
        {
            if (cell.ColumnIndex < minRow)
                minRow = cell.ColumnIndex;
            if (cell.ColumnIndex > maxRow)
                maxRow = cell.ColumnIndex;
            if (cell.RowIndex < minBand)
                minBand = cell.RowIndex;
        }

        // Slots cover every column from the lowest to the highest, including columns with no
        // cells, which keep zero depths; columns 3 and 5 give three slots labelled 3, 4 and 5.
        int count = maxRow - minRow + 1;
        result.Segments = new int[count];
        result.LeftDepths = new double[count];
        result.RightDepths = new double[count];
        for (int i = 0; i < count; i++)
            result.Segments[i] = minRow + i;

        foreach (GridCell cell in region.Cells)
        {
            int index = cell.ColumnIndex - minRow;
            result.LeftDepths[index] += cell.FillVolume;
            result.RightDepths[index] += cell.CutVolume;
            result.FinalLeftDepth += cell.FillVolume;
            result.FinalRightDepth += cell.CutVolume;
        }

        result.RoadWidth = region.CellWidth;
        result.BaseX = minRow * region.CellWidth;
        // The vertical base uses the lowest row index and is moved down by offset: row 2, height
        // 20 and offset 5 give 35.
        result.BaseY = minBand * region.CellHeight - offset;

        return result;
    }
}
