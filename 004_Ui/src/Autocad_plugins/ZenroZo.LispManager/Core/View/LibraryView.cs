/*
 * Turns the scanned file list and the settings into the ordered groups of the library tree. A
 * non-blank search yields a single results group. Otherwise the groups come in this order:
 * favourites, most-run files, one group per configured category, uncategorised files, then missing
 * files. Every group goes through Sort, which applies the settings' sort mode and breaks ties by
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;

namespace ZenroZo.LispManager.Core.View
{
    public sealed class LibraryGroup
    {
        public LibraryGroup(string title, List<LispFile> files)
        {
            Title = title;
            Files = files;
        }

        public string Title { get; private set; }
        public List<LispFile> Files { get; private set; }
    }

    // Дерево библиотеки: служебные группы и категории в порядке настроек, файлы в выбранной сортировке.
    public static class LibraryView
    {
        private const int FrequentCount = 5;

        public static List<LibraryGroup> Build(IList<LispFile> files, LibraryConfig config, string search)
        {
            var groups = new List<LibraryGroup>();
            // Null or whitespace-only search counts as no search.
            string text = (search ?? "").Trim();
            if (text.Length > 0)
            {
                // Search also covers missing files and matches file names or command names as
                // substrings, ignoring case.
                groups.Add(new LibraryGroup("Результаты поиска", Sort(files.Where(f => Matches(f, text)), config)));
                return groups;
            }

            // Missing files are kept out of every group except the last one.
            var found = files.Where(f => !f.Missing).ToList();

            var favorites = Sort(found.Where(f => config.IsFavorite(f.Path)), config);
            // Favourites, frequent and missing groups are added only when non-empty, while each
            // category group and the uncategorised group is added even when empty.
            if (favorites.Count > 0) groups.Add(new LibraryGroup("Избранное", favorites));

            // Picks up to five files with the most runs, then re-sorts them by the current mode,
            // so in Name mode they appear alphabetically rather than by count. Files never run do
            // not enter.
            var frequent = found.Where(f => config.TotalRuns(f.Path) > 0)
                .OrderByDescending(f => config.TotalRuns(f.Path)).Take(FrequentCount);
            var frequentSorted = Sort(frequent, config);
            if (frequentSorted.Count > 0) groups.Add(new LibraryGroup("Часто используемые", frequentSorted));

            foreach (var category in config.Categories)
                groups.Add(new LibraryGroup(category, Sort(found.Where(f => CategoriesOf(f, config).Contains(category)), config)));

            // A file whose stored categories are all absent from the category list counts as
            // uncategorised.
            groups.Add(new LibraryGroup("Без категории", Sort(found.Where(f => CategoriesOf(f, config).Count == 0), config)));

            var missing = Sort(files.Where(f => f.Missing), config);
            if (missing.Count > 0) groups.Add(new LibraryGroup("Не найдено", missing));
            return groups;
        }

        private static bool Matches(LispFile file, string text)
        {
            return file.DisplayName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || file.Commands.Any(c => c.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Категории файла, которые есть в списке категорий.
        private static List<string> CategoriesOf(LispFile file, LibraryConfig config)
        {
            FileMeta meta;
            if (!config.Files.TryGetValue(file.Path, out meta)) return new List<string>();
            // Category names kept in a file's metadata but no longer in the settings list are
            // ignored.
            return meta.Categories.Where(c => config.Categories.Contains(c)).ToList();
        }

        private static List<LispFile> Sort(IEnumerable<LispFile> files, LibraryConfig config)
        {
            IOrderedEnumerable<LispFile> sorted;
            switch (config.SortMode)
            {
                case SortMode.Runs: sorted = files.OrderByDescending(f => config.TotalRuns(f.Path)); break;
                // Files never run get DateTime.MinValue and sort last.
                case SortMode.LastRun: sorted = files.OrderByDescending(f => config.LastRun(f.Path) ?? DateTime.MinValue); break;
                case SortMode.Modified: sorted = files.OrderByDescending(f => f.Modified); break;
                // Name mode: the constant key leaves all items equal, so ThenBy orders purely by
                // display name.
                default: sorted = files.OrderBy(f => 0); break;
            }
            // The culture-aware, case-insensitive comparison orders Cyrillic and Latin names as
            // the user's locale does.
            return sorted.ThenBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
