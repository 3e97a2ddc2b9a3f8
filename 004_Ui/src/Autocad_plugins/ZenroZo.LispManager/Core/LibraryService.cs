/*
 * Keeps one process-wide library: the settings, loaded from the default path the first time
 * Instance is read, and the latest list of .lsp files found in the source folders. RescanAsync
 * snapshots the source and known-path lists, scans on a thread-pool thread, swaps the result into
 * Files and raises ScanCompleted on that thread, so handlers have to marshal to the UI themselves.
 * Changes made through Config are written to disk by SaveConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;

namespace ZenroZo.LispManager.Core
{
    // Библиотека лиспов: файлы .lsp из папок-источников и настройки библиотеки.
    public sealed class LibraryService
    {
        private static LibraryService _instance;

        private readonly string _configPath;
        private IList<LispFile> _files = new List<LispFile>();

        private LibraryService(string configPath)
        {
            _configPath = configPath;
            bool corrupt;
            Config = LibraryConfig.Load(configPath, out corrupt);
            ConfigWasCorrupt = corrupt;
        }

        public static LibraryService Instance
        {
            get { return _instance ?? (_instance = new LibraryService(LibraryConfig.DefaultPath)); }
        }

        public event EventHandler ScanCompleted;

        public LibraryConfig Config { get; private set; }
        public bool ConfigWasCorrupt { get; private set; }
        public IList<LispFile> Files { get { return _files; } }

        public void SaveConfig()
        {
            Config.Save(_configPath);
        }

        // Просмотр источников в фоне; по окончании - ScanCompleted (из фонового потока).
        public Task RescanAsync()
        {
            // Copies are taken on the calling thread so the background scan does not read lists
            // that the UI may change meanwhile.
            var sources = Config.Sources.ToList();
            var known = Config.Files.Keys.ToList();
            return Task.Run(() =>
            {
                // Files is replaced as a whole rather than filled in place, so a reader sees
                // either the old list or the new one.
                _files = Scan(sources, known);
                var handler = ScanCompleted;
                if (handler != null) handler(this, EventArgs.Empty);
            });
        }

        // Файлы источников (с подпапками); файлы со сведениями в настройках, которых в источниках больше нет, - Missing.
        private static IList<LispFile> Scan(List<string> sources, List<string> known)
        {
            var files = new List<LispFile>();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources.Where(Directory.Exists))
            {
                foreach (var path in Directory.GetFiles(source, "*.lsp", SearchOption.AllDirectories))
                {
                    // Overlapping sources, one folder inside another, report the same file twice;
                    // the set, which ignores case, keeps the first occurrence.
                    if (!found.Add(path)) continue;
                    files.Add(LispFile.Read(path));
                }
            }

            foreach (var path in known)
            {
                // A known path becomes a Missing entry only if it lies under a current source;
                // metadata for folders no longer listed as sources produces no entry at all.
                if (found.Contains(path) || !sources.Any(s => IsUnder(path, s))) continue;
                files.Add(new LispFile(path) { Missing = true });
            }
            return files;
        }

        private static bool IsUnder(string path, string folder)
        {
            // The appended separator stops C:\Lisp from matching C:\Lisp2\a.lsp, and trimming
            // first makes C:\Lisp\ give the same prefix.
            string prefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
