/*
 * Holds one exported row: a label, a category and two numeric bounds.
 */
namespace Cartogram2;

internal sealed class ExportRow
{
    public string Label;
    public string Category;
    public double UpperBound;
    public double LowerBound;
}
