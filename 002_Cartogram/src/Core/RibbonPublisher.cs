/*
 * Builds AutoCAD ribbon content: a shared tab found or created by a fixed id, panels keyed by
 * source id, and large or small buttons, row panels and menu items. Each clickable item stores a
 * command string that is sent to the active drawing when the item is clicked. Every item that gets
 * images is recorded in a static dictionary together with its image path. The first such item
 * hooks SystemVariableChanged once, so a change to the theme variable reloads images for all
 * recorded items. GetOrCreateTab returns null until the ribbon exists, so callers can defer tab
 * work through RunWhenRibbonReady.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Resources;

namespace Cartogram2
{
    using System.Windows.Input;
    static class RibbonBuilder
    {
        /// <summary>
        /// Set by WireThemeHandler so the static handler is attached only once, however many items
        /// are created.
        /// </summary>
        static bool v_handlersWired;
        public static void RunWhenRibbonReady(Action action)
        {
            // When the ribbon already exists the action runs immediately on the caller's thread.
            if (ComponentManager.Ribbon != null) { action(); return; }
            // The handler is declared before it is assigned so the lambda can refer to itself when
            // unsubscribing.
            EventHandler<RibbonItemEventArgs> handler = null;
            handler = (sender, e) =>
            {
                // Initialization events raised before the ribbon exists are ignored. The first
                // event after it exists unsubscribes the handler and then runs the action, so the
                // action runs once.
                if (ComponentManager.Ribbon == null) return;
                ComponentManager.ItemInitialized -= handler;
                action();
            };
            ComponentManager.ItemInitialized += handler;
        }

        public static RibbonTab GetOrCreateTab()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return null;

            // The same table id is used for the lookup and for the new tab, so repeated calls
            // reuse one tab rather than adding duplicates.
            var tab = ribbon.FindTab(StringTable.GetString36());
            if (tab == null)
            {
                tab = new RibbonTab { Id = StringTable.GetString36(), Title = StringTable.GetString37() };
                ribbon.Tabs.Add(tab);
            }
            return tab;
        }

        public static RibbonPanel GetOrCreatePanel(RibbonTab tab, string id, string title)
        {
            foreach (RibbonPanel p in tab.Panels)
            {
                // Panels are matched by their source id only; a panel without a source is skipped,
                // and the title is ignored when an existing panel is reused.
                if (p.Source != null && p.Source.Id == id) return p;
            }
            var src = new RibbonPanelSource { Id = id, Title = title };
            var panel = new RibbonPanel { Source = src };
            tab.Panels.Add(panel);
            return panel;
        }

        public static RibbonButton CreateLargeButton(string text, string cmd, string svgFile)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandParameter = StringTable.GetString38() + cmd + StringTable.GetString1(),
                CommandHandler = new RibbonCommandHandler()
            };
            ApplyThemeImages(btn, svgFile);
            // Assigning the same item again overwrites its path. Entries are never removed, so
            // recorded items stay referenced by this static dictionary.
            themedItems[btn] = svgFile;
            WireThemeHandler();
            return btn;
        }
        public static RibbonButton CreateSmallButton(string text, string cmd, string svgFile)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = StringTable.GetString38() + cmd + StringTable.GetString1(),
                CommandHandler = new RibbonCommandHandler()
            };
            ApplyThemeImages(btn, svgFile);
            themedItems[btn] = svgFile;
            WireThemeHandler();
            return btn;
        }
        public static RibbonRowPanel CreateRowPanel(params RibbonItem[] items)
        {
            var row = new RibbonRowPanel();
            for (int i = 0; i < items.Length; i++)
            {
                // Row breaks go between items, never before the first: three items give item,
                // break, item, break, item.
                if (i > 0) row.Items.Add(new RibbonRowBreak());
                row.Items.Add(items[i]);
            }
            return row;
        }

        /// <summary>
        /// Ensures the panel source contains a panel break, adding one when it has none, then
        /// appends the items. If a break already existed, every item gets a row break before it.
        /// Example: an empty source with items A and B becomes PanelBreak, A, RowBreak, B, and a
        /// later call with C appends RowBreak, C.
        /// </summary>
        public static void AddItemsToPanel(RibbonPanel panel, params RibbonItem[] items)
        {
            if (panel == null || items == null || items.Length == 0) return;

            bool hasBreak = false;
            foreach (var item in panel.Source.Items)
            {
                if (item is RibbonPanelBreak)
                {
                    hasBreak = true;
                    break;
                }
            }
            if (!hasBreak) panel.Source.Items.Add(new RibbonPanelBreak());

            for (int i = 0; i < items.Length; i++)
            {
                if (hasBreak || i > 0) panel.Source.Items.Add(new RibbonRowBreak());
                panel.Source.Items.Add(items[i]);
            }
        }
        /// <summary>
        /// The cmd argument is used as the image path for the menu button, and the button itself
        /// gets no command string or handler; only the items passed in carry commands.
        /// </summary>
        public static RibbonMenuButton CreateMenuButton(string text, string cmd, params RibbonItem[] items)
        {
            var btn = new RibbonMenuButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
            foreach (var it in items) btn.Items.Add(it);
            ApplyThemeImages(btn, cmd);
            themedItems[btn] = cmd;
            WireThemeHandler();
            return btn;
        }
        public static RibbonMenuItem CreateMenuItem(string text, string cmd, string svgFile)
        {
            var item = new RibbonMenuItem
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                CommandParameter = StringTable.GetString38() + cmd + StringTable.GetString1(),
                CommandHandler = new RibbonCommandHandler()
            };
            ApplyThemeImages(item, svgFile);
            themedItems[item] = svgFile;
            WireThemeHandler();
            return item;
        }
        #region Theme switching
        static readonly Dictionary<RibbonCommandItem, string> themedItems = new Dictionary<RibbonCommandItem, string>();
        static void WireThemeHandler()
        {
            if (v_handlersWired) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            v_handlersWired = true;
        }

        static void OnSystemVariableChanged(object s, SystemVariableChangedEventArgs e)
        {
            // Only changes to the theme system variable, compared case-insensitively, trigger a
            // reload of every recorded item's images.
            if (!string.Equals(e.Name, StringTable.GetString39(), StringComparison.OrdinalIgnoreCase)) return;
            foreach (var kv in themedItems) ApplyThemeImages(kv.Key, kv.Value);
        }

        static void ApplyThemeImages(RibbonCommandItem item, string svgPath)
        {
            // A path that already ends in the image extension is loaded as-is into LargeImage
            // only, so theme changes reload that same file.
            if (svgPath.EndsWith(StringTable.GetString40(), StringComparison.OrdinalIgnoreCase))
            {
                var b = LoadImage(svgPath);
                if (b != null) item.LargeImage = b;
                return;
            }

            // Otherwise the path is a base name. The small and large file names combine that base,
            // a size segment, a theme segment and the extension, and a missing file leaves the
            // item's current image in place.
            string themeFile = IsDarkTheme() ? StringTable.GetString42() : StringTable.GetString41();
            var small = LoadImage(svgPath + StringTable.GetString43() + themeFile + StringTable.GetString40());
            var large = LoadImage(svgPath + StringTable.GetString44() + themeFile + StringTable.GetString40());
            if (small != null) item.Image = small;
            if (large != null) item.LargeImage = large;
        }

        static bool IsDarkTheme()
        {
            try
            {
                object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringTable.GetString39());
                // A value of 0 is treated as dark, and any other value as light. If reading the
                // variable throws, the code falls back to dark.
                return v != null && Convert.ToInt32(v) == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        static System.Windows.Media.Imaging.BitmapImage LoadImage(string relative)
        {
            string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Images are resolved under two fixed subfolders next to the assembly, and GetFullPath
            // normalises any relative segments in the supplied name.
            string path = Path.GetFullPath(Path.Combine(asmDir, StringTable.GetString45(), StringTable.GetString46(), relative));
            if (!File.Exists(path)) return null;
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path);
            // OnLoad decodes the whole file during EndInit, so the bitmap does not keep reading
            // from the file afterwards.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.EndInit();
            return bi;
        }
        /// <summary>
        /// Always reports that it can execute and never raises CanExecuteChanged.
        /// </summary>
        class RibbonCommandHandler : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                // The parameter must be the clicked ribbon item; anything else, or a session with
                // no active drawing, is ignored.
                var btn = parameter as RibbonCommandItem;
                if (btn == null) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The arguments activate the document, do not wrap up an inactive document and
                // echo the command; the string is queued for AutoCAD's command line rather than
                // run synchronously.
                doc.SendStringToExecute((string)btn.CommandParameter, true, false, true);
            }
        }
        #endregion
    }
}
