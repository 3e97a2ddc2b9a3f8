/*
 * Stores named style settings as JSON files in one folder, by default the application's settings
 * folder. SanitizeFileName turns a style name into a file path. Every read goes through ReadFile,
 * Deserialize and Normalize, so an unreadable or malformed file becomes null. A loaded style has
 * blank layer styles and too-small numbers filled in from a fresh default style. Saving, exporting
 * and importing all write JSON with the default serializer options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenroZo.Cartogram.Core.Model;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Каталог сохранённых стилей: по одному JSON-файлу на стиль. Ключ стиля — его имя
    /// (<see cref="StyleSettings.Name"/>); имена, недопустимые как имена файлов, заменяются.
    /// </summary>
    internal sealed class StyleSettingsRepository
    {
        private readonly string folder;

        public StyleSettingsRepository() : this(AppPaths.GetSettingsFolder())
        {
        }

        public StyleSettingsRepository(string folder)
        {
            this.folder = folder;
        }

        public List<string> ListNames()
        {
            var list = new List<string>();
            if (!Directory.Exists(this.folder))
                return list;
            // Names come from each file's JSON, not from its file name. Files that fail to read or
            // have no name are skipped, and two files holding the same name both appear.
            foreach (string path in Directory.GetFiles(this.folder, StringTable.GetString354()))
            {
                StyleSettings styleSettings = ReadFile(path);
                if (styleSettings != null && !string.IsNullOrEmpty(styleSettings.Name))
                    list.Add(styleSettings.Name);
            }
            list.Sort(System.StringComparer.CurrentCultureIgnoreCase);
            return list;
        }

        public StyleSettings Load(string name)
        {
            // Lookup goes through the sanitized name, so Load("a/b") reads the file saved for
            // "a_b".
            string path = this.GetPath(name);
            if (!File.Exists(path))
                return null;
            return ReadFile(path);
        }

        public void Save(StyleSettings settings)
        {
            // Creating the folder first lets a save succeed when the folder does not exist yet. An
            // existing file with the same sanitized name is overwritten.
            Directory.CreateDirectory(this.folder);
            File.WriteAllText(this.GetPath(settings.Name), Serialize(settings), Encoding.UTF8);
        }

        public void Delete(string name)
        {
            string path = this.GetPath(name);
            if (File.Exists(path))
                File.Delete(path);
        }

        public bool ExportTo(string name, string targetPath)
        {
            // Going through Load means the exported file holds the normalized style, not the
            // stored text. False means no readable style exists under that name.
            StyleSettings styleSettings = this.Load(name);
            if (styleSettings == null)
                return false;
            File.WriteAllText(targetPath, Serialize(styleSettings), Encoding.UTF8);
            return true;
        }

        public bool Import(string sourcePath)
        {
            // The source may be any path. A named style is saved into the folder under its own
            // name, replacing any style with the same sanitized name.
            StyleSettings styleSettings = ReadFile(sourcePath);
            if (styleSettings == null || string.IsNullOrEmpty(styleSettings.Name))
                return false;
            this.Save(styleSettings);
            return true;
        }

        private string GetPath(string name)
        {
            return Path.Combine(this.folder, SanitizeFileName(name) + StringTable.GetString298());
        }

        internal static string SanitizeFileName(string name)
        {
            // A null or empty name maps to a fixed fallback. Otherwise each invalid file-name
            // character becomes an underscore and outer whitespace is trimmed, so " a/b " gives
            // "a_b".
            if (string.IsNullOrEmpty(name))
                return StringTable.GetString355();
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            char[] array = name.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (Array.IndexOf(invalidFileNameChars, array[i]) >= 0)
                    array[i] = '_';
            }
            return new string(array).Trim();
        }

        private static StyleSettings ReadFile(string path)
        {
            // Any exception here, such as a missing file, an access error or bad content, is
            // reported as null.
            try
            {
                return Deserialize(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Serialize(StyleSettings settings)
        {
            return JsonSerializer.Serialize(settings);
        }

        private static StyleSettings Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                // Deserialization errors also give null, and a JSON literal null passes through
                // Normalize as null.
                return Normalize(JsonSerializer.Deserialize<StyleSettings>(json));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static StyleSettings Normalize(StyleSettings settings)
        {
            if (settings == null)
                return null;
            StyleSettings styleSettings = DefaultStyles.CreateDefault();
            FillLayerStyle(settings.ProjectElevation, styleSettings.ProjectElevation);
            FillLayerStyle(settings.FactElevation, styleSettings.FactElevation);
            FillLayerStyle(settings.WorkElevation, styleSettings.WorkElevation);
            FillLayerStyle(settings.FillOverlay, styleSettings.FillOverlay);
            FillLayerStyle(settings.CutOverlay, styleSettings.CutOverlay);
            if (settings.WorkCutColorIndex <= 0)
                settings.WorkCutColorIndex = styleSettings.WorkCutColorIndex;
            // Text heights under 0.5 mm, and any zero or negative colour index, scale, angle or
            // transparency, are replaced by defaults; a saved angle of 0 therefore loads as the
            // default angle.
            if (settings.ElevationHeightMm < 0.5)
                settings.ElevationHeightMm = styleSettings.ElevationHeightMm;
            if (settings.VolumeHeightMm < 0.5)
                settings.VolumeHeightMm = styleSettings.VolumeHeightMm;
            if (string.IsNullOrEmpty(settings.CutHatchPattern))
                settings.CutHatchPattern = styleSettings.CutHatchPattern;
            if (settings.CutHatchScaleMm <= 0.0)
                settings.CutHatchScaleMm = styleSettings.CutHatchScaleMm;
            if (settings.CutHatchAngleDeg <= 0.0)
                settings.CutHatchAngleDeg = styleSettings.CutHatchAngleDeg;
            if (string.IsNullOrEmpty(settings.FillHatchPattern))
                settings.FillHatchPattern = styleSettings.FillHatchPattern;
            if (settings.FillHatchScaleMm <= 0.0)
                settings.FillHatchScaleMm = styleSettings.FillHatchScaleMm;
            if (settings.FillHatchAngleDeg <= 0.0)
                settings.FillHatchAngleDeg = styleSettings.FillHatchAngleDeg;
            if (settings.OverlayTransparencyPercent <= 0.0)
                settings.OverlayTransparencyPercent = styleSettings.OverlayTransparencyPercent;
            return settings;
        }

        private static void FillLayerStyle(LayerStyle target, LayerStyle defaults)
        {
            // A layer style with a non-empty layer name is kept as it is. One with a blank name
            // gets all four properties from the default, even those that were already set.
            if (!string.IsNullOrEmpty(target.LayerName))
                return;
            target.LayerName = defaults.LayerName;
            target.ColorIndex = defaults.ColorIndex;
            target.Linetype = defaults.Linetype;
            target.LineWeight = defaults.LineWeight;
        }
    }
}
