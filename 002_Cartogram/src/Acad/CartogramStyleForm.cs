/*
 * Dialog that shows the preset names held by a StyleSettingsRepository and lets the user create,
 * delete, edit, export and import presets. The list box is only a view of the store. Each handler
 * that can change the store calls RefreshPresets afterwards, which reloads every name and selects
 * the first one. Handlers that work on a preset read its name from the current selection and
 * return early when nothing is selected. Editing happens in a separate modal PresetEditorDialog
 * that receives the same store.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Ui;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Список пресетов оформления: создание, удаление, редактирование
    /// (<see cref="PresetEditorDialog"/>), экспорт и загрузка из файла.
    /// </summary>
    internal sealed class PresetListForm : Form
    {
        /// <summary>
        /// Shared with the editor dialog. Every create, delete, export and import goes through it,
        /// and the list is always rebuilt from its ListNames.
        /// </summary>
        private readonly StyleSettingsRepository _store;
        private readonly ListBox _presetList = new ListBox();

        public PresetListForm(StyleSettingsRepository store)
        {
            _store = store;

            Text = StringTable.GetString290();
            ClientSize = new Size(420, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(StringTable.GetString30(), 9f);
            Icon = WindowIconHelper.LoadEmbeddedIcon();

            // The list takes the left side, and the action buttons form a column at x = 274 to its
            // right.
            _presetList.SetBounds(12, 12, 250, 240);
            Controls.Add(_presetList);

            // Tops step by 38 px (12, 50, 88, 126, 164), so the 30 px high buttons leave an 8 px
            // gap between them.
            AddButton(StringTable.GetString291(), 12, OnPresetNew);
            AddButton(StringTable.GetString77(), 50, OnPresetDelete);
            AddButton(StringTable.GetString292(), 88, OnOpenEditor);
            AddButton(StringTable.GetString293(), 126, OnPresetExport);
            AddButton(StringTable.GetString294(), 164, OnPresetLoadFile);

            var ok = new Button();
            ok.Text = StringTable.GetString295();
            ok.SetBounds(318, 262, 90, 28);
            ok.FlatStyle = FlatStyle.System;
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            // Enter closes the form with DialogResult.OK. No cancel button is set, so there is no
            // separate cancel result to handle.
            AcceptButton = ok;

            RefreshPresets();
        }

        private void AddButton(string text, int top, EventHandler onClick)
        {
            var button = new Button();
            button.Text = text;
            // 12 + (top - 12) reduces to top, so a button added with top 50 sits at y = 50.
            button.SetBounds(274, 12 + (top - 12), 134, 30);
            button.FlatStyle = FlatStyle.System;
            button.Click += onClick;
            Controls.Add(button);
        }

        private void RefreshPresets()
        {
            // The list is rebuilt from scratch, so after a delete the selection jumps to the first
            // name rather than a neighbour. With an empty store nothing is selected, and the
            // handlers that need a selection then do nothing.
            _presetList.Items.Clear();
            foreach (string name in _store.ListNames())
                _presetList.Items.Add(name);
            if (_presetList.Items.Count > 0)
                _presetList.SelectedIndex = 0;
        }

        /// <summary>Запрашивает строку у пользователя; null — отмена.</summary>
        private static string Prompt(string message, string initialValue)
        {
            using (var dlg = new Form())
            {
                dlg.Text = StringTable.GetString48();
                dlg.ClientSize = new Size(320, 110);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = new Font(StringTable.GetString30(), 9f);

                var label = new Label();
                label.Text = message;
                label.SetBounds(12, 14, 296, 20);
                dlg.Controls.Add(label);

                var box = new TextBox();
                box.Text = initialValue;
                box.SetBounds(12, 38, 296, 22);
                dlg.Controls.Add(box);

                var ok = new Button();
                ok.Text = StringTable.GetString32();
                ok.SetBounds(128, 70, 80, 28);
                ok.FlatStyle = FlatStyle.System;
                ok.DialogResult = DialogResult.OK;
                dlg.Controls.Add(ok);

                var cancel = new Button();
                cancel.Text = StringTable.GetString245();
                cancel.SetBounds(220, 70, 88, 28);
                cancel.FlatStyle = FlatStyle.System;
                cancel.DialogResult = DialogResult.Cancel;
                dlg.Controls.Add(cancel);

                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // The return expression is evaluated inside the using block, so box.Text is read
                // before the dialog is disposed. Esc and closing the window give Cancel and
                // therefore null. An empty text on OK is still returned as an empty string.
                return dlg.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }

        private void OnPresetNew(object sender, EventArgs e)
        {
            // The text box is pre-filled with a name from the string table.
            string name = Prompt(StringTable.GetString296(), StringTable.GetString189());
            // Both cancel (null) and an empty name abort. A name made only of spaces passes
            // through unchanged.
            if (string.IsNullOrEmpty(name)) return;
            // The new preset is a default style that differs only in its name.
            StyleSettings style = DefaultStyles.CreateDefault();
            style.Name = name;
            _store.Save(style);
            RefreshPresets();
        }

        private void OnPresetDelete(object sender, EventArgs e)
        {
            if (_presetList.SelectedItem == null) return;
            // The selected item is the name string added in RefreshPresets, so ToString returns
            // the preset name.
            _store.Delete(_presetList.SelectedItem.ToString());
            RefreshPresets();
        }

        private void OnOpenEditor(object sender, EventArgs e)
        {
            if (_presetList.SelectedItem == null) return;
            using (var editor = new PresetEditorDialog(
                       _store, _presetList.SelectedItem.ToString()))
            {
                // The list is not refreshed after the editor closes.
                editor.ShowDialog(this);
            }
        }

        private void OnPresetExport(object sender, EventArgs e)
        {
            if (_presetList.SelectedItem == null) return;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = StringTable.GetString297();
                // Concatenating the selected item with a string uses its ToString, giving the
                // preset name followed by a suffix from the string table.
                dlg.FileName = _presetList.SelectedItem + StringTable.GetString298();
                if (dlg.ShowDialog() == DialogResult.OK)
                    _store.ExportTo(_presetList.SelectedItem.ToString(), dlg.FileName);
            }
        }

        private void OnPresetLoadFile(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = StringTable.GetString297();
                // The && operator only calls Import after the user confirms a file, so cancelling
                // the file dialog never shows the warning. The warning appears only when Import
                // returns false.
                if (dlg.ShowDialog() == DialogResult.OK &&
                    !_store.Import(dlg.FileName))
                {
                    MessageBox.Show(StringTable.GetString299(),
                        StringTable.GetString48(),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Runs on every path, including a cancelled dialog or a failed import.
            RefreshPresets();
        }
    }
}
