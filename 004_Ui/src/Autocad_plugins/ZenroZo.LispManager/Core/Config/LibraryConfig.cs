/*
 * Holds the library's saved settings and per-file metadata and maps them to an indented JSON file,
 * with enums written as names. Load returns the deserialized object, or a fresh empty one when no
 * file exists or after moving an unreadable file aside; Save writes the whole object back. The
 * path-keyed lookups (EnsureMeta, TotalRuns, LastRun, IsFavorite) all go through one dictionary
 * that compares keys ignoring case, so paths differing only in letter case share one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenroZo.LispManager.Core.Config
{
    public enum SortMode
    {
        Name,
        Runs,
        LastRun,
        Modified
    }

    // Сведения о файле библиотеки: его категории, запуски по командам, последний запуск.
    public sealed class FileMeta
    {
        public List<string> Categories { get; set; } = new List<string>();
        /// <summary>
        /// Run counts keyed by command name; a file's total is the sum of these values.
        /// </summary>
        public Dictionary<string, int> Runs { get; set; } = new Dictionary<string, int>();
        public DateTime? LastRun { get; set; }
        public bool Favorite { get; set; }
    }

    // Настройки библиотеки (library.json в профиле пользователя): папки-источники, категории, сведения о файлах.
    public sealed class LibraryConfig
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private Dictionary<string, FileMeta> _files = new Dictionary<string, FileMeta>(StringComparer.OrdinalIgnoreCase);

        public SortMode SortMode { get; set; }
        public List<string> Sources { get; set; } = new List<string>();
        public List<string> Categories { get; set; } = new List<string>();

        public Dictionary<string, FileMeta> Files
        {
            get { return _files; }
            // The setter copies the incoming dictionary into a new one that ignores case, whatever
            // comparer the incoming one has, so lookups stay case-insensitive after
            // deserialization; a null value throws from the Dictionary constructor.
            set { _files = new Dictionary<string, FileMeta>(value, StringComparer.OrdinalIgnoreCase); }
        }

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZenroZo", "LispManager", "library.json");
            }
        }

        /// <summary>
        /// Returns the stored entry or creates and stores an empty one, so callers can change the
        /// result in place and a later Save persists it.
        /// </summary>
        public FileMeta EnsureMeta(string path)
        {
            FileMeta meta;
            if (!_files.TryGetValue(path, out meta))
            {
                meta = new FileMeta();
                _files[path] = meta;
            }
            return meta;
        }

        /// <summary>
        /// Files with no entry count as 0 runs; e.g. Runs {A: 2, B: 3} gives 5.
        /// </summary>
        public int TotalRuns(string path)
        {
            FileMeta meta;
            return _files.TryGetValue(path, out meta) ? meta.Runs.Values.Sum() : 0;
        }

        public DateTime? LastRun(string path)
        {
            FileMeta meta;
            return _files.TryGetValue(path, out meta) ? meta.LastRun : null;
        }

        public bool IsFavorite(string path)
        {
            FileMeta meta;
            return _files.TryGetValue(path, out meta) && meta.Favorite;
        }

        // Повреждённый файл откладывается рядом как library.bad.json, библиотека начинается заново.
        public static LibraryConfig Load(string path, out bool wasCorrupt)
        {
            wasCorrupt = false;
            // An absent file is not treated as corrupt: wasCorrupt stays false and nothing is
            // created on disk.
            if (!File.Exists(path)) return new LibraryConfig();
            try
            {
                var config = JsonSerializer.Deserialize<LibraryConfig>(File.ReadAllText(path), Options);
                // A JSON literal null deserializes to null and falls through to the corrupt-file
                // path, like a JsonException.
                if (config != null) return config;
            }
            catch (JsonException) { }

            // ChangeExtension replaces only the last extension, so library.json becomes
            // library.bad.json; an earlier copy with that name is overwritten by the Copy below.
            string bad = Path.ChangeExtension(path, ".bad.json");
            File.Copy(path, bad, true);
            File.Delete(path);
            wasCorrupt = true;
            return new LibraryConfig();
        }

        public void Save(string path)
        {
            // Creates the settings folder on first save; does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }
    }
}
