/*
 * Modal editor for an ordered list of named colors. The constructor copies the incoming list into
 * editItems, and each add, update, remove or move changes that list and then calls RefreshList,
 * which rebuilds the list box and reselects a row. Selecting a row loads its name into the name
 * box and its color into chosen, and Add and Update read those two back. The list box is
 * owner-drawn from editItems by index, so the list box and editItems must stay in the same order.
 * Only a successful OK stores a fresh copy in result; otherwise GetColors returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Paving.Core.Catalog;
using Strings;

namespace App.PaverLayout
{
    /// <summary>
    /// Popup para gerenciar a lista de cores de um paver. Editor inline: campo de nome + botão
    /// de cor (abre <see cref="ColorDialog"/>) + "Adicionar/Alterar" + "Remover" + ↑↓ para
    /// reordenar.
    /// </summary>
    internal sealed class ColorListEditorForm : Form
    {
        /// <summary>
        /// Items hold only the names; OnDrawItem paints each row from the editItems entry at the
        /// same index.
        /// </summary>
        private readonly ListBox colorList = new ListBox();
        private readonly TextBox nameBox = new TextBox();
        private readonly Panel swatch = new Panel();
        private readonly List<PaverColor> editItems = new List<PaverColor>();
        /// <summary>
        /// Stays null until OK succeeds, so a cancelled dialog gives callers null from GetColors.
        /// </summary>
        private List<PaverColor>? result;
        public List<PaverColor>? GetColors() => result;
        /// <summary>
        /// Color that Add and Update save. The color dialog sets it, and so does selecting a row,
        /// and it is kept between operations.
        /// </summary>
        private Color chosen = Color.FromArgb(160, 160, 160);
        public ColorListEditorForm(List<PaverColor>? current)
        {
            Text = StringTable.Text114();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font(StringTable.Text030(), 9f);
            FormDefaults.Apply(this);

            ClientSize = new Size(420, 320);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            var borderTop = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };
            var btnOk = new Button { Text = StringTable.Text032(), Width = 80, Height = 28, Location = new Point(240, 8) };
            btnOk.FlatStyle = FlatStyle.System;
            // The OK button has no DialogResult of its own. OnOkClick sets it only after the list
            // passes its check, so a refused OK leaves the dialog open.
            btnOk.Click += OnOkClick;
            var btnCancel = new Button { Text = StringTable.Text098(), Width = 80, Height = 28, Location = new Point(328, 8), DialogResult = DialogResult.Cancel };
            btnCancel.FlatStyle = FlatStyle.System;
            bottom.Controls.Add(borderTop);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            colorList.SetBounds(10, 10, 190, 250);
            // Fixed 20-pixel owner-drawn rows leave room for the 14-pixel swatch that OnDrawItem
            // paints 3 pixels below the row top.
            colorList.DrawMode = DrawMode.OwnerDrawFixed;
            colorList.ItemHeight = 20;
            colorList.DrawItem += OnDrawItem;
            colorList.SelectedIndexChanged += OnSelectedIndexChanged;

            var nameLabel = new Label { Text = StringTable.Text115(), Location = new Point(212, 13), AutoSize = true };
            nameBox.SetBounds(252, 10, 156, 24);

            var colorLabel = new Label { Text = StringTable.Text116(), Location = new Point(212, 45), AutoSize = true };
            swatch.SetBounds(252, 42, 40, 24);
            swatch.BorderStyle = BorderStyle.FixedSingle;
            swatch.BackColor = chosen;
            swatch.Cursor = Cursors.Hand;
            // The swatch itself is clickable and opens the same color dialog as the pick button.
            swatch.Click += (s, e) => PickChosenColor();
            var btnPick = new Button { Text = StringTable.Text117(), Width = 108, Height = 26, Location = new Point(300, 41) };
            btnPick.FlatStyle = FlatStyle.System;
            btnPick.Click += (s, e) => PickChosenColor();

            var btnAdd = MakeButton(StringTable.Text100(), 84);
            btnAdd.Click += OnAdd;
            var btnUpdate = MakeButton(StringTable.Text051(), 118);
            btnUpdate.Click += OnUpdate;
            var btnRemove = MakeButton(StringTable.Text069(), 152);
            btnRemove.Click += OnRemove;

            var btnUp = new Button { Text = StringTable.Text118(), Width = 95, Height = 28, Location = new Point(212, 186) };
            btnUp.FlatStyle = FlatStyle.System;
            btnUp.Click += (s, e) => Move(-1);
            var btnDown = new Button { Text = StringTable.Text119(), Width = 95, Height = 28, Location = new Point(313, 186) };
            btnDown.FlatStyle = FlatStyle.System;
            btnDown.Click += (s, e) => Move(+1);

            var hint = new Label { Text = StringTable.Text120(), Location = new Point(212, 224), Size = new Size(196, 36), ForeColor = Color.DimGray };

            Controls.AddRange(new Control[] { colorList, nameLabel, nameBox, colorLabel, swatch, btnPick,
                btnAdd, btnUpdate, btnRemove, btnUp, btnDown, hint, bottom });

            if (current != null)
            {
                // Cópia: cancelar o editor não pode mexer na lista da linha da grade chamadora.
                foreach (var c in current) editItems.Add(new PaverColor { Name = c.Name, Argb = c.Argb });
            }
            // Selecting the first copied entry fires OnSelectedIndexChanged, so the editor fields
            // start with that entry's name and color. An empty list selects nothing and keeps the
            // initial color.
            RefreshList(editItems.Count > 0 ? 0 : -1);
        }
        private Button MakeButton(string text, int y)
        {
            var button = new Button { Text = text, Width = 196, Height = 28, Location = new Point(212, y) };
            button.FlatStyle = FlatStyle.System;
            return button;
        }
        /// <summary>
        /// Rejects an empty name and any name containing a semicolon, equals sign, double quote or
        /// backslash, with a warning in each case. Callers trim first, so a name of only spaces
        /// counts as empty.
        /// </summary>
        private bool ValidateName(string name)
        {
            if (name.Length == 0)
            {
                MessageBox.Show(this, StringTable.Text121(), StringTable.Text122(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (name.IndexOf(';') >= 0 || name.IndexOf('=') >= 0 || name.IndexOf('"') >= 0 || name.IndexOf('\\') >= 0)
            {
                MessageBox.Show(this, StringTable.Text123(), StringTable.Text122(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
        private void PickChosenColor()
        {
            using (var dialog = new ColorDialog { Color = chosen, FullOpen = true })
            {
                // Cancelling the color dialog leaves chosen and the swatch unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                chosen = dialog.Color;
                swatch.BackColor = chosen;
            }
        }
        /// <summary>
        /// Moves the selected entry one place in the given direction and keeps it selected. For
        /// example, with three entries and index 2 selected, Move(-1) puts it at index 1. Move(+1)
        /// on the last index does nothing, and so does any move with nothing selected.
        /// </summary>
        private void Move(int delta)
        {
            int index = colorList.SelectedIndex;
            if (index < 0) return;
            int newIndex = index + delta;
            if (newIndex < 0 || newIndex >= editItems.Count) return;

            var item = editItems[index];
            editItems.RemoveAt(index);
            editItems.Insert(newIndex, item);
            RefreshList(newIndex);
        }
        private void RefreshList(int selectIndex)
        {
            // Clearing drops the selection, and OnSelectedIndexChanged ignores the resulting -1.
            // Setting the new index below then reloads the editor fields from that entry, while an
            // out-of-range index leaves nothing selected.
            colorList.Items.Clear();
            foreach (var item in editItems) colorList.Items.Add(item.Name);
            if (selectIndex >= 0 && selectIndex < colorList.Items.Count) colorList.SelectedIndex = selectIndex;
        }
        private void OnSelectedIndexChanged(object? s, EventArgs e)
        {
            // This guard covers the cleared state inside RefreshList, when the selection is -1.
            if (colorList.SelectedIndex < 0 || colorList.SelectedIndex >= editItems.Count) return;
            var selected = editItems[colorList.SelectedIndex];
            nameBox.Text = selected.Name;
            chosen = Color.FromArgb(selected.Argb);
            swatch.BackColor = chosen;
        }
        private void OnDrawItem(object? s, DrawItemEventArgs e)
        {
            try
            {
                e.DrawBackground();
                // DrawBackground runs before the index check, so an index with no entry still gets
                // its background painted.
                if (e.Index < 0 || e.Index >= editItems.Count) return;
                var item = editItems[e.Index];
                // The 14-pixel square sits at the left of the 20-pixel row, and the name starts at
                // x+24, just past it.
                var bar = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
                using (var brush = new SolidBrush(Color.FromArgb(item.Argb)))
                    e.Graphics.FillRectangle(brush, bar);
                e.Graphics.DrawRectangle(Pens.Gray, bar);
                using (var brush = new SolidBrush(e.ForeColor))
                    e.Graphics.DrawString(item.Name, e.Font!, brush, e.Bounds.X + 24, e.Bounds.Y + 2);
                e.DrawFocusRectangle();
            }
            catch { }
        }
        private void OnOkClick(object? s, EventArgs e)
        {
            // An empty list is refused with a warning and the dialog stays open, so a successful
            // OK always returns at least one color.
            if (editItems.Count == 0)
            {
                MessageBox.Show(this, StringTable.Text124(), StringTable.Text122(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Each entry is copied again, so later edits in this form do not reach the returned
            // list.
            var copy = new List<PaverColor>();
            foreach (var c in editItems)
                copy.Add(new PaverColor { Name = c.Name, Argb = c.Argb });
            result = copy;
            DialogResult = DialogResult.OK;
        }
        private void OnAdd(object? o, EventArgs e)
        {
            string name = nameBox.Text.Trim();
            if (!ValidateName(name)) return;
            // ToArgb packs the color into an int, which OnDrawItem and OnSelectedIndexChanged turn
            // back into a color with Color.FromArgb.
            editItems.Add(new PaverColor { Name = name, Argb = chosen.ToArgb() });
            RefreshList(editItems.Count - 1);
        }
        private void OnUpdate(object? o, EventArgs e)
        {
            if (colorList.SelectedIndex < 0) return;
            string name = nameBox.Text.Trim();
            if (!ValidateName(name)) return;
            var selected = editItems[colorList.SelectedIndex];
            selected.Name = name; selected.Argb = chosen.ToArgb();
            // SelectedIndex is read before RefreshList clears the items, so the same position is
            // reselected.
            RefreshList(colorList.SelectedIndex);
        }
        private void OnRemove(object? o, EventArgs e)
        {
            if (colorList.SelectedIndex < 0) return;
            editItems.RemoveAt(colorList.SelectedIndex);
            // SelectedIndex still holds the removed position here, because the list box is not
            // rebuilt until RefreshList runs. Removing index 2 of three leaves two entries and
            // selects Min(2, 1) = 1. Removing index 0 selects the entry that moved up, and
            // removing the only entry passes -1, so nothing is selected.
            RefreshList(Math.Min(colorList.SelectedIndex, editItems.Count - 1));
        }
    }
}
