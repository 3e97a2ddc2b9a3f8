/*
 * Plain mutable record of one label's anchor, footprint, lock and sticky flags and offset
 * settings, read by the placer.
 */
using Cartogram2;

namespace Cartogram
{
    internal sealed class Label2
    {
        public Point2D Anchor;
        public Dimensions Footprint;
        public bool Locked;
        public bool Sticky;
        public Point2D Offset;
        public double Margin;
        public double Padding;
        public double Scale = 1.0;
    }
}
