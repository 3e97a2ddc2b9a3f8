/*
 * Shows a given text read-only in a fixed-size dialog, with a monospaced text area above a bottom
 * strip holding one Close button.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Sdk;

namespace ZenroZo.VehiclePassage.Ui;

/// <summary>Текстовый отчёт расчёта.</summary>
internal sealed class ReportDialog : Form
{
    public ReportDialog(string text)
    {
        Text = "Проезд ТС";
        ClientSize = new Size(440, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);
        Icon = AldetixIcon.Create();

        // A monospaced font keeps fixed-width column alignment in the report text, and TabStop
        // false sends focus to the Close button.
        var box = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control,
            Font = new Font("Consolas", 9F),
            TabStop = false,
            Text = text,
        };

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        // At x 338 with width 90, the button's right edge sits at 428, 12 px inside the 440 px
        // client width.
        var close = new Button
        {
            Text = "Закрыть",
            Width = 90,
            Height = 28,
            Location = new Point(338, 8),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };
        buttons.Controls.Add(close);

        var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 6) };
        shell.Controls.Add(box);
        // The shell panel is added before the button strip, so WinForms docks the strip first and
        // reserves the bottom 44 px; in the reverse order the fill panel would take the strip's
        // area.
        Controls.Add(shell);
        Controls.Add(buttons);
        AcceptButton = close;
    }
}
