// Stand-in of AutoCAD's ribbon (AdWindows.dll, namespace Autodesk.Windows). The host has no ribbon:
// ComponentManager.Ribbon stays null, so nothing here is ever shown. WPF-typed members keep their values
// in plain fields so that these classes load under Mono, which has no WPF.
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public partial class RibbonItemEventArgs : EventArgs { }

    public static partial class ComponentManager
    {
        /// <summary>
        /// Always null here; in AutoCAD it gives the ribbon control once the ribbon is created, and
        /// is null only before that.
        /// </summary>
        public static RibbonControl Ribbon => null;
        /// <summary>
        /// Never raised in this stub; AutoCAD raises it as ribbon items are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }

    public partial class RibbonItem
    {
        private int _orientation;
        private object _image, _largeImage;
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public System.Windows.Controls.Orientation Orientation { get => (System.Windows.Controls.Orientation)_orientation; set => _orientation = (int)value; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
    }

    public partial class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public partial class RibbonButton : RibbonCommandItem { }
    public partial class RibbonMenuItem : RibbonButton { }
    public partial class RibbonRowBreak : RibbonItem { }
    public partial class RibbonPanelBreak : RibbonItem { }

    public partial class RibbonMenuButton : RibbonButton
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public partial class RibbonRowPanel : RibbonItem
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public partial class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public partial class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }
}
