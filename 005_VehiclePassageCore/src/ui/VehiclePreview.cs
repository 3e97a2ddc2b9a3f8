/*
 * Draws a plan-view sketch of a vehicle at zero heading, inside the given rectangle. Each unit is
 * a rectangle laid left to right on a horizontal centre line, each axle a vertical tick slightly
 * taller than the body, and each trailing unit's hitch a small circle. One scale, taken from
 * overall length and the widest unit, keeps the drawing within an 8-pixel margin. Nothing is drawn
 * for a null vehicle, one with no units, or one with zero length or width.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Ui
{
    /// <summary>Миниатюра схемы ТС: вид в плане, нулевой курс (см. §9.2).</summary>
    internal static class VehiclePreview
    {
        public static void Draw(Graphics g, Rectangle area, Vehicle vehicle, Color ink)
        {
            // Smoothing is set before the early returns, so it stays on the Graphics even when
            // nothing is drawn.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (vehicle == null || vehicle.Units.Count == 0)
            {
                return;
            }

            var overall = VehicleGeometry.OverallLength(vehicle);
            var widest = 0.0;
            foreach (var unit in vehicle.Units)
            {
                if (unit.Width > widest)
                {
                    widest = unit.Width;
                }
            }
            if (overall <= 0 || widest <= 0)
            {
                return;
            }

            // Height is divided by twice the widest width, so a body takes at most half the area
            // height. Example: a 216×116 area, 20 m long and 2.5 m wide, gives min(200/20, 100/5)
            // = 10 px per metre.
            var scale = (float)System.Math.Min((area.Width - 16) / overall, (area.Height - 16) / (widest * 2.0));
            var cy = area.Top + area.Height / 2f;
            var left = area.Left + 8f;

            using (var pen = new Pen(ink, 1.2f))
            using (var penWheel = new Pen(Color.FromArgb(140, ink), 1.0f))
            {
                // The front of the current unit, in metres from the lead unit's front; hitch
                // offsets are taken from each unit's front.
                double offsetX = 0;
                for (int i = 0; i < vehicle.Units.Count; i++)
                {
                    var unit = vehicle.Units[i];
                    if (i > 0)
                    {
                        // Example: with the previous front at 0, OffsetOnTractor 4 and
                        // OffsetOnTrailer 1, this unit's front is drawn at 3 m, plus the drawbar
                        // length for a drawbar. Hitch is read without a check, so each unit after
                        // the first needs one.
                        offsetX += unit.Hitch.OffsetOnTractor - unit.Hitch.OffsetOnTrailer;
                        if (unit.Hitch.Kind == HitchKind.Drawbar)
                        {
                            offsetX += unit.Hitch.DrawbarLength;
                        }
                    }
                    var x = left + (float)(offsetX * scale);
                    var w = (float)(unit.Length * scale);
                    var h = (float)(unit.Width * scale);
                    g.DrawRectangle(pen, x, cy - h / 2, w, h);
                    foreach (var axle in unit.Axles)
                    {
                        // Axle positions are measured from the unit's left edge, which is its
                        // front.
                        var ax = x + (float)(axle.Dist * scale);
                        g.DrawLine(penWheel, ax, cy - h / 2 - 2, ax, cy + h / 2 + 2);
                    }
                    if (i > 0)
                    {
                        var hitchX = x + (float)(unit.Hitch.OffsetOnTrailer * scale);
                        // A 5-pixel circle centred on the hitch point of the trailing unit.
                        g.DrawEllipse(pen, hitchX - 2.5f, cy - 2.5f, 5, 5);
                    }
                }
            }
        }
    }
}
