namespace Cartogram2
{
    /// <summary>
    /// 2D точка с координатами X и Y.
    /// </summary>
    internal sealed class Offset2D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public Offset2D()
        {
        }

        public Offset2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Returns a new instance, so changing the copy leaves this point unchanged.
        /// </summary>
        public Offset2D Clone()
        {
            return new Offset2D(X, Y);
        }
    }
}
