/*
 * Checks the rules of the LISP library that need no UI: extracting c: commands from source text,
 * building the palette's groups from files and config, ordering files under each sort mode, and
 * saving and loading the config file. Files are built in memory with /lib paths and fixed
 * modification dates, and per-file metadata is reached through EnsureMeta by path. Only the last
 * two tests touch disk, and they do so under the temporary Palette.Root.
 */
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;
using ZenroZo.LispManager.Core.View;
using Xunit;

namespace ZenroZo.Tests.LispManager;

/// <summary>The rules the palette rests on: defun parsing, grouping and sorting, the config file.</summary>
public class LibraryRulesTests
{
    /// <summary>
    /// The ;; line and the ;| |; block are comments, helper has no c: prefix, and INSTRING sits
    /// inside a string. c:UPPER repeats Upper ignoring case, so only the first spelling stays.
    /// DEFUN in capitals, a line break after the parenthesis and no space before () are still
    /// found.
    /// </summary>
    [Fact]
    public void Commands_AreTheCDefunsOutsideCommentsAndStrings_OnceEach_InFileOrder()
    {
        const string text = ";; (defun c:COMMENTED () nil)\n" +
                            ";| block\n (defun c:BLOCKED () nil) |;\n" +
                            "(defun helper (x) x)\n" +
                            "(DEFUN C:Upper (/ a) (princ \"(defun c:INSTRING ()\") (princ))\n" +
                            "(  defun\n  c:spaced () 1)\n" +
                            "(defun c:UPPER () 2)\n" +
                            "(defun c:last-one() \"a \\\" quote\")";

        Assert.Equal(new[] { "Upper", "spaced", "last-one" }, LispFile.ParseCommands(text).Select(c => c.Name));
    }

    /// <summary>
    /// Modified counts back from a fixed day, so a larger daysOld means an older file. The path
    /// /lib/name.lsp is the key that the tests pass to EnsureMeta.
    /// </summary>
    private static LispFile File(string name, int daysOld = 0, bool missing = false, params string[] commands)
    {
        var file = new LispFile("/lib/" + name + ".lsp") { Missing = missing, Modified = new DateTime(2026, 1, 10).AddDays(-daysOld) };
        file.Commands.AddRange(commands.Select(c => new LispCommand(c)));
        return file;
    }

    /// <summary>
    /// Renders each group as "Title: name,name" and joins the groups with "; ", so a whole view
    /// compares as one string.
    /// </summary>
    private static string Groups(IEnumerable<LibraryGroup> groups) =>
        string.Join("; ", groups.Select(g => g.Title + ": " + string.Join(",", g.Files.Select(f => f.DisplayName))));

    /// <summary>
    /// Runs 1..6 go to f1..f6, and the frequent group holds the five highest, f2..f6, listed by
    /// name. f2's category is not in the config list, so f2 stays uncategorized. The favorite f3
    /// shows in three groups. The missing file shows only in the last group, despite its category.
    /// A search trims the query and also matches command names ignoring case.
    /// </summary>
    [Fact]
    public void Groups_AreFavoritesFrequentCategoriesUncategorizedMissing_OrSearchResults()
    {
        var files = Enumerable.Range(1, 7).Select(i => File("f" + i, commands: "CMD" + i)).ToList();
        files.Add(File("gone", missing: true));
        var config = new LibraryConfig { Categories = { "Вторая", "Первая" } };
        config.EnsureMeta("/lib/f1.lsp").Categories.AddRange(new[] { "Первая", "Вторая" });
        config.EnsureMeta("/lib/f2.lsp").Categories.Add("Удалённая");
        config.EnsureMeta("/lib/f3.lsp").Favorite = true;
        for (int i = 1; i <= 6; i++) config.EnsureMeta("/lib/f" + i + ".lsp").Runs["CMD" + i] = i;
        config.EnsureMeta("/lib/gone.lsp").Categories.Add("Первая");

        Assert.Equal("Избранное: f3; Часто используемые: f2,f3,f4,f5,f6; Вторая: f1; Первая: f1; " +
                     "Без категории: f2,f3,f4,f5,f6,f7; Не найдено: gone", Groups(LibraryView.Build(files, config, "")));
        Assert.Equal("Результаты поиска: f5", Groups(LibraryView.Build(files, config, " f5 ")));
        Assert.Equal("Результаты поиска: f6", Groups(LibraryView.Build(files, config, "cmd6")));
    }

