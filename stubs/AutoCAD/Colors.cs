// Stand-in of AutoCAD's Autodesk.AutoCAD.Colors (acdbmgd): true colours, ACI indices, transparency.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : short { ByBlock = 0xC0, ByLayer = 0xC0 + 1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    public sealed partial class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer || (ColorMethod == ColorMethod.ByAci && ColorIndex == 256);
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock || (ColorMethod == ColorMethod.ByAci && ColorIndex == 0);

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            if (method == ColorMethod.ByBlock) index = 0;
            var rgb = AciToRgb(index);
            return new Color(method, index, rgb.R, rgb.G, rgb.B);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);

        public override bool Equals(object obj) =>
            obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => (int)ColorMethod ^ ColorIndex ^ (Red << 16 | Green << 8 | Blue);
        public override string ToString() =>
            ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();

        /// <summary>The first nine ACI colours exactly, the rest of the palette approximated by hue.</summary>
        private static System.Drawing.Color AciToRgb(short index)
        {
            switch (index)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            // Indices 250 to 255 come out white here, though AutoCAD shows them as greys; within
            // 10 to 249 only the brightness changes, so an odd index, which AutoCAD shows as a
            // paler tint, gets the same colour as the even one below it (11 matches 10, 13 matches
            // 12).
            if (index < 10 || index > 249) return System.Drawing.Color.FromArgb(255, 255, 255);
            double hue = (index - 10) / 240.0 * 360.0;
            double value = 1.0 - ((index % 10) / 2) * 0.2;
            int h = (int)(hue / 60) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);
            byte v = (byte)(255 * value), p = 0, q = (byte)(255 * value * (1 - f)), t = (byte)(255 * value * f);
            switch (h)
            {
                case 0: return System.Drawing.Color.FromArgb(v, t, p);
                case 1: return System.Drawing.Color.FromArgb(q, v, p);
                case 2: return System.Drawing.Color.FromArgb(p, v, t);
                case 3: return System.Drawing.Color.FromArgb(p, q, v);
                case 4: return System.Drawing.Color.FromArgb(t, p, v);
                default: return System.Drawing.Color.FromArgb(v, p, q);
            }
        }
    }

    public partial struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; Method = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; Method = method; }
        public byte Alpha { get; }
        public TransparencyMethod Method { get; }
        public bool IsByAlpha => Method == TransparencyMethod.ByAlpha;
        public override string ToString() => IsByAlpha ? Alpha.ToString() : Method.ToString();
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }
}
