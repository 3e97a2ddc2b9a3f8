/*
 * Lets the user paint a small grid of named colors, which the caller stores as a repeating paving
 * pattern. The constructor builds the form and sizes the grid from the existing matrix or from
 * defaults. The shared _cells list, with row 0 at the bottom, is the one piece of state: both
 * paint handlers read it, while mouse clicks, the size spinners and the clear button write it.
 * Cell values are color names, turned into screen colors by a case-insensitive lookup in the
 * supplied palette. OK copies the grid into ResultMatrix, "delete pattern" returns an empty list,
 * and Cancel leaves ResultMatrix null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Sdk;
using ZenroZo.Paving.Core.Layout;

namespace ZenroZo.Paving.Ui
{
    /// <summary>
    /// Конструктор собственного узора мощения: сетка ячеек, каждая окрашивается
    /// выбранным цветом. Узор повторяется - одни и те же ячейки выводятся вправо-вверх.
    /// </summary>
    internal sealed class PatternDesignerDialog : Form
    {
        private readonly ListBox _palette = new ListBox();
        private readonly NumericUpDown _numCols = new NumericUpDown();
        private readonly NumericUpDown _numRows = new NumericUpDown();
        private readonly PictureBox _canvas = new PictureBox();
        private readonly PictureBox _preview = new PictureBox();
        /// <summary>
        /// Pattern state as rows of color names: the outer index is the row counted from the bottom
        /// and the inner index is the column. ResizeCells keeps its shape equal to the spinner
        /// values.
        /// </summary>
        private readonly List<List<string>> _cells = new List<List<string>>();
        /// <summary>
        /// A null argument becomes an empty list, which leaves the palette box empty.
        /// </summary>
        private readonly List<TileColorDef> _colors;

        /// <summary>
        /// Null until OK or delete is pressed, so the caller can tell three outcomes apart: delete
        /// gives an empty list, a saved pattern gives one array per row with the bottom row first,
        /// and Cancel gives null.
        /// </summary>
        public List<string[]> ResultMatrix { get; private set; }

        public PatternDesignerDialog(List<TileColorDef> colors, List<string[]> existing)
        {
            _colors = colors ?? new List<TileColorDef>();

            Text = "Мощение - конструктор узоров";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new System.Drawing.Font("Segoe UI", 9f);
            Icon = AldetixIcon.Create();
            ClientSize = new System.Drawing.Size(560, 540);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            var line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = System.Drawing.Color.FromArgb(220, 220, 220) };
            var okBtn = UiTheme.MakeButton("OK", BtnKind.Primary, 80, 28);
            okBtn.Location = new System.Drawing.Point(ClientSize.Width - 10 - 80 - 88, 8);
            okBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Snapshot copies each row into a new array, so the result does not change if _cells
            // is edited afterwards.
            okBtn.Click += (o, e) => { ResultMatrix = Snapshot(); DialogResult = DialogResult.OK; };
            var cancelBtn = UiTheme.MakeButton("Отмена", BtnKind.Ghost, 80, 28);
            cancelBtn.Location = new System.Drawing.Point(ClientSize.Width - 10 - 80, 8);
            cancelBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancelBtn.DialogResult = DialogResult.Cancel;
            var clearBtn = UiTheme.MakeButton("Очистить", BtnKind.Ghost, 90, 28);
            clearBtn.Location = new System.Drawing.Point(120, 8);
            // Clear keeps the grid size and only sets every cell to the first palette color.
            clearBtn.Click += (o, e) => { FillAll(FirstColorName()); Repaint(); };
            var deleteBtn = UiTheme.MakeButton("Удалить узор", BtnKind.Ghost, 100, 28);
            deleteBtn.Location = new System.Drawing.Point(10, 8);
            deleteBtn.Click += (o, e) => { ResultMatrix = new List<string[]>(); DialogResult = DialogResult.OK; };
            footer.Controls.Add(line);
            footer.Controls.AddRange(new Control[] { deleteBtn, clearBtn, okBtn, cancelBtn });
            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            var gbPal = new GroupBox { Text = "Цвет", Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(150, 330), Font = new System.Drawing.Font("Segoe UI", 9f) };
            _palette.SetBounds(10, 22, 130, 296);
            _palette.DrawMode = DrawMode.OwnerDrawFixed;
            _palette.ItemHeight = 20;
            _palette.DrawItem += OnDrawPaletteItem;
            foreach (var c in _colors) _palette.Items.Add(c.Name);
            // Preselects the first color so canvas clicks paint at once; with an empty palette
            // nothing is selected and PaintCell ignores clicks.
            if (_palette.Items.Count > 0) _palette.SelectedIndex = 0;
            gbPal.Controls.Add(_palette);

            var gbSize = new GroupBox { Text = "Размер узора", Location = new System.Drawing.Point(170, 10), Size = new System.Drawing.Size(380, 56), Font = new System.Drawing.Font("Segoe UI", 9f) };
            var lblC = new Label { Text = "Колонок:", Location = new System.Drawing.Point(10, 24), AutoSize = true };
            _numCols.SetBounds(75, 21, 60, 24);
            // The defaults are set before the ValueChanged handler is attached, so no resize runs
            // here; the constructor's final ResizeCells builds the initial 4 x 8 grid.
            _numCols.Minimum = 1; _numCols.Maximum = 24; _numCols.Value = 8;
            _numCols.ValueChanged += (o, e) => { ResizeCells(); Repaint(); };
            var lblR = new Label { Text = "Рядов:", Location = new System.Drawing.Point(160, 24), AutoSize = true };
            _numRows.SetBounds(215, 21, 60, 24);
            _numRows.Minimum = 1; _numRows.Maximum = 24; _numRows.Value = 4;
            _numRows.ValueChanged += (o, e) => { ResizeCells(); Repaint(); };
            gbSize.Controls.AddRange(new Control[] { lblC, _numCols, lblR, _numRows });

            var gbCanvas = new GroupBox { Text = "Узор (клик - покрасить, ряд 1 - снизу)", Location = new System.Drawing.Point(170, 72), Size = new System.Drawing.Size(380, 268), Font = new System.Drawing.Font("Segoe UI", 9f) };
            _canvas.SetBounds(10, 22, 360, 236);
            _canvas.BackColor = System.Drawing.Color.White;
            _canvas.BorderStyle = BorderStyle.FixedSingle;
            _canvas.Paint += OnPaintCanvas;
            // MouseDown paints one cell; MouseMove with the left button held paints every cell the
            // pointer passes over.
            _canvas.MouseDown += (o, e) => PaintCell(e);
            _canvas.MouseMove += (o, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) PaintCell(e); };
            gbCanvas.Controls.Add(_canvas);

            var gbPrev = new GroupBox { Text = "Предпросмотр (повтор узора)", Location = new System.Drawing.Point(10, 346), Size = new System.Drawing.Size(540, 140), Font = new System.Drawing.Font("Segoe UI", 9f) };
            _preview.SetBounds(10, 22, 520, 108);
            _preview.BackColor = System.Drawing.Color.White;
            _preview.BorderStyle = BorderStyle.FixedSingle;
            _preview.Paint += OnPaintPreview;
            gbPrev.Controls.Add(_preview);

            Controls.Add(gbPal);
            Controls.Add(gbSize);
            Controls.Add(gbCanvas);
            Controls.Add(gbPrev);
            Controls.Add(footer);

            // Начальная матрица: либо по существующей, либо по умолчанию.
            if (existing != null && existing.Count > 0)
            {
                // Starting at 1 keeps at least one column even if every stored row is null or
                // empty; for example, rows of lengths 3, 5 and null give 5 columns.
                int maxCols = 1;
                foreach (var row in existing) maxCols = Math.Max(maxCols, row != null ? row.Length : 0);
                // Assigning a spinner fires ValueChanged, which resizes the grid when the value
                // actually changes. The explicit ResizeCells below also covers a stored size equal
                // to the defaults, where no event fires. Patterns larger than 24 x 24 are cut to
                // 24.
                _numRows.Value = Math.Min(24, existing.Count);
                _numCols.Value = Math.Min(24, Math.Max(1, maxCols));
                ResizeCells();
                for (int r = 0; r < _cells.Count && r < existing.Count; r++)
                {
                    var row = existing[r];
                    if (row == null) continue;
                    // Stored rows shorter than the widest one keep the first palette color in
                    // their missing cells, and a null row stays entirely that color.
                    for (int c = 0; c < _cells[r].Count && c < row.Length; c++) _cells[r][c] = row[c];
                }
            }
            else
            {
                ResizeCells();
            }
        }

        /// <summary>
        /// Fallback name for an empty palette; Resolve finds no match for it and draws it gray.
        /// </summary>
        private string FirstColorName() => _colors.Count > 0 ? _colors[0].Name : "Серый";

        /// <summary>
        /// Trims or extends rows and columns only at their ends, so painted cells keep their
        /// positions and new cells get the first palette color. For example, going from 8 to 6
        /// columns drops columns 6 and 7 of every row.
        /// </summary>
        private void ResizeCells()
        {
            int rows = (int)_numRows.Value;
            int cols = (int)_numCols.Value;
            while (_cells.Count > rows) _cells.RemoveAt(_cells.Count - 1);
            while (_cells.Count < rows) _cells.Add(new List<string>());
            foreach (var row in _cells)
            {
                while (row.Count > cols) row.RemoveAt(row.Count - 1);
                while (row.Count < cols) row.Add(FirstColorName());
            }
        }

        private void FillAll(string name)
        {
            foreach (var row in _cells)
                for (int i = 0; i < row.Count; i++) row[i] = name;
        }

        /// <summary>
        /// Returns one array per row in bottom-to-top order, independent of later changes to
        /// _cells.
        /// </summary>
        private List<string[]> Snapshot()
        {
            var result = new List<string[]>();
            foreach (var row in _cells) result.Add(row.ToArray());
            return result;
        }

        /// <summary>
        /// Matches palette names case-insensitively; unknown names, including the empty-palette
        /// fallback, draw as mid gray (160,160,160).
        /// </summary>
        private System.Drawing.Color Resolve(string name)
        {
            foreach (var c in _colors)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                    return System.Drawing.Color.FromArgb(c.Argb);
            return System.Drawing.Color.FromArgb(160, 160, 160);
        }

        private void Repaint()
        {
            _canvas.Invalidate();
            _preview.Invalidate();
        }

        /// <summary>Геометрия сетки в координатах PictureBox (ряд 0 - нижний).</summary>
        private void CellMetrics(out int cellW, out int cellH, out int originX, out int originY)
        {
            int cols = (int)_numCols.Value;
            int rows = (int)_numRows.Value;
            // Each cell is capped at 44 px and kept at least 6 px, inside a 2 px margin. For the
            // 360 x 236 canvas with an 8 x 4 grid, 356/8 = 44 and 232/4 = 58, both capped to 44;
            // with 24 columns the width drops to 14.
            cellW = Math.Max(6, Math.Min((_canvas.Width - 4) / cols, 44));
            cellH = Math.Max(6, Math.Min((_canvas.Height - 4) / rows, 44));
            originX = 2;
            // The origin is the bottom-left corner, so row numbers grow upward.
            originY = _canvas.Height - 2;
        }

        private void PaintCell(MouseEventArgs e)
        {
            try
            {
                if (_palette.SelectedItem == null) return;
                int cw, ch, ox, oy;
                CellMetrics(out cw, out ch, out ox, out oy);
                int col = (e.X - ox) / cw;
                // Rows are measured up from the bottom edge: with originY 234 and a cell height of
                // 44, a click at y=200 gives (234-200)/44 = 0, the bottom row.
                int row = (oy - e.Y) / ch;
                // Clicks on canvas area beyond the drawn grid are ignored; this area exists when
                // cells hit the 44 px cap, for example x > 354 with 8 columns.
                if (col < 0 || col >= (int)_numCols.Value || row < 0 || row >= (int)_numRows.Value) return;
                // The stored value is the palette item's text, which is the color name.
                _cells[row][col] = _palette.SelectedItem.ToString();
                Repaint();
            }
            catch { }
        }

        private void OnDrawPaletteItem(object sender, DrawItemEventArgs e)
        {
            try
            {
                e.DrawBackground();
                // DrawItem can arrive with index -1, for example for an empty list; in that case
                // only the background is drawn.
                if (e.Index < 0 || e.Index >= _palette.Items.Count) return;
                string name = _palette.Items[e.Index].ToString();
                // A 14 px swatch sits at the left of the item, and the name text starts 24 px in.
                var box = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
                using (var brush = new System.Drawing.SolidBrush(Resolve(name)))
                    e.Graphics.FillRectangle(brush, box);
                e.Graphics.DrawRectangle(System.Drawing.Pens.Gray, box);
                using (var textBrush = new System.Drawing.SolidBrush(e.ForeColor))
                    e.Graphics.DrawString(name, e.Font, textBrush, e.Bounds.X + 24, e.Bounds.Y + 2);
                e.DrawFocusRectangle();
            }
            catch { }
        }

        private void OnPaintCanvas(object sender, PaintEventArgs e)
        {
            try
            {
                var g = e.Graphics;
                g.Clear(System.Drawing.Color.White);
                int cw, ch, ox, oy;
                CellMetrics(out cw, out ch, out ox, out oy);
                int cols = (int)_numCols.Value, rows = (int)_numRows.Value;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        // Row r is drawn r+1 cells above the bottom origin, so row 0 touches the
                        // bottom edge; the width and height minus 1 leave a gridline gap between
                        // cells.
                        var rect = new Rectangle(ox + c * cw, oy - (r + 1) * ch, cw - 1, ch - 1);
                        using (var brush = new System.Drawing.SolidBrush(Resolve(_cells[r][c])))
                            g.FillRectangle(brush, rect);
                        g.DrawRectangle(System.Drawing.Pens.LightGray, rect);
                    }
            }
            catch { }
        }

        private void OnPaintPreview(object sender, PaintEventArgs e)
        {
            try
            {
                var g = e.Graphics;
                g.Clear(System.Drawing.Color.White);
                int cols = (int)_numCols.Value, rows = (int)_numRows.Value;
                int cw = 14, ch = 14;
                // Each preview cell is 14 px with a 1 px gap, a 15 px pitch, and the +1 covers a
                // partial tile at the edge. For the 520 x 108 preview this gives 35 x 8 tiles.
                int tilesX = _preview.Width / 15 + 1;
                int tilesY = _preview.Height / 15 + 1;
                for (int ty = 0; ty < tilesY; ty++)
                {
                    for (int tx = 0; tx < tilesX; tx++)
                    {
                        // The modulo wraps the pattern: with 8 columns, tile 10 shows column 2, so
                        // the pattern repeats rightward and upward.
                        string name = _cells[ty % rows][tx % cols];
                        int px = tx * (cw + 1);
                        // Tiles are laid from the bottom edge up, matching the canvas where row 0
                        // is lowest; tile row 0 sits at y = 108 - 15 = 93.
                        int py = _preview.Height - (ty + 1) * (ch + 1);
                        using (var brush = new System.Drawing.SolidBrush(Resolve(name)))
                            g.FillRectangle(brush, px, py, cw, ch);
                    }
                }
            }
            catch { }
        }
    }
}
