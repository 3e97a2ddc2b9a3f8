/*
 * Modal picker that lists the name of each material in the given layout input and reports the
 * selected name through SelectedLayoutName. OK, or a double-click on the list, closes it with
 * DialogResult.OK, and callers read the name after checking that result.
 */
using System.Windows.Forms;
using ZenroZo.Paving.Core.Layout;
using Strings;

namespace App.PaverLayout
{
    /// <summary>
    /// Lista leve para escolher um dos materiais do layout (duplo-clique = escolher).
    /// </summary>
    internal sealed class LayoutPickerForm : Form
    {
        /// <summary>
        /// Null when nothing is selected, which happens when the input has no materials.
        /// </summary>
        public string? SelectedLayoutName => listBox.SelectedItem?.ToString();
        private readonly ListBox listBox = new ListBox();

        public LayoutPickerForm(LayoutInput input)
        {
            Text = StringTable.Text113();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = new System.Drawing.Font(StringTable.Text030(), 9f);
            FormDefaults.Apply(this);

            ClientSize = new System.Drawing.Size(260, 224);

            // Rodapé padrão (OK/Cancel na base).
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            var borderTop = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = System.Drawing.Color.FromArgb(220, 220, 220) };

            Button btnOk = ButtonFactory.Create(StringTable.Text032(), ModuleKind.None, 80, 28);
            btnOk.Location = new System.Drawing.Point(80, 8);
            // Setting DialogResult on the button lets the form close on OK without a click
            // handler.
            btnOk.DialogResult = DialogResult.OK;

            Button btnCancel = ButtonFactory.Create(StringTable.Text098(), ModuleKind.Second, 80, 28);
            btnCancel.Location = new System.Drawing.Point(168, 8);
            btnCancel.DialogResult = DialogResult.Cancel;

            bottom.Controls.Add(borderTop);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            listBox.SetBounds(10, 10, 240, 160);
            foreach (Material material in input.Materials)
                listBox.Items.Add(material.Name);
            // Preselecting the first name lets OK return a name without the user clicking a row.
            if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
            // Duplo-clique confirma direto — não precisa alcançar o botão do rodapé.
            listBox.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };

            Controls.Add(listBox);
            Controls.Add(bottom);
        }
    }
}
