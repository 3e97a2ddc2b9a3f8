/*
 * Builds a fixed-size modal information dialog: a bold heading followed by the assembly version, a
 * read-only borderless text body, a thin divider, and a bottom bar with a link button and a close
 * button. The link button passes the URL to the shell. Panels are docked, and WinForms lays out
 * docked controls starting from the last one added. That is why the bottom bar is added last and
 * the fill panel first, and inside the content panel the label is added after the text box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Cartogram2;
using Resources;

namespace Codes
{
    class MessageDialog : Form
    {
        public MessageDialog(string title, string body, string url = null, string heading = null)
        {
            // A null URL falls back to a table string, and a null heading reuses the title.
            if (url == null) url = StringTable.GetString28();
            if (heading == null) heading = title;
            Text = StringTable.GetString29() + title;
            ClientSize = new System.Drawing.Size(440, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(StringTable.GetString30(), 9F);
            WindowIconHelper.ApplyWindowIcon(this);

            var top = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            var githubBtn = new Button
            {
                Text = StringTable.GetString31(),
                Width = 150,
                Height = 30,
                Location = new Point(12, 7),
                FlatStyle = FlatStyle.System
            };
            // UseShellExecute makes the shell open the string with its associated handler instead
            // of starting it as an executable path.
            githubBtn.Click += (s, args) => Process.Start(
                new ProcessStartInfo(url) { UseShellExecute = true });
            var closeBtn = new Button
            {
                Text = StringTable.GetString32(),
                Width = 80,
                Height = 30,
                Location = new Point(348, 7),
                FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.OK
            };
            top.Controls.Add(githubBtn);
            top.Controls.Add(closeBtn);
            // With AcceptButton and DialogResult.OK, pressing Enter or clicking the button closes
            // the dialog and returns OK when it is shown modally.
            AcceptButton = closeBtn;

            var stripe = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 6) };
            var titleLabel = new Label
            {
                Text = heading + StringTable.GetString33() + VersionText(),
                Font = new Font(StringTable.GetString30(), 10F, FontStyle.Bold),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 26
            };
            var rich = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Control,
                Font = new Font(StringTable.GetString30(), 9F),
                ScrollBars = RichTextBoxScrollBars.None,
                TabStop = false,
                Text = body
            };
            // The text box is added before the label so that the top-docked label takes its strip
            // first and the text box fills what is left.
            content.Controls.Add(rich);
            content.Controls.Add(titleLabel);

            Controls.Add(content);
            Controls.Add(stripe);
            Controls.Add(top);
        }

        private static string VersionText()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? StringTable.GetString7() : StringTable.GetString34() + v.ToString(3);
        }
    }
}
