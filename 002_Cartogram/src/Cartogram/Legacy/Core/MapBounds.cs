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

        public Point2D NorthWest;

        public Point2D NorthEast;

        public Point2D SouthWest;

        public Point2D SouthEast;

        public bool IsValid;

        public double Span
        {
            get { return Right - Left; }
        }
    }
}
