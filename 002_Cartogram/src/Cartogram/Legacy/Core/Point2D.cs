namespace Cartogram2
{
    /// <summary>
    /// 2D точка с координатами X и Y.
    /// </summary>
    internal sealed class Point2D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public Point2D()
        {
        }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Point2D Clone()
        {
            return new Point2D(X, Y);
        }
    }
}
