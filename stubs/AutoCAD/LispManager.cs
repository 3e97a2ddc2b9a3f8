// Stand-in of AutoCAD's palette set (acmgd, Autodesk.AutoCAD.Windows.PaletteSet): a modeless tool window that holds
// the plug-in's palettes as tabs. Here it is a real top-level window; closing it hides it, as in AutoCAD. While it is
// shown, the host's command line keeps its messages flowing (StandIn.Host.KeepWindowsAlive).
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 1,
        ShowAutoHideButton = 2,
        ShowCloseButton = 4
    }

    public partial class PaletteSet
    {
        private readonly Form _window = new Form();
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        public PaletteSet(string name, Guid toolId)
        {
            _window.Text = name;
            _window.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            _window.StartPosition = FormStartPosition.Manual;
            _window.Location = new Point(40, 40);
            _window.Size = new Size(400, 640);
            _window.ShowInTaskbar = false;
            _window.Controls.Add(_tabs);
            _window.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                _window.Hide();
            };
        }

        public PaletteSetStyles Style
        {
            get => _style;
            set
            {
                _style = value;
                _window.ControlBox = (value & PaletteSetStyles.ShowCloseButton) != 0;
            }
        }
        private PaletteSetStyles _style;

        public Size MinimumSize
        {
            get => _window.MinimumSize;
            set => _window.MinimumSize = value;
        }

        /// <summary>Adds a palette: a tab named <paramref name="name"/> that shows the control.</summary>
        public void Add(string name, Control control)
        {
            var page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            _tabs.TabPages.Add(page);
        }

        public bool Visible
        {
            get => _window.Visible;
            set
            {
                if (value)
                {
                    StandIn.Host.KeepWindowsAlive();
                    _window.Show();
                    _window.Activate();
                }
                else _window.Hide();
            }
        }
    }
}
