/*
 * Modal dialog with two independent pairs of radio buttons, each pair in its own group box, with
 * the first option of each pair checked by default. After the dialog closes, the caller reads
 * GetSelectedMode for the first pair and IsSecondOptionChecked for the second.
 */
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Выбор режима: две группы по два переключателя.
    /// </summary>
    internal sealed class ModeSelectionForm : Form
    {
        private readonly RadioButton _meters = new RadioButton();
        private readonly RadioButton _centimeters = new RadioButton();
        private readonly RadioButton _underscore = new RadioButton();
        private readonly RadioButton _plus = new RadioButton();

        public ModeSelectionForm()
        {
            Text = StringTable.GetString60();
            ClientSize = new Size(320, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(StringTable.GetString30(), 9f);
            Icon = WindowIconHelper.LoadEmbeddedIcon();

            var unitsGroup = new GroupBox();
            unitsGroup.Text = StringTable.GetString301();
            unitsGroup.SetBounds(12, 12, 296, 80);
            _meters.Text = StringTable.GetString302();
            _meters.SetBounds(12, 24, 270, 22);
            _meters.Checked = true;
            _centimeters.Text = StringTable.GetString166();
            _centimeters.SetBounds(12, 50, 270, 22);
            // Radio buttons are exclusive only within their container, so each group box keeps
            // exactly one of its own two options checked, independently of the other group.
            unitsGroup.Controls.Add(_meters);
            unitsGroup.Controls.Add(_centimeters);
            Controls.Add(unitsGroup);

            var stationingGroup = new GroupBox();
            stationingGroup.Text = StringTable.GetString303();
            stationingGroup.SetBounds(12, 100, 296, 80);
            _underscore.Text = StringTable.GetString304();
            _underscore.SetBounds(12, 24, 270, 22);
            _underscore.Checked = true;
            _plus.Text = StringTable.GetString305();
            _plus.SetBounds(12, 50, 270, 22);
            stationingGroup.Controls.Add(_underscore);
            stationingGroup.Controls.Add(_plus);
            Controls.Add(stationingGroup);

            var ok = new Button();
            ok.Text = StringTable.GetString244();
            ok.SetBounds(118, 186, 90, 28);
            ok.FlatStyle = FlatStyle.System;
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);

            var cancel = new Button();
            cancel.Text = StringTable.GetString245();
            cancel.SetBounds(218, 186, 90, 28);
            cancel.FlatStyle = FlatStyle.System;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        public Layout GetSelectedMode()
        {
            // Only _meters is consulted: checked gives Layout.None, otherwise Layout.Grid. The
            // namespace qualification is needed because, inside a Form, the simple name Layout
            // binds to the inherited Layout event.
            return _meters.Checked ? Cartogram2.Layout.None : Cartogram2.Layout.Grid;
        }

        /// <summary>
        /// The second group always has one option checked, so false here means _underscore is
        /// selected.
        /// </summary>
        public bool IsSecondOptionChecked() => _plus.Checked;
    }
}
