/*
 * Builds a modal WinForms dialog that collects a vehicle choice, a path picked in the drawing, and
 * calculation, output and appearance settings across five tab pages. The constructor groups the
 * supplied vehicles by category and builds each page, filling fields from a defaults settings
 * object. Events link the pages: choosing a category reloads the vehicle list, and choosing a
 * vehicle refreshes the info labels and the preview. The pick button hides the form while a
 * caller-supplied callback runs, and stores its result in _pick; PathHandle, PathIsAlignment and
 * the station properties read from that result. After the form closes with OK, the caller reads
 * these properties and calls BuildSettings, which turns the text fields into numbers with
 * invariant-culture parsing and fixed fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.VehiclePassage.Core.Model;

namespace ZenroZo.VehiclePassage.Ui
{
    /// <summary>
    /// Диалог команды: выбор ТС из перечня, путь в чертеже, параметры
    /// расчёта, режимы отрисовки и параметры листа.
    /// </summary>
    internal sealed class PassageDialog : Form
    {
        /// <summary>
        /// Caller's vehicle list; it is only enumerated once, by GroupByCategory in the
        /// constructor.
        /// </summary>
        private readonly IList<Vehicle> _vehicles;
        /// <summary>
        /// Invoked by OnPickPath on every click of the pick button; a null return counts as an
        /// abandoned pick.
        /// </summary>
        private readonly Func<PathPick> _pickPath;
        /// <summary>
        /// Category name to vehicles, kept in their original order; it is filled before the
        /// category combo is built because BuildVehiclePage reads its keys.
        /// </summary>
        private readonly Dictionary<string, List<Vehicle>> _byCategory = new Dictionary<string, List<Vehicle>>();
        /// <summary>
        /// Null until the callback returns a non-null pick; each later non-null pick replaces it,
        /// even one that carries an Error.
        /// </summary>
        private PathPick _pick;

        private readonly ComboBox _category = new ComboBox();
        private readonly ListBox _vehicleList = new ListBox();
        private readonly Panel _preview = new Panel();
        private readonly Label _dimensions = new Label();
        private readonly Label _wheelbase = new Label();
        private readonly Label _minRadius = new Label();
        private readonly Label _source = new Label();
        private readonly Button _pickButton = new Button();
        private readonly Label _pathLabel = new Label();
        private readonly Label _stationFromCaption = new Label();
        private readonly Label _stationToCaption = new Label();
        private readonly TextBox _stationFrom = new TextBox();
        private readonly TextBox _stationTo = new TextBox();
        private readonly RadioButton _leadFront = new RadioButton();
        private readonly RadioButton _leadRear = new RadioButton();
        private readonly TextBox _angleStep = new TextBox();
        private readonly TextBox _minStep = new TextBox();
        private readonly TextBox _maxStep = new TextBox();
        private readonly CheckBox _uniformEnabled = new CheckBox();
        private readonly TextBox _uniformStep = new TextBox();
        private readonly TextBox _preRun = new TextBox();
        private readonly CheckBox _roundCorners = new CheckBox();
        private readonly CheckBox _drawPath = new CheckBox();
        private readonly CheckBox _drawBodyCorridor = new CheckBox();
        private readonly CheckBox _drawWheelCorridor = new CheckBox();
        private readonly CheckBox _drawClearanceCorridor = new CheckBox();
        private readonly TextBox _safetyClearance = new TextBox();
        private readonly CheckBox _drawFootprints = new CheckBox();
        private readonly TextBox _footprintStep = new TextBox();
        private readonly TextBox _footprintAngle = new TextBox();
        private readonly CheckBox _drawAxes = new CheckBox();
        private readonly CheckBox _drawViolations = new CheckBox();
        private readonly CheckBox _drawStamp = new CheckBox();
        private readonly CheckBox _hatchBody = new CheckBox();
        private readonly CheckBox _hatchWheel = new CheckBox();
        private readonly TextBox _bodyTransparency = new TextBox();
        private readonly TextBox _wheelTransparency = new TextBox();
        private readonly ComboBox _plotScale = new ComboBox();
        private readonly TextBox _layerPrefix = new TextBox();

        /// <summary>
        /// Returns the handle of the latest stored pick, including a pick that reported an error,
        /// or null before any pick.
        /// </summary>
        public string PathHandle { get { return _pick == null ? null : _pick.Handle; } }
        /// <summary>
        /// The exact string match on Kind decides both this flag and whether the station fields are
        /// shown.
        /// </summary>
        public bool PathIsAlignment { get { return _pick != null && _pick.Kind == "Трасса"; } }
        public double StationFrom
        {
            // Unparsable text, such as an empty box, falls back to the pick's start station, or 0
            // with no pick; "12,5" parses as 12.5 because ParseDouble accepts a comma.
            get { return ParseDouble(_stationFrom.Text, _pick == null ? 0 : _pick.StationStart); }
        }
        public double StationTo
        {
            // Same rule as StationFrom, with the pick's end station as the fallback.
            get { return ParseDouble(_stationTo.Text, _pick == null ? 0 : _pick.StationEnd); }
        }
        public Vehicle SelectedVehicle
        {
            get
            {
                // Returns what Clone gives for the selected list item's vehicle, or null when no
                // vehicle is selected.
                VehicleItem item = _vehicleList.SelectedItem as VehicleItem;
                return item != null ? item.Vehicle.Clone() : null;
            }
        }

        /// <summary>
        /// Order matters: GroupByCategory must run before BuildVehiclePage, which fills the
        /// category combo from _byCategory and selects its first entry, and that selection loads
        /// the vehicle list.
        /// </summary>
        public PassageDialog(IList<Vehicle> vehicles, Func<PathPick> pickPath,
                             PassageSettings defaults)
        {
            _vehicles = vehicles;
            _pickPath = pickPath;
            Text = "Проезд ТС";
            ClientSize = new Size(560, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Icon = ZenroZo.Sdk.AldetixIcon.Create();

            GroupByCategory();

            TabControl tabs = new TabControl();
            tabs.SetBounds(8, 8, 544, 460);
            tabs.TabPages.Add(BuildVehiclePage());
            tabs.TabPages.Add(BuildPathPage());
            tabs.TabPages.Add(BuildCalcPage(defaults));
            tabs.TabPages.Add(BuildOutputPage(defaults));
            tabs.TabPages.Add(BuildAppearancePage(defaults));
            Controls.Add(tabs);

            // DialogResult on each button closes the form with that result when clicked, and
            // AcceptButton and CancelButton bind Enter and Esc to them.
            Button build = new Button { Text = "Построить", Width = 90, Height = 28,
                                        Location = new Point(360, 476) };
            build.FlatStyle = FlatStyle.System;
            build.DialogResult = DialogResult.OK;
            Button close = new Button { Text = "Отмена", Width = 90, Height = 28,
                                        Location = new Point(458, 476) };
            close.FlatStyle = FlatStyle.System;
            close.DialogResult = DialogResult.Cancel;
            Controls.Add(build);
            Controls.Add(close);
            AcceptButton = build;
            CancelButton = close;

            // Runs once every page exists; with no pick yet, the station captions and boxes start
            // hidden.
            UpdatePathControlsVisibility();
        }

        private void GroupByCategory()
        {
            foreach (Vehicle v in _vehicles)
            {
                // A vehicle with a null or empty Category goes under "Прочее", so every vehicle
                // lands in exactly one group; for example, categories "Автобус", "", "Автобус"
                // give two groups, with two vehicles and one.
                string key = string.IsNullOrEmpty(v.Category) ? "Прочее" : v.Category;
                List<Vehicle> list;
                if (!_byCategory.TryGetValue(key, out list))
                {
                    list = new List<Vehicle>();
                    _byCategory[key] = list;
                }
                list.Add(v);
            }
        }

        private TabPage BuildVehiclePage()
        {
            TabPage page = new TabPage("Машина");
            Label categoryCaption = new Label { Text = "Категория:", Location = new Point(12, 14),
                                                Size = new Size(100, 20) };
            _category.DropDownStyle = ComboBoxStyle.DropDownList;
            _category.SetBounds(116, 11, 200, 22);
            foreach (string key in _byCategory.Keys)
                _category.Items.Add(key);
            // The handler is attached before SelectedIndex is set further down, so the initial
            // selection already fills the vehicle list.
            _category.SelectedIndexChanged += delegate { ReloadVehicleList(); };

            _vehicleList.SetBounds(12, 40, 300, 130);
            // Any change in the list selection refreshes the labels and the preview through
            // UpdateVehicleInfo.
            _vehicleList.SelectedIndexChanged += delegate { UpdateVehicleInfo(); };

            _preview.SetBounds(320, 40, 208, 130);
            _preview.BorderStyle = BorderStyle.FixedSingle;
            // The preview draws whatever item is selected at paint time, passing null when nothing
            // is selected; UpdateVehicleInfo forces a repaint with Invalidate.
            _preview.Paint += delegate(object sender, PaintEventArgs e)
            {
                VehicleItem item = _vehicleList.SelectedItem as VehicleItem;
                VehiclePreview.Draw(e.Graphics, _preview.ClientRectangle,
                                    item == null ? null : item.Vehicle,
                                    Color.FromArgb(0, 137, 194));
            };

            _dimensions.SetBounds(12, 182, 516, 20);
            _wheelbase.SetBounds(12, 204, 516, 20);
            _minRadius.SetBounds(12, 226, 516, 20);
            Label sourceCaption = new Label { Text = "Источник габаритов:",
                                              Location = new Point(12, 252), Size = new Size(516, 18) };
            _source.SetBounds(12, 272, 516, 60);
            _source.AutoSize = false;

            page.Controls.Add(categoryCaption);
            page.Controls.Add(_category);
            page.Controls.Add(_vehicleList);
            page.Controls.Add(_preview);
            page.Controls.Add(_dimensions);
            page.Controls.Add(_wheelbase);
            page.Controls.Add(_minRadius);
            page.Controls.Add(sourceCaption);
            page.Controls.Add(_source);

            // With no vehicles, nothing is selected, ReloadVehicleList never runs, and the info
            // labels stay blank rather than showing dashes.
            if (_category.Items.Count > 0) _category.SelectedIndex = 0;
            return page;
        }

        private void ReloadVehicleList()
        {
            _vehicleList.Items.Clear();
            List<Vehicle> group;
            // The combo holds exactly the _byCategory keys, so the cast and lookup succeed
            // whenever an item is selected.
            if (_category.SelectedItem != null &&
                _byCategory.TryGetValue((string)_category.SelectedItem, out group))
            {
                foreach (Vehicle v in group)
                    _vehicleList.Items.Add(new VehicleItem(v));
            }
            // The first vehicle of the group is selected automatically; the explicit
            // UpdateVehicleInfo call afterwards also covers an empty group, where no selection is
            // made.
            if (_vehicleList.Items.Count > 0) _vehicleList.SelectedIndex = 0;
            UpdateVehicleInfo();
        }

        private void UpdateVehicleInfo()
        {
            VehicleItem item = _vehicleList.SelectedItem as VehicleItem;
            Vehicle v = item == null ? null : item.Vehicle;
            _preview.Invalidate();
            // A vehicle without units cannot supply a lead unit, so the labels show dashes and the
            // source text is cleared.
            if (v == null || v.Units.Count == 0)
            {
                _dimensions.Text = "Габариты: -";
                _wheelbase.Text = "База: -";
                _minRadius.Text = "Мин. радиус: -";
                _source.Text = "";
                return;
            }
            // The first unit is treated as the leading unit: width, wheelbase and minimum radius
            // come from it, while length comes from the whole vehicle.
            VehicleUnit lead = v.Units[0];
            double length = VehicleGeometry.OverallLength(v);
            double radius = VehicleGeometry.MinTurnRadius(lead);
            // ToText formats with the invariant culture, so a 12 by 2.55 vehicle reads "Габариты:
            // 12 x 2.55 м" on any system locale.
            _dimensions.Text = "Габариты: " + ToText(length) + " x " + ToText(lead.Width) + " м";
            _wheelbase.Text = "База ведущего звена: " +
                ToText(VehicleGeometry.Wheelbase(lead)) + " м";
            _minRadius.Text = "Мин. радиус: " +
                (double.IsInfinity(radius) ? "прямая" : (ToText(radius) + " м"));
            _source.Text = v.Source;
        }

        private TabPage BuildPathPage()
        {
            TabPage page = new TabPage("Путь");
            _pickButton.SetBounds(12, 12, 26, 24);
            _pickButton.FlatStyle = FlatStyle.Standard;
            _pickButton.Image = PickGlyph.Create(SystemColors.ControlText);
            _pickButton.ImageAlign = ContentAlignment.MiddleCenter;
            new ToolTip().SetToolTip(_pickButton, "Указать линию в чертеже");
            // Picking happens in OnPickPath; the button only starts it.
            _pickButton.Click += delegate { OnPickPath(); };

            _pathLabel.Text = "Выбрано: не выбрано";
            _pathLabel.SetBounds(46, 16, 480, 20);
            _stationFromCaption.Text = "Пикет начала:";
            _stationFromCaption.SetBounds(12, 52, 120, 20);
            _stationFrom.SetBounds(136, 49, 100, 22);
            _stationToCaption.Text = "Пикет конца:";
            _stationToCaption.SetBounds(12, 80, 120, 20);
            _stationTo.SetBounds(136, 77, 100, 22);

            page.Controls.Add(_pickButton);
            page.Controls.Add(_pathLabel);
            page.Controls.Add(_stationFromCaption);
            page.Controls.Add(_stationFrom);
            page.Controls.Add(_stationToCaption);
            page.Controls.Add(_stationTo);
            return page;
        }

        private void OnPickPath()
        {
            // Диалог скрывается на время выбора в чертеже, результат
            // переносится в поля пути.
            Opacity = 0;
            // The try/finally brings the form back to full opacity even if the callback throws.
            PathPick pick;
            try
            {
                pick = _pickPath();
            }
            finally
            {
                Opacity = 1;
            }
            // A null result leaves the previous pick, the label and the station boxes as they
            // were.
            if (pick == null) return;
            _pick = pick;
            // An error result still replaces _pick but leaves the station boxes untouched, so
            // StationFrom and StationTo fall back to the new pick's range only when their text is
            // unparsable.
            if (!string.IsNullOrEmpty(pick.Error))
                _pathLabel.Text = "Выбрано: " + pick.Error;
            else
            {
                string label = pick.Kind;
                // Only an alignment with a name gets a quoted label; any other pick shows its Kind
                // as is.
                if (pick.Kind == "Трасса" && !string.IsNullOrEmpty(pick.AlignmentName))
                    label = "трасса «" + pick.AlignmentName + "»";
                _pathLabel.Text = "Выбрано: " + label;
                // The boxes are filled with the pick's full station range, which the user may then
                // narrow.
                _stationFrom.Text = ToText(pick.StationStart);
                _stationTo.Text = ToText(pick.StationEnd);
            }
            // Visibility is recomputed after each stored pick; hidden station boxes keep their
            // text, and StationFrom and StationTo still parse it.
            UpdatePathControlsVisibility();
        }

        private void UpdatePathControlsVisibility()
        {
            // Границы пикетов показываются только для трассы.
            bool station = PathIsAlignment;
            _stationFromCaption.Visible = station;
            _stationFrom.Visible = station;
            _stationToCaption.Visible = station;
            _stationTo.Visible = station;
        }

        private TabPage BuildCalcPage(PassageSettings defaults)
        {
            TabPage page = new TabPage("Расчёт");
            _leadFront.Text = "По передней управляемой оси";
            _leadRear.Text = "По задней оси";
            // A LeadPoint of 1 means the rear axle, and any other value selects the front axle;
            // BuildSettings writes back only 0 or 1.
            _leadFront.Checked = defaults.LeadPoint != 1;
            _leadRear.Checked = defaults.LeadPoint == 1;
            _leadFront.SetBounds(12, 12, 300, 20);
            _leadRear.SetBounds(12, 36, 300, 20);
            page.Controls.Add(_leadFront);
            page.Controls.Add(_leadRear);

            _angleStep.Text = ToText(defaults.AngleStepDeg);
            _minStep.Text = ToText(defaults.MinStep);
            _maxStep.Text = ToText(defaults.MaxStep);
            _preRun.Text = ToText(defaults.PreRun);
            // The numbers are the top y of each row; AddRow places the caption and the box on that
            // row.
            AddRow(page, "Приращение курса за шаг, град.:", _angleStep, 70);
            AddRow(page, "Мин. шаг выборки, м:", _minStep, 100);
            AddRow(page, "Макс. шаг выборки, м:", _maxStep, 130);

            _uniformEnabled.Text = "Шаг вручную";
            // A UniformStep above zero turns on the manual step; otherwise the box shows 1.0 as a
            // starting value, and BuildSettings stores 0 while the box is unchecked.
            _uniformEnabled.Checked = defaults.UniformStep > 0;
            _uniformEnabled.SetBounds(12, 166, 200, 20);
            _uniformStep.Text = ToText(defaults.UniformStep > 0 ? defaults.UniformStep : 1.0);
            _uniformStep.SetBounds(238, 163, 100, 22);
            page.Controls.Add(_uniformEnabled);
            page.Controls.Add(_uniformStep);
            AddRow(page, "Холостой разгон, м:", _preRun, 196);

            _roundCorners.Text = "Скруглять изломы дугой минимального радиуса";
            _roundCorners.Checked = defaults.RoundCorners;
            _roundCorners.SetBounds(12, 232, 400, 20);
            page.Controls.Add(_roundCorners);
            return page;
        }

        private TabPage BuildOutputPage(PassageSettings defaults)
        {
            TabPage page = new TabPage("Вывод");
            // y holds the top of the next row; AddCheck returns y + 26, and the rows built inline
            // add 26 themselves, with their text boxes raised 3 pixels to line up with the check
            // box text.
            int y = 12;
            y = AddCheck(page, _drawPath, "Линия пути", defaults.DrawPath, y);
            y = AddCheck(page, _drawBodyCorridor, "Коридор кузова", defaults.DrawBodyCorridor, y);
            y = AddCheck(page, _drawWheelCorridor, "Коридор следа колёс", defaults.DrawWheelCorridor, y);

            _drawClearanceCorridor.Text = "Коридор запаса, м:";
            _drawClearanceCorridor.Checked = defaults.DrawClearanceCorridor;
            _drawClearanceCorridor.SetBounds(12, y, 200, 20);
            _safetyClearance.Text = ToText(defaults.SafetyClearance);
            _safetyClearance.SetBounds(238, y - 3, 80, 22);
            page.Controls.Add(_drawClearanceCorridor);
            page.Controls.Add(_safetyClearance);
            y += 26;

            _drawFootprints.Text = "Отпечатки: шаг, м / угол, град.";
            _drawFootprints.Checked = defaults.DrawFootprints;
            _drawFootprints.SetBounds(12, y, 220, 20);
            _footprintStep.Text = ToText(defaults.FootprintStep);
            _footprintStep.SetBounds(238, y - 3, 60, 22);
            _footprintAngle.Text = ToText(defaults.FootprintAngleDeg);
            _footprintAngle.SetBounds(304, y - 3, 60, 22);
            page.Controls.Add(_drawFootprints);
            page.Controls.Add(_footprintStep);
            page.Controls.Add(_footprintAngle);
            y += 26;

            y = AddCheck(page, _drawAxes, "Оси звеньев и траектории", defaults.DrawAxes, y);
            y = AddCheck(page, _drawViolations, "Участки нарушений", defaults.DrawViolations, y);
            y = AddCheck(page, _drawStamp, "Штамп", defaults.DrawStamp, y);

            // An extra 6-pixel gap separates the hatch rows from the check list above.
            y += 6;
            _hatchBody.Text = "Штриховка коридора кузова, прозрачность %:";
            _hatchBody.Checked = defaults.HatchBodyCorridor;
            _hatchBody.SetBounds(12, y, 280, 20);
            // The transparencies are integers, written with the invariant culture to match how
            // BuildSettings reads them back.
            _bodyTransparency.Text = defaults.BodyTransparency.ToString(CultureInfo.InvariantCulture);
            _bodyTransparency.SetBounds(300, y - 3, 60, 22);
            page.Controls.Add(_hatchBody);
            page.Controls.Add(_bodyTransparency);
            y += 26;

            _hatchWheel.Text = "Штриховка коридора колёс, прозрачность %:";
            _hatchWheel.Checked = defaults.HatchWheelCorridor;
            _hatchWheel.SetBounds(12, y, 280, 20);
            _wheelTransparency.Text = defaults.WheelTransparency.ToString(CultureInfo.InvariantCulture);
            _wheelTransparency.SetBounds(300, y - 3, 60, 22);
            page.Controls.Add(_hatchWheel);
            page.Controls.Add(_wheelTransparency);
            return page;
        }

        private TabPage BuildAppearancePage(PassageSettings defaults)
        {
            TabPage page = new TabPage("Оформление");
            Label scaleCaption = new Label { Text = "Масштаб плана:", Location = new Point(12, 14),
                                             Size = new Size(120, 20) };
            _plotScale.DropDownStyle = ComboBoxStyle.DropDownList;
            _plotScale.SetBounds(140, 11, 120, 22);
            // Each scale becomes text such as "1:500"; the same format is used to find the default
            // and, in ParsePlotScale, to read the choice back.
            foreach (double s in new[] { 200.0, 250.0, 500.0, 1000.0, 2000.0, 5000.0 })
                _plotScale.Items.Add("1:" + s.ToString("F0", CultureInfo.InvariantCulture));
            // A default that is not in the list, such as 750, gives -1, and index 2 is used
            // instead, which is 1:500; F0 rounding lets 499.6 match "1:500".
            int idx = _plotScale.Items.IndexOf("1:" + defaults.PlotScale.ToString("F0", CultureInfo.InvariantCulture));
            _plotScale.SelectedIndex = idx >= 0 ? idx : 2;

            Label prefixCaption = new Label { Text = "Префикс своих слоёв:",
                                              Location = new Point(12, 46), Size = new Size(120, 20) };
            _layerPrefix.Text = defaults.LayerPrefix;
            _layerPrefix.SetBounds(140, 43, 160, 22);

            page.Controls.Add(scaleCaption);
            page.Controls.Add(_plotScale);
            page.Controls.Add(prefixCaption);
            page.Controls.Add(_layerPrefix);
            return page;
        }

        /// <summary>
        /// Each text field goes through ParseDouble with a fixed fallback; these fallbacks are
        /// constants, not the defaults given to the constructor, so clearing a box yields, for
        /// example, MinStep 0.1 whatever the defaults held. The transparency cast truncates, so
        /// "75.9" becomes 75, and an empty layer prefix becomes "Проезд_".
        /// </summary>
        public PassageSettings BuildSettings()
        {
            return new PassageSettings
            {
                LeadPoint = _leadRear.Checked ? 1 : 0,
                AngleStepDeg = ParseDouble(_angleStep.Text, 2.0),
                MinStep = ParseDouble(_minStep.Text, 0.1),
                MaxStep = ParseDouble(_maxStep.Text, 2.0),
                UniformStep = _uniformEnabled.Checked ? ParseDouble(_uniformStep.Text, 1.0) : 0,
                PreRun = ParseDouble(_preRun.Text, 0),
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
                PlotScale = ParsePlotScale(),
                LayerPrefix = string.IsNullOrEmpty(_layerPrefix.Text) ? "Проезд_" : _layerPrefix.Text
            };
        }

        private double ParsePlotScale()
        {
            // "1:2000" becomes "2000" and parses to 2000; empty text falls back to 500.
            string text = _plotScale.Text.Replace("1:", "");
            return ParseDouble(text, 500);
        }

        /// <summary>
        /// All check boxes sit at x = 12 with a fixed 400-pixel width; the return value is the next
        /// row's y.
        /// </summary>
        private static int AddCheck(TabPage page, CheckBox box, string text, bool value, int y)
        {
            box.Text = text;
            box.Checked = value;
            box.SetBounds(12, y, 400, 20);
            page.Controls.Add(box);
            return y + 26;
        }

        /// <summary>
        /// The caption is right-aligned in a box ending at x = 232, so it sits just left of the
        /// text box at x = 238, and is lowered 3 pixels to match the text box baseline.
        /// </summary>
        private static void AddRow(TabPage page, string caption, TextBox box, int y)
        {
            Label label = new Label { Text = caption, Location = new Point(12, y + 3),
                                      Size = new Size(220, 20), TextAlign = ContentAlignment.MiddleRight };
            box.SetBounds(238, y, 100, 22);
            page.Controls.Add(label);
            page.Controls.Add(box);
        }

        private static string ToText(double value)
        {
            // Invariant culture always gives a dot for the decimal point, which ParseDouble reads
            // back whatever the system locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static double ParseDouble(string text, double fallback)
        {
            // Commas become dots, so "0,5" and "0.5" both give 0.5 and null gives the fallback; a
            // thousands-style "1,000.5" becomes "1.000.5", fails to parse, and also gives the
            // fallback.
            text = (text ?? "").Replace(',', '.');
            double value;
            // NumberStyles.Float accepts surrounding whitespace, a leading sign, a decimal point
            // and an exponent, but no thousands separators.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return fallback;
        }

        /// <summary>
        /// Wraps a vehicle so the ListBox shows its Name through ToString while keeping the vehicle
        /// reference for the preview, the labels and SelectedVehicle.
        /// </summary>
        private sealed class VehicleItem
        {
            public readonly Vehicle Vehicle;
            public VehicleItem(Vehicle vehicle) { Vehicle = vehicle; }
            public override string ToString() { return Vehicle.Name; }
        }
    }
}
