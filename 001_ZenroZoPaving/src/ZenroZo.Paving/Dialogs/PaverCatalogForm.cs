/*
 * Grid editor for the paver catalog. The constructor fills one row per spec from
 * PavingCatalog.Load, shows the numbers in invariant format and keeps each row's color list in the
 * row Tag. The button column opens ColorListEditorForm on that list and replaces the Tag and the
 * color-name cell only when the popup returns OK. On OK each row is parsed back into a PaverSpec;
 * the first invalid row stops with a warning, otherwise the whole list goes to
 * PavingCatalog.SaveUser and the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZenroZo.Paving.Core.Catalog;
using Strings;

namespace App.PaverLayout
{
    /// <summary>Editor de modelos/cores de paver. Cada linha da grade é um paver (nome, dimensões,
    /// espessura, junta) e as cores (nome + cor) ficam num popup aberto pelo botão da linha — assim
    /// dá para cadastrar quantas cores o modelo tiver. A grade é semeada do catálogo atual e o OK
    /// grava o resultado como catálogo do usuário.</summary>
    internal sealed class PaverCatalogForm : Form
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnRemove = new Button();
        private readonly Button btnOk = new Button();
        private readonly Button btnCancel = new Button();

        public PaverCatalogForm()
        {
            Text = StringTable.Text083();
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            Font = new Font(StringTable.Text030(), 9f);
            FormDefaults.Apply(this);

            ClientSize = new Size(760, 420);
            MinimumSize = new Size(620, 300);

            grid.Dock = DockStyle.Fill;
            // Rows are added only through the Add button, so grid.Rows holds no blank new-row
            // entry when OnOkClick walks it.
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add(StringTable.Text084(), StringTable.Text085());
            grid.Columns.Add(StringTable.Text086(), StringTable.Text087());
            grid.Columns.Add(StringTable.Text088(), StringTable.Text089());
            grid.Columns.Add(StringTable.Text090(), StringTable.Text091());
            grid.Columns.Add(StringTable.Text092(), StringTable.Text093());
            grid.Columns.Add(StringTable.Text094(), StringTable.Text095());
            grid.Columns[StringTable.Text094()].FillWeight = 160; // mais espaço p/ a lista de cores
            // Read-only because the cell only mirrors the names in the row Tag; the names are
            // edited in the popup.
            grid.Columns[StringTable.Text094()].ReadOnly = true;
            var btnColumn = new DataGridViewButtonColumn
            {
                Name = StringTable.Text096(), HeaderText = StringTable.Text007(),
                Text = StringTable.Text097(), UseColumnTextForButtonValue = true, FillWeight = 60
            };
            grid.Columns.Add(btnColumn);
            grid.CellContentClick += OnGridCellContentClick;

            // Painel de ação na base. Os botões usam Location explícita e ficam ancorados à direita.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            var borderTop = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };
            // Direita→esquerda: Cancelar, OK, Remover, Adicionar.
            Configure(btnCancel, StringTable.Text098(), 0, ModuleKind.Second);
            btnCancel.DialogResult = DialogResult.Cancel;
            Configure(btnOk, StringTable.Text099(), 1, ModuleKind.None);
            btnOk.Click += OnOkClick;
            Configure(btnRemove, StringTable.Text069(), 2, ModuleKind.Second);
            btnRemove.Click += OnRemoveClick;
            Configure(btnAdd, StringTable.Text100(), 3, ModuleKind.Second);
            btnAdd.Click += OnAddRow;
            bottom.Controls.Add(borderTop);
            bottom.Controls.AddRange(new Control[] { btnAdd, btnRemove, btnOk, btnCancel });
            Controls.Add(grid);
            Controls.Add(bottom);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            foreach (var spec in PavingCatalog.Load())
            {
                // Cópia independente: cancelar o popup não pisa na entrada em edição.
                var colors = new List<PaverColor>(spec.Colors.Select(c => new PaverColor { Name = c.Name, Argb = c.Argb }));
                // Invariant formatting matches the invariant parsing in ParseRow, so values read
                // back the same whatever the user's locale.
                int rowIndex = grid.Rows.Add(spec.Name,
                    spec.LengthMm.ToString(CultureInfo.InvariantCulture),
                    spec.WidthMm.ToString(CultureInfo.InvariantCulture),
                    spec.ThicknessMm.ToString(CultureInfo.InvariantCulture),
                    spec.JointMm.ToString(CultureInfo.InvariantCulture),
                    FormatColorNames(colors));
                grid.Rows[rowIndex].Tag = colors;
            }
        }

        private static string FormatColorNames(List<PaverColor> list) =>
            string.Join(StringTable.Text005(), list.Select(c => c.Name));

        private void OnGridCellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Ignores header clicks, which have row index -1, and clicks outside the button
            // column.
            if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns[StringTable.Text096()].Index) return;

            var row = grid.Rows[e.RowIndex];
            var current = row.Tag as List<PaverColor>;
            using var picker = new ColorListEditorForm(current);
            if (picker.ShowDialog(this) != DialogResult.OK) return;

            // GetColors is non-null here because the popup sets its result before it returns OK.
            row.Tag = picker.GetColors();
            row.Cells[StringTable.Text094()].Value = FormatColorNames(picker.GetColors()!);
        }

        private void Configure(Button button, string text, int anchoredIndex, ModuleKind kind)
        {
            button.Text = text;
            button.Width = 90;
            button.Height = 28;
            // The index counts from the right edge in 98-pixel steps: a 90-pixel button plus an
            // 8-pixel gap. With the 760-pixel client width, index 0 lands at x = 660 and index 3
            // at x = 366. Right anchoring keeps the buttons at that edge when the form is resized.
            button.Location = new Point(ClientSize.Width - 10 - button.Width - anchoredIndex * 98, 8);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ButtonFactory.Style(button, kind);
        }

        private void OnRemoveRow()
        {
            // Distinct makes a row with several selected cells removed only once. ToList gathers
            // the rows first, so the grid is not changed while its selection is being enumerated.
            foreach (DataGridViewRow row in grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Distinct().ToList())
                grid.Rows.Remove(row);
        }

        private void OnOkClick(object? s, EventArgs e)
        {
            var specs = new List<PaverSpec>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                var spec = ParseRow(row, out string? error);
                if (spec == null)
                {
                    // The row number shown is 1-based. Returning before SaveUser means nothing is
                    // saved and the form stays open for correction.
                    MessageBox.Show(this, StringTable.Text101() + (row.Index + 1).ToString() + StringTable.Text102() + error,
                        StringTable.Text063(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                specs.Add(spec);
            }
            // With no rows at all, an empty list is passed on.
            PavingCatalog.SaveUser(specs);
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Reads the five text columns by index and the colors from the row Tag. It returns null
        /// with a message in error at the first failed check: an empty name or one containing a
        /// double quote or backslash, a length, width or thickness not above zero, a joint below
        /// zero, or no colors.
        /// </summary>
        private static PaverSpec? ParseRow(DataGridViewRow row, out string? error)
        {
            error = null;
            string name = GetText(0, row);
            if (name.Length == 0) { error = StringTable.Text103(); return null; }
            if (name.IndexOf('"') >= 0 || name.IndexOf('\\') >= 0)
            { error = StringTable.Text104(); return null; }

            if (!TryParsePositive(GetText(1, row), out double length)
                || !TryParsePositive(GetText(2, row), out double width)
                || !TryParsePositive(GetText(3, row), out double thickness)
                || !TryParseNonNegative(GetText(4, row), out double joint))
            { error = StringTable.Text105(); return null; }

            var colors = row.Tag as List<PaverColor>;
            if (colors == null || colors.Count == 0)
            { error = StringTable.Text106(); return null; }

            // The row's own color list goes into the spec as it is.
            return new PaverSpec
            {
                Name = name, LengthMm = length, WidthMm = width,
                ThicknessMm = thickness, JointMm = joint, Colors = colors
            };
        }

        /// <summary>Vírgula vira ponto para o usuário usar o próprio locale. <c>NumberStyles.Float</c>
        /// com cultura invariante — só número positivo passa.</summary>
        private static bool TryParsePositive(string value, out double result)
        {
            // For example, "2,5" becomes "2.5" and parses as 2.5, while "1,234.5" becomes
            // "1.234.5" and fails. "0" fails here but passes TryParseNonNegative, which is the
            // check used for the joint.
            value = value.Replace(',', '.');
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result > 0;
        }

        private static bool TryParseNonNegative(string value, out double result)
        {
            value = value.Replace(',', '.');
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result >= 0;
        }

        private void OnRemoveClick(object? s, EventArgs e) => OnRemoveRow();

        private void OnAddRow(object? s, EventArgs e)
        {
            // The hex literal is above int.MaxValue, so the unchecked cast reinterprets the same
            // ARGB bits as a negative int.
            var colors = new List<PaverColor> { new PaverColor { Name = StringTable.Text107(), Argb = unchecked((int)0xFFA0A0A0) } };
            int index = grid.Rows.Add(StringTable.Text108(), StringTable.Text109(), StringTable.Text110(),
                StringTable.Text111(), StringTable.Text112(), FormatColorNames(colors));
            grid.Rows[index].Tag = colors;
        }

        private static string GetText(int column, DataGridViewRow row)
            => Convert.ToString(row.Cells[column].Value ?? StringTable.Text007())!.Trim();
    }
}
