/*
 * Edits a copy of TileSettings. The constructor loads its values into controls, clamped to each
 * spinner's range, and OnOk writes every control value back into Options and closes with OK. Mode
 * only changes the title, one label and which spinner is shown, gap or divisions. Both spinners
 * are still loaded and saved, so the hidden value round-trips clamped. The take button replaces
 * Options.Border at once from the caller-supplied PatternSource delegate.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Strings;

namespace App.PaverLayout;

// FORMULAR - NASTAVENI PARAMETRU DLAZBY
internal sealed class SettingsDialog : Form
{
    // Upravovana kopie nastaveni
    public TileSettings Options { get; private set; }
    // Zdroj obrysu pro tlacitko prevzeti
    public Func<Polyline2> PatternSource;

    private readonly ComboBox finishCombo = new();
    /// <summary>
    /// Gap runs 0.001 to 10000 with 3 decimals, divisions are whole numbers from 1 to 1000, and
    /// scale runs 0 to 10000 with 3 decimals.
    /// </summary>
    private readonly NumericUpDown gapSpinner = CreateSpinner(0.001M, 10000, 3);
    private readonly NumericUpDown divisionsSpinner = CreateSpinner(1, 1000, 0);
    private readonly NumericUpDown scaleSpinner = CreateSpinner(0, 10000, 3);
    private readonly CheckBox fixedCheck = new();
    private readonly Label borderLabel = new();

    // Konstruktor nastavi rozhrani podle rezimu
    public SettingsDialog(TileSettings settings, PanelMode mode)
    {
        // Edits go to the object returned by Clone, which the caller reads back through Options.
        Options = settings.Clone();

        Text = mode == PanelMode.First ? StringTable.Text173() : StringTable.Text172();
        Font = new Font(StringTable.Text030(), 9f);
        FormDefaults.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 290);

        // Povrch
        AddLabel(StringTable.Text174(), 18);
        finishCombo.SetBounds(170, 15, 230, 25);
        finishCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        finishCombo.Items.AddRange([StringTable.Text175(), StringTable.Text176(), StringTable.Text177()]);
        // Side's numeric value is used as the list index, so enum values 0 to 2 must match the
        // order of the three items; OnOk casts back the same way.
        finishCombo.SelectedIndex = (int)Options.Side;
        Controls.Add(finishCombo);

        // Mezera nebo pocet dilu podle rezimu
        AddLabel(mode == PanelMode.First ? StringTable.Text179() : StringTable.Text178(), 55);
        NumericUpDown valueSpinner = mode == PanelMode.First ? gapSpinner : divisionsSpinner;
        valueSpinner.SetBounds(170, 52, 120, 25);
        Controls.Add(valueSpinner);
        // NumericUpDown.Value throws outside Minimum..Maximum, so stored values are clamped first.
        // For example, a BandWidth of 0 loads as 0.001 and is saved that way on OK.
        gapSpinner.Value = Clamp((decimal)Options.BandWidth, gapSpinner);
        divisionsSpinner.Value = Clamp(Options.RowCount, divisionsSpinner);

        // Meritko a pevne umisteni
        AddLabel(StringTable.Text180(), 92);
        scaleSpinner.SetBounds(170, 89, 120, 25);
        scaleSpinner.Value = Clamp((decimal)Options.StartOffset, scaleSpinner);
        Controls.Add(scaleSpinner);
        fixedCheck.Text = StringTable.Text181();
        fixedCheck.SetBounds(15, 126, 390, 25);
        fixedCheck.Checked = Options.IsReversed;
        Controls.Add(fixedCheck);
        borderLabel.SetBounds(15, 162, 250, 44);
        Controls.Add(borderLabel);
        // This must come after Options is set, because it reads Options.Border.
        UpdateBorderSummary();

        // Prevzeti obrysu
        Button takeButton = ButtonFactory.Create(StringTable.Text182(), ModuleKind.Second, 125, 28);
        takeButton.SetBounds(275, 166, 125, 28);
        takeButton.Click += OnTakeBorder;
        Controls.Add(takeButton);

        // Poznamka
        Label noteLabel = new() { Text = StringTable.Text183(), AutoSize = false };
        noteLabel.SetBounds(15, 208, 390, 30);
        Controls.Add(noteLabel);

        // Potvrzeni
        Button okButton = ButtonFactory.Create(StringTable.Text032(), ModuleKind.None, 80, 28);
        okButton.SetBounds(235, 250, 80, 28);
        okButton.Click += OnOk;
        Button cancelButton = ButtonFactory.Create(StringTable.Text098(), ModuleKind.Second, 80, 28);
        cancelButton.SetBounds(325, 250, 80, 28);
        cancelButton.DialogResult = DialogResult.Cancel;
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    // Shrnuti obrysu - pocet bodu a popis
    private void UpdateBorderSummary()
    {
        // Shows the border's point count and Handle, joined by string-table texts; Border and its
        // Points must not be null here.
        borderLabel.Text = StringTable.Text184() + Options.Border.Points.Count.ToString() + StringTable.Text185() + Options.Border.Handle;
    }

    // Popisek formulare
    private void AddLabel(string text, int top)
    {
        Controls.Add(new Label { Text = text, Location = new Point(15, top), AutoSize = true });
    }

    // Omezi hodnotu na rozsah ciselniku
    private static decimal Clamp(decimal value, NumericUpDown spinner)
    {
        return Math.Max(spinner.Minimum, Math.Min(spinner.Maximum, value));
    }

    // Vytvori ciselnik s danym rozsahem a poctem desetinnych mist
    private static NumericUpDown CreateSpinner(decimal minimum, decimal maximum, int decimalPlaces)
    {
        // Integer spinners step by 1 and decimal ones by 0.1.
        return new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            DecimalPlaces = decimalPlaces,
            Increment = decimalPlaces == 0 ? 1 : 0.1M
        };
    }

    // Prevzeti obrysu ze zdroje
    private void OnTakeBorder(object sender, EventArgs e)
    {
        try
        {
            // A missing delegate or a null result leaves the border unchanged. Exceptions from the
            // source are shown as a warning titled with the dialog's caption, not propagated.
            var border = PatternSource?.Invoke();
            if (border != null)
            {
                Options.Border = border;
                UpdateBorderSummary();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Ulozi hodnoty ovladacich prvku do nastaveni
    private void OnOk(object sender, EventArgs e)
    {
        // The OK button has no DialogResult of its own, so the dialog closes only after this
        // handler has copied every control value. Decimal values are converted to double.
        Options.Side = (ViewLayer)finishCombo.SelectedIndex;
        Options.BandWidth = (double)gapSpinner.Value;
        Options.RowCount = (int)divisionsSpinner.Value;
        Options.StartOffset = (double)scaleSpinner.Value;
        Options.IsReversed = fixedCheck.Checked;
        DialogResult = DialogResult.OK;
    }
}
