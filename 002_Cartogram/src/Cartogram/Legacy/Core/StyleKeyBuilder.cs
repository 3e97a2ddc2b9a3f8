/*
 * Builds layer names that encode both a region name and its style. Each name is a fixed prefix, an
 * FNV-1a hash of the region name, a separator, and a hash of a signature built from the style
 * settings for that layer. The signature starts with SignatureVersion, so raising that constant
 * changes every generated name. Node and face signatures use different settings, so changing a
 * volume setting leaves node layer names unchanged.
 */
using System.Text;
using ZenroZo.Cartogram.Core.Model;
using Resources;

namespace Cartogram2
{
    internal static class StyleKeyBuilder
    {
        public const string NodeLayerName = "Картограмма_Узел";

        public const string FaceLayerName = "Картограмма_Фигура";

        private const int SignatureVersion = 5;

        /// <summary>
        /// Equal names and equal node settings always give the same layer name; a different name or
        /// setting changes it unless the hashes collide.
        /// </summary>
        public static string BuildNodeLayerName(string name, StyleSettings settings)
        {
            return StringTable.GetString357() + HashName(name) + StringTable.GetString38() + BuildNodeSignature(settings);
        }

        public static string BuildFaceLayerName(string name, StyleSettings settings)
        {
            return StringTable.GetString358() + HashName(name) + StringTable.GetString38() + BuildFaceSignature(settings);
        }

        public static string WrapWithMarkers(string name)
        {
            return StringTable.GetString38() + HashName(name) + StringTable.GetString38();
        }

        private static string HashName(string name)
        {
            return Hash(name ?? StringTable.GetString7());
        }

        /// <summary>
        /// Matches names by their start, using an ordinal, case-sensitive comparison; a null name
        /// gives false.
        /// </summary>
        public static bool IsCartogramLayer(string layerName)
        {
            return layerName != null && (layerName.StartsWith(StringTable.GetString359(), System.StringComparison.Ordinal) || layerName.StartsWith(StringTable.GetString360(), System.StringComparison.Ordinal));
        }

        public static string BuildNodeSignature(StyleSettings settings)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(SignatureVersion).Append(';');
            // The height text, including the suffix that FormatMm adds, is followed directly by
            // the digit count.
            stringBuilder.Append(FormatMm(settings.ElevationHeightMm));
            stringBuilder.Append(settings.ElevationDigits).Append(';');
            stringBuilder.Append(settings.ProjectElevation.LayerName).Append('|');
            stringBuilder.Append(settings.FactElevation.LayerName).Append('|');
            stringBuilder.Append(settings.WorkElevation.LayerName).Append('|');
            stringBuilder.Append(settings.Nodes.LayerName);
            return Hash(stringBuilder.ToString());
        }

        public static string BuildFaceSignature(StyleSettings settings)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(SignatureVersion).Append(';');
            stringBuilder.Append(FormatMm(settings.VolumeHeightMm));
            // Each flag contributes one of two table strings, in the fixed order cell number,
            // areas, volumes.
            stringBuilder.Append(settings.ShowCellNumber ? StringTable.GetString361() : StringTable.GetString191());
            stringBuilder.Append(settings.ShowAreas ? StringTable.GetString361() : StringTable.GetString191());
            stringBuilder.Append(settings.ShowVolumes ? StringTable.GetString361() : StringTable.GetString191());
            stringBuilder.Append(settings.Volumes.LayerName);
            return Hash(stringBuilder.ToString());
        }

        private static string FormatMm(double value)
        {
            return value.ToString(StringTable.GetString362(), System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetString363();
        }

        /// <summary>
        /// Хэш FNV-1a (32 бита) строки.
        /// </summary>
        private static string Hash(string text)
        {
            uint value = 2166136261u;
            for (int i = 0; i < text.Length; i++)
            {
                // Each UTF-16 char is XORed into the value, which is then multiplied by the FNV
                // prime and kept to 32 bits. An empty string returns the offset basis 2166136261
                // unchanged.
                value = (uint)((value ^ text[i]) * 16777619);
            }
            return value.ToString(StringTable.GetString364(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
