/*
 * Groups the tiles of several laid-out regions into report rows and writes those rows as a CSV
 * file or an HTML page. ReportBuilder.Build walks every tile of every region and adds it to a row
 * keyed by spec name, size in millimetres and colour, so equal items from different regions merge
 * into one row. The rows are then sorted, and each writer turns every row into cells through
 * ToCells, in the same order as Headers. The reserve percent is only applied when the cells are
 * made, so the stored counts stay exact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZenroZo.Paving.Core.Layout;

namespace ZenroZo.Paving.Core.Report
{
    /// <summary>Данные о регионе мощения для ведомости.</summary>
    public sealed class ReportInput
    {
        public LayoutInput Input;
        public LayoutResult Result;
    }

    /// <summary>Строка ведомости: изделие = размер + цвет.</summary>
    public sealed class ReportRow
    {
        public string Spec;
        public string Size;
        public string Color;
        public int WholeCount;
        public int CutCount;
        public int CutViolations;
        public double AreaM2;

        /// <summary>Итого с запасом на подрезку и бой (процент), округление вверх.</summary>
        public int TotalWithReserve(double reservePercent)
        {
            // Counts whole and cut tiles together and adds the reserve, rounding up. For example,
            // 10 whole + 5 cut with a 5% reserve gives 15 × 1.05 = 15.75, which becomes 16; a
            // reserve of 0 returns the plain sum.
            return (int)Math.Ceiling((WholeCount + CutCount) * (1.0 + reservePercent / 100.0));
        }
    }

    public static class ReportBuilder
    {
        public static List<ReportRow> Build(IEnumerable<ReportInput> regions)
        {
            var map = new Dictionary<string, ReportRow>();
            foreach (var r in regions)
            {
                var input = r.Input;
                // Converts metres to millimetres, and the "0" format drops any fraction. A 0.2 ×
                // 0.1 × 0.06 m tile therefore becomes "200x100x60", and tiny floating-point noise
                // from the multiplication does not show up in the key.
                string size = string.Format("{0:0}x{1:0}x{2:0}",
                    input.TileLenM * 1000.0, input.TileWidM * 1000.0, input.TileThickM * 1000.0);
                foreach (var tile in r.Result.Tiles)
                {
                    // The "|" separator keeps the three parts apart in the key, so a tile only
                    // joins an existing row when spec, size and colour all match.
                    string key = input.SpecName + "|" + size + "|" + tile.ColorName;
                    ReportRow row;
                    if (!map.TryGetValue(key, out row))
                        map[key] = row = new ReportRow { Spec = input.SpecName, Size = size, Color = tile.ColorName };
                    // Violations are counted only for cut tiles, so CutViolations can never be
                    // larger than CutCount.
                    if (tile.IsCut) { row.CutCount++; if (tile.CutViolation) row.CutViolations++; }
                    else row.WholeCount++;
                    row.AreaM2 += tile.AreaM2;
                }
            }
            // Size is not a sort key, so rows that share spec and colour but differ in size are
            // not ordered by size.
            return map.Values.OrderBy(x => x.Spec, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Color, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public static class ReportWriters
    {
        public static readonly string[] Headers =
            { "Изделие", "Размер, мм", "Цвет", "Целых, шт", "Доборных, шт", "Площадь, м2", "Итого с запасом, шт" };

        /// <summary>
        /// The cell order must match Headers. Invariant culture keeps the decimal point as "." in
        /// both outputs. CutViolations is not a column; only the HTML writer reports it.
        /// </summary>
        public static string[] ToCells(ReportRow r, double reservePercent)
        {
            return new[]
            {
                r.Spec, r.Size, r.Color,
                r.WholeCount.ToString(CultureInfo.InvariantCulture),
                r.CutCount.ToString(CultureInfo.InvariantCulture),
                r.AreaM2.ToString("F2", CultureInfo.InvariantCulture),
                r.TotalWithReserve(reservePercent).ToString(CultureInfo.InvariantCulture)
            };
        }

        public static void WriteCsv(string path, List<ReportRow> rows, double reservePercent)
        {
            var sb = new StringBuilder();
            // Uses ";" as the separator, with the header line first and then one line per row.
            sb.AppendLine(string.Join(";", Headers));
            foreach (var r in rows)
                sb.AppendLine(string.Join(";", ToCells(r, reservePercent)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));   // BOM - Excel откроет UTF-8
        }

        public static void WriteHtml(string path, List<ReportRow> rows, double reservePercent)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            sb.AppendLine("<title>Ведомость мощения</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif}table{border-collapse:collapse}"
                + "td,th{border:1px solid #888;padding:4px 10px}th{background:#eee}</style></head><body>");
            sb.AppendLine("<h3>Ведомость изделий мощения</h3>");
            // Shows the reserve rounded to a whole percent, while the totals in the table use the
            // exact value.
            sb.AppendLine("<p>Запас на подрезку и бой: " + reservePercent.ToString("F0", CultureInfo.InvariantCulture) + "%</p>");
            sb.AppendLine("<table><tr>");
            foreach (var h in Headers) sb.Append("<th>").Append(Escape(h)).Append("</th>");
            sb.AppendLine("</tr>");
            // Sums the violations over all rows; the warning paragraph is written only when the
            // total is above zero.
            int violations = 0;
            foreach (var r in rows)
            {
                sb.Append("<tr>");
                foreach (var c in ToCells(r, reservePercent)) sb.Append("<td>").Append(Escape(c)).Append("</td>");
                sb.AppendLine("</tr>");
                violations += r.CutViolations;
            }
            sb.AppendLine("</table>");
            if (violations > 0)
                sb.AppendLine("<p><b>Внимание:</b> доборов с нарушением правил подрезки "
                    + "(кусок меньше 1/3 изделия или угол меньше 45 град): " + violations + "</p>");
            sb.AppendLine("</body></html>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Escape(string s)
        {
            // "&" is replaced first so the "&" inside the entities added by the later replacements
            // is not escaped a second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
