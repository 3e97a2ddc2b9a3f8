/*
 * Collects every input for building an earthwork cartogram in a fixed-size Windows Forms dialog:
 * source surfaces, grid placement, boundary selections, calculation options and drawing style. The
 * constructor creates the controls and fills their starting values, first from StyleDefaults and
 * then from the first preset. It lays the controls out on five tabs through the Row overloads and
 * Page. After the dialog closes, results are read through properties that parse the text boxes at
 * read time, and through BuildStyle. Picking in the drawing goes through the public delegate
 * fields: a button hides the dialog, calls its delegate, shows the dialog again and writes the
 * answer back into a field or summary label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Cartogram.Core.Calc;
using ZenroZo.Cartogram.Core.Model;
using ZenroZo.Cartogram.Core.Presets;

namespace ZenroZo.Cartogram.Ui;

/// <summary>
/// Owns all its controls as readonly fields. None is exposed directly, only through the parsing
/// properties, BuildStyle and the pick delegates.
/// </summary>
internal sealed class CartogramDialog : Form
{
    private readonly ComboBox _factSurface = new ComboBox();
    private readonly ComboBox _projectSurface = new ComboBox();
    private readonly TextBox _name = new TextBox();
    private readonly TextBox _soil = new TextBox();
    private readonly TextBox _stepX = new TextBox();
    private readonly TextBox _stepY = new TextBox();
    private readonly TextBox _originX = new TextBox();
    private readonly TextBox _originY = new TextBox();
    private readonly TextBox _rotation = new TextBox();
    private readonly ComboBox _method = new ComboBox();
    private readonly CheckBox _round = new CheckBox();
    private readonly TextBox _threshold = new TextBox();
    private readonly Label _outerInfo = new Label();
    private readonly Label _innerInfo = new Label();
    private readonly Label _lineInfo = new Label();
    private readonly ComboBox _preset = new ComboBox();
    private readonly ComboBox _plotScale = new ComboBox();
    private readonly TextBox _elevationHeightMm = new TextBox();
    private readonly TextBox _volumeHeightMm = new TextBox();
    private readonly TextBox _elevationDigits = new TextBox();
    private readonly TextBox _volumeDigits = new TextBox();
    private readonly CheckBox _hatchCut = new CheckBox();
    private readonly CheckBox _hatchFill = new CheckBox();
    private readonly CheckBox _showAreas = new CheckBox();
    private readonly CheckBox _showVolumes = new CheckBox();
    private readonly CheckBox _showCellNumber = new CheckBox();
    private readonly CheckBox _autoLayout = new CheckBox();
    private readonly CheckBox _hatchOverlay = new CheckBox();
    /// <summary>
    /// One tooltip component serves every hinted row and every pick and clear button, which is why
    /// the hinted Row overload and the two button factories are instance methods.
    /// </summary>
    private readonly ToolTip _hints = new ToolTip();
    /// <summary>
    /// Supplies the preset names for the list and the StyleSettings loaded by ApplyPreset and
    /// BuildStyle.
    /// </summary>
    private readonly PresetStore _presets;

    public CartogramDialog(IList<string> surfaceNames, PresetStore presets)
    {
        _presets = presets;
        Text = "Картограмма земляных масс";
        ClientSize = new Size(520, 500);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);
        Icon = ZenroZo.Sdk.AldetixIcon.Create();

        // Both lists get the same names, but each keeps its own items. A surface picked later in
        // the drawing is added only to the list whose button was used.
        foreach (string name in surfaceNames)
        {
            _factSurface.Items.Add(name);
            _projectSurface.Items.Add(name);
        }

        _factSurface.DropDownStyle = ComboBoxStyle.DropDownList;
        _projectSurface.DropDownStyle = ComboBoxStyle.DropDownList;
        if (_factSurface.Items.Count > 0)
        {
            _factSurface.SelectedIndex = 0;
        }

        // The project surface defaults to the second name so the two lists start different. With a
        // single surface it stays unselected.
        if (_projectSurface.Items.Count > 1)
        {
            _projectSurface.SelectedIndex = 1;
        }

        _method.DropDownStyle = ComboBoxStyle.DropDownList;
        _method.Items.Add("Метод квадратов");
        _method.Items.Add("По площади и средней отметке");
        _method.Items.Add("Точный по поверхностям");
        // Method casts SelectedIndex directly to CalcMethod, so the position of these three items
        // is the mapping to that enum. Index 2 makes the surface-based method the default.
        _method.SelectedIndex = 2;

        _preset.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (string name in _presets.List())
        {
            _preset.Items.Add(name);
        }

        // Guarantees at least one item, so SelectedIndex = 0 below has something to select on an
        // empty store. If Load returns null for this name, ApplyPreset leaves the style defaults
        // in place.
        if (_preset.Items.Count == 0)
        {
            _preset.Items.Add("Стандартный");
        }

        _preset.SelectedIndex = 0;

        // Style fields are filled from these defaults first so they have values even when no
        // preset loads. ApplyPreset at the end of this block then overwrites them.
        StyleSettings defaults = StyleDefaults.Create();
        _name.Text = "Картограмма";
        _stepX.Text = "20";
        _stepY.Text = "20";
        _originX.Text = "0";
        _originY.Text = "0";
        _rotation.Text = "0";
        _threshold.Text = "25";
        _round.Text = "Считать по округлённым рабочим отметкам";

        _outerInfo.Text = "не указаны - вся площадь";
        _innerInfo.Text = "не указаны";
        _lineInfo.Text = "не указаны";
        // Значения берутся из стандартного стиля.
        _elevationHeightMm.Text = defaults.ElevationHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _volumeHeightMm.Text = defaults.VolumeHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _elevationDigits.Text = defaults.ElevationDigits.ToString();
        _volumeDigits.Text = defaults.VolumeDigits.ToString();
        _hatchCut.Text = "Штриховать выемку";
        _hatchCut.Checked = defaults.HatchCut;
        _hatchFill.Text = "Штриховать насыпь";
        _hatchFill.Checked = defaults.HatchFill;
        _hatchOverlay.Text = "Заливка насыпи и выемки поверх штриховки";
        _hatchOverlay.Checked = defaults.HatchOverlayEnabled;
        _showCellNumber.Text = "В квадрате: номер фигуры";
        _showCellNumber.Checked = defaults.ShowCellNumber;
        _showVolumes.Text = "В квадрате: объёмы насыпи и выемки";
        _showVolumes.Checked = defaults.ShowVolumes;
        _showAreas.Text = "В квадрате: площади насыпи и выемки";
        _showAreas.Checked = defaults.ShowAreas;
        _autoLayout.Text = "Разводить подписи автоматически";
        _autoLayout.Checked = defaults.AutoLayout;
        _plotScale.DropDownStyle = ComboBoxStyle.DropDownList;
        _plotScale.Items.Add("1:200");
        _plotScale.Items.Add("1:500");
        _plotScale.Items.Add("1:1000");
        _plotScale.Items.Add("1:2000");
        _plotScale.Items.Add("1:5000");
        // The scale is truncated to int and matched as text, so 1000.0 selects the 1:1000 item. A
        // value not in the list, such as 750, matches nothing and leaves SelectedIndex at -1, and
        // the next line then falls back to 1:500.
        _plotScale.SelectedItem = "1:" + ((int)defaults.PlotScale).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_plotScale.SelectedIndex < 0) _plotScale.SelectedIndex = 1;
        // The handler is attached after SelectedIndex was set, so it did not fire then. The
        // explicit call applies the initial preset once, after the defaults above, so the preset's
        // values win.
        _preset.SelectedIndexChanged += delegate { ApplyPreset(); };
        ApplyPreset();

        TabControl tabs = new TabControl();
        tabs.SetBounds(8, 8, 504, 440);

        // Each Row returns an array whose length tells Page how many columns to place: caption and
        // control, plus optional pick and clear buttons.
        tabs.TabPages.Add(Page("Исходники", new[]
        {
            Row("Фактическая поверхность:", _factSurface, PickButton(
                "Указать поверхность в чертеже", () => ApplySurface(_factSurface))),
            Row("Проектная поверхность:", _projectSurface, PickButton(
                "Указать поверхность в чертеже", () => ApplySurface(_projectSurface))),
            Row("Имя картограммы:", _name),
            Row("Вид грунта:", _soil)
        }));

        tabs.TabPages.Add(Page("Сетка", new[]
        {
            Row("Шаг сетки X, м:", _stepX),
            Row("Шаг сетки Y, м:", _stepY),
            Row("Базовая точка X:", _originX, PickButton(
                "Указать базовую точку в чертеже", ApplyBasePoint)),
            Row("Базовая точка Y:", _originY),
            Row("Поворот, градусы:", _rotation, PickButton(
                "Указать направление оси X в чертеже", ApplyRotation))
        }));

        // ApplyPick writes the count returned by the delegate into the summary label for both
        // adding and clearing, so a clear delegate's return value decides what the label shows
        // afterwards.
        tabs.TabPages.Add(Page("Границы", new[]
        {
            Row("Наружные контуры:", _outerInfo, PickButton(
                "Добавить наружные контуры (выбор накапливается)",
                () => ApplyPick(PickOuter, _outerInfo)), ClearButton(
                "Сбросить наружные контуры", () => ApplyPick(ClearOuter, _outerInfo))),
            Row("Внутренние контуры:", _innerInfo, PickButton(
                "Добавить исключаемые области (выбор накапливается)",
                () => ApplyPick(PickInner, _innerInfo)), ClearButton(
                "Сбросить внутренние контуры", () => ApplyPick(ClearInner, _innerInfo))),
            Row("Характерные линии:", _lineInfo, PickButton(
                "Добавить линии, делящие квадраты (выбор накапливается)",
                () => ApplyPick(PickFeatureLines, _lineInfo)), ClearButton(
                "Сбросить характерные линии", () => ApplyPick(ClearFeatureLines, _lineInfo)))
        }));

        tabs.TabPages.Add(Page("Расчёт", new[]
        {
            Row("Метод расчёта:", _method),
            Row("Присоединять фигуры мельче, %:", _threshold,
                "Обрезки сетки по краю контура. Фигура площадью меньше указанной доли полного квадрата присоединяется к соседней фигуре с самой длинной общей границей: мелкие лоскуты не засоряют план и ведомость.\r\n0 - оставлять все фигуры как есть."),
            Single(_round)
        }));

        tabs.TabPages.Add(Page("Оформление", new[]
        {
            Row("Набор оформления:", _preset),
            Row("Масштаб плана:", _plotScale),
            Row("Высота отметок, мм:", _elevationHeightMm),
            Row("Высота объёмов, мм:", _volumeHeightMm),
            Row("Знаков в отметках:", _elevationDigits),
            Row("Знаков в объёмах:", _volumeDigits),
            Single(_hatchCut),
            Single(_hatchFill),
            Single(_hatchOverlay),
            Single(_showCellNumber),
            Single(_showVolumes),
            Single(_showAreas),
            Single(_autoLayout)
        }));

        Controls.Add(tabs);

        Button ok = new Button();
        ok.Text = "Построить";
        ok.SetBounds(320, 458, 90, 28);
        ok.FlatStyle = FlatStyle.System;
        // Setting DialogResult makes a click close the modal dialog with that result, with no
        // Click handler needed.
        ok.DialogResult = DialogResult.OK;
        Controls.Add(ok);

        Button cancel = new Button();
        cancel.Text = "Отмена";
        cancel.SetBounds(420, 458, 90, 28);
        cancel.FlatStyle = FlatStyle.System;
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(cancel);

        // Enter triggers the build button and Escape triggers cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public string FactSurfaceName
    {
        get { return _factSurface.Text; }
    }

    public string ProjectSurfaceName
    {
        get { return _projectSurface.Text; }
    }

    public string CartogramName
    {
        get { return _name.Text; }
    }

    public string SoilName
    {
        get { return _soil.Text; }
    }

    public double StepX
    {
        // Parsed on every read. Text that does not parse gives 20, while any number that parses,
        // including 0 or a negative one, is returned as typed.
        get { return ParseDouble(_stepX.Text, 20); }
    }

    public double StepY
    {
        get { return ParseDouble(_stepY.Text, 20); }
    }

    public double OriginX
    {
        get { return ParseDouble(_originX.Text, 0); }
    }

    public double OriginY
    {
        get { return ParseDouble(_originY.Text, 0); }
    }

    public double RotationDegrees
    {
        get { return ParseDouble(_rotation.Text, 0); }
    }

    public CalcMethod Method
    {
        // Returns the item position as the enum value, 0 to 2 for the three items added in the
        // constructor.
        get { return (CalcMethod)_method.SelectedIndex; }
    }

    public int RoundDigits
    {
        // Maps the checkbox to a digit count: 2 when checked, -1 when unchecked.
        get { return _round.Checked ? 2 : -1; }
    }

    public double MergeThreshold
    {
        // Converts the percent entry to a fraction. "25" gives 0.25, and "12,5" gives 0.125 after
        // ParseDouble swaps the comma. Unparsable text gives the 0.25 default.
        get { return ParseDouble(_threshold.Text, 25) / 100.0; }
    }

    public StyleSettings BuildStyle()
    {
        // Starts from a Clone of the selected preset, or from fresh defaults when Load returns
        // null. It then overwrites every style value that has a control, so settings without a
        // control keep the preset's values.
        StyleSettings from = _presets.Load(_preset.Text);
        StyleSettings s = from != null ? from.Clone() : StyleDefaults.Create();
        // Масштаб плана: из выпадающего списка ("1:500" -> 500).
        s.PlotScale = ParsePlotScale(_plotScale.Text, 500);
        // Высоты отметок и объёмов - в миллиметрах на бумаге. Число знаков - из полей «Знаков в ...».
        s.ElevationHeightMm = ParseDouble(_elevationHeightMm.Text, 2.5);
        s.VolumeHeightMm = ParseDouble(_volumeHeightMm.Text, 3.5);
        // Digit counts are parsed as doubles and cast, so "2.7" becomes 2. These fallbacks are
        // fixed here and do not come from StyleDefaults.
        s.ElevationDigits = (int)ParseDouble(_elevationDigits.Text, 2);
        s.VolumeDigits = (int)ParseDouble(_volumeDigits.Text, 0);
        s.HatchCut = _hatchCut.Checked;
        s.HatchFill = _hatchFill.Checked;
        s.HatchOverlayEnabled = _hatchOverlay.Checked;
        s.ShowAreas = _showAreas.Checked;
        s.ShowVolumes = _showVolumes.Checked;
        s.ShowCellNumber = _showCellNumber.Checked;
        s.AutoLayout = _autoLayout.Checked;
        return s;
    }

    // Каждый вопрос выбора запускает этот цикл заново: окно прячется, выбирается объект,
    // то же окно открывается снова.

    public Func<string> PickSurface;
    /// <summary>
    /// Returns the placement whose X and Y go into the origin fields. Null means nothing was
    /// picked.
    /// </summary>
    public Func<GridPlacement> PickBasePoint;
    public Func<double?> PickRotation;
    /// <summary>
    /// These return a selection count that ApplyPick shows in the matching summary label. A count
    /// of 0 or less restores the empty-selection text.
    /// </summary>
    public Func<int> PickOuter;
    public Func<int> PickInner;
    public Func<int> PickFeatureLines;
    public Func<int> ClearOuter;
    public Func<int> ClearInner;
    public Func<int> ClearFeatureLines;

    /// <summary>
    /// The finally block brings the dialog back even when the delegate throws. The exception then
    /// continues to the button's Click handler.
    /// </summary>
    private void WhileHidden(Action action)
    {
        Hide();
        try
        {
            action();
        }
        finally
        {
            Show();
        }
    }

    /// <summary>
    /// A null delegate makes the button do nothing. A null or empty name counts as a cancelled pick
    /// and leaves the list unchanged. A new name is appended before it is selected, because
    /// SelectedItem only takes items already in the list.
    /// </summary>
    private void ApplySurface(ComboBox target)
    {
        if (PickSurface == null)
        {
            return;
        }

        WhileHidden(delegate
        {
            string name = PickSurface();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (!target.Items.Contains(name))
            {
                target.Items.Add(name);
            }

            target.SelectedItem = name;
        });
    }

    /// <summary>
    /// Writes the picked point with Format, three decimals in invariant culture. For example,
    /// 1234.56789 becomes "1234.568", which ParseDouble reads back.
    /// </summary>
    private void ApplyBasePoint()
    {
        if (PickBasePoint == null)
        {
            return;
        }

        WhileHidden(delegate
        {
            GridPlacement p = PickBasePoint();
            if (p == null)
            {
                return;
            }

            _originX.Text = Format(p.X);
            _originY.Text = Format(p.Y);
        });
    }

    /// <summary>
    /// A null angle leaves the rotation field unchanged. Otherwise the angle is written with three
    /// decimals.
    /// </summary>
    private void ApplyRotation()
    {
        if (PickRotation == null)
        {
            return;
        }

        WhileHidden(delegate
        {
            double? angle = PickRotation();
            if (angle == null)
            {
                return;
            }

            _rotation.Text = Format(angle.Value);
        });
    }

    /// <summary>
    /// Shared by all six boundary buttons. A count of 3 shows the selected-count prefix followed by
    /// 3, and any count of 0 or less shows the empty-selection text.
    /// </summary>
    private void ApplyPick(Func<int> pick, Label info)
    {
        if (pick == null)
        {
            return;
        }

        WhileHidden(delegate
        {
            int count = pick();
            info.Text = count > 0 ? "выбрано: " + count : "не указаны";
        });
    }

    /// <summary>
    /// All pick buttons get the same cached bitmap from PickGlyph. Their size is set later by the
    /// Row overload that receives them.
    /// </summary>
    private Button PickButton(string hint, Action action)
    {
        Button b = new Button();
        b.Image = PickGlyph.Create();
        b.FlatStyle = FlatStyle.Flat;
        b.Click += delegate { action(); };
        _hints.SetToolTip(b, hint);
        return b;
    }

    // Сброс выбора к "не указаны".
    private Button ClearButton(string hint, Action action)
    {
        // Works like PickButton but uses the cross glyph. Page places it to the left of the pick
        // button.
        Button b = new Button();
        b.Image = PickGlyph.CreateClear();
        b.FlatStyle = FlatStyle.Flat;
        b.Click += delegate { action(); };
        _hints.SetToolTip(b, hint);
        return b;
    }

    // Заполняет поля оформления из выбранного набора.
    private void ApplyPreset()
    {
        // A null result leaves the fields as they are. The plot scale list is not touched here, so
        // changing the preset keeps the scale the user chose.
        StyleSettings p = _presets.Load(_preset.Text);
        if (p == null)
        {
            return;
        }

        _elevationHeightMm.Text = p.ElevationHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _volumeHeightMm.Text = p.VolumeHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _elevationDigits.Text = p.ElevationDigits.ToString();
        _volumeDigits.Text = p.VolumeDigits.ToString();
        _hatchCut.Checked = p.HatchCut;
        _hatchFill.Checked = p.HatchFill;
        _hatchOverlay.Checked = p.HatchOverlayEnabled;
        _showCellNumber.Checked = p.ShowCellNumber;
        _showVolumes.Checked = p.ShowVolumes;
        _showAreas.Checked = p.ShowAreas;
        _autoLayout.Checked = p.AutoLayout;
    }

    private static string Format(double value)
    {
        return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    }

    // "1:500" -> 500; на случай если в ComboBox попадёт голое число - берём его как есть.
    private static double ParsePlotScale(string text, double fallback)
    {
        if (string.IsNullOrEmpty(text))
        {
            return fallback;
        }

        // "1:2000" yields "2000" and so 2000. "500" has no colon and is parsed whole. "1:abc"
        // falls back.
        int colon = text.IndexOf(':');
        string num = colon >= 0 ? text.Substring(colon + 1) : text;
        return ParseDouble(num.Trim(), fallback);
    }

    /// <summary>
    /// Sets sizes only; Page assigns positions. The control spans 280 px from x=198.
    /// </summary>
    private static Control[] Row(string caption, Control control)
    {
        Label label = new Label();
        label.Text = caption;
        label.Size = new Size(180, 20);
        control.Size = new Size(280, 22);
        return new Control[] { label, control };
    }

    // Подсказка показывается и на подписи, и на поле ввода.
    private Control[] Row(string caption, Control control, string hint)
    {
        // Not static because it uses the instance tooltip.
        Control[] row = Row(caption, control);
        _hints.SetToolTip(row[0], hint);
        _hints.SetToolTip(row[1], hint);
        return row;
    }

    /// <summary>
    /// Narrows the control to 250 px so it ends at x=448, leaving room for the 26 px button that
    /// Page places at x=452.
    /// </summary>
    private static Control[] Row(string caption, Control control, Button pick)
    {
        Control[] row = Row(caption, control);
        control.Size = new Size(250, 22);
        pick.Size = new Size(26, 24);
        return new Control[] { row[0], row[1], pick };
    }

    // Строка-перечень выбранных объектов: подпись, сводка, кнопки сброса и выбора.
    // Сводка обрезается по ширине, чтобы кнопки не уезжали.
    private static Control[] Row(string caption, Label info, Button pick, Button clear)
    {
        // The summary label shrinks to 218 px, ending at x=416 before the clear button at x=422.
        // AutoEllipsis cuts long text instead of letting the label grow under the buttons.
        Control[] row = Row(caption, info, pick);
        info.AutoSize = false;
        info.AutoEllipsis = true;
        info.TextAlign = ContentAlignment.MiddleLeft;
        info.Size = new Size(218, 22);
        clear.Size = new Size(26, 24);
        return new Control[] { row[0], row[1], row[2], clear };
    }

    /// <summary>
    /// Spans the full row width. A Button gets 26 px height, other controls 22.
    /// </summary>
    private static Control[] Single(Control control)
    {
        control.Size = new Size(464, control is Button ? 26 : 22);
        return new Control[] { control };
    }

    /// <summary>
    /// Stacks rows 30 px apart starting at y=14. Captions sit 3 px lower to line up with the text
    /// in the control, and buttons sit 1 px higher. Element 2 is the pick button at x=452 and
    /// element 3 the clear button at x=422, so the array order from Row decides which button is
    /// rightmost. AutoScroll lets tall pages such as the style tab scroll.
    /// </summary>
    private static TabPage Page(string title, params Control[][] rows)
    {
        TabPage page = new TabPage(title);
        page.AutoScroll = true;
        int y = 14;
        foreach (Control[] row in rows)
        {
            if (row.Length >= 2)
            {
                row[0].Location = new Point(12, y + 3);
                row[1].Location = new Point(198, y);
                if (row.Length >= 3)
                {
                    row[2].Location = new Point(452, y - 1);
                }

                if (row.Length >= 4)
                {
                    row[3].Location = new Point(422, y - 1);
                }
            }
            else
            {
                row[0].Location = new Point(12, y);
            }

            foreach (Control c in row)
            {
                page.Controls.Add(c);
            }

            y += 30;
        }

        return page;
    }

    /// <summary>
    /// Null becomes an empty string and falls back. Commas become dots before invariant parsing, so
    /// "2,5" gives 2.5, but "1,000.5" becomes "1.000.5" and falls back.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        text = (text ?? "").Replace(',', '.');
        double value;
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
    }
}
