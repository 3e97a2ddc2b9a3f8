/*
 * Draws two 16×16 button glyphs on first request and caches each bitmap in a static field, so
 * later calls return the same instance. Each is cleared to transparent and drawn with
 * anti-aliasing. CrossIcon strokes two 2-pixel diagonals in a reddish pen. BoxIcon outlines a
 * small grey rectangle and fills a teal polygon over its lower right corner.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cartogram2
{
    internal static class IconFactory
    {
        private static Bitmap boxIcon;

        private static Bitmap crossIcon;

        public static Bitmap CrossIcon()
        {
            if (crossIcon != null)
            {
                return crossIcon;
            }
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (Pen pen = new Pen(Color.FromArgb(255, 160, 60, 60), 2f))
                {
                    graphics.DrawLine(pen, 4, 4, 12, 12);
                    graphics.DrawLine(pen, 12, 4, 4, 12);
                }
            }
            // Assigning and returning in one expression fills the cache, so every later caller
            // shares this bitmap.
            return crossIcon = bitmap;
        }

        public static Bitmap BoxIcon()
        {
            if (boxIcon != null)
            {
                return boxIcon;
            }
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (Pen pen = new Pen(Color.FromArgb(255, 90, 96, 102)))
                {
                    graphics.DrawRectangle(pen, 1, 2, 9, 8);
                }
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 14, 124, 147)))
                {
                    graphics.FillPolygon(brush, new Point[]
                    {
                        new Point(7, 6),
                        new Point(15, 11),
                        new Point(11, 11),
                        new Point(12, 15),
                        new Point(10, 15),
                        new Point(9, 12)
                    });
                }
            }
            // The cached bitmap is shared by every box button created afterwards.
            return boxIcon = bitmap;
        }
    }
}
