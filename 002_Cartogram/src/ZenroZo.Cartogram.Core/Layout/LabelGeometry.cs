using System;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Cartogram.Core.Layout
{
    /// <summary>
    /// Label placement in model space. ShiftEpsilonFactor is how much a label has to be
    /// displaced from its canonical spot before it counts as a manual move, as a fraction
    /// of the text height.
    /// </summary>
    internal static class LabelGeometry
    {
        /// <summary>
        /// For example, 2.5 mm text has a threshold of 0.125 mm, which is scaled to model units by
        /// mmToModel.
        /// </summary>
        public const double ShiftEpsilonFactor = 0.05;

        /// <summary>
        /// Where a label sits when untouched: model position = anchor + rotate(base + manual).
        /// One function so Resolve and Harvest can never disagree about "untouched".
        /// </summary>
        public static Pt2 Canonical(Pt2 anchor, double baseXmm, double baseYmm, LabelOffset manual, double mmToModel, double rotation)
        {
            double x = baseXmm + (manual == null ? 0d : manual.Dx);
            double y = baseYmm + (manual == null ? 0d : manual.Dy);
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            return new Pt2(anchor.X + ((x * cos) - (y * sin)) * mmToModel,
                           anchor.Y + ((x * sin) + (y * cos)) * mmToModel);
        }

        /// <summary>
        /// Reads a physically moved text back into label-local mm and adds it to the manual
        /// offset. Returns the existing manual offset when the move is below one-twentieth of
        /// the text height, so a label that was never touched is never reported as moved.
        /// </summary>
        public static LabelOffset Harvest(Pt2 anchor, double baseXmm, double baseYmm, LabelOffset manual, double mmToModel, double rotation, Pt2 actual, double textHeightMm)
        {
            // A non-positive scale would divide by zero below, so the manual offset is returned
            // unchanged.
            if (mmToModel <= 0d)
            {
                return manual;
            }

            Pt2 canon = Canonical(anchor, baseXmm, baseYmm, manual, mmToModel, rotation);
            double px = actual.X - canon.X;
            double py = actual.Y - canon.Y;
            // The distance is measured against the canonical spot, which already includes the
            // current manual offset. Only the new displacement is tested.
            if (Math.Sqrt((px * px) + (py * py)) < textHeightMm * ShiftEpsilonFactor * mmToModel)
            {
                return manual;
            }

            // Rotating by -rotation undoes Canonical's rotation, and dividing by mmToModel turns
            // model units back into label-local mm.
            double cos = Math.Cos(-rotation);
            double sin = Math.Sin(-rotation);
            double lx = ((px * cos) - (py * sin)) / mmToModel;
            double ly = ((px * sin) + (py * cos)) / mmToModel;
            double kx = manual == null ? 0d : manual.Dx;
            double ky = manual == null ? 0d : manual.Dy;
            // The new displacement is added to the old manual offset, so repeated moves
            // accumulate.
            return new LabelOffset(kx + lx, ky + ly);
        }
    }
}
