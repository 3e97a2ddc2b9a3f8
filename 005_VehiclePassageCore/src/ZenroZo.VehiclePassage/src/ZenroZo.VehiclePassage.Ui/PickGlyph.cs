/*
 * Draws a 16×16 anti-aliased glyph in one colour, a horizontal stroke near the bottom with a
 * filled pointer shape above it, and returns it as a new bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenroZo.VehiclePassage.Ui;

/// <summary>Маленькая пиктограмма выбора: стрелка над линией.</summary>
internal static class PickGlyph
{
    public static Image Create(Color color)
    {
        // The bitmap is returned undisposed, so the caller owns it; only the Graphics, pen and
        // brush are disposed when the method ends.
        var image = new Bitmap(16, 16);
        using var g = Graphics.FromImage(image);
        using var pen = new Pen(color, 1.4f);
        using var brush = new SolidBrush(color);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Half-pixel coordinates put the stroke's centre on pixel centres.
        g.DrawLine(pen, 1.5f, 12.5f, 14.5f, 12.5f);
        g.FillPolygon(brush, new[]
        {
            new PointF(4f, 1.5f),
            new PointF(11f, 7.5f),
            new PointF(7.5f, 8f),
            new PointF(9f, 12f),
            new PointF(6.5f, 12.8f),
            new PointF(5.2f, 8.8f),
            new PointF(3f, 11f),
        });

        return image;
    }
}
