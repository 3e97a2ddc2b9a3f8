/*
 * Shows a message in a small, always-on-top tool window near the top right of the primary screen.
 * The result comes back through DialogResult: OK or Cancel from its two buttons, with Enter mapped
 * to OK and Esc to Cancel.
 */
using System.Windows.Forms;
using System.Drawing;
using Strings;

namespace App.PaverLayout;

// Upozorneni s potvrzenim v pravem hornim rohu obrazovky
internal sealed class NoticeForm : Form
{
    // Konstruktor formulare
    public NoticeForm(string message)
    {
        Text = StringTable.Text202();
        Font = new Font(StringTable.Text030(), 9f);
        FormDefaults.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(330, 150);
        var workingArea = Screen.PrimaryScreen.WorkingArea;
        // Width is the outer window width that follows from the ClientSize set above. The frame's
        // right edge therefore sits 40 px left of the working area's right edge, and its top sits
        // 140 px below the working area's top.
        Location = new Point(workingArea.Right - Width - 40, workingArea.Top + 140);

        // AutoSize is off and the bounds are fixed at 306 by 90, so a long message wraps inside
        // that box instead of growing the label.
        Controls.Add(new Label
        {
            Text = message,
            AutoSize = false,
            Bounds = new Rectangle(12, 10, 306, 90)
        });

        var okButton = ButtonFactory.Create(StringTable.Text203(), ModuleKind.None, 110, 28);
        okButton.SetBounds(98, 112, 110, 28);
        okButton.DialogResult = DialogResult.OK;
        var cancelButton = ButtonFactory.Create(StringTable.Text204(), ModuleKind.Second, 100, 28);
        cancelButton.SetBounds(218, 112, 100, 28);
        cancelButton.DialogResult = DialogResult.Cancel;
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }
}
