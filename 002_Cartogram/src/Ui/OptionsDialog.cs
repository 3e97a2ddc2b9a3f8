/*
 * Collects settings in a fixed-size dialog: two source layer names, two names, grid step, origin,
 * rotation, method, threshold and plot style. The caller reads them back through typed getters
 * that inspect the controls at call time. The constructor fills the combos from the given layer
 * list and the style repository and seeds the fields. It then builds five tab pages from the
 * CreateRow overloads and CreatePage, which place controls at fixed coordinates. The owner assigns
 * the picker and clearer delegates; their buttons hide the dialog through RunHidden while the
 * callback runs, then write any result into the matching box, combo or count label. ParseNumber
 * reads text values on demand, accepting comma or dot decimals and falling back to a default for
 * each field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using ZenroZo.Cartogram.Core.Model;
using Cartogram;

namespace Cartogram2
{
    /// <summary>
    /// Getters read control state on every call rather than caching it, so each call reflects
    /// whatever the controls hold at that moment.
    /// </summary>
    internal sealed class CartogramSettingsForm : Form
    {
        /// <summary>
        /// Both source combos are filled from the same layer list and are DropDownList, so only
        /// listed names, or names added by PickNewItem, can be chosen.
        /// </summary>
        private readonly ComboBox firstSourceCombo = new ComboBox();

        private readonly ComboBox secondSourceCombo = new ComboBox();

        /// <summary>
        /// Returned as-is by CartogramName; the constructor seeds it from the string table, while
        /// secondRangeBox is not seeded.
        /// </summary>
        private readonly TextBox firstRangeBox = new TextBox();

        private readonly TextBox secondRangeBox = new TextBox();

        /// <summary>
        /// The five number boxes feed StepX, StepY, OriginX, OriginY and RotationDegrees in that
        /// order; the base-point picker also overwrites the third and fourth, and the angle picker
        /// overwrites the fifth.
        /// </summary>
        private readonly TextBox firstNumberBox = new TextBox();

        private readonly TextBox secondNumberBox = new TextBox();

        private readonly TextBox thirdNumberBox = new TextBox();

        private readonly TextBox fourthNumberBox = new TextBox();

        private readonly TextBox fifthNumberBox = new TextBox();

        /// <summary>
        /// Its SelectedIndex is cast straight to Channel, so the order of the three items added in
        /// the constructor has to match Channel's numeric values.
        /// </summary>
        private readonly ComboBox modeCombo = new ComboBox();

        private readonly CheckBox flagCheck = new CheckBox();

        /// <summary>
        /// Holds a percentage; MergeThreshold divides it by 100.
        /// </summary>
        private readonly TextBox percentBox = new TextBox();

        /// <summary>
        /// Each count label shows the last count returned by its paired picker or clearer delegate.
        /// </summary>
        private readonly Label firstCountLabel = new Label();

        private readonly Label secondCountLabel = new Label();

        private readonly Label thirdCountLabel = new Label();

        /// <summary>
        /// Holds the repository's style names, or one placeholder when it has none;
        /// BuildStyleSettings loads the style by this text.
        /// </summary>
        private readonly ComboBox styleCombo = new ComboBox();

        /// <summary>
        /// Items are read back through ParseScale, which takes the number after the first colon.
        /// </summary>
        private readonly ComboBox scaleCombo = new ComboBox();

        private readonly TextBox elevationHeightBox = new TextBox();

        private readonly TextBox volumeHeightBox = new TextBox();

        private readonly TextBox elevationDigitsBox = new TextBox();

        private readonly TextBox volumeDigitsBox = new TextBox();

        private readonly CheckBox hatchCutCheck = new CheckBox();

        private readonly CheckBox hatchFillCheck = new CheckBox();

        private readonly CheckBox showAreasCheck = new CheckBox();

        private readonly CheckBox showVolumesCheck = new CheckBox();

        private readonly CheckBox showCellNumberCheck = new CheckBox();

        private readonly CheckBox autoLayoutCheck = new CheckBox();

        private readonly CheckBox hatchOverlayCheck = new CheckBox();

        /// <summary>
        /// Used both to list style names in the constructor and to load the chosen one in
        /// BuildStyleSettings.
        /// </summary>
        private readonly StyleSettingsRepository styleRepository;

        /// <summary>
        /// One ToolTip instance shared by every button and tipped row created on this form.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();

        /// <summary>
        /// Callbacks assigned by the owner after construction; each runs while the dialog is
        /// hidden, and a null one makes its button do nothing.
        /// </summary>
        public Func<string> surfacePicker;

        public Func<RangeValues> basePointPicker;

        public Func<double?> anglePicker;

        public Func<int> outerContourPicker;

        public Func<int> exclusionPicker;

        public Func<int> featureLinePicker;

        /// <summary>
        /// Clearers share the count labels with the matching pickers, and their returned count is
        /// shown the same way.
        /// </summary>
        public Func<int> outerContourClearer;

        public Func<int> exclusionClearer;

        public Func<int> featureLineClearer;

        public string FactSurfaceName()
        {
            return this.firstSourceCombo.Text;
        }

        public string ProjectSurfaceName()
        {
            return this.secondSourceCombo.Text;
        }

        public string CartogramName()
        {
            return this.firstRangeBox.Text;
        }

        public string SoilName()
        {
            return this.secondRangeBox.Text;
        }

        /// <summary>
        /// Each numeric getter re-parses the current text, returning the given fallback when it
        /// does not parse: "12,5" reads as 12.5, "abc" as 20.
        /// </summary>
        public double StepX()
        {
            return ParseNumber(this.firstNumberBox.Text, 20.0);
        }

        public double StepY()
        {
            return ParseNumber(this.secondNumberBox.Text, 20.0);
        }

        public double OriginX()
        {
            return ParseNumber(this.thirdNumberBox.Text, 0.0);
        }

        public double OriginY()
        {
            return ParseNumber(this.fourthNumberBox.Text, 0.0);
        }

        public double RotationDegrees()
        {
            return ParseNumber(this.fifthNumberBox.Text, 0.0);
        }

        public Channel SelectedMethod()
        {
            return (Channel)this.modeCombo.SelectedIndex;
        }

        /// <summary>
        /// Checked gives 2 and unchecked gives -1; no other value is returned.
        /// </summary>
        public int RoundDigits()
        {
            if (!this.flagCheck.Checked)
            {
                return -1;
            }
            return 2;
        }

        /// <summary>
        /// Converts a percentage to a fraction: "25" gives 0.25, "12,5" gives 0.125, and
        /// unparseable text gives the 25 fallback, so 0.25.
        /// </summary>
        public double MergeThreshold()
        {
            return ParseNumber(this.percentBox.Text, 25.0) / 100.0;
        }

        /// <summary>
        /// Starts from the named style, cloned before any property is set, when the repository
        /// returns one, otherwise from DefaultStyles. The form's scale, text heights, digit counts
        /// and seven checkboxes are then written over it, so those always come from the form and
        /// all other properties from the base style.
        /// </summary>
        public StyleSettings BuildStyleSettings()
        {
            StyleSettings named = this.styleRepository.Load(this.styleCombo.Text);
            StyleSettings style = (named != null) ? named.Clone() : DefaultStyles.CreateDefault();
            style.PlotScale = CartogramSettingsForm.ParseScale(this.scaleCombo.Text, 500.0);
            style.ElevationHeightMm = ParseNumber(this.elevationHeightBox.Text, 2.5);
            style.VolumeHeightMm = ParseNumber(this.volumeHeightBox.Text, 3.5);
            // The cast truncates toward zero: "2.9" becomes 2, "-1.5" becomes -1.
            style.ElevationDigits = (int)ParseNumber(this.elevationDigitsBox.Text, 2.0);
            style.VolumeDigits = (int)ParseNumber(this.volumeDigitsBox.Text, 0.0);
            style.HatchCut = this.hatchCutCheck.Checked;
            style.HatchFill = this.hatchFillCheck.Checked;
            style.HatchOverlayEnabled = this.hatchOverlayCheck.Checked;
            style.ShowAreas = this.showAreasCheck.Checked;
            style.ShowVolumes = this.showVolumesCheck.Checked;
            style.ShowCellNumber = this.showCellNumberCheck.Checked;
            style.AutoLayout = this.autoLayoutCheck.Checked;
            return style;
        }

        public CartogramSettingsForm(IList<string> surfaceLayers, StyleSettingsRepository styleManager)
        {
            // Stored first because the style combo is filled from the repository further down.
            this.styleRepository = styleManager;
            this.Text = Resources.StringTable.GetString185();
            base.ClientSize = new Size(520, 500);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.StartPosition = FormStartPosition.CenterParent;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            this.Font = new Font(Resources.StringTable.GetString30(), 9f);
            base.Icon = WindowIconHelper.LoadEmbeddedIcon();
            foreach (string item in surfaceLayers)
            {
                this.firstSourceCombo.Items.Add(item);
                this.secondSourceCombo.Items.Add(item);
            }
            this.firstSourceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.secondSourceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            if (this.firstSourceCombo.Items.Count > 0)
            {
                this.firstSourceCombo.SelectedIndex = 0;
            }
            // The second combo preselects the second layer only when at least two exist; with a
            // single layer it stays unselected, so the two sources never start on the same layer.
            if (this.secondSourceCombo.Items.Count > 1)
            {
                this.secondSourceCombo.SelectedIndex = 1;
            }
            this.modeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.modeCombo.Items.Add(Resources.StringTable.GetString186());
            this.modeCombo.Items.Add(Resources.StringTable.GetString187());
            this.modeCombo.Items.Add(Resources.StringTable.GetString188());
            // Index 2 makes the third entry the default method, which SelectedMethod casts to
            // Channel.
            this.modeCombo.SelectedIndex = 2;
            this.styleCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string name in this.styleRepository.ListNames())
            {
                this.styleCombo.Items.Add(name);
            }
            // A placeholder keeps SelectedIndex = 0 valid when the repository lists no names; Load
            // then receives the placeholder, and a null result falls back to the default style.
            if (this.styleCombo.Items.Count == 0)
            {
                this.styleCombo.Items.Add(Resources.StringTable.GetString189());
            }
            this.styleCombo.SelectedIndex = 0;
            // Field values are seeded from the built-in default style, not from the style selected
            // in styleCombo; BuildStyleSettings later applies these fields over the selected
            // style.
            StyleSettings activeStyle = DefaultStyles.CreateDefault();
            this.firstRangeBox.Text = Resources.StringTable.GetString48();
            this.firstNumberBox.Text = Resources.StringTable.GetString190();
            this.secondNumberBox.Text = Resources.StringTable.GetString190();
            this.thirdNumberBox.Text = Resources.StringTable.GetString191();
            this.fourthNumberBox.Text = Resources.StringTable.GetString191();
            this.fifthNumberBox.Text = Resources.StringTable.GetString191();
            this.percentBox.Text = Resources.StringTable.GetString192();
            this.flagCheck.Text = Resources.StringTable.GetString193();
            this.firstCountLabel.Text = Resources.StringTable.GetString194();
            this.secondCountLabel.Text = Resources.StringTable.GetString195();
            this.thirdCountLabel.Text = Resources.StringTable.GetString195();
            // Invariant culture writes a dot decimal, which ParseNumber reads back directly.
            this.elevationHeightBox.Text = activeStyle.ElevationHeightMm.ToString(CultureInfo.InvariantCulture);
            this.volumeHeightBox.Text = activeStyle.VolumeHeightMm.ToString(CultureInfo.InvariantCulture);
            this.elevationDigitsBox.Text = activeStyle.ElevationDigits.ToString();
            this.volumeDigitsBox.Text = activeStyle.VolumeDigits.ToString();
            this.hatchCutCheck.Text = Resources.StringTable.GetString196();
            this.hatchCutCheck.Checked = activeStyle.HatchCut;
            this.hatchFillCheck.Text = Resources.StringTable.GetString197();
            this.hatchFillCheck.Checked = activeStyle.HatchFill;
            this.hatchOverlayCheck.Text = Resources.StringTable.GetString198();
            this.hatchOverlayCheck.Checked = activeStyle.HatchOverlayEnabled;
            this.showCellNumberCheck.Text = Resources.StringTable.GetString199();
            this.showCellNumberCheck.Checked = activeStyle.ShowCellNumber;
            this.showVolumesCheck.Text = Resources.StringTable.GetString200();
            this.showVolumesCheck.Checked = activeStyle.ShowVolumes;
            this.showAreasCheck.Text = Resources.StringTable.GetString201();
            this.showAreasCheck.Checked = activeStyle.ShowAreas;
            this.autoLayoutCheck.Text = Resources.StringTable.GetString202();
            this.autoLayoutCheck.Checked = activeStyle.AutoLayout;
            this.scaleCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.scaleCombo.Items.Add(Resources.StringTable.GetString203());
            this.scaleCombo.Items.Add(Resources.StringTable.GetString204());
            this.scaleCombo.Items.Add(Resources.StringTable.GetString205());
            this.scaleCombo.Items.Add(Resources.StringTable.GetString206());
            this.scaleCombo.Items.Add(Resources.StringTable.GetString207());
            // Selects the entry whose text equals a table prefix plus the default scale as an
            // integer; if none matches, the index stays negative and the second entry is chosen
            // instead.
            this.scaleCombo.SelectedItem = Resources.StringTable.GetString208() + ((int)activeStyle.PlotScale).ToString(CultureInfo.InvariantCulture);
            if (this.scaleCombo.SelectedIndex < 0)
            {
                this.scaleCombo.SelectedIndex = 1;
            }
            // The tab control and buttons use fixed coordinates inside the 520×500 client area,
            // while CreatePage lays out the rows within each page.
            TabControl tabControl = new TabControl();
            tabControl.SetBounds(8, 8, 504, 440);
            // The CreateRow overload picked by argument count decides field widths and how many
            // buttons follow the field.
            tabControl.TabPages.Add(CreatePage(Resources.StringTable.GetString209(), new Control[][]
            {
                CreateRow(Resources.StringTable.GetString210(), this.firstSourceCombo, this.CreateBoxButton(Resources.StringTable.GetString211(), new Action(this.OnPickFirstSource))),
                CreateRow(Resources.StringTable.GetString212(), this.secondSourceCombo, this.CreateBoxButton(Resources.StringTable.GetString211(), new Action(this.OnPickSecondSource))),
                CreateRow(Resources.StringTable.GetString213(), this.firstRangeBox),
                CreateRow(Resources.StringTable.GetString214(), this.secondRangeBox)
            }));
            tabControl.TabPages.Add(CreatePage(Resources.StringTable.GetString215(), new Control[][]
            {
                CreateRow(Resources.StringTable.GetString216(), this.firstNumberBox),
                CreateRow(Resources.StringTable.GetString217(), this.secondNumberBox),
                CreateRow(Resources.StringTable.GetString218(), this.thirdNumberBox, this.CreateBoxButton(Resources.StringTable.GetString219(), new Action(this.OnPickValues))),
                CreateRow(Resources.StringTable.GetString220(), this.fourthNumberBox),
                CreateRow(Resources.StringTable.GetString221(), this.fifthNumberBox, this.CreateBoxButton(Resources.StringTable.GetString222(), new Action(this.OnPickNullable)))
            }));
            // Each row pairs a count label with a pick button and a clear button; both route
            // through RefreshCount to the same label.
            tabControl.TabPages.Add(CreatePage(Resources.StringTable.GetString223(), new Control[][]
            {
                CreateRow(Resources.StringTable.GetString224(), this.firstCountLabel, this.CreateBoxButton(Resources.StringTable.GetString225(), new Action(this.OnFirstCount)), this.CreateCrossButton(Resources.StringTable.GetString226(), new Action(this.OnFirstSum))),
                CreateRow(Resources.StringTable.GetString227(), this.secondCountLabel, this.CreateBoxButton(Resources.StringTable.GetString228(), new Action(this.OnSecondCount)), this.CreateCrossButton(Resources.StringTable.GetString229(), new Action(this.OnSecondSum))),
                CreateRow(Resources.StringTable.GetString230(), this.thirdCountLabel, this.CreateBoxButton(Resources.StringTable.GetString231(), new Action(this.OnThirdCount)), this.CreateCrossButton(Resources.StringTable.GetString232(), new Action(this.OnThirdSum)))
            }));
            tabControl.TabPages.Add(CreatePage(Resources.StringTable.GetString233(), new Control[][]
            {
                CreateRow(Resources.StringTable.GetString234(), this.modeCombo),
                this.CreateRowWithTip(Resources.StringTable.GetString235(), this.percentBox, Resources.StringTable.GetString236()),
                CreateFullRow(this.flagCheck)
            }));
            tabControl.TabPages.Add(CreatePage(Resources.StringTable.GetString237(), new Control[][]
            {
                CreateRow(Resources.StringTable.GetString238(), this.styleCombo),
                CreateRow(Resources.StringTable.GetString239(), this.scaleCombo),
                CreateRow(Resources.StringTable.GetString240(), this.elevationHeightBox),
                CreateRow(Resources.StringTable.GetString241(), this.volumeHeightBox),
                CreateRow(Resources.StringTable.GetString242(), this.elevationDigitsBox),
                CreateRow(Resources.StringTable.GetString243(), this.volumeDigitsBox),
                CreateFullRow(this.hatchCutCheck),
                CreateFullRow(this.hatchFillCheck),
                CreateFullRow(this.hatchOverlayCheck),
                CreateFullRow(this.showCellNumberCheck),
                CreateFullRow(this.showVolumesCheck),
                CreateFullRow(this.showAreasCheck),
                CreateFullRow(this.autoLayoutCheck)
            }));
            base.Controls.Add(tabControl);
            // DialogResult on the buttons ends a modal dialog with OK or Cancel, and
            // AcceptButton/CancelButton bind them to Enter and Escape.
            Button button = new Button();
            button.Text = Resources.StringTable.GetString244();
            button.SetBounds(320, 458, 90, 28);
            button.FlatStyle = FlatStyle.System;
            button.DialogResult = DialogResult.OK;
            base.Controls.Add(button);
            Button button2 = new Button();
            button2.Text = Resources.StringTable.GetString245();
            button2.SetBounds(420, 458, 90, 28);
            button2.FlatStyle = FlatStyle.System;
            button2.DialogResult = DialogResult.Cancel;
            base.Controls.Add(button2);
            base.AcceptButton = button;
            base.CancelButton = button2;
        }

        /// <summary>
        /// Hides the dialog for the duration of a callback, which lets the callback interact with
        /// other windows, and shows it again afterwards.
        /// </summary>
        private void RunHidden(Action action)
        {
            // Read before hiding, so the reset below applies only when the dialog was opened
            // modally.
            bool modal = base.Modal;
            base.Hide();
            try
            {
                action();
            }
            finally
            {
                // Runs in finally, so the dialog reappears even when the callback throws.
                base.Show();
                if (modal)
                {
                    // Clears any result left by the hide/show cycle, so ShowDialog keeps running
                    // until OK or Cancel is pressed.
                    base.DialogResult = DialogResult.None;
                }
            }
        }

        /// <summary>
        /// A null or empty name from the picker leaves the combo untouched; otherwise the name
        /// becomes the selection.
        /// </summary>
        private void PickNewItem(ComboBox combo)
        {
            if (this.surfacePicker == null)
            {
                return;
            }
            this.RunHidden(delegate ()
            {
                string text = this.surfacePicker();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                // The combo is DropDownList, so a picked name must be in Items before it can be
                // selected; the Contains check avoids a duplicate when the same name is picked
                // twice.
                if (!combo.Items.Contains(text))
                {
                    combo.Items.Add(text);
                }
                combo.SelectedItem = text;
            });
        }

        private void PickValues()
        {
            if (this.basePointPicker == null)
            {
                return;
            }
            this.RunHidden(new Action(this.ApplyPickedValues));
        }

        private void PickNullableValue()
        {
            if (this.anglePicker == null)
            {
                return;
            }
            this.RunHidden(new Action(this.ApplyPickedNullable));
        }

        /// <summary>
        /// Serves pickers and clearers alike: a positive return shows a table prefix followed by
        /// the count, e.g. 3 gives prefix + "3". Zero or a negative count restores the label's
        /// initial text.
        /// </summary>
        private void RefreshCount(Func<int> pick, Label info)
        {
            if (pick == null)
            {
                return;
            }
            this.RunHidden(delegate ()
            {
                int num = pick();
                info.Text = ((num > 0) ? (Resources.StringTable.GetString454() + num.ToString()) : Resources.StringTable.GetString195());
            });
        }

        /// <summary>
        /// Both button factories attach the cached IconFactory bitmap and differ only in the glyph;
        /// the tip goes through the form's shared ToolTip.
        /// </summary>
        private Button CreateBoxButton(string tip, Action action)
        {
            Button button = new Button();
            button.Image = IconFactory.BoxIcon();
            button.FlatStyle = FlatStyle.Standard;
            button.Click += delegate (object _, EventArgs __)
            {
                action();
            };
            this.toolTip.SetToolTip(button, tip);
            return button;
        }

        private Button CreateCrossButton(string tip, Action action)
        {
            Button button = new Button();
            button.Image = IconFactory.CrossIcon();
            button.FlatStyle = FlatStyle.Standard;
            button.Click += delegate (object _, EventArgs __)
            {
                action();
            };
            this.toolTip.SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Uses a table format string with invariant culture, so the output has a dot decimal and
        /// parses back through ParseNumber.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString(Resources.StringTable.GetString246(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the text after the first colon, or the whole text when there is none: "1:500"
        /// gives 500, while "1:abc" and empty text give the fallback.
        /// </summary>
        private static double ParseScale(string text, double fallback)
        {
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }
            int num = text.IndexOf(':');
            return CartogramSettingsForm.ParseNumber(((num >= 0) ? text.Substring(num + 1) : text).Trim(), fallback);
        }

        /// <summary>
        /// Base row of a 180-pixel caption and a 280-pixel field; the other overloads start from it
        /// and adjust the sizes.
        /// </summary>
        private static Control[] CreateRow(string caption, Control field)
        {
            Label label = new Label();
            label.Text = caption;
            label.Size = new Size(180, 20);
            field.Size = new Size(280, 22);
            return new Control[]
            {
                label,
                field
            };
        }

        /// <summary>
        /// The tip is set on both the caption and the field, so hovering over either shows it.
        /// </summary>
        private Control[] CreateRowWithTip(string caption, Control field, string tip)
        {
            Control[] array = CartogramSettingsForm.CreateRow(caption, field);
            this.toolTip.SetToolTip(array[0], tip);
            this.toolTip.SetToolTip(array[1], tip);
            return array;
        }

        /// <summary>
        /// Narrows the field to 250 pixels so a 26-pixel button fits at x 452 in CreatePage: 198 +
        /// 250 = 448, leaving a 4-pixel gap.
        /// </summary>
        private static Control[] CreateRow(string caption, Control field, Button pickButton)
        {
            Control[] array = CartogramSettingsForm.CreateRow(caption, field);
            field.Size = new Size(250, 22);
            pickButton.Size = new Size(26, 24);
            return new Control[]
            {
                array[0],
                array[1],
                pickButton
            };
        }

        /// <summary>
        /// The info label gets a fixed 218 pixels with ellipsis so long text stays out of the
        /// buttons' space: 198 + 218 = 416. CreatePage then puts the clear button at x 422 and the
        /// pick button at x 452, so the clear button sits left of the pick button.
        /// </summary>
        private static Control[] CreateRow(string caption, Label info, Button pickButton, Button clearButton)
        {
            Control[] array = CartogramSettingsForm.CreateRow(caption, (Control)info, pickButton);
            info.AutoSize = false;
            info.AutoEllipsis = true;
            info.TextAlign = ContentAlignment.MiddleLeft;
            info.Size = new Size(218, 22);
            clearButton.Size = new Size(26, 24);
            return new Control[]
            {
                array[0],
                array[1],
                pickButton,
                clearButton
            };
        }

        /// <summary>
        /// Spans both columns, 464 pixels wide from x 12; a button gets a height of 26 pixels, any
        /// other control 22.
        /// </summary>
        private static Control[] CreateFullRow(Control field)
        {
            field.Size = new Size(464, (field is Button) ? 26 : 22);
            return new Control[]
            {
                field
            };
        }

        /// <summary>
        /// Rows are stacked 30 pixels apart from y 14, so the fifth row sits at y 134; captions
        /// drop 3 pixels to line up with the field, and buttons rise 1 pixel. A single-control row
        /// is placed at the caption's x without the offset.
        /// </summary>
        private static TabPage CreatePage(string title, params Control[][] rows)
        {
            TabPage tabPage = new TabPage(title);
            // Lets pages with many rows, such as the 13-row style page whose last row sits at y
            // 374, scroll if they outgrow the tab.
            tabPage.AutoScroll = true;
            int num = 14;
            foreach (Control[] array in rows)
            {
                if (array.Length >= 2)
                {
                    array[0].Location = new Point(12, num + 3);
                    array[1].Location = new Point(198, num);
                    if (array.Length >= 3)
                    {
                        array[2].Location = new Point(452, num - 1);
                    }
                    if (array.Length >= 4)
                    {
                        array[3].Location = new Point(422, num - 1);
                    }
                }
                else
                {
                    array[0].Location = new Point(12, num);
                }
                foreach (Control control in array)
                {
                    tabPage.Controls.Add(control);
                }
                num += 30;
            }
            return tabPage;
        }

        /// <summary>
        /// Commas become dots, so "2,5" and "2.5" both give 2.5 under invariant culture, while
        /// "1,000.5" turns into "1.000.5" and yields the fallback. Null text is replaced by a table
        /// string before Replace runs.
        /// </summary>
        private static double ParseNumber(string text, double fallback)
        {
            text = (text ?? Resources.StringTable.GetString7()).Replace(',', '.');
            double result;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return fallback;
        }

        private void OnPickFirstSource()
        {
            this.PickNewItem(this.firstSourceCombo);
        }

        private void OnPickSecondSource()
        {
            this.PickNewItem(this.secondSourceCombo);
        }

        private void OnPickValues()
        {
            this.PickValues();
        }

        private void OnPickNullable()
        {
            this.PickNullableValue();
        }

        private void OnFirstCount()
        {
            this.RefreshCount(this.outerContourPicker, this.firstCountLabel);
        }

        /// <summary>
        /// The Sum handlers call the clearer delegates; each Count/Sum pair updates the same label.
        /// </summary>
        private void OnFirstSum()
        {
            this.RefreshCount(this.outerContourClearer, this.firstCountLabel);
        }

        private void OnSecondCount()
        {
            this.RefreshCount(this.exclusionPicker, this.secondCountLabel);
        }

        private void OnSecondSum()
        {
            this.RefreshCount(this.exclusionClearer, this.secondCountLabel);
        }

        private void OnThirdCount()
        {
            this.RefreshCount(this.featureLinePicker, this.thirdCountLabel);
        }

        private void OnThirdSum()
        {
            this.RefreshCount(this.featureLineClearer, this.thirdCountLabel);
        }

        /// <summary>
        /// Minimum goes to the box read by OriginX and Maximum to the box read by OriginY; a null
        /// result leaves both unchanged.
        /// </summary>
        private void ApplyPickedValues()
        {
            RangeValues values = this.basePointPicker();
            if (values == null)
            {
                return;
            }
            this.thirdNumberBox.Text = FormatNumber(values.Minimum);
            this.fourthNumberBox.Text = FormatNumber(values.Maximum);
        }

        /// <summary>
        /// A null angle leaves the rotation box unchanged.
        /// </summary>
        private void ApplyPickedNullable()
        {
            double? num = this.anglePicker();
            if (num == null)
            {
                return;
            }
            this.fifthNumberBox.Text = FormatNumber(num.Value);
        }
    }
}
