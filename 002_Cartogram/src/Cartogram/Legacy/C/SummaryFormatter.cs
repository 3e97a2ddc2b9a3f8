/*
 * Builds a one-line area summary for a region: the combined fill and cut area, then the fill area,
 * then the cut area, each formatted with one fixed pattern in the invariant culture and placed
 * between fixed text pieces.
 */
using System.Globalization;
using System.Text;
using Resources;

namespace Cartogram2;

internal static class SummaryFormatter
{
    public static string Summarize(MapRegion region)
    {
        double num = region.TotalFillArea;
        double num2 = region.TotalCutArea;
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.GetString323() + Format(num + num2) + StringTable.GetString324() + Format(num) + StringTable.GetString325() + Format(num2) + StringTable.GetString326());
        return stringBuilder.ToString();
    }

    private static string Format(double value)
    {
        return value.ToString(StringTable.GetString92(), CultureInfo.InvariantCulture);
    }
}
