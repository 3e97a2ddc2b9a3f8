/*
 * Draws the 16×16 images for the dialog's pick and clear buttons on a transparent background. Each
 * image is drawn on its first request and stored in a static field. Later calls return that same
 * Bitmap, so every button shares one instance.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenroZo.Cartogram.Ui;

// Пиктограмма кнопки выбора точки в чертеже (угол прямоугольника и курсор).
internal static class PickGlyph
{
    private static Bitmap _cached;
    private static Bitmap _clear;

    // Крестик для кнопки сброса выбора.
    public static Bitmap CreateClear()
    {
        if (_clear != null)
        {
            return _clear;
        }

        Bitmap bitmap = new Bitmap(16, 16);
        using (Graphics g = Graphics.FromImage(bitmap))
        using (Pen pen = new Pen(Color.FromArgb(255, 160, 60, 60), 2))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Two 2 px diagonals, from (4,4) to (12,12) and from (12,4) to (4,12), form the cross.
            g.DrawLine(pen, 4, 4, 12, 12);
            g.DrawLine(pen, 12, 4, 4, 12);
        }

        _clear = bitmap;
        return _clear;
    }

    public static Bitmap Create()
    {
        if (_cached != null)
        {
            return _cached;
        }

        Bitmap bitmap = new Bitmap(16, 16);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen pen = new Pen(Color.FromArgb(255, 90, 96, 102), 1))
            {
                // Frame of the selection rectangle, with its top-left corner at (1,2).
                g.DrawRectangle(pen, 1, 2, 9, 8);
            }

            using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 14, 124, 147)))
            {
                // Cursor arrow whose tip at (7,6) lies inside the rectangle.
                g.FillPolygon(brush, new[]
                {
                    new Point(7, 6), new Point(15, 11), new Point(11, 11),
                    new Point(12, 15), new Point(10, 15), new Point(9, 12)
                });
            }
        }

        _cached = bitmap;
        return _cached;
    }
}
