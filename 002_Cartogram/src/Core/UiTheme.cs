/*
 * Two WinForms helpers. WindowIconHelper takes the first embedded resource whose name ends with a
 * fixed suffix as the form icon, falling back to the system application icon. It also sends
 * separately sized small and big copies to the window through WM_SETICON each time the form is
 * shown or activated, and disposes those copies when the form is disposed. ButtonStyles holds a
 * fixed colour palette and applies either a flat cyan accent look or the standard system look to
 * buttons, plus a light header and row style to grids.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Resources;

namespace Cartogram2
{
    static class WindowIconHelper
    {
        /// <summary>
        /// WM_SETICON takes ICON_SMALL (0) or ICON_BIG (1) in wParam and an icon handle in lParam.
        /// </summary>
        private const int WM_SETICON = 128;

        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static Icon LoadEmbeddedIcon()
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            // The first resource whose name matches wins; later matches are ignored.
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(StringTable.GetString35(), StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(names[i]))
                    {
                        if (s != null) return new Icon(s);
                    }
                }
            }
            // The shared system icon is returned as a fallback, so it must not be disposed by
            // callers; the Disposed handler below checks for it.
            return SystemIcons.Application;
        }

        public static void ApplyWindowIcon(Form form)
        {
            var icon = LoadEmbeddedIcon();
            form.Icon = icon;

            Icon smallIcon = null;
            Icon bigIcon = null;
            try
            {
                // Copies are made at the system's small and normal icon sizes, for example 16x16
                // and 32x32 at standard DPI.
                smallIcon = new Icon(icon, SystemInformation.SmallIconSize);
                bigIcon = new Icon(icon, SystemInformation.IconSize);
            }
            catch
            {
                // If the big copy fails, the small one is released and the form keeps only the
                // icon set through form.Icon.
                if (smallIcon != null) smallIcon.Dispose();
                return;
            }

            EventHandler apply = (s, e) =>
            {
                // Reading Handle before the handle exists would force its creation, so the message
                // is sent only once a window is already there.
                if (!form.IsHandleCreated) return;
                SendMessage(form.Handle, WM_SETICON, ICON_SMALL, smallIcon.Handle);
                SendMessage(form.Handle, WM_SETICON, ICON_BIG, bigIcon.Handle);
            };

            // Sending on every Shown and Activated reasserts both icons each time the window comes
            // to the front.
            form.Shown += apply;
            form.Activated += apply;
            form.Disposed += (s, e) =>
            {
                smallIcon.Dispose();
                bigIcon.Dispose();
                // Each disposes its own copies, but the loaded icon only when it is not the shared
                // system icon.
                if (icon != SystemIcons.Application) icon.Dispose();
            };
        }

        private static readonly IntPtr ICON_SMALL = IntPtr.Zero;
        private static readonly IntPtr ICON_BIG = new IntPtr(1);
    }

    static class ButtonStyles
    {
        public static readonly Color SurfaceLight = Color.FromArgb(247, 248, 250);
        public static readonly Color Canvas = Color.White;
        public static readonly Color BorderLight = Color.FromArgb(228, 230, 236);
        public static readonly Color BorderMuted = Color.FromArgb(226, 228, 234);
        public static readonly Color TextPrimary = Color.FromArgb(29, 32, 41);
        public static readonly Color TextSecondary = Color.FromArgb(93, 99, 115);
        public static readonly Color AccentCyan = Color.FromArgb(8, 145, 178);
        public static readonly Color AccentCyanDark = Color.FromArgb(14, 116, 144);
        public static readonly Color SuccessTint = Color.FromArgb(227, 244, 232);
        public static readonly Color SuccessText = Color.FromArgb(29, 122, 61);
        public static readonly Color WarningTint = Color.FromArgb(253, 241, 222);
        public static readonly Color WarningText = Color.FromArgb(160, 96, 8);
        public static readonly Color InfoTint = Color.FromArgb(220, 245, 250);
        public static readonly Color InfoText = Color.FromArgb(14, 116, 144);
        public static readonly Color DisabledTint = Color.FromArgb(235, 235, 238);
        public static readonly Color DisabledText = Color.FromArgb(90, 90, 100);
        public static readonly Color SelectionBack = Color.FromArgb(220, 245, 250);
        public static readonly Color HeaderBack = Color.FromArgb(240, 240, 240);
        public static readonly Color GridLine = Color.FromArgb(232, 232, 232);
        /// <summary>
        /// Six accent colours, starting with the same cyan as AccentCyan.
        /// </summary>
        public static readonly Color[] AccentPalette = new Color[]
        {
            Color.FromArgb(8, 145, 178),
            Color.FromArgb(43, 181, 160),
            Color.FromArgb(122, 111, 214),
            Color.FromArgb(232, 154, 43),
            Color.FromArgb(214, 92, 122),
            Color.FromArgb(92, 168, 60)
        };
        public static readonly Color PressedAccent = Color.FromArgb(11, 93, 115);
        public static readonly Color HoverTint = Color.FromArgb(230, 244, 248);
        public static readonly Color DarkText = Color.FromArgb(51, 58, 72);
        public static readonly Color Divider = Color.FromArgb(203, 208, 218);
        public static readonly Color PanelAlt = Color.FromArgb(238, 241, 245);
        public static readonly Color InputBorder = Color.FromArgb(228, 232, 238);

        public static Button CreateButton(string text, Tint style, int width, int height)
        {
            var b = new Button { Text = text, Size = new Size(width, height) };
            ApplyStyle(b, style);
            return b;
        }

        public static void ApplyStyle(Button b, Tint style)
        {
            // Tint.None selects the flat cyan accent look; any other value resets the button to
            // the standard system appearance.
            if (style == Tint.None)
            {
                ApplyFlatStyle(b);
            }
            else
            {
                b.FlatStyle = FlatStyle.Standard;
                b.BackColor = SystemColors.Control;
                b.ForeColor = SystemColors.ControlText;
                b.UseVisualStyleBackColor = true;
            }
        }

        public static void ApplyFlatStyle(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            // Flat style with no border lets the hover and pressed colours replace the system
            // highlight: a darker cyan on hover and the darkest cyan while pressed.
            b.FlatAppearance.MouseOverBackColor = AccentCyanDark;
            b.FlatAppearance.MouseDownBackColor = PressedAccent;
            b.BackColor = AccentCyan;
            b.ForeColor = Color.White;
        }

        public static void ApplyGridStyle(DataGridView grid)
        {
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = SystemColors.Window;
            // Header visual styles must be off, otherwise the header BackColor set next is ignored
            // in favour of the theme.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = HeaderBack;
            // Matching the header selection colour to its background keeps headers from
            // highlighting when cells are selected.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeaderBack;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = GridLine;
            // The template height only applies to rows created after this call.
            grid.RowTemplate.Height = 26;
            grid.DefaultCellStyle.SelectionBackColor = SelectionBack;
            grid.DefaultCellStyle.SelectionForeColor = SystemColors.WindowText;
        }
    }
}
