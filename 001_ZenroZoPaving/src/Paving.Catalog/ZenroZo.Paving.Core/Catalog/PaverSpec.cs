/*
 * Plain data holders for one paver type: its name, millimetre dimensions and joint width, and the
 * colours it comes in; ToString yields the name so lists can show it directly.
 */
using System.Collections.Generic;

namespace ZenroZo.Paving.Core.Catalog
{
    public sealed class PaverColor
    {
        public string Name { get; set; }

        /// <summary>24-bit 0xRRGGBB.</summary>
        public int Argb { get; set; }
    }

    public sealed class PaverSpec
    {
        public string Name { get; set; }

        public double LengthMm { get; set; }
        public double WidthMm { get; set; }
        public double ThicknessMm { get; set; }
        public double JointMm { get; set; }

        /// <summary>
        /// Starts empty; catalog loading drops any spec whose colour list is null or empty.
        /// </summary>
        public List<PaverColor> Colors { get; set; } = new List<PaverColor>();

        public override string ToString()
        {
            return Name;
        }
    }
}
