/*
 * A modal form that assigns categories to library files. The constructor copies each present
 * file's stored categories into _assigned, and ticking boxes edits only that copy. Apply, run by
 * the OK button, writes the copy back into the shared settings and saves them, so Cancel discards
 * all edits. Selecting a file refreshes the check boxes from the copy, with _loading set so that
 * the refresh is not taken for user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZenroZo.LispManager.Core;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Core.Model;

namespace ZenroZo.LispManager.Ui
{
    // Раскладка файлов библиотеки по категориям: слева файл, справа его категории; по OK - в настройки.
    internal sealed class AssignDialog : Form
    {
        private readonly ListBox _files = new ListBox();
        private readonly CheckedListBox _categories = new CheckedListBox();
        /// <summary>
        /// Working copy of category names per file path; it has a key for each listed file, so the
        /// indexers in ShowCategories and OnItemCheck always find the selected file.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _assigned = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// True while ShowCategories sets check states from code.
        /// </summary>
        private bool _loading;

        public AssignDialog()
        {
            Text = "Разложить файлы по категориям";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            var filesLabel = new Label { Text = "Файлы:", Left = 12, Top = 10, Width = 240 };
            var categoriesLabel = new Label { Text = "Категории файла:", Left = 268, Top = 10, Width = 240 };
            _files.SetBounds(12, 32, 240, 280);
            _categories.SetBounds(268, 32, 240, 280);
            _categories.CheckOnClick = true;
            var ok = new Button { Text = "OK", Left = 336, Top = 324, Width = 80, DialogResult = DialogResult.OK };
            ok.Click += (s, e) => Apply();
            var cancel = new Button { Text = "Отмена", Left = 428, Top = 324, Width = 80, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { filesLabel, categoriesLabel, _files, _categories, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            var service = LibraryService.Instance;
            foreach (var category in service.Config.Categories) _categories.Items.Add(category);
            _files.DisplayMember = "DisplayName";
            // Missing files are not offered.
            foreach (var file in service.Files.Where(f => !f.Missing).OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                _files.Items.Add(file);
                FileMeta meta;
                // Stored categories are copied even when they are no longer in the category list;
                // Apply drops them because it keeps only listed categories.
                _assigned[file.Path] = service.Config.Files.TryGetValue(file.Path, out meta)
                    ? new HashSet<string>(meta.Categories) : new HashSet<string>();
            }

            _files.SelectedIndexChanged += (s, e) => ShowCategories();
            _categories.ItemCheck += OnItemCheck;
            // Selecting the first file raises SelectedIndexChanged, which fills the check boxes;
            // the handlers are attached just above so that this happens.
            if (_files.Items.Count > 0) _files.SelectedIndex = 0;
        }

        private LispFile SelectedFile
        {
            get { return _files.SelectedItem as LispFile; }
        }

        private void ShowCategories()
        {
            var file = SelectedFile;
            _loading = true;
            for (int i = 0; i < _categories.Items.Count; i++)
                _categories.SetItemChecked(i, file != null && _assigned[file.Path].Contains((string)_categories.Items[i]));
            _loading = false;
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            var file = SelectedFile;
            // ItemCheck fires before the state changes, so e.NewValue, not the list's current
            // state, holds the user's choice.
            if (_loading || file == null) return;
            string category = (string)_categories.Items[e.Index];
            if (e.NewValue == CheckState.Checked) _assigned[file.Path].Add(category);
            else _assigned[file.Path].Remove(category);
        }

        private void Apply()
        {
            var service = LibraryService.Instance;
            foreach (var pair in _assigned)
            {
                // Files with no ticks and no metadata entry are skipped, so the dialog creates no
                // empty entries; a file that had metadata gets its category list cleared instead.
                if (pair.Value.Count == 0 && !service.Config.Files.ContainsKey(pair.Key)) continue;
                // Categories are stored in the order of the settings list, not the order they were
                // ticked; e.g. a list [A, B, C] with C then A ticked stores [A, C].
                service.Config.EnsureMeta(pair.Key).Categories = service.Config.Categories.Where(pair.Value.Contains).ToList();
            }
            service.SaveConfig();
        }
    }
}
