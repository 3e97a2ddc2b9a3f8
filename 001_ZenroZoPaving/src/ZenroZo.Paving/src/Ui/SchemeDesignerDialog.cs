/*
 * A modal dialog for designing a repeating block of CellW × CellH cells, into which the user
 * clicks tiles that are _k cells long, laid horizontally or vertically. The list _tiles is the
 * shared state. Clicks add or remove tiles, size changes prune the list through DropOutside, and
 * Refresh_ recounts coverage for the status line and triggers OnPaintCanvas. Cell positions wrap
 * around the block edges through CellsOf and Mod, so a tile that starts near an edge continues on
 * the opposite side. OK copies the tiles into a new CustomScheme in ResultScheme; cancelling
 * leaves ResultScheme unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Sdk;

namespace ZenroZo.Paving.Ui
{
    /// <summary>
    /// Конструктор компоновки. Блок схемы размером cellW x cellH ячеек
    /// ("ячейка" = ширина изделия + шов). В блок кликами
    /// кладутся плитки: горизонтальная (k x 1) или вертикальная (1 x k), где
    /// k - сколько ячеек занимает одно изделие.
    /// Блок повторяется; соседние повторы показаны серым.
    /// </summary>
    internal sealed class SchemeDesignerDialog : Form
    {
        /// <summary>
        /// The number of cells a tile covers along its length, clamped to at least 1 so that
        /// CellsOf always yields at least one cell.
        /// </summary>
        private readonly int _k;
        private readonly Button _btnOk;

        public CustomScheme ResultScheme { get; private set; }

        public SchemeDesignerDialog(int tileCells, CustomScheme existing)
        {
            _k = Math.Max(1, tileCells);
            Text = "Мощение - конструктор схем";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Icon = AldetixIcon.Create();
            ClientSize = new Size(560, 590);

            var barPanel = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            var barLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };

            _btnOk = UiTheme.MakeButton("OK", BtnKind.Primary, 80, 28);
            // Places OK to the left of Cancel. With a client width of 560, OK sits at x = 382 and
            // Cancel at 470, leaving an 8 px gap.
            _btnOk.Location = new Point(ClientSize.Width - 10 - 80 - 88, 8);
            _btnOk.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            _btnOk.Click += OnOk;
            var btnCancel = UiTheme.MakeButton("Отмена", BtnKind.Ghost, 80, 28);
            btnCancel.Location = new Point(ClientSize.Width - 10 - 80, 8);
            btnCancel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            btnCancel.DialogResult = DialogResult.Cancel;
            var btnClear = UiTheme.MakeButton("Очистить", BtnKind.Ghost, 90, 28);
            btnClear.Location = new Point(10, 8);
            // Clearing only empties the list; the block size is kept.
            btnClear.Click += delegate { _tiles.Clear(); Refresh_(); };

            barPanel.Controls.Add(barLine);
            barPanel.Controls.AddRange(new Control[] { btnClear, _btnOk, btnCancel });
            CancelButton = btnCancel;

            var grpSize = new GroupBox
            {
                Text = "Блок схемы (изделие занимает " + _k + "×1 ячеек, ячейка = ширина+шов)",
                Location = new Point(10, 10),
                Size = new Size(540, 86),
                Font = new Font("Segoe UI", 9F)
            };
            var lblW = new Label { Text = "Ширина:", Location = new Point(10, 24), AutoSize = true };
            // _numCellW and the other controls are field initialisers declared further down, but
            // they run before the constructor body, so they already exist here.
            _numCellW.SetBounds(70, 21, 55, 24);
            // Defaults to twice the tile length, with a minimum of 4; for k = 3 that gives a 6 × 6
            // block. Setting Value fires ValueChanged, which at this point prunes an empty list.
            _numCellW.Minimum = 1; _numCellW.Maximum = 24; _numCellW.Value = Math.Max(4, _k * 2);
            _numCellW.ValueChanged += delegate { DropOutside(); Refresh_(); };
            var lblH = new Label { Text = "Высота:", Location = new Point(145, 24), AutoSize = true };
            _numCellH.SetBounds(203, 21, 55, 24);
            _numCellH.Minimum = 1; _numCellH.Maximum = 24; _numCellH.Value = Math.Max(4, _k * 2);
            _numCellH.ValueChanged += delegate { DropOutside(); Refresh_(); };
            _rbH.Text = "Горизонтально (" + _k + "×1)"; _rbH.SetBounds(10, 54, 180, 22); _rbH.Checked = true;
            _rbV.Text = "Вертикально (1×" + _k + ")"; _rbV.SetBounds(210, 54, 170, 22);
            grpSize.Controls.AddRange(new Control[] { lblW, _numCellW, lblH, _numCellH, _rbH, _rbV });
            Controls.Add(grpSize);

            var grpCanvas = new GroupBox
            {
                Text = "Схема (клик - положить/убрать плитку; серое - повтор блока)",
                Location = new Point(10, 102),
                Size = new Size(540, 400),
                Font = new Font("Segoe UI", 9F)
            };
            _canvas.SetBounds(10, 22, 520, 368);
            _canvas.BackColor = Color.White;
            _canvas.BorderStyle = BorderStyle.FixedSingle;
            _canvas.Paint += OnPaintCanvas;
            _canvas.MouseDown += OnCanvasClick;
            grpCanvas.Controls.Add(_canvas);
            Controls.Add(grpCanvas);

            _lblStatus.SetBounds(12, 508, 540, 20);
            _lblStatus.AutoSize = false;
            Controls.Add(_lblStatus);

            Controls.Add(barPanel);

            // An existing scheme without tiles is ignored and the defaults stay. The size is set
            // first, and then DropOutside removes loaded tiles that fall outside the clamped size
            // (1..24) or overlap.
            if (existing != null && existing.Tiles.Count > 0)
            {
                _numCellW.Value = Math.Min(24, Math.Max(1, existing.CellW));
                _numCellH.Value = Math.Min(24, Math.Max(1, existing.CellH));
                foreach (var t in existing.Tiles)
                    _tiles.Add(new CustomTile { X = t.X, Y = t.Y, Vertical = t.Vertical });
                DropOutside();
            }
            Refresh_();
        }

        private List<CustomTile> _tiles = new List<CustomTile>();
        private readonly NumericUpDown _numCellW = new NumericUpDown();
        private readonly NumericUpDown _numCellH = new NumericUpDown();
        private readonly RadioButton _rbH = new RadioButton();
        private readonly RadioButton _rbV = new RadioButton();
        private readonly PictureBox _canvas = new PictureBox();
        private readonly Label _lblStatus = new Label();

        private int CellW { get { return (int)_numCellW.Value; } }
        private int CellH { get { return (int)_numCellH.Value; } }

        /// <summary>
        /// C# "%" keeps the sign of the dividend, so the modulus is added back to get a
        /// non-negative remainder. For example, Mod(-1, 5) = (−1 + 5) % 5 = 4.
        /// </summary>
        private static int Mod(int v, int m) { return ((v % m) + m) % m; }

        /// <summary>Ячейки блока, занятые плиткой (с переносом через край блока).</summary>
        private IEnumerable<Point> CellsOf(CustomTile t)
        {
            // Yields _k cells starting at the tile's origin. For example, with k = 2 a horizontal
            // tile at X = 5 in a block 6 cells wide covers columns 5 and 0.
            for (int i = 0; i < _k; i++)
            {
                if (t.Vertical)
                    yield return new Point(Mod(t.X, CellW), Mod(t.Y + i, CellH));
                else
                    yield return new Point(Mod(t.X + i, CellW), Mod(t.Y, CellH));
            }
        }

        /// <summary>При уменьшении блока убираем плитки, которые вылезли за него.</summary>
        private void DropOutside()
        {
            // Only the origin is tested against the block size. A tail that runs past the edge
            // wraps around, so its tile is kept unless it collides with another.
            _tiles.RemoveAll(t => t.X >= CellW || t.Y >= CellH);
            // и пересекающиеся - тоже (могли оказаться внахлёст после изменения размера)
            var occupied = new HashSet<Point>();
            var keep = new List<CustomTile>();
            // Tiles earlier in the list win: a later tile that hits any cell already taken is
            // dropped whole, and none of its cells are reserved.
            foreach (var t in _tiles)
            {
                var cells = new List<Point>();
                bool conflict = false;
                foreach (var p in CellsOf(t))
                {
                    if (occupied.Contains(p)) { conflict = true; break; }
                    cells.Add(p);
                }
                if (!conflict)
                {
                    foreach (var p in cells) occupied.Add(p);
                    keep.Add(t);
                }
            }
            _tiles = keep;
        }

        private void OnCanvasClick(object sender, MouseEventArgs e)
        {
            try
            {
                int cell, originX, originY;
                Metrics(out cell, out originX, out originY);
                // Converts pixels to cells. originY is the bottom edge of the block, so cy counts
                // rows upward from the bottom.
                int cx = (e.X - originX) / cell;
                int cy = (originY - e.Y) / cell;
                if (cx < 0 || cx >= CellW || cy < 0 || cy >= CellH) return;
                var pick = new Point(cx, cy);

                // клик по плитке - убрать (весь занятый ею прямоугольник)
                foreach (var t in _tiles)
                    foreach (var p in CellsOf(t))
                        if (p == pick) { _tiles.Remove(t); Refresh_(); return; }

                // The clicked cell becomes the new tile's origin, and the orientation comes from
                // the radio buttons.
                var placed = new CustomTile { X = cx, Y = cy, Vertical = _rbV.Checked };
                // проверка: новая плитка не должна занимать уже занятые ячейки
                var occupied = new HashSet<Point>();
                foreach (var t in _tiles)
                    foreach (var p in CellsOf(t))
                        occupied.Add(p);
                foreach (var p in CellsOf(placed))
                {
                    if (occupied.Contains(p))
                    {
                        // Reports the first occupied cell with 1-based coordinates and adds
                        // nothing, so the canvas stays as it was.
                        _lblStatus.Text = "Не помещается: ячейка (" + (p.X + 1) + ", " + (p.Y + 1) + ") занята.";
                        return;
                    }
                }
                _tiles.Add(placed);
                Refresh_();
            }
            catch { }
        }

        private void Refresh_()
        {
            // Coverage counts distinct cells; tiles never overlap, so this equals the number of
            // tiles times _k.
            var covered = new HashSet<Point>();
            foreach (var t in _tiles)
                foreach (var p in CellsOf(t))
                    covered.Add(p);
            int total = CellW * CellH;
            _lblStatus.Text = "Покрыто ячеек: " + covered.Count + " из " + total
                + (covered.Count == total ? " - схема полная." : " - остаются пропуски.");
            _canvas.Invalidate();
        }

        private void Metrics(out int cell, out int originX, out int originY)
        {
            // Picks a cell size that fits the block plus one cell of margin on each side inside
            // the canvas minus 20 px, but never below 8 px. For a 520 × 368 canvas and a 6 × 6
            // block: min(500 / 8, 348 / 8) = min(62, 43) = 43.
            cell = Math.Max(8, Math.Min((_canvas.Width - 20) / (CellW + 2), (_canvas.Height - 20) / (CellH + 2)));
            // Centres the block. originX is its left edge and originY its bottom edge; for the
            // example above, originY = (368 + 258) / 2 = 313.
            originX = (_canvas.Width - CellW * cell) / 2;
            originY = (_canvas.Height + CellH * cell) / 2;
        }

        private void OnPaintCanvas(object sender, PaintEventArgs e)
        {
            try
            {
                Graphics g = e.Graphics;
                g.Clear(Color.White);
                int cell, originX, originY;
                Metrics(out cell, out originX, out originY);
                // блок и его соседние повторы (3x3); повторы - серые
                for (int ry = -1; ry <= 1; ry++)
                for (int rx = -1; rx <= 1; rx++)
                {
                    bool primary = rx == 0 && ry == 0;
                    // Offsets each of the nine copies by whole block widths. Screen y grows
                    // downward, so ry = 1 draws the repeat below the block.
                    int blockX = originX + rx * CellW * cell;
                    int blockY = originY + ry * CellH * cell;
                    foreach (var t in _tiles)
                    {
                        int wCell = t.Vertical ? 1 : _k;
                        int hCell = t.Vertical ? _k : 1;
                        int w = wCell * cell, h = hCell * cell;
                        // Builds the rectangle upward from the tile's bottom-left corner and
                        // shrinks it by 2 px to leave a visible gap. Tiles are drawn from their
                        // origin without wrapping, so a tile crossing the edge spills into a
                        // neighbour copy, which is where the wrapped part appears.
                        Rectangle r = new Rectangle(blockX + t.X * cell, blockY - t.Y * cell - h, w - 2, h - 2);
                        Color fill = primary
                            ? (t.Vertical ? Color.FromArgb(214, 138, 66) : Color.FromArgb(96, 146, 188))
                            : Color.FromArgb(228, 228, 228);
                        using (var br = new SolidBrush(fill)) g.FillRectangle(br, r);
                        g.DrawRectangle(primary ? Pens.DimGray : Pens.LightGray, r);
                    }
                }
                // сетка блока
                using (var gridPen = new Pen(Color.FromArgb(120, 120, 120)))
                {
                    // The grid is drawn after the tiles so the cell lines stay visible over the
                    // fills.
                    for (int x = 0; x <= CellW; x++)
                        g.DrawLine(gridPen, originX + x * cell, originY - CellH * cell, originX + x * cell, originY);
                    for (int y = 0; y <= CellH; y++)
                        g.DrawLine(gridPen, originX, originY - y * cell, originX + CellW * cell, originY - y * cell);
                }
                // Outlines the main block with a 2 px black border to set it apart from the grey
                // repeats.
                using (var bp = new Pen(Color.Black, 2f))
                    g.DrawRectangle(bp, originX, originY - CellH * cell, CellW * cell, CellH * cell);
            }
            catch { }
        }

        private void OnOk(object sender, EventArgs e)
        {
            if (_tiles.Count == 0)
            {
                MessageBox.Show(this, "Положите хотя бы одну плитку.", "Конструктор схем",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var covered = new HashSet<Point>();
            foreach (var t in _tiles) foreach (var p in CellsOf(t)) covered.Add(p);
            // A partly covered block needs an explicit Yes, with No as the default button. Any
            // other answer returns and leaves the dialog open.
            if (covered.Count < CellW * CellH &&
                MessageBox.Show(this, "Блок покрыт не полностью (" + covered.Count + " из " + (CellW * CellH)
                    + " ячеек).\nНепокрытые ячейки останутся пустыми. Продолжить?", "Конструктор схем",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Builds a new scheme from copies of the tiles, so later edits to _tiles cannot reach
            // the result.
            var s = new CustomScheme { CellW = CellW, CellH = CellH };
            foreach (var t in _tiles)
                s.Tiles.Add(new CustomTile { X = t.X, Y = t.Y, Vertical = t.Vertical });
            ResultScheme = s;
            // Setting DialogResult on a modal form closes it, and the caller receives OK.
            DialogResult = DialogResult.OK;
        }
    }
}
