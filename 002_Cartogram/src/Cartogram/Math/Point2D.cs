/*
 * Immutable plane point whose ToString formats each coordinate with a format string from the
 * string table and joins the two with a separator from the same table.
 */
using Resources;

namespace Cartogram
{
    /// <summary>Immutable plane point.</summary>
    internal struct Point2D
    {
        public readonly double X;
        public readonly double Y;

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return X.ToString(StringTable.GetString246()) + StringTable.GetString403() + Y.ToString(StringTable.GetString246());
        }
    }
}
