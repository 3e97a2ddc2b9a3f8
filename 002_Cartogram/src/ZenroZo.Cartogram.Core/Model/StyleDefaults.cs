/*
 * Builds a new default style settings object on each call, with one layer definition per drawing
 * element plus text, hatch and label-layout options.
 */
namespace ZenroZo.Cartogram.Core.Model
{
    internal static class StyleDefaults
    {
        public static StyleSettings Create()
        {
            // Every layer uses the Continuous linetype and the same line weight except the zero
            // line, which is dashed and has its own weight. Cut hatching is on and fill hatching
            // off by default. Both hatches use the same pattern and scale, with angles of 45 and
            // 135 degrees, so if both are enabled their lines run at right angles.
            return new StyleSettings
            {
                Name = "Стандартный",
                Grid = Layer("Картограмма_Сетка", 7, "Continuous", -3),
                Nodes = Layer("Картограмма_Узлы", 7, "Continuous", -3),
                ProjectElevation = Layer("Картограмма_Отметки_Проектные", 1, "Continuous", -3),
                FactElevation = Layer("Картограмма_Отметки_Фактические", 7, "Continuous", -3),
                WorkElevation = Layer("Картограмма_Отметки_Рабочие", 5, "Continuous", -3),
                WorkCutColorIndex = 1,
                Volumes = Layer("Картограмма_Объёмы", 7, "Continuous", -3),
                ZeroLine = Layer("Картограмма_Нулевая линия", 1, "DASHED", 13),
                Contour = Layer("Картограмма_Контур", 2, "Continuous", -3),
                FillHatch = Layer("Картограмма_Насыпь", 30, "Continuous", -3),
                CutHatch = Layer("Картограмма_Выемка", 5, "Continuous", -3),
                FillOverlay = Layer("Картограмма_Насыпь_Заливка", 30, "Continuous", -3),
                CutOverlay = Layer("Картограмма_Выемка_Заливка", 5, "Continuous", -3),
                ElevationDigits = 2,
                VolumeDigits = 0,
                ElevationHeightMm = 2.5,
                VolumeHeightMm = 3.5,
                ShowPlusForWork = true,
                ShowAreas = false,
                ShowCellNumber = true,
                ShowVolumes = true,
                HatchCut = true,
                HatchFill = false,
                CutHatchPattern = "ANSI31",
                CutHatchScaleMm = 2.0,
                CutHatchAngleDeg = 45.0,
                FillHatchPattern = "ANSI31",
                FillHatchScaleMm = 2.0,
                FillHatchAngleDeg = 135.0,
                HatchOverlayEnabled = true,
                OverlayTransparencyPercent = 85.0,
                PlotScale = 500d,
                AutoLayout = true,
                LayoutIterations = 24,
                MaxShiftFactor = 0.5,
                AutoRecalculate = false
            };
        }

        /// <summary>
        /// Packs a layer name, color index, linetype name and line weight into a LayerStyle.
        /// </summary>
        private static LayerStyle Layer(string name, short color, string linetype, short weight)
        {
            return new LayerStyle { LayerName = name, ColorIndex = color, Linetype = linetype, LineWeight = weight };
        }
    }
}
