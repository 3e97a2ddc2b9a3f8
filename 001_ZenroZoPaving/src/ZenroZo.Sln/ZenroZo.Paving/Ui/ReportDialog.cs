/*
 * Shows the report rows in a read-only grid and recomputes the displayed cells whenever the
 * reserve percentage changes. Each action button records its choice, either Action as "html" or
 * "csv" or PlaceTable, and closes the dialog with OK. The caller reads these properties and
 * ReservePercent after the dialog returns; Close returns Cancel with neither set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Sdk;
using ZenroZo.Paving.Core.Report;

namespace ZenroZo.Paving.Ui
{
    /// <summary>
    /// Окно ведомости мощения: цельная таблица по всем зонам плюс действия -
    /// сохранить HTML/CSV или вставить табличный объект на план. Запас задаётся здесь,
    /// ведомость пересчитывается на лету.
    /// </summary>
    internal sealed class ReportDialog : Form
    {
        private readonly List<ReportRow> _rows;
        private readonly DataGridView _grid = new DataGridView();
        private readonly NumericUpDown _numReserve = new NumericUpDown();

        /// <summary>
        /// Null unless the HTML or CSV button was used; the table button sets PlaceTable instead.
        /// </summary>
        public string Action { get; private set; }
        /// <summary>
        /// Read from the spinner rather than stored, so it stays in range 0 to 50 (default 5) and
        /// matches the value used for the grid.
        /// </summary>
        public double ReservePercent => (double)_numReserve.Value;
        public bool PlaceTable { get; private set; }

        public ReportDialog(List<ReportRow> rows)
        {
            _rows = rows;

            Text = "Мощение - ведомость";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            Font = new System.Drawing.Font("Segoe UI", 9f);
            Icon = AldetixIcon.Create();
            ClientSize = new System.Drawing.Size(760, 420);
            MinimumSize = new System.Drawing.Size(680, 300);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            foreach (string header in ReportWriters.Headers)
                _grid.Columns.Add(header, header);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
            var line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = System.Drawing.Color.FromArgb(220, 220, 220) };

            var lblReserve = new Label { Text = "Запас, %:", AutoSize = true, Location = new System.Drawing.Point(10, 14) };
            _numReserve.SetBounds(75, 10, 60, 24);
            _numReserve.Minimum = 0; _numReserve.Maximum = 50; _numReserve.Value = 5;
            // Each change rebuilds the whole grid with the new reserve.
            _numReserve.ValueChanged += (o, e) => RefreshRows();

            var closeBtn = MakeButton("Закрыть", 0, BtnKind.Ghost, 90);
            closeBtn.DialogResult = DialogResult.Cancel;
            var htmlBtn = MakeButton("HTML...", 1, BtnKind.Ghost, 90);
            htmlBtn.Click += (o, e) => { Action = "html"; DialogResult = DialogResult.OK; };
            var csvBtn = MakeButton("CSV...", 2, BtnKind.Ghost, 90);
            csvBtn.Click += (o, e) => { Action = "csv"; DialogResult = DialogResult.OK; };
            var placeBtn = MakeButton("Вставить таблицу на план", 3, BtnKind.Primary, 200);
            placeBtn.Click += (o, e) => { PlaceTable = true; DialogResult = DialogResult.OK; };

            footer.Controls.Add(line);
            footer.Controls.Add(lblReserve);
            footer.Controls.Add(_numReserve);
            footer.Controls.AddRange(new Control[] { placeBtn, csvBtn, htmlBtn, closeBtn });

            Controls.Add(_grid);
            Controls.Add(footer);
            CancelButton = closeBtn;
            // Fills the grid once at start, after the columns from ReportWriters.Headers already
            // exist.
            RefreshRows();
        }

        /// <summary>
        /// Places buttons right to left by slot with a 98 px pitch from the right edge. In the 760
        /// px client area, slot 0 (width 90) lands at x=660 and slot 2 at x=464. Right anchoring
        /// keeps them in place when the form is resized.
        /// </summary>
        private Button MakeButton(string text, int slot, BtnKind kind, int width)
        {
            var b = UiTheme.MakeButton(text, kind, width, 28);
            b.Location = new System.Drawing.Point(ClientSize.Width - 10 - width - slot * 98, 8);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            return b;
        }

        private void RefreshRows()
        {
            // Clearing first avoids duplicate rows; the source rows are not modified, only
            // re-rendered through ReportWriters.ToCells with the current reserve.
            _grid.Rows.Clear();
            foreach (var row in _rows)
                _grid.Rows.Add(ReportWriters.ToCells(row, (double)_numReserve.Value));
        }
    }
}
