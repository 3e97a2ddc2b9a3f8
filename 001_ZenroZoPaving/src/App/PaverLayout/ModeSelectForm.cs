/*
 * Asks which of three panel modes to use, in a fixed-size modal dialog with three wide mode
 * buttons and a cancel button. Clicking a mode button stores its PanelMode in SelectedMode and
 * sets DialogResult to OK, which closes the dialog. The caller should therefore read SelectedMode
 * only after an OK result. Enter picks the None button and Esc cancels.
 */
using System.Windows.Forms;
using System.Drawing;
using Strings;

namespace App.PaverLayout;

// Vyber jednoho ze tri rezimu
internal sealed class ModeSelectForm : Form
{
    // Zvoleny rezim
    public PanelMode SelectedMode { get; private set; }

    // Konstruktor formulare
    public ModeSelectForm()
    {
        Text = StringTable.Text195();
        Font = new Font(StringTable.Text030(), 9f);
        FormDefaults.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 258);

        // Uvodni otazka
        Controls.Add(new Label
        {
            Text = StringTable.Text196(),
            AutoSize = true,
            Location = new Point(15, 12),
            Font = new Font(StringTable.Text197(), 10f)
        });

        // The buttons are 52 px high at tops 40, 100 and 160, which leaves an 8 px gap between
        // them.
        AddModeButton(StringTable.Text198(), StringTable.Text199(), PanelMode.None, 40);
        AddModeButton(StringTable.Text173(), StringTable.Text200(), PanelMode.First, 100);
        AddModeButton(StringTable.Text172(), StringTable.Text201(), PanelMode.Second, 160);

        Button cancelButton = ButtonFactory.Create(StringTable.Text098(), ModuleKind.Second, 80, 28);
        // Placed so its right edge (325 + 80 = 405) lines up with the mode buttons' right edge (15
        // + 390).
        cancelButton.SetBounds(325, 222, 80, 28);
        cancelButton.DialogResult = DialogResult.Cancel;
        Controls.Add(cancelButton);
        CancelButton = cancelButton;
    }

    // Tlacitko rezimu
    private void AddModeButton(string title, string description, PanelMode mode, int top)
    {
        // The caption is the title and the description joined by a separator string taken from the
        // string table.
        Button modeButton = ButtonFactory.Create(title + StringTable.Text008() + description, ModuleKind.Second, 390, 52);
        modeButton.SetBounds(15, top, 390, 52);
        modeButton.TextAlign = ContentAlignment.MiddleLeft;
        // The lambda captures this call's mode argument, so each button reports its own mode.
        modeButton.Click += (sender, args) =>
        {
            SelectedMode = mode;
            DialogResult = DialogResult.OK;
        };
        Controls.Add(modeButton);
        if (mode == PanelMode.None)
        {
            AcceptButton = modeButton;
        }
    }
}
