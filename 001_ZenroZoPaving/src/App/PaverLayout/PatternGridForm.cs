/*
 * Lets the user paint a rectangular pattern of material names, at most 24 by 24, and returns it as
 * rows of strings. The cells list is the working model: the spinners set its size and ResizeCells
 * keeps it in step with them. The grid and the tiled preview are redrawn from cells on every
 * paint, and a click or left-drag writes the selected material into one cell. Row 0 is drawn at
 * the bottom. Rows stays null on Cancel, becomes an empty list on Clear and becomes a copy of
 * cells on OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Strings;

namespace App.PaverLayout;

// Editor mrizky vzoru skladby z materialu
internal sealed class PatternGridForm : Form
{
    // Dostupne materialy
    private readonly List<Material> materials;
    // Vysledne radky vzoru
    public List<string[]> Rows { get; private set; }

    private readonly ListBox materialList = new();
    private readonly NumericUpDown columnsSpinner = new();
    private readonly NumericUpDown rowsSpinner = new();
    private readonly PictureBox gridBox = new();
    private readonly PictureBox previewBox = new();
    /// <summary>
    /// Holds material names indexed [row][column]. The paint and click code index it with the
    /// spinner values, so its shape must match them after every change.
    /// </summary>
    private readonly List<List<string>> cells = [];

    // Konstruktor formulare
    public PatternGridForm(List<Material> materialItems, List<string[]> pattern)
    {
        // A null list becomes empty. The list box then has no entries, clicks paint nothing, and
        // new cells get the string-table fallback name from DefaultMaterial.
        materials = materialItems ?? [];
        Text = StringTable.Text186();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font(StringTable.Text030(), 9f);
        FormDefaults.Apply(this);
        ClientSize = new Size(560, 540);

        // Pasek tlacitek
        var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 44, Width = ClientSize.Width };
        var separator = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };
        var okButton = ButtonFactory.Create(StringTable.Text032(), ModuleKind.None, 80, 28);
        // OK sits at x 382 and Cancel at x 470, each 80 px wide. This leaves 8 px between them and
        // a 10 px right margin, and both stay right-anchored.
        okButton.Location = new Point(ClientSize.Width - 10 - 80 - 88, 8);
        okButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        okButton.Click += OnOk;
        var cancelButton = ButtonFactory.Create(StringTable.Text098(), ModuleKind.Second, 80, 28);
        cancelButton.Location = new Point(ClientSize.Width - 10 - 80, 8);
        cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        cancelButton.DialogResult = DialogResult.Cancel;
        var fillButton = ButtonFactory.Create(StringTable.Text187(), ModuleKind.Second, 90, 28);
        fillButton.Location = new Point(120, 8);
        fillButton.Click += OnFillAll;
        var clearButton = ButtonFactory.Create(StringTable.Text188(), ModuleKind.Second, 100, 28);
        clearButton.Location = new Point(10, 8);
        clearButton.Click += OnClear;
        buttonPanel.Controls.Add(separator);
        buttonPanel.Controls.AddRange(new Control[] { clearButton, fillButton, okButton, cancelButton });
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // Seznam materialu
        var materialGroup = new GroupBox
        {
            Text = StringTable.Text189(),
            Location = new Point(10, 10),
            Size = new Size(150, 330),
            Font = new Font(StringTable.Text030(), 9f)
        };
        materialList.SetBounds(10, 22, 130, 296);
        // The list is owner-drawn so each entry can show a colour swatch. Items are plain names,
        // so SelectedItem.ToString later yields the name written into cells.
        materialList.DrawMode = DrawMode.OwnerDrawFixed;
        materialList.ItemHeight = 20;
        materialList.DrawItem += OnMaterialDrawItem;
        foreach (var material in materials)
        {
            materialList.Items.Add(material.Name);
        }
        if (materialList.Items.Count > 0)
        {
            materialList.SelectedIndex = 0;
        }
        materialGroup.Controls.Add(materialList);

        // Pocet sloupcu a radku vzoru
        var sizeGroup = new GroupBox
        {
            Text = StringTable.Text190(),
            Location = new Point(170, 10),
            Size = new Size(380, 56),
            Font = new Font(StringTable.Text030(), 9f)
        };
        var columnsLabel = new Label { Text = StringTable.Text191(), Location = new Point(10, 24), AutoSize = true };
        columnsSpinner.SetBounds(75, 21, 60, 24);
        // Value is set before the ValueChanged handler is attached, so these defaults do not yet
        // trigger ResizeCells.
        columnsSpinner.Minimum = 1; columnsSpinner.Maximum = 24; columnsSpinner.Value = 8;
        columnsSpinner.ValueChanged += OnColumnsChanged;
        var rowsLabel = new Label { Text = StringTable.Text192(), Location = new Point(160, 24), AutoSize = true };
        rowsSpinner.SetBounds(215, 21, 60, 24);
        rowsSpinner.Minimum = 1; rowsSpinner.Maximum = 24; rowsSpinner.Value = 4;
        rowsSpinner.ValueChanged += OnRowsChanged;
        sizeGroup.Controls.AddRange(new Control[] { columnsLabel, columnsSpinner, rowsLabel, rowsSpinner });

        var gridGroup = new GroupBox
        {
            Text = StringTable.Text193(),
            Location = new Point(170, 72),
            Size = new Size(380, 268),
            Font = new Font(StringTable.Text030(), 9f)
        };
        gridBox.SetBounds(10, 22, 360, 236);
        gridBox.BackColor = Color.White;
        gridBox.BorderStyle = BorderStyle.FixedSingle;
        gridBox.Paint += OnGridPaint;
        gridBox.MouseDown += OnGridMouseDown;
        gridBox.MouseMove += OnGridMouseMove;
        gridGroup.Controls.Add(gridBox);

        var previewGroup = new GroupBox
        {
            Text = StringTable.Text194(),
            Location = new Point(10, 346),
            Size = new Size(540, 140),
            Font = new Font(StringTable.Text030(), 9f)
        };
        previewBox.SetBounds(10, 22, 520, 108);
        previewBox.BackColor = Color.White;
        previewBox.BorderStyle = BorderStyle.FixedSingle;
        previewBox.Paint += OnPreviewPaint;
        previewGroup.Controls.Add(previewBox);

        Controls.Add(materialGroup);
        Controls.Add(sizeGroup);
        Controls.Add(gridGroup);
        Controls.Add(previewGroup);
        Controls.Add(buttonPanel);

        // Nacteni existujiciho vzoru
        if (pattern != null && pattern.Count > 0)
        {
            // The widest row sets the column count; null rows count as zero width, and the minimum
            // is 1.
            var maxColumns = 1;
            foreach (var row in pattern)
            {
                maxColumns = Math.Max(maxColumns, row != null ? row.Length : 0);
            }
            // Assigning the spinners fires their change handlers, which already resize cells. The
            // explicit ResizeCells is still needed when the values equal the defaults 4 and 8,
            // because no ValueChanged is raised then. Example: a 30-row pattern whose longest row
            // has 10 entries becomes 24 rows by 10 columns, and the source rows with index 24 to
            // 29 are dropped.
            rowsSpinner.Value = Math.Min(24, pattern.Count);
            columnsSpinner.Value = Math.Min(24, Math.Max(1, maxColumns));
            ResizeCells();
            // Cells not covered by a short or null source row keep the default material from
            // ResizeCells. Names are copied unchecked, and any name not found among the materials
            // draws grey.
            for (var rowIndex = 0; rowIndex < cells.Count; rowIndex++)
            {
                var source = pattern[rowIndex];
                if (source != null)
                {
                    for (var columnIndex = 0; columnIndex < cells[rowIndex].Count && columnIndex < source.Length; columnIndex++)
                    {
                        cells[rowIndex][columnIndex] = source[columnIndex];
                    }
                }
            }
        }
        else
        {
            ResizeCells();
        }
    }

    // Prvni material ze seznamu nebo vychozi nazev
    private string DefaultMaterial()
    {
        // With no materials, a fixed string-table name is used, which MaterialColor will not
        // match.
        if (materials.Count <= 0)
        {
            return StringTable.Text107();
        }
        return materials[0].Name;
    }

    // Prizpusobi bunky poctu radku a sloupcu
    private void ResizeCells()
    {
        var rowCount = (int)rowsSpinner.Value;
        var columnCount = (int)columnsSpinner.Value;
        // Rows and columns are removed and added only at the end, so existing cells keep their
        // indices. Example: going from 4x8 to 2x10 drops rows 2 and 3 (the top rows on screen) and
        // appends two default cells to each remaining row.
        while (cells.Count > rowCount)
        {
            cells.RemoveAt(cells.Count - 1);
        }
        while (cells.Count < rowCount)
        {
            cells.Add([]);
        }
        foreach (var row in cells)
        {
            while (row.Count > columnCount)
            {
                row.RemoveAt(row.Count - 1);
            }
            while (row.Count < columnCount)
            {
                row.Add(DefaultMaterial());
            }
        }
    }

    // Vyplni vsechny bunky jednim materialem
    private void FillAll(string materialName)
    {
        foreach (var row in cells)
        {
            for (var column = 0; column < row.Count; column++)
            {
                row[column] = materialName;
            }
        }
    }

    // Prevede bunky na radky vzoru
    private List<string[]> BuildRows()
    {
        // Each row is copied to a new array, so later edits to cells do not change a list already
        // returned.
        var result = new List<string[]>();
        foreach (var row in cells)
        {
            result.Add(row.ToArray());
        }
        return result;
    }

    // Barva materialu podle nazvu
    private Color MaterialColor(string materialName)
    {
        // The lookup is case-insensitive and the first matching material wins; its Color int is
        // read as packed ARGB. Names with no match get a mid grey.
        foreach (var material in materials)
        {
            if (string.Equals(material.Name, materialName, StringComparison.OrdinalIgnoreCase))
            {
                return Color.FromArgb(material.Color);
            }
        }
        return Color.FromArgb(160, 160, 160);
    }

    // Prekresli mrizku i nahled
    private void RefreshPreview()
    {
        gridBox.Invalidate();
        previewBox.Invalidate();
    }

    // Rozmery bunky a pocatek mrizky
    private void GetCellMetrics(out int cellWidth, out int cellHeight, out int left, out int bottom)
    {
        var columnCount = (int)columnsSpinner.Value;
        var rowCount = (int)rowsSpinner.Value;
        // Cell size is the inner box size divided by the count, clamped to 6..44 px. Example: the
        // 360 px box with 8 columns gives 356 / 8 = 44; with 24 columns it gives 14. The 236 px
        // height with 4 rows gives 58, clamped to 44. The grid is anchored at the bottom left, 2
        // px in from the edges.
        cellWidth = Math.Max(6, Math.Min((gridBox.Width - 4) / columnCount, 44));
        cellHeight = Math.Max(6, Math.Min((gridBox.Height - 4) / rowCount, 44));
        left = 2;
        bottom = gridBox.Height - 2;
    }

    // Priradi vybrany material bunce pod kurzorem
    private void PaintCellAt(MouseEventArgs e)
    {
        // Any exception here is swallowed silently, as in the paint handlers below.
        try
        {
            if (materialList.SelectedItem == null)
            {
                return;
            }
            GetCellMetrics(out var cellWidth, out var cellHeight, out _, out var bottom);
            // This reverses the layout in OnGridPaint: columns count from the left, rows upward
            // from the bottom. Example: with 44 px cells and bottom 234, a click at (100, 200)
            // gives column 98 / 44 = 2 and row 34 / 44 = 0. Positions past the drawn grid fall
            // outside the spinner range and are ignored.
            var column = (e.X - 2) / cellWidth;
            var row = (bottom - e.Y) / cellHeight;
            if (column < 0 || column >= (int)columnsSpinner.Value || row < 0 || row >= (int)rowsSpinner.Value)
            {
                return;
            }
            cells[row][column] = materialList.SelectedItem.ToString();
            RefreshPreview();
        }
        catch
        {
        }
    }

    // Vykresleni polozky seznamu s barvou materialu
    private void OnMaterialDrawItem(object sender, DrawItemEventArgs e)
    {
        try
        {
            e.DrawBackground();
            // The index is -1 when the list is empty, so only the background is drawn then.
            if (e.Index < 0 || e.Index >= materialList.Items.Count)
            {
                return;
            }
            var itemText = materialList.Items[e.Index].ToString();
            // A 14 px swatch sits at the item's left and the text starts 24 px in, both within the
            // 20 px item height.
            var swatch = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
            using (var swatchBrush = new SolidBrush(MaterialColor(itemText)))
            {
                e.Graphics.FillRectangle(swatchBrush, swatch);
            }
            e.Graphics.DrawRectangle(Pens.Gray, swatch);
            using (var textBrush = new SolidBrush(e.ForeColor))
            {
                e.Graphics.DrawString(itemText, e.Font, textBrush, e.Bounds.X + 24, e.Bounds.Y + 2);
            }
            e.DrawFocusRectangle();
        }
        catch
        {
        }
    }

    // Vykresleni mrizky vzoru
    private void OnGridPaint(object sender, PaintEventArgs e)
    {
        try
        {
            var graphics = e.Graphics;
            graphics.Clear(Color.White);
            GetCellMetrics(out var cellWidth, out var cellHeight, out _, out var bottom);
            var columnCount = (int)columnsSpinner.Value;
            var rowCount = (int)rowsSpinner.Value;
            for (var row = 0; row < rowCount; row++)
            {
                for (var column = 0; column < columnCount; column++)
                {
                    // Each cell is drawn one pixel smaller than its pitch, which leaves a thin
                    // white seam beside the grey outline. Row r's top edge lies (r + 1) cell
                    // heights above bottom.
                    var cell = new Rectangle(2 + column * cellWidth, bottom - (row + 1) * cellHeight, cellWidth - 1, cellHeight - 1);
                    using (var brush = new SolidBrush(MaterialColor(cells[row][column])))
                    {
                        graphics.FillRectangle(brush, cell);
                    }
                    graphics.DrawRectangle(Pens.LightGray, cell);
                }
            }
        }
        catch
        {
        }
    }

    // Vykresleni opakovaneho nahledu vzoru
    private void OnPreviewPaint(object sender, PaintEventArgs e)
    {
        try
        {
            var graphics = e.Graphics;
            graphics.Clear(Color.White);
            var columnCount = (int)columnsSpinner.Value;
            var rowCount = (int)rowsSpinner.Value;
            // Tiles use a fixed 15 px pitch with 14 px squares, and the +1 covers a partial tile
            // at the edge. Example: the 520 by 108 box gives 35 tiles across and 8 down. Tile row
            // 5 of a 4-row pattern reads pattern row 5 % 4 = 1, and rows stack upward from the
            // bottom like the grid.
            var tilesAcross = previewBox.Width / 15 + 1;
            var tilesDown = previewBox.Height / 15 + 1;
            for (var row = 0; row < tilesDown; row++)
            {
                for (var column = 0; column < tilesAcross; column++)
                {
                    var materialName = cells[row % rowCount][column % columnCount];
                    var top = previewBox.Height - (row + 1) * 15;
                    using (var brush = new SolidBrush(MaterialColor(materialName)))
                    {
                        graphics.FillRectangle(brush, column * 15, top, 14, 14);
                    }
                }
            }
        }
        catch
        {
        }
    }

    // Potvrzeni vzoru
    private void OnOk(object o, EventArgs e)
    {
        // Rows gets a copy, and setting DialogResult closes the dialog.
        Rows = BuildRows();
        DialogResult = DialogResult.OK;
    }

    // Vyplneni celeho vzoru prvnim materialem
    private void OnFillAll(object o, EventArgs e)
    {
        // This fills with the first material in the list, not the selected one.
        FillAll(DefaultMaterial());
        RefreshPreview();
    }

    // Zruseni vzoru
    private void OnClear(object o, EventArgs e)
    {
        // An empty list plus OK lets the caller tell clearing apart from Cancel, which leaves Rows
        // null.
        Rows = [];
        DialogResult = DialogResult.OK;
    }

    // Zmena poctu sloupcu
    private void OnColumnsChanged(object o, EventArgs e)
    {
        // Cells are resized before the redraw because the paint handlers index them with the new
        // spinner values.
        ResizeCells();
        RefreshPreview();
    }

    // Zmena poctu radku
    private void OnRowsChanged(object o, EventArgs e)
    {
        ResizeCells();
        RefreshPreview();
    }

    // Kresleni kliknutim
    private void OnGridMouseDown(object o, MouseEventArgs e)
    {
        PaintCellAt(e);
    }

    // Kresleni tazenim levym tlacitkem
    private void OnGridMouseMove(object o, MouseEventArgs e)
    {
        // Only a left-button drag paints, and each move event rewrites the cell under the cursor.
        if (e.Button == MouseButtons.Left)
        {
            PaintCellAt(e);
        }
    }
}
