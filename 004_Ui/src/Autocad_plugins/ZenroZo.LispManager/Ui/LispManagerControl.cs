/*
 * A docked WinForms panel that shows the shared LISP library as a tree of groups, files and
 * commands, with a search box above it and an empty details host beside it. The file list and
 * config come from LibraryService.Instance. Rebuild turns them into groups through
 * LibraryView.Build and recreates every node. Category and sort edits change the shared Config,
 * call SaveConfig and then Rebuild. Tree selection and double-clicks are passed out through the
 * three events for the host to handle. Group nodes carry no tag, so their titles are read back
 * from the node text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.LispManager.Core;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;
using ZenroZo.LispManager.Core.View;

namespace ZenroZo.LispManager.Ui
{
    internal sealed class LispManagerControl : UserControl
    {
        /// <summary>
        /// Filter text passed to LibraryView.Build on every rebuild; a non-blank value also expands
        /// the whole tree.
        /// </summary>
        private readonly TextBox _search = new TextBox();
        private readonly TreeView _tree = new TreeView();
        /// <summary>
        /// Its orientation is switched by ApplyOrientation when the control's width crosses
        /// NarrowWidth.
        /// </summary>
        private readonly SplitContainer _split = new SplitContainer();
        /// <summary>
        /// Left empty here and exposed through DetailsHost so the owner can put its own details
        /// view inside.
        /// </summary>
        private readonly Panel _detailsHost = new Panel();
        private readonly ToolStrip _toolbar = new ToolStrip();
        /// <summary>
        /// Its caption shows the current SortMode, set by UpdateSortCaption.
        /// </summary>
        private readonly ToolStripDropDownButton _sortButton = new ToolStripDropDownButton("Сортировка");

        /// <summary>
        /// Below this width in pixels the panes are stacked top and bottom; at or above it they sit
        /// side by side, e.g. width 400 gives Horizontal and 500 gives Vertical.
        /// </summary>
        private const int NarrowWidth = 420;

        /// <summary>
        /// Static, so the corrupt-config warning appears once for all instances of the control, not
        /// once per instance.
        /// </summary>
        private static bool _corruptWarningShown;

        /// <summary>
        /// Raised with the file for a file node, and with the parent file for a command node.
        /// </summary>
        public event EventHandler<LispFile> FileSelected;
        /// <summary>
        /// Raised with the command name, or with an empty string when a file node is selected, so
        /// listeners can clear a previous command.
        /// </summary>
        public event EventHandler<string> CommandSelected;
        /// <summary>
        /// Carries no data; listeners act on whatever the earlier selection events reported.
        /// </summary>
        public event EventHandler RunRequested;

        public Panel DetailsHost { get { return _detailsHost; } }

        public LispManagerControl()
        {
            Dock = DockStyle.Fill;

            _toolbar.GripStyle = ToolStripGripStyle.Hidden;
            var refresh = new ToolStripButton("Обновить");
            // Only starts a rescan; the tree is rebuilt later, when ScanCompleted fires.
            refresh.Click += (s, e) => LibraryService.Instance.RescanAsync();
            var sources = new ToolStripButton("Источники");
            sources.Click += OnSources;
            _toolbar.Items.Add(refresh);
            _toolbar.Items.Add(sources);
            _toolbar.Items.Add(new ToolStripSeparator());
            _toolbar.Items.Add(BuildCategoriesMenu());
            _toolbar.Items.Add(new ToolStripSeparator());
            _toolbar.Items.Add(_sortButton);
            // Called after the button is on the toolbar; it checks the item matching
            // Config.SortMode and sets the caption.
            BuildSortMenu();

            _search.Dock = DockStyle.Top;
            // Each keystroke rebuilds the whole tree from the service data.
            _search.TextChanged += (s, e) => Rebuild();

            _tree.Dock = DockStyle.Fill;
            _tree.HideSelection = false;
            _tree.AfterSelect += OnAfterSelect;
            _tree.NodeMouseDoubleClick += OnNodeDoubleClick;
            _tree.ContextMenuStrip = BuildContextMenu();
            // Moves the selection to the right-clicked node, because the context-menu actions read
            // SelectedNode; a click on empty space keeps the old selection.
            _tree.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = _tree.GetNodeAt(e.X, e.Y);
                if (hit != null) _tree.SelectedNode = hit;
            };
            _tree.AllowDrop = true;
            // Only file nodes (Tag is LispFile) start a drag; group and command nodes do not.
            _tree.ItemDrag += (s, e) =>
            {
                var node = e.Item as TreeNode;
                if (node != null && node.Tag is LispFile) _tree.DoDragDrop(node, DragDropEffects.Move);
            };
            // Allows Move on entry; OnTreeDragOver then limits it to group nodes.
            _tree.DragEnter += (s, e) => e.Effect = DragDropEffects.Move;
            _tree.DragOver += OnTreeDragOver;
            _tree.DragDrop += OnTreeDragDrop;

            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Vertical;
            _split.Panel1.Controls.Add(_tree);
            // Added after the fill-docked tree so it is docked first and the tree takes only the
            // space below it.
            _split.Panel1.Controls.Add(_search);
            _detailsHost.Dock = DockStyle.Fill;
            _split.Panel2.Controls.Add(_detailsHost);

            Controls.Add(_split);
            // Same docking order: the toolbar is added last, takes the top edge first, and the
            // split fills the rest.
            Controls.Add(_toolbar);

            // Subscribed before the first scan starts, so that scan's completion reaches
            // OnScanCompleted.
            LibraryService.Instance.ScanCompleted += OnScanCompleted;
            LibraryService.Instance.RescanAsync();

            WarnIfConfigWasCorrupt();
        }

        private void WarnIfConfigWasCorrupt()
        {
            // Returns early if the static flag is set or the service reports no corruption; the
            // flag is set before the dialog shows.
            if (_corruptWarningShown || !LibraryService.Instance.ConfigWasCorrupt) return;
            _corruptWarningShown = true;
            MessageBox.Show(
                "Файл настроек библиотеки был повреждён и сохранён рядом как library.bad.json.\n" +
                "Библиотека начата с чистого листа - источники и категории нужно задать заново.",
                "Диспетчер лиспов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplyOrientation();
        }

        /// <summary>
        /// Resets the split only when the wanted orientation differs, so ordinary resizes keep the
        /// position the user chose.
        /// </summary>
        private void ApplyOrientation()
        {
            var want = Width < NarrowWidth ? Orientation.Horizontal : Orientation.Vertical;
            if (_split.Orientation == want) return;

            _split.Orientation = want;
            // In Vertical orientation the panes sit side by side, so the width is split; in
            // Horizontal the height is split.
            int span = want == Orientation.Vertical ? _split.Width : _split.Height;
            int min = _split.Panel1MinSize + _split.SplitterWidth + _split.Panel2MinSize;
            // SplitterDistance can only be set inside the range left by both minimum sizes and the
            // splitter. With the WinForms defaults (25 + 4 + 25 = 54), a span of 600 centres the
            // splitter at 300, and a span of 50 leaves it unchanged.
            if (span > min) _split.SplitterDistance = span / 2;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // First fill of the tree. Scan completions that arrive before a handle exists are
            // dropped by OnScanCompleted, and this call covers them.
            Rebuild();
        }

        private void OnScanCompleted(object sender, EventArgs e)
        {
            // BeginInvoke needs a window handle, so a disposed or not-yet-shown control skips the
            // rebuild.
            if (IsDisposed || !IsHandleCreated) return;
            // Queues Rebuild on the control's UI thread without waiting. The two catches cover the
            // control being torn down between the check and the call.
            try { BeginInvoke(new Action(Rebuild)); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void Rebuild()
        {
            var service = LibraryService.Instance;
            var groups = LibraryView.Build(service.Files, service.Config, _search.Text);

            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            foreach (var group in groups)
            {
                // Group text is "Title  (count)". TitleOfGroupNode depends on this exact
                // two-space-and-parenthesis format, so "Tools  (3)" reads back as "Tools".
                var node = _tree.Nodes.Add(group.Title + "  (" + group.Files.Count + ")");
                foreach (var file in group.Files)
                {
                    string text = file.DisplayName;
                    // A run count above zero is added after three spaces, e.g. a file with 5 runs
                    // shows "name   5"; zero runs show nothing.
                    int runs = service.Config.TotalRuns(file.Path);
                    if (runs > 0) text += "   " + runs;
                    if (file.Missing) text += "  - не найден";
                    var fileNode = node.Nodes.Add(text);
                    // The tag types mark the node levels: LispFile on file nodes, LispCommand on
                    // command nodes, and no tag on group nodes. Selection, drag and context-menu
                    // code all rely on this.
                    fileNode.Tag = file;
                    foreach (var cmd in file.Commands)
                        fileNode.Nodes.Add(cmd.Name).Tag = cmd;
                }
            }

            // Checks the trimmed text, so a search of only spaces does not expand the tree.
            if (!string.IsNullOrEmpty(_search.Text.Trim()))
                _tree.ExpandAll();
            _tree.EndUpdate();
        }

        private void OnAfterSelect(object sender, TreeViewEventArgs e)
        {
            // FileSelected for the parent file is raised before CommandSelected, so a listener has
            // loaded the file before it picks the command. A group node raises neither event.
            var command = e.Node.Tag as LispCommand;
            if (command != null)
            {
                var file = e.Node.Parent != null ? e.Node.Parent.Tag as LispFile : null;
                if (file != null && FileSelected != null) FileSelected(this, file);
                if (CommandSelected != null) CommandSelected(this, command.Name);
            }
            else
            {
                var file = e.Node.Tag as LispFile;
                if (file != null)
                {
                    if (FileSelected != null) FileSelected(this, file);
                    if (CommandSelected != null) CommandSelected(this, "");
                }
            }
        }

        private void OnNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // A double-click on a file or group node only toggles expansion. On a command node it
            // also raises RunRequested.
            if (!(e.Node.Tag is LispCommand)) return;
            if (RunRequested != null) RunRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Public way for the owner to redraw the tree, for example after a run changes the counts.
        /// </summary>
        public void RefreshTree()
        {
            Rebuild();
        }

        private void OnSources(object sender, EventArgs e)
        {
            using (var dlg = new SourcesDialog())
            {
                // If the dialog is cancelled, the config is not saved and no rescan starts.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LibraryService.Instance.SaveConfig();
                LibraryService.Instance.RescanAsync();
            }
        }

        /// <summary>
        /// These actions work on the current tree selection, which the right-click handler has
        /// already moved.
        /// </summary>
        private ContextMenuStrip BuildContextMenu()
        {
            var menu = new ContextMenuStrip();

            var create = new ToolStripMenuItem("Создать категорию");
            create.Click += (s, e) => CreateCategory();
            var rename = new ToolStripMenuItem("Переименовать категорию");
            rename.Click += (s, e) => RenameSelectedCategory();
            var delete = new ToolStripMenuItem("Удалить категорию");
            delete.Click += (s, e) => DeleteSelectedCategory();
            var assign = new ToolStripMenuItem("Категории файла...");
            assign.Click += (s, e) => AssignCategories();

            menu.Items.AddRange(new ToolStripItem[] { create, rename, delete, new ToolStripSeparator(), assign });
            return menu;
        }

        /// <summary>
        /// Unlike the context menu, these items pick the category from a list, so they work
        /// whatever node is selected. Reordering is only offered here.
        /// </summary>
        private ToolStripDropDownButton BuildCategoriesMenu()
        {
            var menu = new ToolStripDropDownButton("Категории");

            var create = new ToolStripMenuItem("Создать...");
            create.Click += (s, e) => CreateCategory();
            var rename = new ToolStripMenuItem("Переименовать...");
            rename.Click += (s, e) => RenameCategoryByPick();
            var delete = new ToolStripMenuItem("Удалить...");
            delete.Click += (s, e) => DeleteCategoryByPick();
            var up = new ToolStripMenuItem("Выше");
            up.Click += (s, e) => MoveCategory(-1);
            var down = new ToolStripMenuItem("Ниже");
            down.Click += (s, e) => MoveCategory(1);
            var assign = new ToolStripMenuItem("Разложить файлы...");
            assign.Click += (s, e) => OpenAssignDialog();

            menu.DropDownItems.AddRange(new ToolStripItem[]
            {
                create, rename, delete, new ToolStripSeparator(),
                up, down, new ToolStripSeparator(), assign
            });
            return menu;
        }

        private void BuildSortMenu()
        {
            // Cleared first so a repeat call does not add the items twice.
            _sortButton.DropDownItems.Clear();
            AddSortItem("По имени", SortMode.Name);
            AddSortItem("По частоте запуска", SortMode.Runs);
            AddSortItem("По последнему запуску", SortMode.LastRun);
            AddSortItem("По дате изменения", SortMode.Modified);
            UpdateSortCaption();
        }

        private void AddSortItem(string text, SortMode mode)
        {
            var item = new ToolStripMenuItem(text);
            item.Tag = mode;
            item.Checked = LibraryService.Instance.Config.SortMode == mode;
            // Saves the new mode, re-checks the items so only the clicked one stays checked,
            // updates the caption, and re-sorts the tree.
            item.Click += (s, e) =>
            {
                LibraryService.Instance.Config.SortMode = mode;
                LibraryService.Instance.SaveConfig();
                // The cast is valid only because BuildSortMenu adds nothing but ToolStripMenuItems
                // tagged with a SortMode.
                foreach (ToolStripMenuItem i in _sortButton.DropDownItems)
                    i.Checked = (SortMode)i.Tag == mode;
                UpdateSortCaption();
                Rebuild();
            };
            _sortButton.DropDownItems.Add(item);
        }

        private void UpdateSortCaption()
        {
            switch (LibraryService.Instance.Config.SortMode)
            {
                case SortMode.Runs: _sortButton.Text = "По частоте"; break;
                case SortMode.LastRun: _sortButton.Text = "По запуску"; break;
                case SortMode.Modified: _sortButton.Text = "По дате"; break;
                // Covers SortMode.Name and any value not listed above.
                default: _sortButton.Text = "По имени"; break;
            }
        }

        /// <summary>
        /// Fixed group titles that are not user categories. Rename, delete and drop refuse these,
        /// except that dropping on the uncategorised group is handled before this check.
        /// </summary>
        private static bool IsServiceGroup(string title)
        {
            return title == "Избранное" || title == "Без категории" || title == "Не найдено"
                || title == "Результаты поиска" || title == "Часто используемые";
        }

        private static string TitleOfGroupNode(TreeNode node)
        {
            // LastIndexOf cuts at the final "  (" so a title that itself contains the pattern
            // survives, e.g. "A  (1)  (2)" gives "A  (1)". When cut is 0 or the pattern is
            // missing, the full text is returned.
            int cut = node.Text.LastIndexOf("  (", StringComparison.Ordinal);
            return cut > 0 ? node.Text.Substring(0, cut) : node.Text;
        }

        private string SelectedGroupTitle()
        {
            var node = _tree.SelectedNode;
            // Walks up to the top node, so a selected file or command resolves to the group it is
            // shown under.
            while (node != null && node.Parent != null)
                node = node.Parent;
            return node == null ? null : TitleOfGroupNode(node);
        }

        private void OnTreeDragOver(object sender, DragEventArgs e)
        {
            // Drag coordinates are in screen space and must be converted before hit-testing.
            var point = _tree.PointToClient(new Point(e.X, e.Y));
            var node = _tree.GetNodeAt(point);
            // Only top-level group nodes accept the drop.
            e.Effect = node != null && node.Parent == null ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void OnTreeDragDrop(object sender, DragEventArgs e)
        {
            var node = e.Data.GetData(typeof(TreeNode)) as TreeNode;
            if (node == null) return;
            var file = node.Tag as LispFile;
            if (file == null) return;

            var point = _tree.PointToClient(new Point(e.X, e.Y));
            var target = _tree.GetNodeAt(point);
            if (target == null || target.Parent != null) return;

            // A drop adds the group's category to the file and keeps its other categories.
            // Dropping on the uncategorised group clears them all, and other fixed groups are
            // ignored before anything is saved.
            string title = TitleOfGroupNode(target);
            var meta = LibraryService.Instance.Config.EnsureMeta(file.Path);
            if (title == "Без категории")
                meta.Categories.Clear();
            else if (IsServiceGroup(title))
                return;
            else if (!meta.Categories.Contains(title))
                meta.Categories.Add(title);

            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        private string PickCategory(string caption)
        {
            var cats = LibraryService.Instance.Config.Categories;
            // With no categories the user gets a message and null, which every caller treats as a
            // cancel.
            if (cats.Count == 0)
            {
                MessageBox.Show("Категорий пока нет. Создайте первую.", "Диспетчер лиспов",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            using (var dlg = new Form())
            using (var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 20 })
            using (var list = new ListBox { Dock = DockStyle.Fill })
            using (var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK })
            {
                dlg.Text = "Диспетчер лиспов";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(320, 300);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                foreach (var c in cats) list.Items.Add(c);
                // Preselects the group of the current tree node when it is in the list; otherwise,
                // such as for a fixed group, the first item is selected.
                string selected = SelectedGroupTitle();
                if (selected != null) list.SelectedItem = selected;
                if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
                // The fill-docked list is added before the top label and bottom button so those
                // dock first and the list fills the space between them.
                dlg.Controls.Add(list);
                dlg.Controls.Add(label);
                dlg.Controls.Add(ok);
                dlg.AcceptButton = ok;

                // Closing the window without OK returns null.
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                return list.SelectedItem as string;
            }
        }

        private void RenameCategoryByPick()
        {
            string old = PickCategory("Какую категорию переименовать:");
            if (old == null) return;
            string name = Prompt("Новое имя категории:", old);
            // An empty or unchanged name ends the rename without changes.
            if (string.IsNullOrEmpty(name) || name == old) return;
            RenameCategory(old, name);
        }

        private void DeleteCategoryByPick()
        {
            string title = PickCategory("Какую категорию удалить:");
            if (title == null) return;
            DeleteCategory(title);
        }

        private void MoveCategory(int delta)
        {
            string title = PickCategory(delta < 0 ? "Какую категорию поднять:" : "Какую категорию опустить:");
            if (title == null) return;

            var cats = LibraryService.Instance.Config.Categories;
            int index = cats.IndexOf(title);
            int target = index + delta;
            // Does nothing when the move would pass either end. For example, with [A, B, C],
            // moving B up gives index 1 and target 0, producing [B, A, C]; moving A up gives
            // target -1 and nothing happens.
            if (index < 0 || target < 0 || target >= cats.Count) return;

            cats.RemoveAt(index);
            cats.Insert(target, title);
            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        private void RenameSelectedCategory()
        {
            string title = SelectedGroupTitle();
            // Fixed groups are not stored categories, so they cannot be renamed or deleted from
            // the context menu.
            if (string.IsNullOrEmpty(title) || IsServiceGroup(title)) return;

            string name = Prompt("Новое имя категории:", title);
            if (string.IsNullOrEmpty(name) || name == title) return;
            RenameCategory(title, name);
        }

        private void DeleteSelectedCategory()
        {
            string title = SelectedGroupTitle();
            if (string.IsNullOrEmpty(title) || IsServiceGroup(title)) return;
            DeleteCategory(title);
        }

        private void CreateCategory()
        {
            string name = Prompt("Имя новой категории:", "");
            // Prompt returns null on cancel and a trimmed, possibly empty, string on OK; both stop
            // here.
            if (string.IsNullOrEmpty(name)) return;
            var config = LibraryService.Instance.Config;
            if (config.Categories.Contains(name))
            {
                MessageBox.Show("Такая категория уже есть.", "Диспетчер лиспов",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            config.Categories.Add(name);
            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        private void RenameCategory(string old, string name)
        {
            var config = LibraryService.Instance.Config;
            // Renames the first match in the category list and in each file's list. File entries
            // are renamed even when the old name is missing from the category list.
            int i = config.Categories.IndexOf(old);
            if (i >= 0) config.Categories[i] = name;
            foreach (var meta in config.Files.Values)
            {
                int j = meta.Categories.IndexOf(old);
                if (j >= 0) meta.Categories[j] = name;
            }
            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        private void DeleteCategory(string title)
        {
            // Asks for confirmation first; only the category is removed from the config and from
            // each file's list, and the files stay.
            if (MessageBox.Show("Удалить категорию \"" + title + "\"? Файлы останутся в библиотеке.",
                "Диспетчер лиспов", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var config = LibraryService.Instance.Config;
            config.Categories.Remove(title);
            foreach (var meta in config.Files.Values)
                meta.Categories.Remove(title);
            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        private void OpenAssignDialog()
        {
            using (var dlg = new AssignDialog())
            {
                // On OK this method only rebuilds the tree; it makes no SaveConfig call of its
                // own.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Rebuild();
            }
        }

        private void AssignCategories()
        {
            var node = _tree.SelectedNode;
            if (node == null) return;
            var file = node.Tag as LispFile;
            // A command node resolves to its parent file; a group node has no file and ends the
            // method.
            if (file == null && node.Parent != null) file = node.Parent.Tag as LispFile;
            if (file == null) return;

            var config = LibraryService.Instance.Config;
            var meta = config.EnsureMeta(file.Path);

            using (var dlg = new Form())
            using (var list = new CheckedListBox { Dock = DockStyle.Top, Height = 260 })
            using (var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK })
            {
                dlg.Text = "Категории файла";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(300, 320);
                dlg.StartPosition = FormStartPosition.CenterParent;
                // Each category starts checked when the file already has it.
                foreach (var cat in config.Categories)
                    list.Items.Add(cat, meta.Categories.Contains(cat));
                dlg.Controls.Add(ok);
                dlg.Controls.Add(list);
                dlg.AcceptButton = ok;

                // Cancel returns before the file's categories are touched or saved.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Replaces the file's categories with the checked ones in config order, so any
                // category on the file that is not in the config list is dropped.
                meta.Categories.Clear();
                foreach (var item in list.CheckedItems)
                    meta.Categories.Add((string)item);
            }
            LibraryService.Instance.SaveConfig();
            Rebuild();
        }

        /// <summary>
        /// Returns the trimmed text on OK and null otherwise; Enter and Escape map to OK and Cancel
        /// through AcceptButton and CancelButton.
        /// </summary>
        private string Prompt(string caption, string initial)
        {
            using (var dlg = new Form())
            using (var label = new Label { Text = caption, Left = 12, Top = 12, Width = 290 })
            using (var box = new TextBox { Text = initial, Left = 12, Top = 36, Width = 290 })
            using (var ok = new Button { Text = "OK", Left = 146, Top = 68, Width = 75, DialogResult = DialogResult.OK })
            using (var cancel = new Button { Text = "Отмена", Left = 227, Top = 68, Width = 75,
                DialogResult = DialogResult.Cancel })
            {
                dlg.Text = "Диспетчер лиспов";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(320, 110);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.Controls.AddRange(new Control[] { label, box, ok, cancel });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                return dlg.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }
}
