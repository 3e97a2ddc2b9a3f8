/*
 * Turns a list of map regions into export rows, one per region and in the same order, copying the
 * name as the label and the soil name as the category, with fill volume in UpperBound and cut
 * volume in LowerBound.
 */
using System.Collections.Generic;

namespace Cartogram2;

internal static class ExportRowMapper
{
    public static List<ExportRow> MapRows(System.Collections.Generic.IList<MapRegion> regions)
    {
        List<ExportRow> list = new List<ExportRow>(regions.Count);
        foreach (MapRegion item in regions)
        {
            list.Add(new ExportRow
            {
                Label = item.Name,
                Category = item.SoilName,
                UpperBound = item.TotalFillVolume,
                LowerBound = item.TotalCutVolume
            });
        }
        return list;
    }
}
