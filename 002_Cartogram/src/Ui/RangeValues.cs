/*
 * Plain data holder; the settings dialog copies Minimum and Maximum into its origin boxes.
 */
namespace Cartogram2
{
    internal sealed class RangeValues
    {
        public double Minimum;

        public double Maximum;

        public bool IsActive;

        public double Total;
    }
}
