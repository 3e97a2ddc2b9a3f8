/*
 * Builds a fixed-size About dialog entirely in code. It has a bold header with the module title
 * and assembly version, a read-only text area with the supplied body, and a footer with a website
 * button and an OK button. When the form is shown modally, OK closes it through its DialogResult.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZenroZo.Sdk
{
    // Общая форма «Версия продукта» для модулей, перенесённых из MapForge. Те же четыре
    // элемента, что и в суите: заголовок модуля + версия, сайт разработчика, текст описания,
    // кнопка ОК справа.
    internal class AldetixAboutForm : Form
    {
        public AldetixAboutForm(string moduleTitle, string bodyText, string websiteUrl = null, string headerTitle = null)
        {
            // Null arguments fall back to a default address and, for the header, to the module
            // title.
            if (websiteUrl == null)
            {
                websiteUrl = "https://developer.example";
            }
            if (headerTitle == null)
            {
                headerTitle = moduleTitle;
            }

            // The window title carries a fixed brand prefix before the module title.
            this.Text = "ALDETIX | " + moduleTitle;
            this.ClientSize = new Size(440, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9);
            this.Icon = AldetixIcon.Create();

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 44 };

            Button website = new Button
            {
                Text = "Сайт разработчика",
                Width = 150,
                Height = 30,
                Location = new Point(12, 7),
                FlatStyle = FlatStyle.System
            };
            website.Click += delegate
            {
                // UseShellExecute lets the shell open the address with its default handler instead
                // of trying to run it as a program.
                Process.Start(new ProcessStartInfo(websiteUrl) { UseShellExecute = true });
            };

            // OK sits at x 348 with width 80, so it ends at 428 and leaves the same 12-pixel
            // margin as the website button on the left; y 7 with height 30 centres both buttons in
            // the 44-pixel footer.
            Button ok = new Button
            {
                Text = "OK",
                Width = 80,
                Height = 30,
                Location = new Point(348, 7),
                FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.OK
            };

            footer.Controls.Add(website);
            footer.Controls.Add(ok);
            this.AcceptButton = ok;

            Panel divider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 6) };

            Label header = new Label
            {
                Text = headerTitle + "  " + GetVersionText(),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 26
            };
            RichTextBox intro = new RichTextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Control,
                Font = new Font("Segoe UI", 9),
                ScrollBars = RichTextBoxScrollBars.None,
                TabStop = false,
                Text = bodyText,
                Dock = DockStyle.Fill
            };

            // The Fill text box is added before the Top header because WinForms docks from the
            // last-added control backwards. The header takes the top 26 pixels first and the text
            // fills the rest; the same rule stacks footer, divider and body.
            body.Controls.Add(intro);
            body.Controls.Add(header);

            this.Controls.Add(body);
            this.Controls.Add(divider);
            this.Controls.Add(footer);
        }

        private static string GetVersionText()
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (v == null)
            {
                return "";
            }
            return "v" + v.ToString(3);
        }
    }
}
