/*
 * Drives the palette control that the LISPMANAGER command opens, through its toolbar, context
 * menu, dialogs and tree, against libraries written to the temporary folder. Palette.Open resets
 * the shared config to one source and waits for the first scan. Scan waits for the service's
 * ScanCompleted before the tree is read. Answer must be armed before the click that opens a modal
 * dialog, because that click blocks until the dialog closes. Results are read both from the tree
 * text and from the config file the palette saves.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;
using ZenroZo.LispManager.Ui;
using Xunit;
using static ZenroZo.Tests.LispManager.Palette;

namespace ZenroZo.Tests.LispManager;

/// <summary>The four jobs of the palette that LISPMANAGER shows, driven through its control.</summary>
public class LispManagerTests
{
    /// <summary>
    /// Lists the file names under a group node, read from each child node's Tag, which holds its
    /// LispFile.
    /// </summary>
    private static string[] FilesOf(Control control, string group) =>
        Node(control, group).Nodes.Cast<TreeNode>().Select(n => ((LispFile)n.Tag).DisplayName).ToArray();

    [Fact]
    public void Tree_ShowsCategoriesFilesCommands_Searches_AndSortsFourWays()
    {
        // alpha is dated three days back and gamma two, while beta and delta were just written.
        // This sets the modified order to delta, gamma, alpha.
        string lib = Library("alpha.lsp", "(defun c:AONE () 1)\n(defun c:ATWO () 2)", "beta.lsp", "(defun c:BONE () 1)",
            "gamma.lsp", "(defun c:GONE () 1)", "delta.lsp", "(defun c:DONE () 1)");
        string P(string name) => Path.Combine(lib, name + ".lsp");
        File.SetLastWriteTime(P("alpha"), DateTime.Now.AddDays(-3));
        File.SetLastWriteTime(P("gamma"), DateTime.Now.AddDays(-2));
        var control = Open(lib, config =>
        {
            config.Categories.Add("Разное");
            config.EnsureMeta(P("beta")).Categories.Add("Разное");
            config.EnsureMeta(P("gamma")).Runs["GONE"] = 3;
            config.EnsureMeta(P("gamma")).LastRun = DateTime.Now.AddDays(-1);
            config.EnsureMeta(P("alpha")).Runs["ATWO"] = 1;
            config.EnsureMeta(P("alpha")).LastRun = DateTime.Now;
        });

        // Only alpha and gamma have runs, so the frequent group holds them and each of their file
        // lines shows the run count after the name. beta appears only under its category.
        Assert.Equal("Часто используемые  (2)\n  alpha   1\n    AONE\n    ATWO\n  gamma   3\n    GONE\n" +
                     "Разное  (1)\n  beta\n    BONE\n" +
                     "Без категории  (3)\n  alpha   1\n    AONE\n    ATWO\n  delta\n    DONE\n  gamma   3\n    GONE", Show(control));

        // The search matches the command BONE ignoring case. Clearing the text restores the full
        // tree before the sorting checks.
        Find<TextBox>(control).Text = "bone";
        Assert.Equal("Результаты поиска  (1)\n  beta\n    BONE", Show(control));
        Find<TextBox>(control).Text = "";

        // The run counts are gamma 3, alpha 1 and delta 0. Last run puts alpha (now) before gamma
        // (a day back) and delta (never run).
        Item(control, "По частоте запуска").PerformClick();
        Assert.Equal(new[] { "gamma", "alpha", "delta" }, FilesOf(control, "Без категории"));
        Item(control, "По последнему запуску").PerformClick();
        Assert.Equal(new[] { "alpha", "gamma", "delta" }, FilesOf(control, "Без категории"));
        Item(control, "По дате изменения").PerformClick();
        Assert.Equal(new[] { "delta", "gamma", "alpha" }, FilesOf(control, "Без категории"));
        Item(control, "По имени").PerformClick();
        Assert.Equal(new[] { "alpha", "delta", "gamma" }, FilesOf(control, "Без категории"));
        // The chosen sort mode is written to the config file and read back here.
        Assert.Equal(SortMode.Name, LibraryConfig.Load(LibraryConfig.DefaultPath, out _).SortMode);
    }

    [Fact]
    public void Sources_AddedAndRemovedInTheDialog_AreSavedAndScanned_AndRescanFindsNewFiles()
    {
        string one = Library("one.lsp", "(defun c:ONE () 1)");
        string two = Library("two.lsp", "(defun c:TWO () 1)");
        var control = Open(one);
        Assert.Contains("one", Show(control));

        // The answers are queued before the click, because the sources dialog is modal: the timer
        // in Answer fills it in while the click waits.
        Answer(f =>
        {
            Find<TextBox>(f).Text = two;
            Click(f, "Добавить");
            Find<ListBox>(f).SelectedItem = one;
            Click(f, "Удалить");
            Click(f, "OK");
        });
        // Scan waits for the rescan that this step triggers before the tree is read.
        Scan(() => Item(control, "Источники").PerformClick());

        Assert.Equal("Без категории  (1)\n  two\n    TWO", Show(control));
        Assert.Equal(new[] { two }, LibraryConfig.Load(LibraryConfig.DefaultPath, out _).Sources);

        // A file added to the remaining source appears only after the refresh, and files list by
        // name.
        File.WriteAllText(Path.Combine(two, "three.lsp"), "(defun c:THREE () 1)");
        Scan(() => Item(control, "Обновить").PerformClick());
        Assert.Equal(new[] { "three", "two" }, FilesOf(control, "Без категории"));
    }

    [Fact]
    public void Categories_CreatedRenamedAssignedDroppedDeleted_AreSavedAndReadBack()
    {
        string lib = Library("a.lsp", "(defun c:A () 1)", "b.lsp", "(defun c:B () 1)", "c.lsp", "(defun c:C () 1)");
        var control = Open(lib);
        var tree = Tree(control);
        // Each name dialog gets its text and closes itself by setting DialogResult to OK.
        Action<Form> name(string text) => f => { Find<TextBox>(f).Text = text; f.DialogResult = DialogResult.OK; };

        Answer(name("Блоки"));
        Item(control, "Создать...").PerformClick();
        Answer(name("Тексты"));
        Item(control, "Создать...").PerformClick();
        tree.SelectedNode = Node(control, "Тексты");
        Answer(name("Надписи"));
        // Renaming acts on the category node that is selected.
        tree.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Переименовать категорию").PerformClick();

        Answer(f =>
        {
            // CheckedListBox is itself a ListBox, so the files list is the one ListBox that is not
            // a CheckedListBox.
            var files = f.Controls.OfType<ListBox>().First(l => !(l is CheckedListBox));
            files.SelectedItem = files.Items.Cast<LispFile>().First(x => x.DisplayName == "a");
            var categories = Find<CheckedListBox>(f);
            categories.SetItemChecked(categories.Items.IndexOf("Блоки"), true);
            Click(f, "OK");
        });
        Item(control, "Разложить файлы...").PerformClick();

        var dragged = Node(control, "Без категории").Nodes.Cast<TreeNode>().First(n => n.Text == "b");
        var target = Node(control, "Надписи");
        // DragEventArgs carries screen coordinates, so a point 4 px inside the target node is
        // converted from tree coordinates to the screen.
        var at = tree.PointToScreen(new Point(target.Bounds.X + 4, target.Bounds.Y + 4));
        Raise(tree, "OnDragDrop", new DragEventArgs(new DataObject(dragged), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
        Assert.Equal(new[] { "a" }, FilesOf(control, "Блоки"));
        Assert.Equal(new[] { "b" }, FilesOf(control, "Надписи"));
        Assert.Equal(new[] { "c" }, FilesOf(control, "Без категории"));

        // Deleting takes two dialogs in turn: the category chooser, then a confirmation answered
        // Yes.
        Answer(f => { Find<ListBox>(f).SelectedItem = "Блоки"; f.DialogResult = DialogResult.OK; },
               f => f.DialogResult = DialogResult.Yes);
        Item(control, "Удалить...").PerformClick();
        // File a, whose only category was deleted, falls back to the uncategorized group.
        Assert.Equal("Надписи  (1)\n  b\n    B\nБез категории  (2)\n  a\n    A\n  c\n    C", Show(control));

        var saved = LibraryConfig.Load(LibraryConfig.DefaultPath, out _);
        Assert.Equal(new[] { "Надписи" }, saved.Categories);
        Assert.Equal(new[] { "Надписи" }, saved.Files[Path.Combine(lib, "b.lsp")].Categories);
        Assert.Empty(saved.Files[Path.Combine(lib, "a.lsp")].Categories);
    }

    [Fact]
    public void DoubleClickedCommand_LoadsItsFileAndSendsIt_AndCountsTheRun()
    {
        string lib = Library("text.lsp", "(defun c:TXTUP () 1)\n(defun c:TXTDN () 1)");
        string path = Path.Combine(lib, "text.lsp");
        var control = Open(lib);
        var tree = Tree(control);

        // Selecting a command fills the details panel with its file's commands, in file order.
        var command = Node(control, "TXTDN");
        tree.SelectedNode = command;
        var details = Find<DetailsPanel>(control);
        Assert.Equal(new[] { "TXTUP", "TXTDN" }, Find<ListBox>(details).Items.Cast<string>());
        Raise(tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(command, MouseButtons.Left, 2, 0, 0));
        // Typing an empty line returns the host's printed output. That output must show the file
        // loaded with forward slashes, followed later by the command.
        string printed = TestHost.Type("");

        int load = printed.IndexOf("LISP: (load \"" + path.Replace('\\', '/') + "\")");
        Assert.True(load >= 0 && printed.IndexOf("TXTDN", load) > load, printed);
        // The run is counted: the tree shows 1 after the file name, and the saved config holds the
        // count and a last-run time.
        Assert.Contains("  text   1", Show(control));
        var saved = LibraryConfig.Load(LibraryConfig.DefaultPath, out _);
        Assert.Equal(1, saved.Files[path].Runs["TXTDN"]);
        Assert.NotNull(saved.Files[path].LastRun);
    }

    [Fact]
    public void ScanEndingBeforeTheWindowExists_StillFillsTheTree()
    {
        string lib = Library("early.lsp", "(defun c:EARLY () 1)");
        Open(lib);
        LispManagerControl control = null;
        // The control is created inside Scan, so the scan can end before any window exists. The
        // tree must still be filled once the control is shown and messages are pumped for 200 ms.
        Scan(() => control = new LispManagerControl());
        using var window = new Form();
        window.Controls.Add(control);
        window.Show();
        Pump(() => false, 200);
        Assert.Contains("  early", Show(control));
    }
}
