/*
 * Shows a single AutoCAD palette set that holds the library control and a DetailsPanel, created on
 * the first Show call. That call wires tree selection and run requests to the panel and completed
 * runs back to a tree refresh. Later calls only make the palette visible again.
 */
using Autodesk.AutoCAD.Windows;
using ZenroZo.LispManager.Core;
using ZenroZo.LispManager.Core.Model;
using System;
using System.Drawing;

namespace ZenroZo.LispManager.Ui
{
    internal static class LispPalette
    {
        private static PaletteSet _paletteSet;
        private static LispManagerControl _control;

        public static void Show()
        {
            if (_paletteSet == null)
            {
                _control = new LispManagerControl();
                // The fixed Guid gives the palette set a stable identity, so AutoCAD can restore
                // its saved layout.
                _paletteSet = new PaletteSet("Диспетчер лиспов",
                    new Guid("7f1c4e2a-9b34-4d0e-8a71-5c6d2f0b3e14"))
                {
                    Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowPropertiesMenu,
                    MinimumSize = new Size(280, 320)
                };

                var details = new DetailsPanel();
                _control.DetailsHost.Controls.Add(details);
                _control.FileSelected += (s, f) => details.ShowFile(f);
                _control.CommandSelected += (s, name) => details.SelectCommand(name);
                _control.RunRequested += (s, e) => details.RunSelected();
                // Redraws the tree after a run so the run counts and order stay current.
                details.RunCompleted += (s, e) => _control.RefreshTree();
                _paletteSet.Add("Библиотека", _control);
            }
            _paletteSet.Visible = true;
        }
    }
}
