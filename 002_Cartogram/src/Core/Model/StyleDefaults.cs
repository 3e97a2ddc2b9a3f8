/*
 * Builds the default style set that ModelJson.FromDto starts from before overlaying stored values.
 * Each layer gets its own name from the string table and a color index, and all layers except the
 * zero line share one linetype and line weight -3. The remaining options get fixed values.
 */
namespace Cartogram2
{
    using ZenroZo.Cartogram.Core.Model;

    static class DefaultStyles
    {
        /// <summary>
        /// The object initializer runs after the StyleSettings constructor and sets every property,
        /// so none of the constructor's values remain; AutoLayout, for one, ends up true here
        /// although the constructor leaves it false. Each call builds new LayerStyle objects, so a
        /// caller may change the returned style without affecting later calls.
        /// </summary>
        public static StyleSettings CreateDefault()
        {
            // Only the zero line uses a different linetype and line weight 13. Fill hatch and fill
            // overlay share color 30, and cut hatch and cut overlay share color 5. Both hatch
            // patterns default to the same string-table entry, at angles 45 and 135.
            return new StyleSettings
            {
                Name = Resources.StringTable.GetString189(),
                Grid = CreateLayer(Resources.StringTable.GetString365(), 7, Resources.StringTable.GetString366(), -3),
                Nodes = CreateLayer(Resources.StringTable.GetString367(), 7, Resources.StringTable.GetString366(), -3),
                ProjectElevation = CreateLayer(Resources.StringTable.GetString368(), 1, Resources.StringTable.GetString366(), -3),
                FactElevation = CreateLayer(Resources.StringTable.GetString369(), 7, Resources.StringTable.GetString366(), -3),
                WorkElevation = CreateLayer(Resources.StringTable.GetString370(), 5, Resources.StringTable.GetString366(), -3),
                WorkCutColorIndex = 1,
                Volumes = CreateLayer(Resources.StringTable.GetString371(), 7, Resources.StringTable.GetString366(), -3),
                ZeroLine = CreateLayer(Resources.StringTable.GetString372(), 1, Resources.StringTable.GetString373(), 13),
                Contour = CreateLayer(Resources.StringTable.GetString374(), 2, Resources.StringTable.GetString366(), -3),
                FillHatch = CreateLayer(Resources.StringTable.GetString375(), 30, Resources.StringTable.GetString366(), -3),
                CutHatch = CreateLayer(Resources.StringTable.GetString376(), 5, Resources.StringTable.GetString366(), -3),
                FillOverlay = CreateLayer(Resources.StringTable.GetString377(), 30, Resources.StringTable.GetString366(), -3),
                CutOverlay = CreateLayer(Resources.StringTable.GetString378(), 5, Resources.StringTable.GetString366(), -3),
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
                CutHatchPattern = Resources.StringTable.GetString271(),
                CutHatchScaleMm = 2,
                CutHatchAngleDeg = 45,
                FillHatchPattern = Resources.StringTable.GetString271(),
                FillHatchScaleMm = 2,
                FillHatchAngleDeg = 135,
                HatchOverlayEnabled = true,
                OverlayTransparencyPercent = 85,
                PlotScale = 500,
                AutoLayout = true,
                LayoutIterations = 24,
                MaxShiftFactor = 0.5,
                AutoRecalculate = false
            };
        }

        /// <summary>
        /// Packs the four given layer values into a new LayerStyle, replacing all of the values the
        /// LayerStyle constructor sets.
        /// </summary>
        private static LayerStyle CreateLayer(string layerName, short colorIndex, string linetype, short lineWeight)
        {
            return new LayerStyle
            {
                LayerName = layerName,
                ColorIndex = colorIndex,
                Linetype = linetype,
                LineWeight = lineWeight
            };
        }
    }
}
