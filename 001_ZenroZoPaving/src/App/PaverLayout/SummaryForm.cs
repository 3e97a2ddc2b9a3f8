/*
 * Holds two dialogs for the paver layout screen. SummaryForm shows summary rows in a read-only
 * grid and redraws them whenever the margin percent changes. It closes with OK through one of
 * three buttons, and its getters say which one was used and which percent was chosen.
 * PatternEditorForm edits a repeating tile pattern on a grid of up to 24×24 cells. Each piece
 * covers pieceLength cells in a row or a column and wraps around the grid edges. Clicking a cell
 * toggles a piece, and every change to the grid size, the pieces or the preview goes through
 * RemoveInvalid, UpdateStatus and a repaint. OK returns a new TilePattern built from a copy of the
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App.PaverLayout
{
    // Xem danh sách vật tư đã sinh của cả thảy bản vẽ, có dự phòng + xuất file.
    internal sealed class SummaryForm : Form
    {
        /// <summary>
        /// The same list the form was given; it is only read here, to fill the grid.
        /// </summary>
        readonly List<SummaryRow> rows;
        /// <summary>
        /// Stays null unless the CSV or report button closed the form, in which case it holds that
        /// button's string.
        /// </summary>
        string title;
        /// <summary>
        /// True only when the confirm button closed the form.
        /// </summary>
        bool confirmed;
        public string GetTitle() => title;
        void SetTitle(string value) => title = value;
        public bool IsConfirmed() => confirmed;
        void SetConfirmed(bool value) => confirmed = value;
        /// <summary>
        /// Read after the dialog closes, so the caller can export with the same margin the grid
        /// showed.
        /// </summary>
        public double GetPercent() => (double)percentInput.Value;
        readonly DataGridView grid = new DataGridView();
        readonly NumericUpDown percentInput = new NumericUpDown();
        public SummaryForm(List<SummaryRow> items)
        {
            rows = items;
            Text = Strings.StringTable.Text205();
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            Font = new Font(Strings.StringTable.Text030(), 9f);
            FormDefaults.Apply(this);
            // ClientSize is set before the bottom panel and the buttons are created because
            // CreateButton and the panel width both read it.
            ClientSize = new Size(760, 420);
            MinimumSize = new Size(680, 300);

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            foreach (string header in SummaryExporter.Headers)
            {
                grid.Columns.Add(header, header);
            }
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Width = ClientSize.Width
            };
            Panel separator = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Color.FromArgb(220, 220, 220)
            };
            Label percentLabel = new Label
            {
                Text = Strings.StringTable.Text206(),
                AutoSize = true,
                Location = new Point(10, 14)
            };
            // Margin percent ranges from 0 to 50 and starts at 5; the handler is attached after
            // Value is set, so only user changes refill the grid.
            percentInput.SetBounds(75, 10, 60, 24);
            percentInput.Minimum = 0;
            percentInput.Maximum = 50;
            percentInput.Value = 5;
            percentInput.ValueChanged += OnPercentChanged;
            // Buttons are placed from the right edge by index: width 90 at index 0 lands at x =
            // 760 − 10 − 90 = 660, index 1 at 562 and index 2 at 464, while the 200-wide confirm
            // button at index 3 lands at 256.
            Button cancelButton = CreateButton(Strings.StringTable.Text207(), 0, ModuleKind.Second, 90);
            cancelButton.DialogResult = DialogResult.Cancel;
            Button csvButton = CreateButton(Strings.StringTable.Text208(), 1, ModuleKind.Second, 90);
            csvButton.Click += OnSaveCsvClick;
            Button reportButton = CreateButton(Strings.StringTable.Text209(), 2, ModuleKind.Second, 90);
            reportButton.Click += OnSaveReportClick;
            Button confirmButton = CreateButton(Strings.StringTable.Text210(), 3, ModuleKind.None, 200);
            confirmButton.Click += OnConfirmClick;
            bottomPanel.Controls.Add(separator);
            bottomPanel.Controls.Add(percentLabel);
            bottomPanel.Controls.Add(percentInput);
            bottomPanel.Controls.AddRange(new Control[] { confirmButton, reportButton, csvButton, cancelButton });
            // The grid is added before the bottom panel, so the docked panel takes its strip at
            // the bottom first and the Fill grid gets the rest of the space.
            Controls.Add(grid);
            Controls.Add(bottomPanel);
            CancelButton = cancelButton;
            FillGrid();
        }
        /// <summary>
        /// Steps each button 98 pixels left per index from the right edge; the Top|Right anchor
        /// keeps the buttons on the right when the form is resized.
        /// </summary>
        Button CreateButton(string text, int index, ModuleKind kind, int width)
        {
            Button button = ButtonFactory.Create(text, kind, width, 28);
            button.Location = new Point(ClientSize.Width - 10 - width - index * 98, 8);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            return button;
        }
        /// <summary>
        /// Rebuilds every grid row from ToCells, so the margin column always matches the current
        /// percent.
        /// </summary>
        void FillGrid()
        {
            grid.Rows.Clear();
            foreach (SummaryRow row in rows)
            {
                grid.Rows.Add(SummaryExporter.ToCells(row, (double)percentInput.Value));
            }
        }
        void OnPercentChanged(object o, EventArgs e) => FillGrid();
        /// <summary>
        /// The CSV and report buttons close the dialog with OK just like confirm; only the title
        /// tells them apart, and confirmed stays false.
        /// </summary>
        void OnSaveCsvClick(object o, EventArgs e)
        {
            SetTitle(Strings.StringTable.Text077());
            DialogResult = DialogResult.OK;
        }
        void OnSaveReportClick(object o, EventArgs e)
        {
            SetTitle(Strings.StringTable.Text076());
            DialogResult = DialogResult.OK;
        }
        void OnConfirmClick(object o, EventArgs e)
        {
            SetConfirmed(true);
            DialogResult = DialogResult.OK;
        }
    }


    // Bố trí mẫu: chọn số ô (NxM) và đặt viên ngang/dọc.
    internal sealed class PatternEditorForm : Form
    {
        /// <summary>
        /// Number of cells one piece covers, clamped to at least 1 so that GetCells and the preview
        /// always have at least one cell to work with.
        /// </summary>
        readonly int pieceLength;
        readonly NumericUpDown columnsInput = new NumericUpDown();
        readonly NumericUpDown rowsInput = new NumericUpDown();
        readonly RadioButton horizontalRadio = new RadioButton();
        readonly RadioButton verticalRadio = new RadioButton();
        readonly PictureBox preview = new PictureBox();
        readonly Label statusLabel = new Label();
        readonly Button okButton;
        /// <summary>
        /// The pieces being edited, with their origins in grid cells; RemoveInvalid replaces this
        /// list with a filtered one.
        /// </summary>
        List<PatternCell> cells = new List<PatternCell>();
        /// <summary>
        /// Null until OK succeeds.
        /// </summary>
        TilePattern result;
        public TilePattern GetResult() => result;
        void SetResult(TilePattern value) => result = value;
        public PatternEditorForm(int length, TilePattern pattern)
        {
            pieceLength = Math.Max(1, length);
            Text = Strings.StringTable.Text211();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(Strings.StringTable.Text030(), 9f);
            FormDefaults.Apply(this);
            ClientSize = new Size(560, 590);

            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Width = ClientSize.Width
            };
            Panel separator = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Color.FromArgb(220, 220, 220)
            };
            okButton = ButtonFactory.Create(Strings.StringTable.Text032(), ModuleKind.None, 80, 28);
            okButton.Location = new Point(ClientSize.Width - 10 - 80 - 88, 8);
            okButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            okButton.Click += OnOkClick;
            Button cancelButton = ButtonFactory.Create(Strings.StringTable.Text098(), ModuleKind.Second, 80, 28);
            cancelButton.Location = new Point(ClientSize.Width - 10 - 80, 8);
            cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            Button clearButton = ButtonFactory.Create(Strings.StringTable.Text187(), ModuleKind.Second, 90, 28);
            clearButton.Location = new Point(10, 8);
            clearButton.Click += OnClearClick;
            bottomPanel.Controls.Add(separator);
            bottomPanel.Controls.AddRange(new Control[] { clearButton, okButton, cancelButton });
            CancelButton = cancelButton;

            GroupBox sizeGroup = new GroupBox
            {
                Text = Strings.StringTable.Text212() + pieceLength.ToString() + Strings.StringTable.Text213(),
                Location = new Point(10, 10),
                Size = new Size(540, 86),
                Font = new Font(Strings.StringTable.Text030(), 9f)
            };
            Label columnsLabel = new Label
            {
                Text = Strings.StringTable.Text214(),
                Location = new Point(10, 24),
                AutoSize = true
            };
            columnsInput.SetBounds(70, 21, 55, 24);
            columnsInput.Minimum = 1;
            columnsInput.Maximum = 24;
            // Starts at twice the piece length, held between 4 and 24; e.g. length 3 gives 6,
            // length 1 gives 4 and length 20 gives 24.
            columnsInput.Value = Math.Min(24, Math.Max(4, pieceLength * 2));
            columnsInput.ValueChanged += OnColumnsChanged;
            Label rowsLabel = new Label
            {
                Text = Strings.StringTable.Text215(),
                Location = new Point(145, 24),
                AutoSize = true
            };
            rowsInput.SetBounds(203, 21, 55, 24);
            rowsInput.Minimum = 1;
            rowsInput.Maximum = 24;
            rowsInput.Value = Math.Min(24, Math.Max(4, pieceLength * 2));
            rowsInput.ValueChanged += OnRowsChanged;
            horizontalRadio.Text = Strings.StringTable.Text216() + pieceLength.ToString() + Strings.StringTable.Text217();
            horizontalRadio.SetBounds(10, 54, 180, 22);
            horizontalRadio.Checked = true;
            verticalRadio.Text = Strings.StringTable.Text218() + pieceLength.ToString() + Strings.StringTable.Text012();
            verticalRadio.SetBounds(210, 54, 170, 22);
            sizeGroup.Controls.AddRange(new Control[] { columnsLabel, columnsInput, rowsLabel, rowsInput, horizontalRadio, verticalRadio });

            GroupBox previewGroup = new GroupBox
            {
                Text = Strings.StringTable.Text219(),
                Location = new Point(10, 102),
                Size = new Size(540, 400),
                Font = new Font(Strings.StringTable.Text030(), 9f)
            };
            preview.SetBounds(10, 22, 520, 368);
            preview.BackColor = Color.White;
            preview.BorderStyle = BorderStyle.FixedSingle;
            preview.Paint += OnPreviewPaint;
            preview.MouseDown += OnPreviewMouseDown;
            previewGroup.Controls.Add(preview);

            statusLabel.SetBounds(12, 508, 540, 20);
            statusLabel.AutoSize = false;

            Controls.Add(sizeGroup);
            Controls.Add(previewGroup);
            Controls.Add(statusLabel);
            Controls.Add(bottomPanel);

            // Setting the spinner values here fires their change handlers while cells is still
            // empty, so the pieces are copied in afterwards and then checked with an explicit
            // RemoveInvalid against the final grid size.
            if (pattern != null && pattern.Cells.Count > 0)
            {
                columnsInput.Value = Math.Min(24, Math.Max(1, pattern.Width));
                rowsInput.Value = Math.Min(24, Math.Max(1, pattern.Height));
                foreach (PatternCell cell in pattern.Cells)
                {
                    cells.Add(new PatternCell
                    {
                        OffsetX = cell.OffsetX,
                        OffsetY = cell.OffsetY,
                        Rotated = cell.Rotated
                    });
                }
                RemoveInvalid();
            }
            UpdateStatus();
        }
        int ColumnCount() => (int)columnsInput.Value;
        int RowCount() => (int)rowsInput.Value;
        /// <summary>
        /// Wraps a coordinate into 0 to size−1, even when it is negative; e.g. Wrap(-1, 5) = 4 and
        /// Wrap(7, 5) = 2.
        /// </summary>
        static int Wrap(int value, int size) => ((value % size) + size) % size;
        /// <summary>
        /// Yields the cells a piece covers: rightward from its origin when horizontal, upward when
        /// Rotated, with each cell wrapped onto the other side of the grid like a repeating tile.
        /// </summary>
        System.Collections.Generic.IEnumerable<Point> GetCells(PatternCell cell)
        {
            for (int step = 0; step < pieceLength; step++)
            {
                yield return cell.Rotated
                    ? new Point(Wrap(cell.OffsetX, ColumnCount()), Wrap(cell.OffsetY + step, RowCount()))
                    : new Point(Wrap(cell.OffsetX + step, ColumnCount()), Wrap(cell.OffsetY, RowCount()));
            }
        }
        /// <summary>
        /// First drops pieces whose origin now lies beyond the grid, then keeps pieces greedily in
        /// list order, dropping any piece whose wrapped cells hit a cell already taken by an
        /// earlier kept piece.
        /// </summary>
        void RemoveInvalid()
        {
            cells.RemoveAll(new Predicate<PatternCell>(IsOutside));
            HashSet<Point> occupied = new HashSet<Point>();
            List<PatternCell> kept = new List<PatternCell>();
            // Example: with 4 columns and length 3, a horizontal piece at (2,0) covers (2,0),
            // (3,0) and (0,0), so a later piece starting at (0,0) is dropped.
            foreach (PatternCell cell in cells)
            {
                List<Point> points = new List<Point>();
                bool fits = true;
                foreach (Point point in GetCells(cell))
                {
                    if (occupied.Contains(point))
                    {
                        fits = false;
                        break;
                    }
                    points.Add(point);
                }
                if (fits)
                {
                    foreach (Point point in points)
                    {
                        occupied.Add(point);
                    }
                    kept.Add(cell);
                }
            }
            cells = kept;
        }
        void OnPreviewMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                GetGridMetrics(out int cellSize, out int left, out int bottom);
                // Columns count from the left and rows from the bottom edge, matching the upward y
                // used by GetCells and the paint code.
                int column = (e.X - left) / cellSize;
                int row = (bottom - e.Y) / cellSize;
                if (column < 0 || column >= ColumnCount() || row < 0 || row >= RowCount())
                {
                    return;
                }
                Point clicked = new Point(column, row);
                // Clicking any cell of an existing piece removes the first piece in the list that
                // covers it.
                foreach (PatternCell cell in cells)
                {
                    foreach (Point point in GetCells(cell))
                    {
                        if (point != clicked)
                        {
                            continue;
                        }
                        // The method returns right after Remove because going on with the foreach
                        // over a changed list would throw.
                        cells.Remove(cell);
                        UpdateStatus();
                        return;
                    }
                }
                // A new piece starts at the clicked cell and takes its direction from the radio
                // buttons.
                PatternCell newCell = new PatternCell
                {
                    OffsetX = column,
                    OffsetY = row,
                    Rotated = verticalRadio.Checked
                };
                HashSet<Point> occupied = new HashSet<Point>();
                foreach (PatternCell cell in cells)
                {
                    foreach (Point point in GetCells(cell))
                    {
                        occupied.Add(point);
                    }
                }
                // The new piece is refused if any of its wrapped cells is taken, and the status
                // shows the clashing cell as a 1-based column and row.
                foreach (Point point in GetCells(newCell))
                {
                    if (occupied.Contains(point))
                    {
                        statusLabel.Text = Strings.StringTable.Text220() + (point.X + 1).ToString() + Strings.StringTable.Text005() + (point.Y + 1).ToString() + Strings.StringTable.Text221();
                        return;
                    }
                }
                cells.Add(newCell);
                UpdateStatus();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Counts distinct covered cells against columns × rows and picks a different closing text
        /// when the grid is fully covered, then triggers a repaint of the preview.
        /// </summary>
        void UpdateStatus()
        {
            HashSet<Point> occupied = new HashSet<Point>();
            foreach (PatternCell cell in cells)
            {
                foreach (Point point in GetCells(cell))
                {
                    occupied.Add(point);
                }
            }
            int total = ColumnCount() * RowCount();
            statusLabel.Text = Strings.StringTable.Text222() + occupied.Count.ToString() + Strings.StringTable.Text223() + total.ToString() + ((occupied.Count == total) ? Strings.StringTable.Text225() : Strings.StringTable.Text224());
            preview.Invalidate();
        }
        void GetGridMetrics(out int cellSize, out int left, out int bottom)
        {
            // Fits the grid plus one spare cell on every side into the preview, never below 8
            // pixels; e.g. a 520×368 preview with 6×6 cells gives min(500/8, 348/8) = 43, left =
            // (520 − 258)/2 = 131 and bottom = (368 + 258)/2 = 313.
            cellSize = Math.Max(8, Math.Min((preview.Width - 20) / (ColumnCount() + 2), (preview.Height - 20) / (RowCount() + 2)));
            left = (preview.Width - ColumnCount() * cellSize) / 2;
            bottom = (preview.Height + RowCount() * cellSize) / 2;
        }
        void OnPreviewPaint(object sender, PaintEventArgs e)
        {
            try
            {
                Graphics graphics = e.Graphics;
                graphics.Clear(Color.White);
                GetGridMetrics(out int cellSize, out int left, out int bottom);
                // Draws the pattern nine times, the centre copy in colour and its eight neighbours
                // in grey, so that pieces running past an edge show how the tiling continues.
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        bool isCenter = i == 0 && j == 0;
                        int originX = left + j * ColumnCount() * cellSize;
                        int originY = bottom + i * RowCount() * cellSize;
                        foreach (PatternCell cell in cells)
                        {
                            int width = ((!cell.Rotated) ? pieceLength : 1) * cellSize;
                            int height = (cell.Rotated ? pieceLength : 1) * cellSize;
                            // Pieces are drawn unwrapped from their origin, with the top edge
                            // found by going up from the bottom row; the rectangle is 2 pixels
                            // smaller so neighbouring pieces stay visibly apart.
                            Rectangle rectangle = new Rectangle(originX + cell.OffsetX * cellSize, originY - cell.OffsetY * cellSize - height, width - 2, height - 2);
                            using (SolidBrush brush = new SolidBrush(isCenter ? (cell.Rotated ? Color.FromArgb(214, 138, 66) : Color.FromArgb(96, 146, 188)) : Color.FromArgb(228, 228, 228)))
                            {
                                graphics.FillRectangle(brush, rectangle);
                            }
                            graphics.DrawRectangle(isCenter ? Pens.DimGray : Pens.LightGray, rectangle);
                        }
                    }
                }
                // Grid lines and the thick border are drawn after the pieces so that they stay on
                // top.
                using (Pen pen = new Pen(Color.FromArgb(120, 120, 120)))
                {
                    for (int k = 0; k <= ColumnCount(); k++)
                    {
                        graphics.DrawLine(pen, left + k * cellSize, bottom - RowCount() * cellSize, left + k * cellSize, bottom);
                    }
                    for (int l = 0; l <= RowCount(); l++)
                    {
                        graphics.DrawLine(pen, left, bottom - l * cellSize, left + ColumnCount() * cellSize, bottom - l * cellSize);
                    }
                }
                using Pen borderPen = new Pen(Color.Black, 2f);
                graphics.DrawRectangle(borderPen, left, bottom - RowCount() * cellSize, ColumnCount() * cellSize, RowCount() * cellSize);
            }
            catch
            {
            }
        }
        /// <summary>
        /// An empty pattern is refused. Partial coverage needs an explicit Yes, with No as the
        /// default, and the result is built only after these checks.
        /// </summary>
        void OnOkClick(object sender, EventArgs e)
        {
            if (cells.Count == 0)
            {
                MessageBox.Show(this, Strings.StringTable.Text226(), Strings.StringTable.Text227(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            HashSet<Point> occupied = new HashSet<Point>();
            foreach (PatternCell cell in cells)
            {
                foreach (Point point in GetCells(cell))
                {
                    occupied.Add(point);
                }
            }
            if (occupied.Count < ColumnCount() * RowCount() && MessageBox.Show(this, Strings.StringTable.Text228() + occupied.Count.ToString() + Strings.StringTable.Text223() + (ColumnCount() * RowCount()).ToString() + Strings.StringTable.Text229(), Strings.StringTable.Text227(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            // New PatternCell objects are built, so later edits in the form do not change the
            // returned pattern.
            TilePattern pattern = new TilePattern
            {
                Width = ColumnCount(),
                Height = RowCount()
            };
            foreach (PatternCell cell in cells)
            {
                pattern.Cells.Add(new PatternCell
                {
                    OffsetX = cell.OffsetX,
                    OffsetY = cell.OffsetY,
                    Rotated = cell.Rotated
                });
            }
            SetResult(pattern);
            DialogResult = DialogResult.OK;
        }
        void OnClearClick(object o, EventArgs e)
        {
            cells.Clear();
            UpdateStatus();
        }
        /// <summary>
        /// Changing the size can push origins outside the grid or create new overlaps through
        /// wrapping, so the pieces are filtered again before the status refresh.
        /// </summary>
        void OnColumnsChanged(object o, EventArgs e)
        {
            RemoveInvalid();
            UpdateStatus();
        }
        void OnRowsChanged(object o, EventArgs e)
        {
            RemoveInvalid();
            UpdateStatus();
        }
        /// <summary>
        /// Checks only the upper bounds, because origins come from clicks already limited to the
        /// grid or from a loaded pattern.
        /// </summary>
        bool IsOutside(PatternCell cell) => cell.OffsetX >= ColumnCount() || cell.OffsetY >= RowCount();
    }
}
