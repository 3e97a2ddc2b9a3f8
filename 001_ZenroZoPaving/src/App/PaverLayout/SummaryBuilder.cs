/*
 * Groups the pieces of several computed layouts into summary rows keyed by layout name, tile size
 * and material, then writes those rows out as a delimited text file or as a marked-up report.
 * Build walks every piece of every entry and counts it as plain, clipped, or clipped and flagged,
 * while also adding up its area. ToCells turns one row into seven display strings, including the
 * count with a percentage margin from ComputeWithMargin. Both save methods and the summary grid
 * use ToCells, so all three outputs agree column for column with Headers.
 */
using ZenroZo.Paving.Core.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.PaverLayout
{
    /// <summary>
    /// Pairs one layout's input with its computed result; Build reads Input for the row name and
    /// tile size and Cells.Pieces for the counts.
    /// </summary>
    public sealed class LayoutEntry
    {
        public LayoutInput Input;
        public LayoutResult Cells;
    }

    /// <summary>
    /// One row per distinct combination of layout name, size text and material; Build creates it on
    /// first sight and then only increments its counters.
    /// </summary>
    public sealed class SummaryRow
    {
        public string category;
        public string dimensions;
        public string kind;
        /// <summary>
        /// Pieces that are not clipped.
        /// </summary>
        public int plainCount;
        /// <summary>
        /// Clipped pieces, including the flagged ones, so flaggedCount is a subset of this and is
        /// never added to it.
        /// </summary>
        public int specialCount;
        public int flaggedCount;
        public double totalArea;
        /// <summary>
        /// Rounds to 9 decimals before the ceiling so tiny binary error just above a whole number
        /// does not add one piece; e.g. 15 plain + 5 special at 5% gives 20 × 1.05 = 21, and at 7%
        /// gives 21.4, which rounds up to 22.
        /// </summary>
        public int ComputeWithMargin(double percent) => (int)Math.Ceiling(Math.Round((plainCount + specialCount) * (1d + percent / 100d), 9));
    }

    public static class SummaryBuilder
    {
        public static List<SummaryRow> Build(IEnumerable<LayoutEntry> entries)
        {
            Dictionary<string, SummaryRow> rowsByKey = new Dictionary<string, SummaryRow>();
            foreach (LayoutEntry entry in entries)
            {
                LayoutInput layoutInput = entry.Input;
                // Each tile dimension is multiplied by 1000 before formatting, e.g. 0.2 becomes
                // 200, and the same text goes into both the key and the row.
                string size = string.Format(Strings.StringTable.Text230(), layoutInput.TileWidth * 1000.0, layoutInput.TileHeight * 1000.0, layoutInput.TileThickness * 1000.0);
                foreach (TilePiece piece in entry.Cells.Pieces)
                {
                    // Layouts that share a name and tile size pool their counts for each material;
                    // Text231 separates the three parts.
                    string key = layoutInput.Name + Strings.StringTable.Text231() + size + Strings.StringTable.Text231() + piece.MaterialName;
                    if (!rowsByKey.TryGetValue(key, out var row))
                    {
                        row = (rowsByKey[key] = new SummaryRow
                        {
                            category = layoutInput.Name,
                            dimensions = size,
                            kind = piece.MaterialName
                        });
                    }
                    // A clipped sliver counts toward both specialCount and flaggedCount, while an
                    // unclipped piece only counts toward plainCount.
                    if (piece.IsClipped)
                    {
                        row.specialCount++;
                        if (piece.IsSliver)
                        {
                            row.flaggedCount++;
                        }
                    }
                    else
                    {
                        row.plainCount++;
                    }
                    // Area is summed for every piece, whether it is clipped or not.
                    row.totalArea += piece.Area;
                }
            }
            // Sorts case-insensitively by name and then material; rows that differ only in size
            // keep the relative order the dictionary yields them in, because OrderBy is stable.
            return rowsByKey.Values.OrderBy((SummaryRow x) => x.category, StringComparer.OrdinalIgnoreCase).ThenBy((SummaryRow x) => x.kind, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public static class SummaryExporter
    {
        /// <summary>
        /// Seven captions in the same order as the cells built by ToCells; the summary grid also
        /// uses them as its column names.
        /// </summary>
        public static readonly string[] Headers = new string[7]
        {
            Strings.StringTable.Text258(),
            Strings.StringTable.Text259(),
            Strings.StringTable.Text189(),
            Strings.StringTable.Text260(),
            Strings.StringTable.Text261(),
            Strings.StringTable.Text262(),
            Strings.StringTable.Text263()
        };

        /// <summary>
        /// flaggedCount is not a column here; it only appears as a total in SaveReport, and the
        /// last cell depends on the percent passed in.
        /// </summary>
        public static string[] ToCells(SummaryRow row, double percent) => new string[7]
        {
            row.category,
            row.dimensions,
            row.kind,
            row.plainCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            row.specialCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            row.totalArea.ToString(Strings.StringTable.Text232(), System.Globalization.CultureInfo.InvariantCulture),
            row.ComputeWithMargin(percent).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        public static void SaveCsv(string path, List<SummaryRow> rows, double percent)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // One header line, then one line per row, with cells joined by the Text233 separator
            // and not passed through Escape.
            stringBuilder.AppendLine(string.Join(Strings.StringTable.Text233(), Headers));
            foreach (SummaryRow row in rows)
            {
                stringBuilder.AppendLine(string.Join(Strings.StringTable.Text233(), ToCells(row, percent)));
            }
            // Replaces any existing file and writes UTF-8 with a byte-order mark.
            System.IO.File.WriteAllText(path, stringBuilder.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        public static void SaveReport(string path, List<SummaryRow> rows, double percent)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine(Strings.StringTable.Text234());
            stringBuilder.AppendLine(Strings.StringTable.Text235());
            stringBuilder.AppendLine(Strings.StringTable.Text236());
            stringBuilder.AppendLine(Strings.StringTable.Text237());
            // Prints the margin percent with a fixed format string under the invariant culture, so
            // the decimal mark does not change with the user's locale.
            stringBuilder.AppendLine(Strings.StringTable.Text238() + percent.ToString(Strings.StringTable.Text239(), System.Globalization.CultureInfo.InvariantCulture) + Strings.StringTable.Text240());
            stringBuilder.AppendLine(Strings.StringTable.Text241());
            foreach (string header in Headers)
            {
                stringBuilder.Append(Strings.StringTable.Text242()).Append(Escape(header)).Append(Strings.StringTable.Text243());
            }
            stringBuilder.AppendLine(Strings.StringTable.Text244());
            // Adds up flaggedCount over all rows; the extra line after the table is written only
            // when this total is above zero.
            int flaggedTotal = 0;
            foreach (SummaryRow row in rows)
            {
                stringBuilder.Append(Strings.StringTable.Text245());
                string[] cells = ToCells(row, percent);
                for (int i = 0; i < cells.Length; i++)
                {
                    string text = cells[i];
                    stringBuilder.Append(Strings.StringTable.Text246()).Append(Escape(text)).Append(Strings.StringTable.Text247());
                }
                stringBuilder.AppendLine(Strings.StringTable.Text244());
                flaggedTotal += row.flaggedCount;
            }
            stringBuilder.AppendLine(Strings.StringTable.Text248());
            if (flaggedTotal > 0)
            {
                stringBuilder.AppendLine(Strings.StringTable.Text249() + flaggedTotal.ToString() + Strings.StringTable.Text250());
            }
            stringBuilder.AppendLine(Strings.StringTable.Text251());
            System.IO.File.WriteAllText(path, stringBuilder.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// Every header and cell in the report passes through here, and the three replacements run
        /// in sequence, so each one sees the output of the one before.
        /// </summary>
        private static string Escape(string text) => text.Replace(Strings.StringTable.Text252(), Strings.StringTable.Text253()).Replace(Strings.StringTable.Text254(), Strings.StringTable.Text255()).Replace(Strings.StringTable.Text256(), Strings.StringTable.Text257());
    }
}
