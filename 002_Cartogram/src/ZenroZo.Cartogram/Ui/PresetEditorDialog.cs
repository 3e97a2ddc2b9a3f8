/*
 * Shows a modal editor for one named style preset and writes it back to the repository only when
 * the user confirms. The constructor loads the preset, or defaults if none is stored, and calls
 * Clone() on it; every later edit goes to that `_settings` object. The grid edits per-layer
 * colour, linetype and line weight, with each row tagged with the LayerStyle it changes. The
 * controls below the grid push hatch, colour and transparency edits into `_settings` as they
 * change. The AutoCAD colour dialog and a nested linetype picker fill in values that cannot be
 * typed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;

namespace ZenroZo.Cartogram.Ui
{
    // Редактор пресету: колір, тип і товщина лінії для кожного шару, штрихування і прозорість заливки.
    internal sealed class PresetEditorDialog : Form
    {
        /// <summary>
        /// Working copy that every handler mutates; it reaches `_store` only through Save in
        /// OnOkClick, so closing with Cancel leaves the stored preset as it was.
        /// </summary>
        private readonly StyleSettings _settings;
        private readonly StyleSettingsRepository _store;
        private readonly DataGridView _layerGrid = new DataGridView();
        private readonly Button _workCutColorButton = new Button();
        private readonly ComboBox _fillPatternCombo = new ComboBox();
        private readonly TextBox _fillScaleText = new TextBox();
        private readonly TextBox _fillAngleText = new TextBox();
        private readonly ComboBox _cutPatternCombo = new ComboBox();
        private readonly TextBox _cutScaleText = new TextBox();
        private readonly TextBox _cutAngleText = new TextBox();
        private readonly TextBox _overlayText = new TextBox();
        /// <summary>
        /// Column names that the click and value-changed handlers compare against; the first (layer
        /// label) column has no Name, so clicks on it match neither branch.
        /// </summary>
        private const string ColumnColor = "Color";
        private const string ColumnLinetype = "Linetype";
        private const string ColumnWeight = "Weight";

        /// <summary>
        /// Suggestions for the two hatch combo boxes only; they use DropDown style, so any typed
        /// pattern name is accepted as well.
        /// </summary>
        private static readonly string[] HatchPatterns = {
            "ANSI31", "ANSI32", "ANSI37", "ESCHER", "GRAVEL", "AR-CONC", "DOTS", "CROSS"
        };

        /// <summary>
        /// Built once per type and shared as the DataSource of every weight cell.
        /// </summary>
        private static readonly List<WeightOption> LineWeightOptions = BuildLineWeightOptions();

        /// <summary>
        /// Pairs a row caption with a selector that picks the matching LayerStyle out of a
        /// StyleSettings, so the grid can be filled without one branch per layer.
        /// </summary>
        private readonly struct LayerPreset
        {
            public readonly string Label;
            public readonly Func<StyleSettings, LayerStyle> LayerSelector;

            public LayerPreset(string label, Func<StyleSettings, LayerStyle> selector)
            {
                Label = label;
                LayerSelector = selector;
            }
        }

        /// <summary>
        /// Array order is the grid's row order; each row's Tag is set to whatever its selector
        /// returns from `_settings`.
        /// </summary>
        private static readonly LayerPreset[] LayerRows =
        {
            new LayerPreset("Сітка", s => s.Grid),
            new LayerPreset("Вузли", s => s.Nodes),
            new LayerPreset("Проектна відмітка", s => s.ProjectElevation),
            new LayerPreset("Фактична відмітка", s => s.FactElevation),
            new LayerPreset("Робоча відмітка", s => s.WorkElevation),
            new LayerPreset("Обʼєми", s => s.Volumes),
            new LayerPreset("Нульова лінія", s => s.ZeroLine),
            new LayerPreset("Контур", s => s.Contour),
            new LayerPreset("Штрихування насипу", s => s.FillHatch),
            new LayerPreset("Штрихування викопування", s => s.CutHatch),
            new LayerPreset("Заливка насипів", s => s.FillOverlay),
            new LayerPreset("Заливка викопувань", s => s.CutOverlay)
        };

        public PresetEditorDialog(StyleSettingsRepository store, string presetName)
        {
            _store = store;
            // Falls back to DefaultStyles when Load returns null.
            _settings = (store.Load(presetName) ?? DefaultStyles.CreateDefault()).Clone();

            Text = "Накладний план — " + presetName;
            ClientSize = new Size(520, 620);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScroll = true;
            Font = new Font("Segoe UI", 9F);
            Icon = WindowIconHelper.LoadEmbeddedIcon();

            // The grid must be built after `_settings` is assigned, because its rows read styles
            // from it.
            BuildLayerGrid();
            Controls.Add(_layerGrid);

            // The settings rows start at y = 314, just below the grid (12 + 290), and the
            // OK/Cancel buttons at y = 580 sit below the last row.
            BuildSettingsLayout();

            Button okButton = new Button();
            okButton.Text = "Зберегти";
            okButton.SetBounds(320, 580, 90, 28);
            okButton.FlatStyle = FlatStyle.System;
            okButton.Click += OnOkClick;
            Controls.Add(okButton);

            Button cancelButton = new Button();
            cancelButton.Text = "Скасувати";
            cancelButton.SetBounds(420, 580, 90, 28);
            cancelButton.FlatStyle = FlatStyle.System;
            // Cancel only sets DialogResult, which closes the form without calling Save.
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void BuildLayerGrid()
        {
            _layerGrid.SetBounds(12, 12, 496, 290);
            _layerGrid.AllowUserToAddRows = false;
            _layerGrid.AllowUserToDeleteRows = false;
            _layerGrid.AllowUserToResizeRows = false;
            _layerGrid.RowHeadersVisible = false;
            _layerGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _layerGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _layerGrid.EditMode = DataGridViewEditMode.EditOnEnter;

            DataGridViewTextBoxColumn layerColumn = new DataGridViewTextBoxColumn();
            layerColumn.HeaderText = "Шар ДМР";
            layerColumn.ReadOnly = true;
            layerColumn.FillWeight = 40;
            _layerGrid.Columns.Add(layerColumn);

            DataGridViewButtonColumn colorColumn = new DataGridViewButtonColumn();
            colorColumn.HeaderText = "Колір";
            colorColumn.Name = ColumnColor;
            colorColumn.FillWeight = 20;
            // With this false, each button shows its own cell value (e.g. the colour label) rather
            // than one shared column text.
            colorColumn.UseColumnTextForButtonValue = false;
            _layerGrid.Columns.Add(colorColumn);

            DataGridViewButtonColumn linetypeColumn = new DataGridViewButtonColumn();
            linetypeColumn.HeaderText = "Тип лінії";
            linetypeColumn.Name = ColumnLinetype;
            linetypeColumn.FillWeight = 25;
            linetypeColumn.UseColumnTextForButtonValue = false;
            _layerGrid.Columns.Add(linetypeColumn);

            DataGridViewComboBoxColumn weightColumn = new DataGridViewComboBoxColumn();
            weightColumn.HeaderText = "Товщина";
            weightColumn.Name = ColumnWeight;
            weightColumn.FillWeight = 15;
            // Cells bind to WeightOption.Value (a short), so a cell's Value is the line weight
            // number and the shown text is the label.
            weightColumn.DisplayMember = "Text";
            weightColumn.ValueMember = "Value";
            weightColumn.DataSource = LineWeightOptions;
            _layerGrid.Columns.Add(weightColumn);

            // Each row's cells start from the style's current values, and the style object itself
            // is kept in Tag so the handlers can write straight into it.
            foreach (LayerPreset row in LayerRows)
            {
                LayerStyle style = row.LayerSelector(_settings);
                int index = _layerGrid.Rows.Add(row.Label, ColorLabel(style.ColorIndex), style.Linetype, style.LineWeight);
                _layerGrid.Rows[index].Tag = style;
            }

            _layerGrid.CellClick += OnLayerGridCellClick;
            _layerGrid.CurrentCellDirtyStateChanged += OnLayerGridCurrentCellDirtyStateChanged;
            _layerGrid.CellValueChanged += OnLayerGridCellValueChanged;
            // Errors raised by the grid, such as a stored LineWeight that matches no WeightOption,
            // are swallowed and the change cancelled instead of being thrown.
            _layerGrid.DataError += (s, e) => { e.ThrowException = false; e.Cancel = true; };
        }

        /// <summary>
        /// Handles the two button columns: opens a picker and, only if it yields a usable value,
        /// writes it into the row's LayerStyle and refreshes the cell text.
        /// </summary>
        private void OnLayerGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks come with RowIndex -1 and have no tagged style.
            if (e.RowIndex < 0)
            {
                return;
            }

            DataGridViewRow row = _layerGrid.Rows[e.RowIndex];
            // Tag is the LayerStyle from `_settings` (LayerStyle is a reference type), so changing
            // it changes the preset being edited.
            LayerStyle style = (LayerStyle)row.Tag;
            string column = _layerGrid.Columns[e.ColumnIndex].Name;

            if (column == ColumnColor)
            {
                Autodesk.AutoCAD.Windows.ColorDialog colorDialog = new Autodesk.AutoCAD.Windows.ColorDialog();
                colorDialog.IncludeByBlockByLayer = false;
                // Opens the dialog preset to the layer's current colour index.
                colorDialog.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, style.ColorIndex);
                if (colorDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // Only indexed (ACI) colours fit in the short ColorIndex, so true colours and
                // colour-book picks are rejected with a warning and nothing changes.
                if (colorDialog.Color.ColorMethod != Autodesk.AutoCAD.Colors.ColorMethod.ByAci)
                {
                    MessageBox.Show("Оберіть колір зі стандартної палітри AutoCAD (1-255)", "Монолiт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                style.ColorIndex = colorDialog.Color.ColorIndex;
                row.Cells[ColumnColor].Value = ColorLabel(style.ColorIndex);
            }
            else if (column == ColumnLinetype)
            {
                // Null means the picker was cancelled, or OK was pressed with nothing selected;
                // both leave the style unchanged.
                string linetype = LinetypePicker.ChooseLinetype(style.Linetype);
                if (linetype == null)
                {
                    return;
                }

                style.Linetype = linetype;
                row.Cells[ColumnLinetype].Value = linetype;
            }
        }

        /// <summary>
        /// A combo box edit stays uncommitted until the cell loses focus; committing as soon as it
        /// turns dirty makes CellValueChanged fire right after each pick.
        /// </summary>
        private void OnLayerGridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_layerGrid.IsCurrentCellDirty)
            {
                _layerGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Copies a new weight choice from the grid into the row's LayerStyle; changes to other
        /// columns are ignored here because the click handler already updates those styles.
        /// </summary>
        private void OnLayerGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || _layerGrid.Columns[e.ColumnIndex].Name != ColumnWeight)
            {
                return;
            }

            LayerStyle style = _layerGrid.Rows[e.RowIndex].Tag as LayerStyle;
            if (style == null)
            {
                return;
            }

            object value = _layerGrid.Rows[e.RowIndex].Cells[ColumnWeight].Value;
            // The bound value is a boxed short taken from WeightOption.Value; any other type is
            // ignored.
            if (value is short)
            {
                style.LineWeight = (short)value;
            }
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            // Saves the object returned by Clone() in the constructor, holding every edit made
            // while the dialog was open.
            _store.Save(_settings);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Places one labelled control per setting and wires its change event to write into
        /// `_settings` at once, so OnOkClick has nothing left to collect.
        /// </summary>
        private void BuildSettingsLayout()
        {
            int y = 314;

            AddLabeled("Колір робочого зрізу", _workCutColorButton, ref y);
            _workCutColorButton.Text = ColorLabel(_settings.WorkCutColorIndex);
            _workCutColorButton.FlatStyle = FlatStyle.System;
            _workCutColorButton.Click += OnWorkCutColorClick;

            AddLabeled("Штрихування насипу", _fillPatternCombo, ref y);
            _fillPatternCombo.DropDownStyle = ComboBoxStyle.DropDown;
            _fillPatternCombo.Items.AddRange(HatchPatterns);
            _fillPatternCombo.Text = _settings.FillHatchPattern;
            // Typed text is trimmed before it is stored, so "  ANSI31 " is saved as "ANSI31".
            _fillPatternCombo.TextChanged += (s, e) => _settings.FillHatchPattern = _fillPatternCombo.Text.Trim();

            AddLabeled("  Масштаб / кут", _fillScaleText, ref y);
            _fillScaleText.Text = _settings.FillHatchScaleMm.ToString(CultureInfo.InvariantCulture);
            // The current value is the parse fallback, so a half-typed or invalid entry leaves the
            // stored scale as it was.
            _fillScaleText.TextChanged += (s, e) => _settings.FillHatchScaleMm = ParseDouble(_fillScaleText.Text, _settings.FillHatchScaleMm);

            AddLabeled("  Кут, град", _fillAngleText, ref y);
            _fillAngleText.Text = _settings.FillHatchAngleDeg.ToString(CultureInfo.InvariantCulture);
            _fillAngleText.TextChanged += (s, e) => _settings.FillHatchAngleDeg = ParseDouble(_fillAngleText.Text, _settings.FillHatchAngleDeg);

            AddLabeled("Штрихування викопування", _cutPatternCombo, ref y);
            _cutPatternCombo.DropDownStyle = ComboBoxStyle.DropDown;
            _cutPatternCombo.Items.AddRange(HatchPatterns);
            _cutPatternCombo.Text = _settings.CutHatchPattern;
            _cutPatternCombo.TextChanged += (s, e) => _settings.CutHatchPattern = _cutPatternCombo.Text.Trim();

            AddLabeled("  Масштаб", _cutScaleText, ref y);
            _cutScaleText.Text = _settings.CutHatchScaleMm.ToString(CultureInfo.InvariantCulture);
            _cutScaleText.TextChanged += (s, e) => _settings.CutHatchScaleMm = ParseDouble(_cutScaleText.Text, _settings.CutHatchScaleMm);

            AddLabeled("  Кут, град", _cutAngleText, ref y);
            _cutAngleText.Text = _settings.CutHatchAngleDeg.ToString(CultureInfo.InvariantCulture);
            _cutAngleText.TextChanged += (s, e) => _settings.CutHatchAngleDeg = ParseDouble(_cutAngleText.Text, _settings.CutHatchAngleDeg);

            AddLabeled("Прозорість заливки, %", _overlayText, ref y);
            _overlayText.Text = _settings.OverlayTransparencyPercent.ToString(CultureInfo.InvariantCulture);
            _overlayText.TextChanged += (s, e) => _settings.OverlayTransparencyPercent = ParseDouble(_overlayText.Text, _settings.OverlayTransparencyPercent);
        }

        /// <summary>
        /// Puts the caption at x = 12 and the control at x = 280 on the same line, then advances y
        /// by 30; the seven calls place rows at 314, 344, … 494.
        /// </summary>
        private void AddLabeled(string label, Control control, ref int y)
        {
            Label caption = new Label();
            caption.Text = label;
            // The +3 offset lines the caption text up with the 22-pixel-high control beside it.
            caption.SetBounds(12, y + 3, 260, 20);
            Controls.Add(caption);

            control.SetBounds(280, y, 228, 22);
            Controls.Add(control);

            y += 30;
        }

        private void OnWorkCutColorClick(object sender, EventArgs e)
        {
            PickColor(_workCutColorButton, idx => _settings.WorkCutColorIndex = idx);
        }

        /// <summary>
        /// Shared colour flow for plain buttons: shows the AutoCAD colour dialog, rejects non-ACI
        /// colours as the grid does, then hands the index to `apply` and relabels the button.
        /// </summary>
        private void PickColor(Button button, Action<short> apply)
        {
            Autodesk.AutoCAD.Windows.ColorDialog colorDialog = new Autodesk.AutoCAD.Windows.ColorDialog();
            colorDialog.IncludeByBlockByLayer = false;
            if (colorDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            if (colorDialog.Color.ColorMethod != Autodesk.AutoCAD.Colors.ColorMethod.ByAci)
            {
                MessageBox.Show("Оберіть колір зі стандартної палітри AutoCAD (1-255)", "Монолiт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            apply(colorDialog.Color.ColorIndex);
            button.Text = ColorLabel(colorDialog.Color.ColorIndex);
        }

        /// <summary>
        /// Accepts either decimal separator: "12,5" becomes "12.5" and parses to 12.5. Empty, null
        /// or unparsable text returns `fallback`. Thousands separators are not allowed, so "1,000"
        /// becomes 1.0, not 1000.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            text = (text ?? "").Replace(',', '.').Trim();
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static string ColorLabel(short colorIndex)
        {
            return "ЗАЛ " + colorIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Row item for the weight combo column; the property names must match the column's
        /// DisplayMember and ValueMember strings.
        /// </summary>
        private sealed class WeightOption
        {
            public string Text { get; set; }
            public short Value { get; set; }
        }

        /// <summary>
        /// Builds the weight list: one fixed entry with value -3, then each non-negative LineWeight
        /// member shown in millimetres.
        /// </summary>
        private static List<WeightOption> BuildLineWeightOptions()
        {
            List<WeightOption> options = new List<WeightOption>();
            options.Add(new WeightOption { Text = "ВЗШ", Value = -3 });

            foreach (Autodesk.AutoCAD.DatabaseServices.LineWeight lw
                in Enum.GetValues(typeof(Autodesk.AutoCAD.DatabaseServices.LineWeight)))
            {
                // Negative enum members are skipped, so the fixed -3 entry is the only negative
                // option in the list.
                if ((int)lw < 0)
                {
                    continue;
                }

                // The enum value is hundredths of a millimetre as printed here: 25 gives "0.25 мм"
                // and 211 gives "2.11 мм".
                string label = ((int)lw / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " мм";
                options.Add(new WeightOption { Text = label, Value = (short)(int)lw });
            }

            return options;
        }

        /// <summary>
        /// Small modal list of the linetype names defined in the active drawing, with a text box
        /// that can add a linetype to the drawing before choosing.
        /// </summary>
        private sealed class LinetypePicker : Form
        {
            private readonly ListBox _list = new ListBox();
            private readonly TextBox _fileText = new TextBox();

            private LinetypePicker(string current)
            {
                Text = "Тип лінії";
                ClientSize = new Size(280, 320);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = false;
                MinimizeBox = false;
                Font = new Font("Segoe UI", 9F);

                _list.SetBounds(12, 12, 256, 220);
                Controls.Add(_list);
                Populate(current);

                Label fileLabel = new Label();
                fileLabel.Text = "Завантажити з файлу";
                fileLabel.SetBounds(12, 240, 256, 18);
                Controls.Add(fileLabel);

                _fileText.SetBounds(12, 260, 170, 22);
                Controls.Add(_fileText);

                Button browseButton = new Button();
                browseButton.Text = "Огляд…";
                browseButton.SetBounds(188, 258, 80, 26);
                browseButton.FlatStyle = FlatStyle.System;
                browseButton.Click += OnBrowseClick;
                Controls.Add(browseButton);

                Button okButton = new Button();
                okButton.Text = "OK";
                okButton.SetBounds(94, 286, 80, 28);
                okButton.FlatStyle = FlatStyle.System;
                okButton.DialogResult = DialogResult.OK;
                Controls.Add(okButton);

                Button cancelButton = new Button();
                cancelButton.Text = "Скасувати";
                cancelButton.SetBounds(188, 286, 80, 28);
                cancelButton.FlatStyle = FlatStyle.System;
                cancelButton.DialogResult = DialogResult.Cancel;
                Controls.Add(cancelButton);

                AcceptButton = okButton;
                CancelButton = cancelButton;
            }

            /// <summary>
            /// Returns the selected name on OK, or null on cancel; the dialog is disposed either
            /// way once the result has been read.
            /// </summary>
            public static string ChooseLinetype(string current)
            {
                using (LinetypePicker dialog = new LinetypePicker(current))
                {
                    return dialog.ShowDialog() == DialogResult.OK ? dialog._list.SelectedItem as string : null;
                }
            }

            /// <summary>
            /// Reads every LinetypeTableRecord name from the active drawing inside a read
            /// transaction and selects `current` if present, otherwise the first item, or nothing
            /// when the list is empty.
            /// </summary>
            private void Populate(string current)
            {
                _list.Items.Clear();

                Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no open drawing the list stays empty, so ChooseLinetype can only return
                // null.
                if (document == null)
                {
                    return;
                }

                Autodesk.AutoCAD.DatabaseServices.Database database = document.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.LinetypeTable table =
                        (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)transaction.GetObject(database.LinetypeTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in table)
                    {
                        Autodesk.AutoCAD.DatabaseServices.LinetypeTableRecord record =
                            (Autodesk.AutoCAD.DatabaseServices.LinetypeTableRecord)transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        _list.Items.Add(record.Name);
                    }
                    transaction.Commit();
                }

                int index = _list.Items.IndexOf(current);
                _list.SelectedIndex = index >= 0 ? index : (_list.Items.Count > 0 ? 0 : -1);
            }

            /// <summary>
            /// Treats the typed text as a linetype name: if the drawing lacks it, it is loaded from
            /// acadiso.lin, and the list is then rebuilt with that name selected.
            /// </summary>
            private void LoadFromFile(string fileName)
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }

                Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return;
                }

                Autodesk.AutoCAD.DatabaseServices.Database database = document.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.LinetypeTable table =
                        (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)transaction.GetObject(database.LinetypeTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    if (!table.Has(fileName))
                    {
                        try
                        {
                            // A failed load shows a warning and returns before Populate, so the
                            // list and its selection stay as they were.
                            database.LoadLineTypeFile(fileName, "acadiso.lin");
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Не вдалося знайти тип лінії «" + fileName + "». Перевірте файл ltypeshp або файл acadiso.lin supportpath.",
                                "Монолiт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            transaction.Commit();
                            return;
                        }
                    }
                    transaction.Commit();
                }

                // Repopulating from the table picks up the new record and selects it by name,
                // falling back to the first item if it is not there.
                Populate(fileName);
            }

            private void OnBrowseClick(object sender, EventArgs e)
            {
                LoadFromFile(_fileText.Text.Trim());
            }
        }
    }
}
