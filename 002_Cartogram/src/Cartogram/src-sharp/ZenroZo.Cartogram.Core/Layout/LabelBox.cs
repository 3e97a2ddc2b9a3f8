/*
 * A mutable value holding a label box's centre, width and height.
 */
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Layout
{
    internal struct LabelBox
    {
        public Pt2 Center;
        public double Width;
        public double Height;
    }
}
