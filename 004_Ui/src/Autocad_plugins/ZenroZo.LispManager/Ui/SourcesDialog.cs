/*
 * Lets the user edit the list of source folders. A typed or picked folder is checked for
 * existence, made absolute and added once; Remove drops the selected entry. The list is copied
 * into the shared settings only when OK triggers Apply, so Cancel leaves the settings as they
 * were.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenroZo.LispManager.Core;

namespace ZenroZo.LispManager.Ui
{
    // Папки-источники библиотеки; по OK список записывается в настройки.
    internal sealed class SourcesDialog : Form
    {
        private readonly ListBox _list = new ListBox();
        private readonly TextBox _path = new TextBox();

        public SourcesDialog()
        {
            Text = "Источники лиспов";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(460, 300);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            _list.SetBounds(12, 12, 340, 200);
            _path.SetBounds(12, 222, 340, 23);
            var browse = new Button { Text = "Обзор...", Left = 360, Top = 12, Width = 88 };
            browse.Click += (s, e) => Browse();
            var add = new Button { Text = "Добавить", Left = 360, Top = 221, Width = 88 };
            add.Click += (s, e) => AddFolder();
            var remove = new Button { Text = "Удалить", Left = 360, Top = 44, Width = 88 };
            remove.Click += (s, e) =>
            {
                // Remove with nothing selected does nothing.
                if (_list.SelectedIndex >= 0) _list.Items.RemoveAt(_list.SelectedIndex);
            };
            var ok = new Button { Text = "OK", Left = 276, Top = 264, Width = 80, DialogResult = DialogResult.OK };
            ok.Click += (s, e) => Apply();
            var cancel = new Button { Text = "Отмена", Left = 368, Top = 264, Width = 80, DialogResult = DialogResult.Cancel };

            Controls.AddRange(new Control[] { _list, _path, browse, add, remove, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            foreach (var source in LibraryService.Instance.Config.Sources)
                _list.Items.Add(source);
        }

        private void Browse()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Папка с файлами .lsp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _path.Text = dlg.SelectedPath;
                // A picked folder is added at once, through the same checks as a typed one.
                AddFolder();
            }
        }

        private void AddFolder()
        {
            string path = _path.Text.Trim();
            if (path.Length == 0) return;
            // A folder that does not exist is rejected with a warning, and the text stays in the
            // box for correction.
            if (!Directory.Exists(path))
            {
                MessageBox.Show("Папка не найдена:\n" + path, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Normalising to a full path makes differently written paths equal, e.g.
            // C:\Lisp\..\Lisp becomes C:\Lisp. The duplicate check below compares exact strings,
            // so paths differing only in case are both kept.
            path = Path.GetFullPath(path);
            if (!_list.Items.Contains(path)) _list.Items.Add(path);
            _path.Clear();
        }

        private void Apply()
        {
            // The list is emptied and refilled in place, so the settings object keeps the same
            // list instance; the next RescanAsync copies the new folders.
            var sources = LibraryService.Instance.Config.Sources;
            sources.Clear();
            foreach (string item in _list.Items) sources.Add(item);
        }
    }
}
