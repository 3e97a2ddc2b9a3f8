/*
 * Builds the label/value rows of the title block for a vehicle passage: a heading row, the
 * vehicle's identity and dimensions, path figures, and extra rows that appear only when the check
 * summary reports a fold angle or violations. Every number goes through Number, which gives two
 * decimals and a comma separator on any machine culture. Radii go through Radius, which prints an
 * unbounded radius as a word. StampLine marks the heading by a missing label and prints other rows
 * as "label: value".
 */
using System.Collections.Generic;
using System.Globalization;
using ZenroZo.VehiclePassage.Core.Check;
using ZenroZo.VehiclePassage.Core.Kinematics;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Core.Report
{
    /// <summary>
    /// Строки основной надписи (см. §10.2): таблица «Проезд ТС», модель ТС, габариты и итоги проверки.
    /// </summary>
    internal static class StampLayout
    {
        public const string Heading = "Проезд ТС";

        /// <summary>
        /// The order of rows is the order of the Add calls below. Rows whose data is absent are
        /// skipped, not left blank.
        /// </summary>
        public static IList<StampLine> Build(
            Vehicle vehicle, ICenterline path, IList<VehicleState> states, CheckSummary summary)
        {
            var lines = new List<StampLine>();
            // A null label makes this row a heading, so ToString prints the text alone.
            lines.Add(new StampLine(null, Heading));
            lines.Add(new StampLine("Модель ТС", vehicle.Name));
            lines.Add(new StampLine("Категория", vehicle.Category));
            if (!string.IsNullOrEmpty(vehicle.Source))
            {
                lines.Add(new StampLine("Источник габаритов", vehicle.Source));
            }
            // With no units, the width falls back to 0.0 and the wheelbase and minimum-radius rows
            // are left out, so Units[0] is never read from an empty list.
            var lead = vehicle.Units.Count > 0 ? vehicle.Units[0] : null;
            lines.Add(new StampLine("Габариты, м",
                Number(VehicleGeometry.OverallLength(vehicle)) + " x " + Number(lead == null ? 0.0 : lead.Width)));
            if (lead != null)
            {
                lines.Add(new StampLine("База ведущего звена, м", Number(VehicleGeometry.Wheelbase(lead))));
                lines.Add(new StampLine("Мин. радиус ТС, м", Radius(VehicleGeometry.MinTurnRadius(lead))));
            }
            lines.Add(new StampLine("Мин. радиус пути, м", Radius(summary.MinPathRadius)));
            lines.Add(new StampLine("Длина пути, м", Number(path.Length)));
            lines.Add(new StampLine("Шагов расчёта", states.Count.ToString(CultureInfo.InvariantCulture)));
            // A fold angle of zero or below leaves out the row entirely.
            if (summary.MaxFoldAngleDeg > 0)
            {
                lines.Add(new StampLine("Макс. угол складывания, град.", Number(summary.MaxFoldAngleDeg)));
            }
            if (summary.RadiusViolationCount > 0)
            {
                lines.Add(new StampLine("Радиус меньше допустимого", summary.RadiusViolationCount.ToString(CultureInfo.InvariantCulture) + " уч., " + Number(summary.RadiusViolationLength) + " м"));
            }
            if (summary.FoldViolationCount > 0)
            {
                lines.Add(new StampLine("Складывание сверх предела", summary.FoldViolationCount.ToString(CultureInfo.InvariantCulture) + " уч., " + Number(summary.FoldViolationLength) + " м"));
            }
            return lines;
        }

        /// <summary>
        /// Formats with the invariant culture first, so there is always a dot to replace: 12.345
        /// becomes "12.35", then "12,35".
        /// </summary>
        public static string Number(double value)
        {
            return value.ToString("F2", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        private static string Radius(double value)
        {
            // An infinite value or one above 1e6 counts as a straight line: 2e6 prints the word,
            // while 15.5 prints "15,50".
            if (double.IsInfinity(value) || value > 1e6)
            {
                return "прямая";
            }
            return Number(value);
        }
    }

    internal sealed class StampLine
    {
        public string Label;
        public string Value;

        public StampLine(string label, string value)
        {
            Label = label;
            Value = value;
        }

        /// <summary>
        /// An empty label counts as a heading as well as a null one.
        /// </summary>
        public bool IsHeading
        {
            get { return string.IsNullOrEmpty(Label); }
        }

        public override string ToString()
        {
            return IsHeading ? Value : Label + ": " + Value;
        }
    }
}