    /// <summary>
    /// b and c both have 2 runs (b from X and Y), and c and d share a modified day; each tie is
    /// broken by name. Runs, last run and modified put the largest or newest first, with files that
    /// have no data last.
    /// </summary>
    [Fact]
    public void Files_SortByName_Runs_LastRun_Modified_WithTiesByName()
    {
        var files = new List<LispFile> { File("b", 1), File("a", 3), File("c", 2), File("d", 2) };
        var config = new LibraryConfig();
        config.EnsureMeta("/lib/c.lsp").Runs["X"] = 2;
        config.EnsureMeta("/lib/b.lsp").Runs["X"] = 1;
        config.EnsureMeta("/lib/b.lsp").Runs["Y"] = 1;
        config.EnsureMeta("/lib/c.lsp").LastRun = DateTime.Now;
        config.EnsureMeta("/lib/a.lsp").LastRun = DateTime.Now.AddHours(-1);
        string order(SortMode mode)
        {
            config.SortMode = mode;
            return string.Join(",", LibraryView.Build(files, config, "").Single(g => g.Title == "Без категории").Files.Select(f => f.DisplayName));
        }

        Assert.Equal("a,b,c,d", order(SortMode.Name));
        Assert.Equal("b,c,a,d", order(SortMode.Runs));
        Assert.Equal("c,a,b,d", order(SortMode.LastRun));
        Assert.Equal("b,c,d,a", order(SortMode.Modified));
    }

    [Fact]
    public void Config_RoundTripsThroughItsFile()
    {
        string path = Path.Combine(Palette.Root, "roundtrip", "library.json");
        var config = new LibraryConfig { SortMode = SortMode.LastRun, Sources = { "/lisp" }, Categories = { "Блоки" } };
        var meta = config.EnsureMeta(@"C:\Lisp\Tools.lsp");
        meta.Categories.Add("Блоки");
        meta.Runs["ZL"] = 4;
        meta.LastRun = new DateTime(2026, 5, 1, 12, 0, 0);
        meta.Favorite = true;
        config.Save(path);

        var loaded = LibraryConfig.Load(path, out bool corrupt);

        Assert.False(corrupt);
        Assert.Equal(SortMode.LastRun, loaded.SortMode);
        Assert.Equal(new[] { "/lisp" }, loaded.Sources);
        Assert.Equal(new[] { "Блоки" }, loaded.Categories);
        // The metadata key is matched ignoring case, so this lower-case path finds the entry
        // stored under C:\Lisp\Tools.lsp.
        var back = loaded.EnsureMeta(@"c:\lisp\tools.lsp");
        Assert.Equal(new[] { "Блоки" }, back.Categories);
        // The file has one command, ZL, so its total is the 4 runs set above.
        Assert.Equal(4, loaded.TotalRuns(@"C:\Lisp\Tools.lsp"));
        Assert.Equal(meta.LastRun, back.LastRun);
        Assert.True(back.Favorite);
    }

    [Fact]
    public void CorruptConfig_IsSetAsideAsBadJson_AndTheLibraryStartsClean()
    {
        string dir = Path.Combine(Palette.Root, "corrupt");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "library.json");
        // A truncated JSON array, which cannot be parsed.
        System.IO.File.WriteAllText(path, "{ \"Sources\": [\"/lisp\", ");

        // Load reports corruption through the out flag, returns an empty config and moves the
        // unreadable text, unchanged, to library.bad.json.
        var config = LibraryConfig.Load(path, out bool corrupt);

        Assert.True(corrupt);
        Assert.Empty(config.Sources);
        Assert.False(System.IO.File.Exists(path));
        Assert.Equal("{ \"Sources\": [\"/lisp\", ", System.IO.File.ReadAllText(Path.Combine(dir, "library.bad.json")));
        // A file that does not exist is not reported as corrupt.
        LibraryConfig.Load(Path.Combine(dir, "absent.json"), out bool absentCorrupt);
        Assert.False(absentCorrupt);
    }
}
