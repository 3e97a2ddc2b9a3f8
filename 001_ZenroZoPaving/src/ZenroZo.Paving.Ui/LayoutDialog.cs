/*
 * Edits a LayoutInput in a modal form and draws a live preview of the pattern. The constructor
 * copies the input's pattern matrix and custom scheme, so the designers change only these local
 * copies. Changing the product, scheme, pattern list or matrix redraws the preview through
 * PatternChanged or Invalidate. The preview and the list both get tile colours from CurrentColors
 * and PatternNameAt. Input is written back only inside OnOk, after the proportion, custom-scheme
 * and base-point checks pass; OnOk then sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZenroZo.Sdk;
using ZenroZo.Paving.Core.Catalog;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Layout;

namespace ZenroZo.Paving.Ui
{
    /// <summary>Параметры раскладки мощения + живой предпросмотр узора.</summary>
    internal sealed class LayoutDialog : Form
    {
        /// <summary>
        /// Loaded catalog entries, added to _cbSpec in the same order, so FindIndex results line up
        /// with combo indexes.
        /// </summary>
        private readonly System.Collections.Generic.List<PaverSpec> _specs;
        // Матрица конструктора узоров (имена цветов); пустая = узор задаётся рядами.
        private System.Collections.Generic.List<string[]> _matrix;
        // Последняя настроенная своя схема (из конструктора схем).
        private CustomScheme _custom;
        /// <summary>
        /// Scheme index that OnSchemeChanged goes back to when the scheme designer is cancelled. It
        /// is 0 until the constructor records the initial scheme.
        /// </summary>
        private int _lastSchemeIdx;
        private readonly ComboBox _cbSpec = new ComboBox();
        private readonly ComboBox _cbScheme = new ComboBox();
        private readonly NumericUpDown _numAngle = new NumericUpDown();
        private readonly NumericUpDown _numJoint = new NumericUpDown();
        private readonly TextBox _txtBaseX = new TextBox();
        private readonly TextBox _txtBaseY = new TextBox();
        /// <summary>
        /// Hidden on Load unless PickBasePoint has been assigned.
        /// </summary>
        private readonly Button _btnPickBase = UiTheme.MakeButton("Указать", BtnKind.Ghost, 90, 26);
        /// <summary>Указание базовой точки на чертеже мышью (скрывает диалог на время пика).</summary>
        public Func<Pt2?> PickBasePoint;
        private readonly ListBox _lbPattern = new ListBox();
        private readonly ComboBox _cbPatternColor = new ComboBox();
        private readonly CheckBox _chkDetail = new CheckBox();
        private readonly RadioButton _rbRowsMode = new RadioButton();
        private readonly RadioButton _rbMatrixMode = new RadioButton();
        private readonly PictureBox _preview = new PictureBox();
        private readonly Label _lblPreview = new Label();

        /// <summary>
        /// Read once in the constructor to fill the controls and overwritten by OnOk.
        /// </summary>
        public LayoutInput Input { get; }

        public LayoutDialog(LayoutInput input)
        {
            Input = input;
            _specs = PavingCatalog.Load();
            _matrix = new System.Collections.Generic.List<string[]>();
            // Rows are cloned so that designer edits stay local until OK.
            foreach (var r in input.PatternMatrix) _matrix.Add((string[])r.Clone());
            // Cloned for the same reason as the matrix; null means no custom scheme has been
            // designed yet.
            _custom = input.Custom != null ? input.Custom.Clone() : null;
            Text = "Мощение - параметры раскладки";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            Icon = AldetixIcon.Create();
            ClientSize = new Size(420, 644);

            // --- низ: кнопки ---
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) });
            var ok = UiTheme.MakeButton("OK", BtnKind.Primary, 80, 28);
            // OK has no DialogResult of its own, so a failed check in OnOk leaves the dialog open.
            ok.Location = new Point(240, 8); ok.Click += OnOk;
            var cancel = UiTheme.MakeButton("Отмена", BtnKind.Ghost, 80, 28);
            // Cancel closes through DialogResult without running OnOk, so Input is not written.
            cancel.Location = new Point(328, 8); cancel.DialogResult = DialogResult.Cancel;
            bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // --- верх: изделие / схема / углы / база ---
            var gIn = new GroupBox { Text = "Изделие и схема", Location = new Point(10, 10), Size = new Size(400, 208), Font = new Font("Segoe UI", 9f) };
            var l1 = new Label { Text = "Изделие:", Location = new Point(10, 27), AutoSize = true };
            _cbSpec.SetBounds(130, 24, 258, 24); _cbSpec.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var s in _specs) _cbSpec.Items.Add(s);
            // The handler is attached before the initial SelectedIndex is set, so that assignment
            // already runs OnSpecChanged.
            _cbSpec.SelectedIndexChanged += (o, e) => OnSpecChanged();
            var l2 = new Label { Text = "Схема:", Location = new Point(10, 57), AutoSize = true };
            _cbScheme.SetBounds(130, 54, 218, 24); _cbScheme.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order is cast to and from LayoutScheme throughout (for example Input.Scheme and
            // OnOk), so it must follow the enum order.
            _cbScheme.Items.AddRange(new object[] { "Сетка", "Ложковая 1/2", "Ложковая 1/3", "Ёлочка 90", "Ёлочка 45", "Своя (конструктор)" });
            // Attached before the initial scheme is set. A Custom input with no tiles therefore
            // opens the scheme designer during construction, and cancelling it falls back to index
            // 0.
            _cbScheme.SelectedIndexChanged += (o, e) => OnSchemeChanged();
            var btnScheme = UiTheme.MakeButton("...", BtnKind.Ghost, 36, 26);
            btnScheme.Location = new Point(352, 53);
            btnScheme.Click += (o, e) => OpenSchemeDesigner();
            var l3 = new Label { Text = "Угол, град:", Location = new Point(10, 87), AutoSize = true };
            // Degrees; the constructor clamps the converted input angle into this range.
            _numAngle.SetBounds(130, 84, 100, 24); _numAngle.Minimum = -360; _numAngle.Maximum = 360; _numAngle.DecimalPlaces = 1;
            var l4 = new Label { Text = "Шов, мм:", Location = new Point(10, 117), AutoSize = true };
            _numJoint.SetBounds(130, 114, 100, 24); _numJoint.Minimum = 0; _numJoint.Maximum = 100; _numJoint.DecimalPlaces = 1;
            _chkDetail.Text = "Детальная отрисовка на больших площадях";
            _chkDetail.SetBounds(10, 144, 385, 22);
            var l5 = new Label { Text = "База (X;Y):", Location = new Point(10, 177), AutoSize = true };
            _txtBaseX.SetBounds(130, 174, 80, 24); _txtBaseY.SetBounds(215, 174, 80, 24);
            _btnPickBase.Location = new Point(300, 173);
            // Кнопка «Указать» только когда команда передала функцию пика.
            _btnPickBase.Click += OnPickBasePoint;
            // Decided on Load because the caller assigns PickBasePoint after the constructor has
            // run.
            Load += (o, e) => _btnPickBase.Visible = (PickBasePoint != null);
            gIn.Controls.AddRange(new Control[] { l1, _cbSpec, l2, _cbScheme, btnScheme, l3, _numAngle, l4, _numJoint, _chkDetail, l5, _txtBaseX, _txtBaseY, _btnPickBase });

            // --- узор + предпросмотр ---
            var gP = new GroupBox { Text = "Узор", Location = new Point(10, 226), Size = new Size(400, 358), Font = new Font("Segoe UI", 9f) };
            _rbRowsMode.Text = "По рядам"; _rbRowsMode.SetBounds(10, 22, 105, 20);
            // Toggling a radio pair raises CheckedChanged on both buttons, so PatternChanged may
            // run twice. That only repeats the redraw.
            _rbRowsMode.CheckedChanged += (o, e) => PatternChanged();
            _rbMatrixMode.Text = "Матрица (конструктор узоров)"; _rbMatrixMode.SetBounds(120, 22, 270, 20);
            _rbMatrixMode.CheckedChanged += (o, e) => PatternChanged();
            _lbPattern.SetBounds(10, 46, 230, 108); _lbPattern.DrawMode = DrawMode.OwnerDrawFixed; _lbPattern.ItemHeight = 20;
            _lbPattern.DrawItem += OnDrawPatternItem;
            _cbPatternColor.SetBounds(250, 46, 140, 24); _cbPatternColor.DropDownStyle = ComboBoxStyle.DropDownList;
            // Appends the selected colour name as a new bottom-up row and switches to rows mode.
            var add = MakePatternButton("Добавить", 76); add.Click += (o, e) =>
            {
                if (_cbPatternColor.SelectedItem == null) return;
                _lbPattern.Items.Add(_cbPatternColor.SelectedItem.ToString());
                _rbRowsMode.Checked = true; PatternChanged();
            };
            var del = MakePatternButton("Удалить", 108); del.Click += (o, e) =>
            {
                if (_lbPattern.SelectedIndex < 0) return;
                _lbPattern.Items.RemoveAt(_lbPattern.SelectedIndex);
                _rbRowsMode.Checked = true; PatternChanged();
            };
            var up = UiTheme.MakeButton("Вверх", BtnKind.Ghost, 67, 28); up.Location = new Point(250, 140);
            up.Click += (o, e) => MovePatternItem(-1);
            var down = UiTheme.MakeButton("Вниз", BtnKind.Ghost, 67, 28); down.Location = new Point(323, 140);
            down.Click += (o, e) => MovePatternItem(1);
            var btnDesigner = UiTheme.MakeButton("Конструктор узоров...", BtnKind.Secondary, 140, 28); btnDesigner.Location = new Point(250, 172);
            btnDesigner.Click += (o, e) => OpenDesigner();
            _lblPreview.SetBounds(10, 204, 380, 18); _lblPreview.AutoSize = false;
            _preview.SetBounds(10, 224, 380, 120); _preview.BorderStyle = BorderStyle.FixedSingle; _preview.BackColor = Color.White;
            _preview.Paint += OnPaintPreview;
            gP.Controls.AddRange(new Control[] { _rbRowsMode, _rbMatrixMode, _lbPattern, _cbPatternColor, add, del, up, down, btnDesigner, _lblPreview, _preview });

            Controls.Add(gIn); Controls.Add(gP); Controls.Add(bottom);

            // --- начальные значения ---
            int preSel = _specs.FindIndex(s => s.Name == Input.SpecName);
            // Uses the input's product when its name is in the catalog, otherwise the first entry,
            // or -1 for an empty catalog. Choosing a product whose name differs from
            // Input.SpecName makes OnSpecChanged clear the cloned matrix.
            _cbSpec.SelectedIndex = preSel >= 0 ? preSel : (_specs.Count > 0 ? 0 : -1);
            _cbScheme.SelectedIndex = (int)Input.Scheme;
            // Radians to degrees, clamped to the control's range; for example π/2 becomes 90.0.
            _numAngle.Value = (decimal)Math.Max(-360, Math.Min(360, Input.AngleRad * 180.0 / Math.PI));
            // At this point OnSpecChanged has already put the product's default joint in mm. A
            // positive input joint replaces it, for example 0.005 m becomes 5.0 mm; a zero joint
            // keeps the product default.
            if (Input.JointM > 0) _numJoint.Value = (decimal)Math.Max(0, Math.Min(100, Input.JointM * 1000.0));
            // Invariant F3 text, which TryCoord reads back in OnOk.
            _txtBaseX.Text = Input.BasePoint.X.ToString("F3", CultureInfo.InvariantCulture);
            _txtBaseY.Text = Input.BasePoint.Y.ToString("F3", CultureInfo.InvariantCulture);
            _chkDetail.Checked = Input.ForceDetail;
            // Rows are added after OnSpecChanged, so they survive even when the product default
            // cleared the list.
            foreach (var p in Input.RowPattern) _lbPattern.Items.Add(p);
            // Recorded after the initial scheme selection so that a later designer cancel returns
            // here.
            _lastSchemeIdx = _cbScheme.SelectedIndex;
            // Matrix mode is chosen only when the copied matrix still has rows.
            if (_matrix.Count > 0) _rbMatrixMode.Checked = true; else _rbRowsMode.Checked = true;
            PatternChanged();
        }

        /// <summary>
        /// Choosing Custom while no tiles exist opens the scheme designer. Setting the old index
        /// back re-enters this method with a non-Custom index, and that call only records it.
        /// </summary>
        private void OnSchemeChanged()
        {
            if (_cbScheme.SelectedIndex == (int)LayoutScheme.Custom
                && (_custom == null || _custom.Tiles.Count == 0)
                && !OpenSchemeDesigner())
            {
                _cbScheme.SelectedIndex = _lastSchemeIdx;   // отмена конструктора схем
                return;
            }
            _lastSchemeIdx = _cbScheme.SelectedIndex;
            _preview.Invalidate();
        }

        /// <summary>
        /// Returns true only when the designer closes with OK and a non-null scheme, which replaces
        /// _custom.
        /// </summary>
        private bool OpenSchemeDesigner()
        {
            var spec = _cbSpec.SelectedItem as PaverSpec;
            if (spec == null)
            {
                MessageBox.Show(this, "Сначала выберите изделие.", "Мощение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            double jM = (double)_numJoint.Value / 1000.0;
            double cw = spec.WidthMm / 1000.0 + jM, cl = spec.LengthMm / 1000.0 + jM;
            // Tile length in cell widths, joint included. For 200×100 mm with a 5 mm joint:
            // 0.205/0.105 ≈ 1.95, which rounds to 2.
            int rowsTarget = Math.Max(1, (int)Math.Round(cl / Math.Max(cw, 1e-9)));
            using (var dlg = new SchemeDesignerDialog(rowsTarget, _custom))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.ResultScheme == null) return false;
                _custom = dlg.ResultScheme;
            }
            // When opened from the "..." button under another scheme, this switches to Custom. The
            // resulting OnSchemeChanged sees tiles and does not reopen the designer.
            if (_cbScheme.SelectedIndex != (int)LayoutScheme.Custom)
                _cbScheme.SelectedIndex = (int)LayoutScheme.Custom;
            _preview.Invalidate();
            return true;
        }

        private void OpenDesigner()
        {
            var spec = _cbSpec.SelectedItem as PaverSpec;
            if (spec == null || spec.Colors.Count == 0)
            {
                MessageBox.Show(this, "Сначала выберите изделие с цветами.", "Мощение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The palette is copied from the product; the current matrix is handed over as it is.
            // A null result becomes an empty matrix, which falls back to rows mode.
            using (var dlg = new PatternDesignerDialog(spec.Colors.Select(c => new TileColorDef { Name = c.Name, Argb = c.Argb }).ToList(), _matrix))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _matrix = dlg.ResultMatrix ?? new System.Collections.Generic.List<string[]>();
            }
            if (_matrix.Count > 0) _rbMatrixMode.Checked = true; else _rbRowsMode.Checked = true;
            PatternChanged();
        }

        private Button MakePatternButton(string text, int y)
        {
            var b = UiTheme.MakeButton(text, BtnKind.Ghost, 140, 28);
            b.Location = new Point(250, y);
            return b;
        }

        /// <summary>
        /// Matrix colouring needs both matrix mode and at least one matrix row; otherwise the row
        /// list is used.
        /// </summary>
        private bool MatrixActive { get { return _rbMatrixMode.Checked && _matrix.Count > 0; } }

        private void PatternChanged()
        {
            // Size is the first row's length by the row count, for example "4×3" for three rows of
            // four names.
            _lblPreview.Text = _rbMatrixMode.Checked
                ? (_matrix.Count > 0 ? "Предпросмотр: матрица " + (_matrix[0] != null ? _matrix[0].Length : 0) + "×" + _matrix.Count
                                     : "Матрица не задана - откройте конструктор узоров")
                : "Предпросмотр: по рядам (ряд 1 - снизу)";
            _lbPattern.Invalidate();
            _preview.Invalidate();
        }

        /// <summary>
        /// Moves the selected row one step up or down and ignores moves past either end. It forces
        /// rows mode because the row list is what changed.
        /// </summary>
        private void MovePatternItem(int delta)
        {
            int i = _lbPattern.SelectedIndex;
            if (i < 0) return;
            int j = i + delta;
            if (j < 0 || j >= _lbPattern.Items.Count) return;
            object item = _lbPattern.Items[i];
            _lbPattern.Items.RemoveAt(i);
            _lbPattern.Items.Insert(j, item);
            _lbPattern.SelectedIndex = j;
            _rbRowsMode.Checked = true;
            PatternChanged();
        }

        private void OnPickBasePoint(object sender, EventArgs e)
        {
            if (PickBasePoint == null) return;
            // Makes the dialog transparent while the caller picks a point; finally restores it
            // even when the pick throws.
            Opacity = 0;
            try
            {
                var pt = PickBasePoint();
                // A null result leaves the existing base text untouched.
                if (pt.HasValue)
                {
                    _txtBaseX.Text = pt.Value.X.ToString("F3", CultureInfo.InvariantCulture);
                    _txtBaseY.Text = pt.Value.Y.ToString("F3", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось указать точку: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Opacity = 1; }
        }

        /// <summary>
        /// Accepts a comma as the decimal mark, so "12,5" parses as 12.5. A null string fails the
        /// parse instead of throwing.
        /// </summary>
        private static bool TryCoord(string s, out double value)
        {
            return double.TryParse(s == null ? null : s.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Имя -> ARGB: цвета палитры выбранного изделия (картинка превью).
        private System.Collections.Generic.Dictionary<string, int> CurrentColors()
        {
            // Case-insensitive; when names repeat, the first colour wins.
            var map = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (_cbSpec.SelectedItem is PaverSpec spec)
                foreach (var c in spec.Colors)
                    if (!map.ContainsKey(c.Name)) map[c.Name] = c.Argb;
            return map;
        }

        private static System.Drawing.Color ResolveColor(System.Collections.Generic.Dictionary<string, int> map, string name)
        {
            // A null or unknown name is drawn in neutral grey (160,160,160).
            return name != null && map.TryGetValue(name, out int argb)
                ? System.Drawing.Color.FromArgb(argb) : System.Drawing.Color.FromArgb(160, 160, 160);
        }

        /// <summary>
        /// Owner-draws each row as a colour swatch plus "Ряд n: name", numbered from 1 at index 0.
        /// </summary>
        private void OnDrawPatternItem(object sender, DrawItemEventArgs e)
        {
            try
            {
                e.DrawBackground();
                if (e.Index < 0 || e.Index >= _lbPattern.Items.Count) return;
                string name = _lbPattern.Items[e.Index].ToString();
                var c = ResolveColor(CurrentColors(), name);
                var sw = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
                using (var b = new SolidBrush(c)) e.Graphics.FillRectangle(b, sw);
                e.Graphics.DrawRectangle(Pens.Gray, sw);
                using (var brush = new SolidBrush(e.ForeColor))
                    e.Graphics.DrawString("Ряд " + (e.Index + 1) + ": " + name, e.Font, brush, e.Bounds.X + 24, e.Bounds.Y + 2);
                e.DrawFocusRectangle();
            }
            catch { /* domain: рисование списка не должно валить диалог */ }
        }

        // Цвет плитки в точке (row, col): ряд снизу-вверх + col; матрица по модулю.
        private string PatternNameAt(int row, int col, System.Collections.Generic.List<string> pattern, string fallback)
        {
            if (MatrixActive)
            {
                // Double modulo keeps the index non-negative for negative rows: row -1 with 3
                // matrix rows gives (-1 + 3) % 3 = 2.
                var mrow = _matrix[((row % _matrix.Count) + _matrix.Count) % _matrix.Count];
                // The column wraps the same way within its row; a null or empty matrix row falls
                // back to the default name.
                return mrow != null && mrow.Length > 0 ? mrow[((col % mrow.Length) + mrow.Length) % mrow.Length] : fallback;
            }
            // In rows mode only the row picks the colour and columns are ignored; an empty list
            // gives the fallback.
            return pattern.Count > 0 ? pattern[((row % pattern.Count) + pattern.Count) % pattern.Count] : fallback;
        }

        // Предпросмотр: 6 рядов плиток 2:1 со сдвигом рядов по выбранной схеме;
        // своя схема рисуется отдельно.
        private void OnPaintPreview(object sender, PaintEventArgs e)
        {
            try
            {
                var g = e.Graphics;
                g.Clear(Color.White);
                var colors = CurrentColors();
                var pattern = _lbPattern.Items.Cast<object>().Select(o => o.ToString()).ToList();
                // Fallback is the first palette name the enumeration yields. With no palette it
                // stays null and draws grey.
                string fallback = null;
                foreach (var kv in colors) { fallback = kv.Key; break; }

                // The custom drawing is used only when a custom scheme with tiles exists;
                // otherwise the Custom index falls through to the brick drawing below.
                if (_cbScheme.SelectedIndex == (int)LayoutScheme.Custom && _custom != null && _custom.Tiles.Count > 0)
                {
                    DrawCustomPreview(g, colors, pattern, fallback);
                    return;
                }

                // With a 120 px preview: w = 118, tile height 118/6 − 2 = 17, tile width 34 (2:1),
                // and a 2 px gap between tiles.
                int w = _preview.Height - 2, hTile = w / 6 - 2, wTile = hTile * 2;
                // Number of distinct row offsets: 2 for half bond and for indexes from
                // Herringbone90 upward, 3 for third bond, 1 (no shift) for the grid.
                int rowStep = _cbScheme.SelectedIndex == (int)LayoutScheme.Half ? 2
                            : (_cbScheme.SelectedIndex == (int)LayoutScheme.Third ? 3
                              : (_cbScheme.SelectedIndex >= (int)LayoutScheme.Herringbone90 ? 2 : 1));
                for (int row = 0; row < 6; row++)
                {
                    // Rows stack from the bottom; with a 120 px preview, row 0 sits at y = 118 −
                    // 19 = 99.
                    int y = _preview.Height - 2 - (row + 1) * (hTile + 2);
                    // Offset within one tile. For third bond with a 34 px tile, row 2 gives 2*34/3
                    // = 22 px in integer arithmetic.
                    int start = row % rowStep * wTile / rowStep;
                    int col = 0;
                    // Starts one tile to the left so the shifted rows leave no blank at the left
                    // edge; col counts tiles for pattern lookup.
                    for (int x = start - wTile; x < _preview.Width; x += wTile + 2, col++)
                    {
                        string name = PatternNameAt(row, col, pattern, fallback);     // превью (ряд+col), матрица
                        var c = ResolveColor(colors, name);
                        using (var b = new SolidBrush(c))
                            g.FillRectangle(b, x, y, wTile, hTile);
                    }
                }
            }
            catch { /* domain: превью не должно валить диалог */ }
        }

        // Своя схема: предпросмотр раскладкой плиток схемы (CustomTile = плитки).
        private void DrawCustomPreview(System.Drawing.Graphics g,
            System.Collections.Generic.Dictionary<string, int> colors,
            System.Collections.Generic.List<string> pattern, string fallback)
        {
            var spec = _cbSpec.SelectedItem as PaverSpec;
            double jM = (double)_numJoint.Value / 1000.0;
            // Tile length in cells, rounded like the scheme designer's target; without a product a
            // 2:1 tile is assumed.
            int K = spec != null ? Math.Max(1, (int)Math.Round(
                (spec.LengthMm / 1000.0 + jM) / Math.Max(spec.WidthMm / 1000.0 + jM, 1e-9))) : 2;
            // размер клетки превью в пикселях, ограничен 6..18
            int clampW = Math.Max(6, Math.Min(_preview.Height / (_custom.CellH * 2), 18));
            // Two extra repeats cover the partial scheme copies at the right and top edges.
            int cols = _preview.Width / (_custom.CellW * clampW) + 2;
            int rows = _preview.Height / (_custom.CellH * clampW) + 2;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    foreach (var t in _custom.Tiles)
                    {
                        // A horizontal tile spans K cells across and 1 down; a vertical tile swaps
                        // the two.
                        int w = (t.Vertical ? 1 : K) * clampW;
                        int h = (t.Vertical ? K : 1) * clampW;
                        int x = (col * _custom.CellW + t.X) * clampW;
                        // Y is flipped so scheme row 0 and tile Y grow upward from the preview's
                        // bottom edge.
                        int y = _preview.Height - (row * _custom.CellH + t.Y) * clampW - h;
                        // The colour is looked up by the tile's absolute cell coordinates, so rows
                        // mode colours by cell row rather than by tile.
                        string name = PatternNameAt(row * _custom.CellH + t.Y, col * _custom.CellW + t.X, pattern, fallback);
                        using (var b = new SolidBrush(ResolveColor(colors, name)))
                            g.FillRectangle(b, x, y, w - 2, h - 2);
                    }
        }

        /// <summary>
        /// Refills the colour choices, then sets the product's joint only while the joint is still
        /// 0, so a joint the user entered is kept.
        /// </summary>
        private void OnSpecChanged()
        {
            _cbPatternColor.Items.Clear();
            var spec = _cbSpec.SelectedItem as PaverSpec;
            if (spec == null) return;
            foreach (var c in spec.Colors) _cbPatternColor.Items.Add(c.Name);
            if (_cbPatternColor.Items.Count > 0) _cbPatternColor.SelectedIndex = 0;
            // Подставить шов изделия, если шов ещё не задан.
            if (_numJoint.Value == 0 && spec.JointMm > 0)
                _numJoint.Value = (decimal)spec.JointMm;
            // The comparison is with the name the dialog opened with, not the previous selection.
            // Returning to that product keeps whatever pattern exists; any other product clears
            // both rows and matrix.
            if (spec.Name != Input.SpecName)   // реальная смена изделия -> узор прошлого изделия не годится
            {
                _lbPattern.Items.Clear();
                _matrix = new System.Collections.Generic.List<string[]>();
            }
            PatternChanged();
        }

        private void OnOk(object sender, EventArgs e)
        {
            var spec = _cbSpec.SelectedItem as PaverSpec;
            if (spec == null)
            {
                MessageBox.Show(this, "Каталог пуст - добавьте изделие (Каталог).", "Мощение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var scheme = (LayoutScheme)_cbScheme.SelectedIndex;
            double joint = (double)_numJoint.Value / 1000.0;
            double lenM = spec.LengthMm / 1000.0, widM = spec.WidthMm / 1000.0;
            // Ёлочка требует изделие с пропорцией ~2:1.
            if (scheme == LayoutScheme.Herringbone90 || scheme == LayoutScheme.Herringbone45)
            {
                // For 200×100 mm with a 5 mm joint, 0.2 ≤ 2×0.105 = 0.21 passes; 300×100 mm fails.
                bool proportionOk = lenM <= 2.0 * (widM + joint) + 1e-9;
                if (!proportionOk)
                {
                    MessageBox.Show(this,
                        "Ёлочка требует изделие с пропорцией ~2:1 (длина не больше 2×(ширина+шов)).\n" +
                        "Выберите другую схему или изделие.", "Мощение",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            if (scheme == LayoutScheme.Custom)
            {
                if (_custom == null || _custom.Tiles.Count == 0)
                {
                    MessageBox.Show(this, "Своя схема не задана - откройте конструктор схем (кнопка «...»).", "Мощение",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // ГАРАНТИЯ неперекрытия строится на том, что плитка укладывается в свои ячейки.
                int K = Math.Max(1, (int)Math.Round((lenM + joint) / Math.Max(widM + joint, 1e-9)));
                if (lenM > K * (widM + joint) + 1e-9)
                {
                    MessageBox.Show(this,
                        $"Своя схема: изделие не укладывается в {K} ячеек сетки\n(ячейка = ширина+шов). Подберите изделие с кратной пропорцией.",
                        "Мощение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Both coordinates must parse before anything in Input is changed.
            if (!TryCoord(_txtBaseX.Text, out double bx) || !TryCoord(_txtBaseY.Text, out double by))
            {
                MessageBox.Show(this, "Базовая точка: X и Y должны быть числами.", "Мощение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The fields are assigned before the size estimate because EstimateCount reads them
            // from Input.
            Input.SpecName = spec.Name;
            Input.TileLenM = spec.LengthMm / 1000.0;
            Input.TileWidM = spec.WidthMm / 1000.0;
            Input.TileThickM = spec.ThicknessMm / 1000.0;
            Input.JointM = joint;
            Input.Colors = spec.Colors.Select(c => new TileColorDef { Name = c.Name, Argb = c.Argb }).ToList();
            Input.Scheme = scheme;
            Input.Custom = _custom != null ? _custom.Clone() : null;
            Input.AngleRad = (double)_numAngle.Value * Math.PI / 180.0;
            Input.BasePoint = new Pt2(bx, by);
            Input.RowPattern = _lbPattern.Items.Cast<object>().Select(o => o.ToString()).ToList();
            // The matrix is saved only in matrix mode; otherwise an empty list is stored and
            // colouring comes from the rows.
            Input.PatternMatrix = _rbMatrixMode.Checked
                ? _matrix.Select(r => (string[])r.Clone()).ToList()     // never-null контракт домена
                : new System.Collections.Generic.List<string[]>();
            Input.ForceDetail = _chkDetail.Checked;
            // Only forced detail with more than 100000 estimated tiles asks for confirmation; "No"
            // keeps the dialog open.
            if (Input.ForceDetail && LayoutEngine.EstimateCount(Input) > 100000L)
            {
                if (MessageBox.Show(this,
                        "Оценка количества плиток: " + LayoutEngine.EstimateCount(Input) + " (больше " + 100000 + ").\n" +
                        "Детальная отрисовка такого объёма может надолго зависнуть.\nПродолжить с детальной отрисовкой?",
                        "Мощение", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            // Setting DialogResult closes the modal form with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
