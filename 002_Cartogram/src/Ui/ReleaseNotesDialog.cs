/*
 * Modal window that shows the given text in a read-only rich text box. The box fills the space
 * above a bottom panel holding an OK button that closes the window with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Окно просмотра текста только для чтения.
    /// </summary>
    internal sealed class TextViewForm : Form
    {
        /// <summary>Модальное окно с переданным текстом.</summary>
        public TextViewForm(string text)
        {
            Text = StringTable.GetString300();
            ClientSize = new Size(460, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(StringTable.GetString30(), 9f);
            Icon = WindowIconHelper.LoadEmbeddedIcon();

            var box = new RichTextBox();
            box.Dock = DockStyle.Fill;
            box.ReadOnly = true;
            box.BorderStyle = BorderStyle.None;
            box.ScrollBars = RichTextBoxScrollBars.Vertical;
            // Assigning Text sets plain text, so any RTF markup in the string is displayed
            // literally.
            box.Text = text;

            var footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 44;
            var ok = new Button();
            ok.Text = StringTable.GetString32();
            // 368 + 80 = 448 on a 460 px wide panel leaves a 12 px right margin.
            ok.SetBounds(368, 7, 80, 30);
            ok.FlatStyle = FlatStyle.System;
            ok.DialogResult = DialogResult.OK;
            footer.Controls.Add(ok);

            // Docking is applied from the last-added control backwards, so the footer claims the
            // bottom strip first and the text box fills the rest.
            Controls.Add(box);
            Controls.Add(footer);
            AcceptButton = ok;
        }
    }
}
