/*
 * Hooks the lisp manager into the host application. On load it adds a panel with one button to the
 * ribbon once the ribbon reports ready, and the LISPMANAGER command opens the palette.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using ZenroZo.LispManager.Ui;
using ZenroZo.Sdk;

namespace ZenroZo.LispManager
{
    public class LispManagerExtension : IExtensionApplication
    {
        public void Initialize()
        {
            // Ribbon building is handed to WhenReady instead of being done directly in Initialize.
            AldetixRibbon.WhenReady(BuildRibbon);
        }

        public void Terminate() { }

        private static void BuildRibbon()
        {
            RibbonTab tab = AldetixRibbon.EnsureTab();
            // If EnsureTab yields no tab, no panel or button is added.
            if (tab == null)
            {
                return;
            }

            RibbonPanel panel = AldetixRibbon.EnsurePanel(tab, "ZENROZO_LISPMANAGER_PANEL", "Диспетчер лиспов");
            panel.Source.Items.Add(AldetixRibbon.MakeButton("Лиспы", "LISPMANAGER", "lispmanager"));
        }

        /// <summary>
        /// LISPMANAGER - палитра «Диспетчер лиспов».
        /// </summary>
        [CommandMethod("LISPMANAGER")]
        public void ShowPalette()
        {
            LispPalette.Show();
        }
    }
}
