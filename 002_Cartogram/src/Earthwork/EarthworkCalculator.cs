/*
 * Lays out a table as a row of columns in a fixed order: a caption, a title text pair, one text
 * column per segment, a second caption and a final text column. Place records each column's start
 * position in CumulativeVolume and its width in Volume, then advances a running position. The sum
 * of all widths becomes Total. FitScale then lowers the scale when the longest text line would not
 * fit the road-width column. Widths of the fixed columns and the report's TopWidth and SlopeRise
 * are fixed multiples of the input scale.
 */
using System;
using System.Globalization;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Раскладка граф таблицы объёмов: заголовки, графы по участкам
    /// и итоговая графа, с подбором масштаба под длину подписей.
    /// </summary>
    internal static class EarthworkCalculator
    {
        public const string DashText = "–";
        public const string EmbankmentLabel = "Насыпь";
        public const string CutLabel = "Выемка";
        public const string TotalLabel = "Итого, м³";
        public const string GrandTotalLabel = "Всего, м³";
        private const double CharWidthRatio = 0.75;
        public const double CutRatio = 0.2;
        private const double TopWidthRatio = 2d;
        private const double HeaderRatio = 1.5;
        private const double TitleRatio = 6.5;
        private const double LastColumnRatio = 7.5;
        private const double SlopeRiseRatio = 0.62;

        public static EarthworkReport BuildReport(EarthworkInput input, double scale)
        {
            if (input == null)
            {
                // The parameter name passed to the exception comes from the string table.
                throw new ArgumentNullException(StringTable.GetString314());
            }

            // A zero or negative scale would make every derived width zero or negative, so it is
            // rejected before any layout is done.
            if (scale <= 0d)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString315());
            }

            // Only the length of Segments is used. LeftDepths and RightDepths are indexed up to
            // it, so they must be at least that long. A null Segments means no segment columns.
            int segmentCount = input.Segments == null ? 0 : input.Segments.Length;
            var report = new EarthworkReport();
            // Example with scale 10: TopWidth 20, SlopeRise 6.2, header 15, title 65, and the last
            // column max(RoadWidth, 75).
            report.TopWidth = scale * TopWidthRatio;
            report.SlopeRise = scale * SlopeRiseRatio;

            double headerWidth = scale * HeaderRatio;
            double titleWidth = scale * TitleRatio;
            double lastWidth = Math.Max(input.RoadWidth, scale * LastColumnRatio);

            // The extra four slots are the two captions, the title column and the final column, so
            // with n segments the array is filled exactly to n + 4.
            report.Items = new CostLine[segmentCount + 4];
            int index = 0;
            double position = 0d;

            position += Place(report.Items, ref index, position, headerWidth,
                CaptionLine(StringTable.GetString316()));
            position += Place(report.Items, ref index, position, titleWidth,
                TextLine(StringTable.GetString317(), StringTable.GetString318()));

            // Tracks the largest character count over the title pair and every text line added
            // below. FitScale later uses it.
            int longest = Math.Max(
                StringTable.GetString317().Length,
                StringTable.GetString318().Length);

            for (int i = 0; i < segmentCount; i++)
            {
                CostLine line = TextLine(
                    FormatDepth(input.LeftDepths[i], true),
                    FormatDepth(input.RightDepths[i], false));
                longest = Math.Max(longest, Math.Max(line.Description.Length, line.Note.Length));
                // Every segment column has the road width.
                position += Place(report.Items, ref index, position, input.RoadWidth, line);
            }

            position += Place(report.Items, ref index, position, headerWidth,
                CaptionLine(StringTable.GetString319()));

            CostLine last = TextLine(
                FormatDepth(input.FinalLeftDepth, true),
                FormatDepth(input.FinalRightDepth, false));
            longest = Math.Max(longest, Math.Max(last.Description.Length, last.Note.Length));
            position += Place(report.Items, ref index, position, lastWidth, last);

            // Example with scale 10, two segments and road width 30: 15 + 65 + 30 + 30 + 15 + 75 =
            // 230.
            report.Total = position;
            // FitScale is measured against the road width, the width of the segment columns, not
            // the possibly wider last column.
            report.Scale = FitScale(scale, input.RoadWidth, longest);
            // The first segment column starts at headerWidth + titleWidth, so shifting the origin
            // left by that amount puts it at BaseX.
            report.OriginX = input.BaseX - headerWidth - titleWidth;
            report.OriginY = input.BaseY;
            return report;
        }

        // Уменьшает масштаб, чтобы самая длинная подпись уместилась в графе.
        private static double FitScale(double scale, double columnWidth, int longest)
        {
            if (columnWidth <= 0d || longest <= 0)
            {
                return scale;
            }

            // Reserves 0.4 × scale of padding. Example: scale 10, width 30, longest 5 gives free
            // 26, and 26 / (5 × 0.75) ≈ 6.93 becomes the new scale.
            double free = columnWidth - 0.4 * scale;

            // If the padding takes the whole column, the scale is left unchanged rather than made
            // zero or negative.
            if (free <= 0d)
            {
                return scale;
            }

            return Math.Min(scale, free / (longest * CharWidthRatio));
        }

        private static double Place(
            CostLine[] items,
            ref int index,
            double position,
            double width,
            CostLine line)
        {
            // Returning the width lets the caller advance its running position by exactly this
            // column.
            line.CumulativeVolume = position;
            line.Volume = width;
            items[index++] = line;
            return width;
        }

        private static CostLine CaptionLine(string caption)
        {
            return new CostLine { Caption = caption };
        }

        private static CostLine TextLine(string description, string note)
        {
            return new CostLine { Description = description, Note = note };
        }

        private static string FormatDepth(double depth, bool left)
        {
            double magnitude = Math.Abs(depth);

            // Depths whose absolute value is below 0.5 are shown as a fixed string. Otherwise the
            // sign is dropped and the side chooses the prefix.
            if (magnitude < 0.5)
            {
                return StringTable.GetString320();
            }

            string prefix = left ? StringTable.GetString322() : StringTable.GetString321();
            // The invariant culture keeps the decimal separator independent of the user's locale.
            return prefix + magnitude.ToString(StringTable.GetString105(), CultureInfo.InvariantCulture);
        }
    }
}
