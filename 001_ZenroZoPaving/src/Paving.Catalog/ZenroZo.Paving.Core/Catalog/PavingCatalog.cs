/*
 * Builds the paver list from a JSON resource inside the assembly, overlaid by an optional JSON
 * file under the user's application-data folder, and writes specs back to that file. Load reads
 * the built-in entries first and the user entries second, merging by case-insensitive name so that
 * a later entry replaces an earlier one in the same position. Parse and LoadUser turn any read or
 * parse error into an empty list. Only a missing built-in resource throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Strings;

namespace ZenroZo.Paving.Core.Catalog
{
    public static class PavingCatalog
    {
        /// <summary>
        /// JSON shape shared by both files: one top-level property named exactly "specs", since the
        /// default serializer options match property names case-sensitively.
        /// </summary>
        private sealed class CatalogFile
        {
            public List<PaverSpec> specs { get; set; }
        }

        /// <summary>
        /// Three string-table segments under the roaming application-data folder, recomputed on
        /// every access.
        /// </summary>
        public static string UserPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.Text341(),
                    StringTable.Text342(),
                    StringTable.Text343());
            }
        }

        public static List<PaverSpec> Load()
        {
            var specs = new List<PaverSpec>();
            // Maps each kept name to its slot in specs. OrdinalIgnoreCase makes "Brick" and
            // "BRICK" the same entry.
            var indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Built-in first, then user: a user entry with the same name replaces the
            // built-in one.
            foreach (var spec in LoadEmbedded().Concat(LoadUser()))
            {
                // Unusable entries are dropped before merging, so they neither add nor replace.
                // Example: a user "Brick" with no colours leaves the built-in "Brick" in place.
                if (spec == null || string.IsNullOrWhiteSpace(spec.Name) || spec.Colors == null || spec.Colors.Count == 0)
                    continue;

                int existing;
                // A match overwrites the slot, so the replacement keeps the built-in's position.
                // Duplicates within one file also resolve to the last one read.
                if (indexByName.TryGetValue(spec.Name, out existing))
                    specs[existing] = spec;
                else
                {
                    indexByName[spec.Name] = specs.Count;
                    specs.Add(spec);
                }
            }

            return specs;
        }

        public static void SaveUser(List<PaverSpec> specs)
        {
            // Creates any missing folders on the path; it does nothing if they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(UserPath));
            // Overwrites the whole file, so only the specs passed in remain in it.
            File.WriteAllText(UserPath, Serialize(new CatalogFile { specs = specs }));
        }

        private static List<PaverSpec> LoadEmbedded()
        {
            using (Stream stream = OpenBuiltIn())
            using (var reader = new StreamReader(stream))
                return Parse(reader.ReadToEnd());
        }

        private static Stream OpenBuiltIn()
        {
            Assembly assembly = typeof(PavingCatalog).Assembly;

            foreach (string name in assembly.GetManifestResourceNames())
            {
                // The first resource whose name ends with the suffix wins, compared ordinally.
                if (name.EndsWith(StringTable.Text344(), StringComparison.Ordinal))
                    return assembly.GetManifestResourceStream(name);
            }

            throw new InvalidOperationException(StringTable.Text345());
        }

        private static List<PaverSpec> LoadUser()
        {
            try
            {
                if (!File.Exists(UserPath))
                    return new List<PaverSpec>();

                return Parse(File.ReadAllText(UserPath));
            }
            catch
            {
                // A corrupt user catalog must never break the plugin; the built-in one remains.
                return new List<PaverSpec>();
            }
        }

        /// <summary>
        /// A JSON literal null, a missing specs property or malformed text all give an empty list.
        /// Null elements inside the list pass through here and are filtered by Load.
        /// </summary>
        private static List<PaverSpec> Parse(string json)
        {
            try
            {
                var file = JsonSerializer.Deserialize<CatalogFile>(json);
                return file != null && file.specs != null ? file.specs : new List<PaverSpec>();
            }
            catch
            {
                return new List<PaverSpec>();
            }
        }

        private static string Serialize(CatalogFile file)
        {
            return JsonSerializer.Serialize(file);
        }
    }
}
