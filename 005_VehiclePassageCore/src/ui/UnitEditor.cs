/*
 * A WinForms panel that edits one vehicle unit in place, through text boxes for name and sizes, a
 * grid of axles, and a hitch group shown only for trailing units. Bind copies the unit into the
 * controls with _loading set, so the change events this fires write nothing back. After that, each
 * edit parses its control, writes straight into the bound unit and raises Changed. Every committed
 * grid change or row deletion rebuilds the whole axle list. Empty or unparsable numbers become 0,
 * and Clear detaches the unit and disables the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Ui
{
    internal sealed class UnitEditor : Panel
    {
        /// <summary>
        /// The unit edited in place; it is null after Clear, and then every handler returns early.
        /// </summary>
        private VehicleUnit _unit;
        /// <summary>
        /// True only while Bind fills the controls. It stops the handlers from writing half-loaded
        /// values back and from raising Changed once per field.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Carries no details of what changed, so subscribers must read the unit again.
        /// </summary>
        public event EventHandler Changed;

        private readonly TextBox _name = new TextBox();
        private readonly TextBox _length = new TextBox();
        private readonly TextBox _width = new TextBox();
        private readonly TextBox _frontOverhang = new TextBox();
        private readonly TextBox _rearOverhang = new TextBox();
        private readonly DataGridView _axles = new DataGridView();
        private readonly GroupBox _hitchBox = new GroupBox();
        private readonly ComboBox _hitchKind = new ComboBox();
        private readonly TextBox _offsetOnTractor = new TextBox();
        private readonly TextBox _offsetOnTrailer = new TextBox();
        private readonly TextBox _drawbarLength = new TextBox();
        private readonly TextBox _maxFoldAngle = new TextBox();

        public UnitEditor()
        {
            // Fixed pixel layout: the text rows are 28 px apart from y 8, the grid starts at 168,
            // and the hitch group starts at 296.
            Size = new Size(500, 380);

            AddRow("Название:", _name, 8);
            AddRow("Длина, м:", _length, 36);
            AddRow("Ширина, м:", _width, 64);
            AddRow("Передний свес, м:", _frontOverhang, 92);
            AddRow("Задний свес, м:", _rearOverhang, 120);

            // The name is stored as typed, with no parsing.
            _name.TextChanged += (a, b) => { if (!_loading && _unit != null) { _unit.Name = _name.Text; Raise(); } };
            // The lambda only assigns the field; SetDouble checks _unit before calling it, so a
            // null unit is never dereferenced.
            _length.TextChanged += (a, b) => SetDouble(_length, v => _unit.Length = v);
            _width.TextChanged += (a, b) => SetDouble(_width, v => _unit.Width = v);
            _frontOverhang.TextChanged += (a, b) => SetDouble(_frontOverhang, v => _unit.FrontOverhang = v);
            _rearOverhang.TextChanged += (a, b) => SetDouble(_rearOverhang, v => _unit.RearOverhang = v);

            var axlesLabel = new Label { Text = "Оси:", Location = new Point(8, 148), Size = new Size(100, 18) };
            Controls.Add(axlesLabel);

            _axles.SetBounds(8, 168, 480, 120);
            _axles.AutoGenerateColumns = false;
            _axles.AllowUserToAddRows = true;
            _axles.AllowUserToDeleteRows = true;
            _axles.RowHeadersVisible = false;
            _axles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Положение, м", Width = 90 });
            _axles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Колея, м", Width = 70 });
            _axles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ширина колеса, м", Width = 90 });
            _axles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Радиус колеса, м", Width = 90 });
            // The item texts match the AxleType members that ParseAxleType reads, so FillAxleRow's
            // Type.ToString() selects an item and the choice parses back.
            var type = new DataGridViewComboBoxColumn { HeaderText = "Тип", Width = 90 };
            type.Items.AddRange(new object[] { "Steered", "Fixed", "Turntable" });
            _axles.Columns.Add(type);
            _axles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Макс. угол, град.", Width = 90 });
            // Commits at once so that a combo-box pick raises CellValueChanged immediately, rather
            // than when the cell loses focus.
            _axles.CurrentCellDirtyStateChanged += (a, b) =>
            {
                if (_axles.IsCurrentCellDirty)
                {
                    _axles.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            // Any single cell change rebuilds the whole axle list from every row.
            _axles.CellValueChanged += (a, b) =>
            {
                if (!_loading)
                {
                    ReadAxlesFromGrid();
                    Raise();
                }
            };
            // Deleting a row goes through the same rebuild, so the unit never keeps an axle the
            // grid no longer shows.
            _axles.UserDeletedRow += (a, b) =>
            {
                if (!_loading)
                {
                    ReadAxlesFromGrid();
                    Raise();
                }
            };
            Controls.Add(_axles);

            _hitchBox.Text = "Сцепка";
            _hitchBox.SetBounds(8, 296, 480, 76);

            // The list allows only the two items: index 1 maps to Drawbar, and anything else to
            // Saddle.
            _hitchKind.DropDownStyle = ComboBoxStyle.DropDownList;
            _hitchKind.Items.Add("Седло");
            _hitchKind.Items.Add("Дышло");
            _hitchKind.SetBounds(10, 20, 90, 22);
            _hitchKind.SelectedIndexChanged += (a, b) =>
            {
                // A unit without a Hitch object ignores hitch edits, because nothing here creates
                // one.
                if (_loading || _unit == null || _unit.Hitch == null)
                {
                    return;
                }
                _unit.Hitch.Kind = _hitchKind.SelectedIndex == 1 ? HitchKind.Drawbar : HitchKind.Saddle;
                Raise();
            };

            // These coordinates are relative to the hitch group box, not to the panel.
            var labelTractor = new Label { Text = "На пред. звене, м:", Location = new Point(108, 4), Size = new Size(108, 16) };
            _offsetOnTractor.SetBounds(108, 20, 60, 22);
            _offsetOnTractor.TextChanged += (a, b) => SetHitchDouble(_offsetOnTractor, (h, v) => h.OffsetOnTractor = v);
            var labelTrailer = new Label { Text = "На этом звене, м:", Location = new Point(178, 4), Size = new Size(108, 16) };
            _offsetOnTrailer.SetBounds(178, 20, 60, 22);
            _offsetOnTrailer.TextChanged += (a, b) => SetHitchDouble(_offsetOnTrailer, (h, v) => h.OffsetOnTrailer = v);
            var labelDrawbar = new Label { Text = "Длина дышла, м:", Location = new Point(248, 4), Size = new Size(100, 16) };
            _drawbarLength.SetBounds(248, 20, 60, 22);
            _drawbarLength.TextChanged += (a, b) => SetHitchDouble(_drawbarLength, (h, v) => h.DrawbarLength = v);
            var labelFold = new Label { Text = "Пред. угол складывания, град.:", Location = new Point(8, 46), Size = new Size(186, 16) };
            _maxFoldAngle.SetBounds(196, 44, 60, 22);
            _maxFoldAngle.TextChanged += (a, b) => SetHitchDouble(_maxFoldAngle, (h, v) => h.MaxFoldAngle = v);

            _hitchBox.Controls.Add(_hitchKind);
            _hitchBox.Controls.Add(labelTractor);
            _hitchBox.Controls.Add(_offsetOnTractor);
            _hitchBox.Controls.Add(labelTrailer);
            _hitchBox.Controls.Add(_offsetOnTrailer);
            _hitchBox.Controls.Add(labelDrawbar);
            _hitchBox.Controls.Add(_drawbarLength);
            _hitchBox.Controls.Add(labelFold);
            _hitchBox.Controls.Add(_maxFoldAngle);
            Controls.Add(_hitchBox);
        }

        public void Bind(VehicleUnit unit, bool isLead)
        {
            // Set before any control text is assigned, because the TextChanged and cell events
            // fire during the assignments and must exit early.
            _loading = true;
            _unit = unit;
            Enabled = true;
            _name.Text = unit.Name ?? "";
            _length.Text = ToText(unit.Length);
            _width.Text = ToText(unit.Width);
            _frontOverhang.Text = ToText(unit.FrontOverhang);
            _rearOverhang.Text = ToText(unit.RearOverhang);

            _axles.Rows.Clear();
            foreach (var axle in unit.Axles)
            {
                var rowIndex = _axles.Rows.Add();
                FillAxleRow(rowIndex, axle);
            }

            // For the lead unit the hitch group is hidden, and its boxes are not refilled.
            _hitchBox.Visible = !isLead;
            if (!isLead && unit.Hitch != null)
            {
                // Drawbar maps to index 1 and every other kind to 0, mirroring the
                // SelectedIndexChanged handler.
                _hitchKind.SelectedIndex = unit.Hitch.Kind == HitchKind.Drawbar ? 1 : 0;
                _offsetOnTractor.Text = ToText(unit.Hitch.OffsetOnTractor);
                _offsetOnTrailer.Text = ToText(unit.Hitch.OffsetOnTrailer);
                _drawbarLength.Text = ToText(unit.Hitch.DrawbarLength);
                _maxFoldAngle.Text = ToText(unit.Hitch.MaxFoldAngle);
            }
            // From here on, user edits write through to the unit.
            _loading = false;
        }

        /// <summary>
        /// The controls keep their last text; only the binding and the Enabled state change.
        /// </summary>
        public void Clear()
        {
            _unit = null;
            Enabled = false;
        }

        private void FillAxleRow(int rowIndex, Axle axle)
        {
            var row = _axles.Rows[rowIndex];
            // Stored as invariant-culture strings with a dot, which ParseCell reads back
            // unchanged.
            row.Cells[0].Value = ToText(axle.Dist);
            row.Cells[1].Value = ToText(axle.Track);
            row.Cells[2].Value = ToText(axle.WheelWidth);
            row.Cells[3].Value = ToText(axle.WheelRadius);
            row.Cells[4].Value = axle.Type.ToString();
            row.Cells[5].Value = ToText(axle.MaxSteerAngle);
        }

        /// <summary>
        /// Builds the complete list first, then empties and refills the unit's existing Axles list
        /// instead of replacing the object.
        /// </summary>
        private void ReadAxlesFromGrid()
        {
            if (_unit == null)
            {
                return;
            }

            var axles = new List<Axle>();
            foreach (DataGridViewRow row in _axles.Rows)
            {
                // Skips the placeholder row that AllowUserToAddRows keeps at the bottom.
                if (row.IsNewRow)
                {
                    continue;
                }
                axles.Add(new Axle
                {
                    Dist = ParseCell(row.Cells[0].Value),
                    Track = ParseCell(row.Cells[1].Value),
                    WheelWidth = ParseCell(row.Cells[2].Value),
                    WheelRadius = ParseCell(row.Cells[3].Value),
                    Type = ParseAxleType(row.Cells[4].Value as string),
                    MaxSteerAngle = ParseCell(row.Cells[5].Value)
                });
            }

            _unit.Axles.Clear();
            _unit.Axles.AddRange(axles);
        }

        /// <summary>
        /// The comparison ignores case. Null or unknown text, such as a fresh row whose type cell
        /// was never set, becomes Fixed.
        /// </summary>
        private static AxleType ParseAxleType(string value)
        {
            if (string.Equals(value, "Steered", StringComparison.OrdinalIgnoreCase))
            {
                return AxleType.Steered;
            }
            if (string.Equals(value, "Turntable", StringComparison.OrdinalIgnoreCase))
            {
                return AxleType.Turntable;
            }
            return AxleType.Fixed;
        }

        /// <summary>
        /// A failed parse writes 0 instead of keeping the old value, so clearing the box sets the
        /// field to 0.
        /// </summary>
        private void SetDouble(TextBox box, Action<double> setter)
        {
            if (_loading || _unit == null)
            {
                return;
            }
            setter(ParseCell(box.Text));
            Raise();
        }

        private void SetHitchDouble(TextBox box, Action<Hitch, double> setter)
        {
            if (_loading || _unit == null || _unit.Hitch == null)
            {
                return;
            }
            setter(_unit.Hitch, ParseCell(box.Text));
            Raise();
        }

        private void Raise()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        private void AddRow(string caption, TextBox box, int y)
        {
            var label = new Label { Text = caption, Location = new Point(8, y + 3), Size = new Size(150, 18) };
            box.SetBounds(164, y, 100, 22);
            Controls.Add(label);
            Controls.Add(box);
        }

        /// <summary>
        /// Always formats with a dot; ParseCell accepts either a dot or a comma, so both forms
        /// round-trip.
        /// </summary>
        private static string ToText(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 0 for an empty cell (null value) and for text that does not parse.
        /// </summary>
        private static double ParseCell(object value)
        {
            if (value == null)
            {
                return 0;
            }
            double result;
            // The comma is swapped for a dot, so "2,5" and "2.5" both give 2.5, while "abc" gives
            // 0.
            if (!double.TryParse(value.ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return 0;
            }
            return result;
        }
    }
}
