/*
 * Lets the user edit a PassageSettings value through controls on three tabs. The constructor
 * builds the pages, loads the given settings into the controls (defaults when null) and wires the
 * buttons. Reset reloads defaults into the controls only. Result is filled only when OK is
 * clicked, by parsing the controls into a new PassageSettings. Numeric text is read with the
 * invariant culture, a comma is also accepted as the decimal separator, and unreadable entries
 * fall back to fixed per-field values.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.Sdk;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Ui;

/// <summary>
/// Настройки по умолчанию: шаг выборки, точка ведения, допуски, что и как чертить.
/// </summary>
internal sealed class SettingsDialog : Form
{
    /// <summary>
    /// Stays null unless OK is clicked; Cancel, Escape or closing the window leave it unassigned.
    /// </summary>
    public PassageSettings Result { get; private set; }

    /// <summary>
    /// Each control is created once here and then positioned and captioned by the page builders.
    /// ApplySettings and BuildSettings read and write them directly.
    /// </summary>
    private readonly RadioButton _leadFront = new();
    private readonly RadioButton _leadRear = new();
    private readonly TextBox _angleStep = new();
    private readonly TextBox _minStep = new();
    private readonly TextBox _maxStep = new();
    private readonly TextBox _preRun = new();
    private readonly CheckBox _roundCorners = new();
    private readonly TextBox _sagTolerance = new();

    private readonly CheckBox _drawPath = new();
    private readonly CheckBox _drawBodyCorridor = new();
    private readonly CheckBox _drawWheelCorridor = new();
    private readonly CheckBox _drawClearanceCorridor = new();
    private readonly TextBox _safetyClearance = new();
    private readonly CheckBox _drawFootprints = new();
    private readonly TextBox _footprintStep = new();
    private readonly TextBox _footprintAngle = new();
    private readonly CheckBox _drawAxes = new();
    private readonly CheckBox _drawViolations = new();
    private readonly CheckBox _drawStamp = new();

    private readonly CheckBox _hatchBody = new();
    private readonly CheckBox _hatchWheel = new();
    private readonly TextBox _bodyTransparency = new();
    private readonly TextBox _wheelTransparency = new();

    private readonly ComboBox _plotScale = new();
    private readonly TextBox _layerPrefix = new();

    public SettingsDialog(PassageSettings current)
    {
        Text = "Настройки по умолчанию";
        ClientSize = new Size(480, 460);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);
        Icon = AldetixIcon.Create();

        // The tab area ends at y 408, which leaves the strip at y 418 free for the three buttons.
        var tabs = new TabControl { Bounds = new Rectangle(8, 8, 464, 400) };
        tabs.TabPages.Add(BuildCalcPage());
        tabs.TabPages.Add(BuildOutputPage());
        tabs.TabPages.Add(BuildAppearancePage());
        Controls.Add(tabs);

        // This must run after the page builders. ApplySettings looks up the scale in the combo's
        // items, and with an empty list the fallback SelectedIndex of 2 would be out of range.
        ApplySettings(current ?? new PassageSettings());

        var reset = new Button
        {
            Text = "Сбросить",
            Width = 90,
            Height = 28,
            Location = new Point(12, 418),
            FlatStyle = FlatStyle.System
        };
        // Only the controls are reset. Result is still set only by OK, so resetting and then
        // cancelling changes nothing.
        reset.Click += (_, _) => ApplySettings(new PassageSettings());

        var ok = new Button
        {
            Text = "ОК",
            Width = 90,
            Height = 28,
            Location = new Point(280, 418),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };
        // The button's DialogResult closes the form after the Click handlers return, so Result is
        // set before ShowDialog returns. Enter reaches this through AcceptButton as well.
        ok.Click += (_, _) => Result = BuildSettings();

        var cancel = new Button
        {
            Text = "Отмена",
            Width = 90,
            Height = 28,
            Location = new Point(378, 418),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.Cancel
        };

        Controls.Add(reset);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Both radio buttons sit directly on this page, so they form one exclusive group. The numeric
    /// rows are spaced 28 px apart, starting at y 66.
    /// </summary>
    private TabPage BuildCalcPage()
    {
        var page = new TabPage("Расчёт");
        _leadFront.Text = "По передней управляемой оси";
        _leadRear.Text = "По задней оси";
        _leadFront.SetBounds(12, 12, 300, 20);
        _leadRear.SetBounds(12, 36, 300, 20);

        AddRow(page, "Приращение курса за шаг, град.:", _angleStep, 66);
        AddRow(page, "Мин. шаг выборки, м:", _minStep, 94);
        AddRow(page, "Макс. шаг выборки, м:", _maxStep, 122);
        AddRow(page, "Холостой разгон, м:", _preRun, 150);
        AddRow(page, "Допуск стрелки прогиба, м:", _sagTolerance, 178);

        _roundCorners.Text = "Скруглять изломы дугой минимального радиуса";
        _roundCorners.SetBounds(12, 210, 400, 20);

        page.Controls.Add(_leadFront);
        page.Controls.Add(_leadRear);
        page.Controls.Add(_roundCorners);
        return page;
    }

    /// <summary>
    /// y advances 26 px per row. Text boxes paired with a checkbox are placed 3 px higher so their
    /// text lines up with the checkbox caption. An extra 6 px separates the hatch rows.
    /// </summary>
    private TabPage BuildOutputPage()
    {
        var page = new TabPage("Вывод");
        int y = 12;
        y = AddCheck(page, _drawPath, "Линия пути", y);
        y = AddCheck(page, _drawBodyCorridor, "Коридор кузова", y);
        y = AddCheck(page, _drawWheelCorridor, "Коридор следа колёс", y);

        _drawClearanceCorridor.Text = "Коридор запаса, м:";
        _drawClearanceCorridor.SetBounds(12, y, 200, 20);
        _safetyClearance.SetBounds(238, y - 3, 80, 22);
        page.Controls.Add(_drawClearanceCorridor);
        page.Controls.Add(_safetyClearance);
        y += 26;

        _drawFootprints.Text = "Отпечатки: шаг, м / угол, град.";
        _drawFootprints.SetBounds(12, y, 220, 20);
        _footprintStep.SetBounds(238, y - 3, 60, 22);
        _footprintAngle.SetBounds(304, y - 3, 60, 22);
        page.Controls.Add(_drawFootprints);
        page.Controls.Add(_footprintStep);
        page.Controls.Add(_footprintAngle);
        y += 26;

        y = AddCheck(page, _drawAxes, "Оси звеньев и траектории", y);
        y = AddCheck(page, _drawViolations, "Участки нарушений", y);
        y = AddCheck(page, _drawStamp, "Штамп", y);
        y += 6;

        _hatchBody.Text = "Штриховка коридора кузова, прозрачность %:";
        _hatchBody.SetBounds(12, y, 280, 20);
        _bodyTransparency.SetBounds(300, y - 3, 60, 22);
        page.Controls.Add(_hatchBody);
        page.Controls.Add(_bodyTransparency);
        y += 26;

        _hatchWheel.Text = "Штриховка коридора колёс, прозрачность %:";
        _hatchWheel.SetBounds(12, y, 280, 20);
        _wheelTransparency.SetBounds(300, y - 3, 60, 22);
        page.Controls.Add(_hatchWheel);
        page.Controls.Add(_wheelTransparency);
        return page;
    }

    private TabPage BuildAppearancePage()
    {
        var page = new TabPage("Оформление");
        var scaleLabel = new Label { Text = "Масштаб плана:", Location = new Point(12, 14), Size = new Size(120, 20) };
        _plotScale.DropDownStyle = ComboBoxStyle.DropDownList;
        _plotScale.SetBounds(140, 11, 120, 22);
        // Each item reads "1:" plus the whole number, e.g. 1000.0 becomes "1:1000". Index 2 is
        // "1:500", which is the fallback used by ApplySettings and BuildSettings.
        foreach (double item in new[] { 200.0, 250.0, 500.0, 1000.0, 2000.0, 5000.0 })
            _plotScale.Items.Add("1:" + item.ToString("F0", CultureInfo.InvariantCulture));

        var prefixLabel = new Label { Text = "Префикс своих слоёв:", Location = new Point(12, 46), Size = new Size(120, 20) };
        _layerPrefix.SetBounds(140, 43, 160, 22);

        page.Controls.Add(scaleLabel);
        page.Controls.Add(_plotScale);
        page.Controls.Add(prefixLabel);
        page.Controls.Add(_layerPrefix);
        return page;
    }

    private void ApplySettings(PassageSettings settings)
    {
        // Only a value of 1 selects the rear axle; 0 or any other number shows the front option.
        // BuildSettings writes back only 0 or 1.
        _leadFront.Checked = settings.LeadPoint != 1;
        _leadRear.Checked = settings.LeadPoint == 1;
        _angleStep.Text = ToText(settings.AngleStepDeg);
        _minStep.Text = ToText(settings.MinStep);
        _maxStep.Text = ToText(settings.MaxStep);
        _preRun.Text = ToText(settings.PreRun);
        _sagTolerance.Text = ToText(settings.SagTolerance);
        _roundCorners.Checked = settings.RoundCorners;

        _drawPath.Checked = settings.DrawPath;
        _drawBodyCorridor.Checked = settings.DrawBodyCorridor;
        _drawWheelCorridor.Checked = settings.DrawWheelCorridor;
        _drawClearanceCorridor.Checked = settings.DrawClearanceCorridor;
        _safetyClearance.Text = ToText(settings.SafetyClearance);
        _drawFootprints.Checked = settings.DrawFootprints;
        _footprintStep.Text = ToText(settings.FootprintStep);
        _footprintAngle.Text = ToText(settings.FootprintAngleDeg);
        _drawAxes.Checked = settings.DrawAxes;
        _drawViolations.Checked = settings.DrawViolations;
        _drawStamp.Checked = settings.DrawStamp;

        _hatchBody.Checked = settings.HatchBodyCorridor;
        _hatchWheel.Checked = settings.HatchWheelCorridor;
        _bodyTransparency.Text = settings.BodyTransparency.ToString(CultureInfo.InvariantCulture);
        _wheelTransparency.Text = settings.WheelTransparency.ToString(CultureInfo.InvariantCulture);

        // The scale is formatted the same way as the items, so 500.0 matches "1:500" at index 2. A
        // scale not in the list, such as 750, gives -1 and shows 1:500, and pressing OK then saves
        // 500.
        int found = _plotScale.Items.IndexOf("1:" + settings.PlotScale.ToString("F0", CultureInfo.InvariantCulture));
        _plotScale.SelectedIndex = found >= 0 ? found : 2;
        _layerPrefix.Text = settings.LayerPrefix;
    }

    /// <summary>
    /// Builds a new object from the controls rather than changing the one passed in. Each numeric
    /// field falls back to its own constant here, not to the previously loaded value.
    /// </summary>
    private PassageSettings BuildSettings()
    {
        // Transparencies are parsed as doubles and then cast, which truncates, e.g. "70,5" becomes
        // 70. PlotScale strips the "1:" from the combo text. An empty prefix becomes the default
        // prefix.
        return new PassageSettings
        {
            LeadPoint = _leadRear.Checked ? 1 : 0,
            AngleStepDeg = ParseDouble(_angleStep.Text, 2.0),
            MinStep = ParseDouble(_minStep.Text, 0.1),
            MaxStep = ParseDouble(_maxStep.Text, 2.0),
            PreRun = ParseDouble(_preRun.Text, 0.0),
            SagTolerance = ParseDouble(_sagTolerance.Text, 0.02),
            RoundCorners = _roundCorners.Checked,

            DrawPath = _drawPath.Checked,
            DrawBodyCorridor = _drawBodyCorridor.Checked,
            DrawWheelCorridor = _drawWheelCorridor.Checked,
            DrawClearanceCorridor = _drawClearanceCorridor.Checked,
            SafetyClearance = ParseDouble(_safetyClearance.Text, 0.5),
            DrawFootprints = _drawFootprints.Checked,
            FootprintStep = ParseDouble(_footprintStep.Text, 5.0),
            FootprintAngleDeg = ParseDouble(_footprintAngle.Text, 15.0),
            DrawAxes = _drawAxes.Checked,
            DrawViolations = _drawViolations.Checked,
            DrawStamp = _drawStamp.Checked,

            HatchBodyCorridor = _hatchBody.Checked,
            HatchWheelCorridor = _hatchWheel.Checked,
            BodyTransparency = (int)ParseDouble(_bodyTransparency.Text, 80),
            WheelTransparency = (int)ParseDouble(_wheelTransparency.Text, 50),

            PlotScale = ParseDouble(_plotScale.Text.Replace("1:", ""), 500.0),
            LayerPrefix = string.IsNullOrEmpty(_layerPrefix.Text) ? "Проезд_" : _layerPrefix.Text
        };
    }

    /// <summary>
    /// The label is shifted 3 px down so its 20 px height centres against the 22 px text box at x
    /// 238.
    /// </summary>
    private static void AddRow(TabPage page, string caption, TextBox box, int y)
    {
        var label = new Label
        {
            Text = caption,
            Location = new Point(12, y + 3),
            Size = new Size(220, 20),
            TextAlign = ContentAlignment.MiddleLeft
        };
        box.SetBounds(238, y, 100, 22);
        page.Controls.Add(label);
        page.Controls.Add(box);
    }

    /// <summary>
    /// Returns the y of the next row, 26 px lower, so calls can be chained.
    /// </summary>
    private static int AddCheck(TabPage page, CheckBox box, string text, int y)
    {
        box.Text = text;
        box.SetBounds(12, y, 400, 20);
        page.Controls.Add(box);
        return y + 26;
    }

    /// <summary>
    /// The invariant culture always writes '.' as the decimal mark, e.g. 0.02 becomes "0.02".
    /// ParseDouble reads that text back unchanged.
    /// </summary>
    private static string ToText(double value) => value.ToString(CultureInfo.InvariantCulture);

    private static double ParseDouble(string text, double fallback)
    {
        // Null counts as empty and gives the fallback. A comma becomes a dot, so "0,5" parses as
        // 0.5, but "1,000.5" becomes "1.000.5", fails, and yields the fallback. NumberStyles.Float
        // accepts exponents such as "1e3" but not group separators.
        text = (text ?? "").Replace(',', '.');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }
}
