using System;

namespace Cartogram2
{
    internal sealed class MapBounds
    {
        public double Spread;

        public double Top;

        public double Left;

        public double Right;

        public bool IsClosed;

        public bool IsHole;

        public Offset2D NorthWest;

        public Offset2D NorthEast;

        public Offset2D SouthWest;

        public Offset2D SouthEast;

        public bool IsValid;

        public double Span
        {
            get { return Right - Left; }
        }
    }
}
