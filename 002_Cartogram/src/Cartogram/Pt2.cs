/*
 * Small value types for planar and spatial points with readonly coordinates. Pt3.To2 drops Z, and
 * Pt2.ToString prints three decimals using the current culture.
 */
namespace ZenroZo.Cartogram.Core.Geom
{
    internal struct Pt2
    {
        public readonly double X, Y;

        public Pt2(double x, double y) { X = x; Y = y; }

        public override string ToString()
        {
            return X.ToString("F3") + "; " + Y.ToString("F3");
        }
    }

    internal struct Pt3
    {
        public readonly double X, Y, Z;

        public Pt3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Pt2 To2() { return new Pt2(X, Y); }
    }
}
