/*
 * Holds the settings for one passage: how the path is stepped, which parts of the output are
 * drawn, hatch transparency, plot scale, layer prefix and layer colours. The initializers are the
 * defaults. A new instance is used when no saved defaults file exists. When System.Text.Json reads
 * a file that lacks a property, that property keeps its initializer, so older settings files still
 * load.
 */
namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>Параметры расчёта и вывода проезда; значения по умолчанию — для «Сбросить».</summary>
    internal sealed class PassageSettings
    {
        /// <summary>Ведущая точка: 0 — передняя управляемая ось, 1 — задняя ось.</summary>
        public int LeadPoint { get; set; }
        public double AngleStepDeg { get; set; } = 2.0;
        public double MinStep { get; set; } = 0.1;
        public double MaxStep { get; set; } = 2.0;
        /// <summary>Равномерный шаг, м; 0 — шаг подбирается по углу.</summary>
        public double UniformStep { get; set; }
        public double PreRun { get; set; }
        /// <summary>
        /// PASSAGE always overwrites this value with the one from the saved defaults, so the value
        /// in the dialog has no effect. The same saved value is passed to PathReader while the path
        /// is picked.
        /// </summary>
        public double SagTolerance { get; set; } = 0.02;
        public bool RoundCorners { get; set; } = true;

        public bool DrawPath { get; set; } = true;
        public bool DrawBodyCorridor { get; set; } = true;
        public bool DrawWheelCorridor { get; set; } = true;
        public bool DrawClearanceCorridor { get; set; } = true;
        public double SafetyClearance { get; set; } = 0.5;
        public bool DrawFootprints { get; set; } = true;
        public double FootprintStep { get; set; } = 5.0;
        public double FootprintAngleDeg { get; set; } = 15.0;
        public bool DrawAxes { get; set; } = true;
        public bool DrawViolations { get; set; } = true;
        public bool DrawStamp { get; set; } = true;

        public bool HatchBodyCorridor { get; set; } = true;
        public bool HatchWheelCorridor { get; set; } = true;
        /// <summary>Прозрачность штриховок, %.</summary>
        public int BodyTransparency { get; set; } = 80;
        public int WheelTransparency { get; set; } = 50;

        public double PlotScale { get; set; } = 500.0;
        public string LayerPrefix { get; set; } = "Проезд_";

        /// <summary>Цвета новых слоёв (ACI).</summary>
        public int AxisColor { get; set; } = 4;
        /// <summary>
        /// In the ACI palette, 5 is blue, 3 is green, 8 is a grey and 1 is red.
        /// </summary>
        public int BodyColor { get; set; } = 5;
        public int WheelColor { get; set; } = 3;
        public int FootprintColor { get; set; } = 8;
        public int ViolationColor { get; set; } = 1;
    }
}
