/*
 * Builds a shared ribbon tab whose panels and buttons run AutoCAD commands, and keeps their icons
 * in step with the light or dark colour theme. WhenReady defers setup until the ribbon exists.
 * EnsureTab and EnsurePanel find or create the tab and panels by id, so repeated calls reuse them.
 * Every factory method records its item with the icon base name in one table and makes sure a
 * single COLORTHEME listener exists, which reapplies the icons of all recorded items on a theme
 * change. Clicking an item sends its command text to the active document.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZenroZo.Sdk
{
    // Общий краситель ленты: в модуле Civil каждая команда — не палитра, а своя
    // кнопка ленты (вкладка «Модули»), иконки — из Resources Core-пакета.
    internal static class AldetixRibbon
    {
        /// <summary>
        /// Expects the clicked item itself as the parameter and reads the command text from its
        /// CommandParameter; any other parameter, or no open document, makes the click do nothing.
        /// </summary>
        private class SendCommandHandler : ICommand
        {
            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                RibbonCommandItem item = parameter as RibbonCommandItem;
                if (item == null)
                {
                    return;
                }
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return;
                }
                // Activates the document, does not wrap up an inactive one and echoes the command;
                // the trailing space in the text acts as Enter.
                doc.SendStringToExecute((string)item.CommandParameter, true, false, true);
            }
        }

        public static void WhenReady(Action action)
        {
            // If the ribbon is already built, the action runs at once; otherwise it waits for item
            // initialization events until the ribbon appears.
            if (ComponentManager.Ribbon != null)
            {
                action();
                return;
            }

            EventHandler<RibbonItemEventArgs> handler = null;
            handler = delegate(object sender, RibbonItemEventArgs e)
            {
                if (ComponentManager.Ribbon == null)
                {
                    return;
                }
                // The handler detaches itself before running the action, so the action runs once
                // even though the event keeps firing.
                ComponentManager.ItemInitialized -= handler;
                action();
            };
            ComponentManager.ItemInitialized += handler;
        }

        public static RibbonTab EnsureTab()
        {
            RibbonControl rc = ComponentManager.Ribbon;
            if (rc == null)
            {
                return null;
            }

            // Found by a fixed id, so repeated calls reuse one tab instead of adding another.
            RibbonTab tab = rc.FindTab("ZENROZO_TAB");
            if (tab == null)
            {
                tab = new RibbonTab();
                tab.Id = "ZENROZO_TAB";
                tab.Title = "Модули";
                rc.Tabs.Add(tab);
            }
            return tab;
        }

        public static RibbonPanel EnsurePanel(RibbonTab tab, string panelId, string title)
        {
            // An existing panel with the same source id is reused; panels without a source are
            // skipped.
            foreach (RibbonPanel p in tab.Panels)
            {
                if (p.Source != null && p.Source.Id == panelId)
                {
                    return p;
                }
            }

            RibbonPanelSource src = new RibbonPanelSource();
            src.Id = panelId;
            src.Title = title;

            RibbonPanel panel = new RibbonPanel();
            panel.Source = src;
            tab.Panels.Add(panel);
            return panel;
        }

        public static RibbonButton MakeButton(string text, string command, string icon)
        {
            RibbonButton b = new RibbonButton();
            b.Text = text;
            b.ShowText = true;
            b.ShowImage = true;
            b.Size = RibbonItemSize.Large;
            b.Orientation = Orientation.Vertical;
            // The underscore prefix selects the global command name, and the trailing space
            // submits it; e.g. command FOO becomes "_FOO ".
            b.CommandParameter = "_" + command + " ";
            b.CommandHandler = new SendCommandHandler();
            ApplyIcons(b, icon);
            // Registers the item for theme reloads; the table holds a reference to every created
            // item.
            _themed[b] = icon;
            EnsureThemeWatcher();
            return b;
        }

        // Небольшая горизонтальная кнопка (для колонок с несколькими кнопками).
        public static RibbonButton MakeSmallButton(string text, string command, string icon)
        {
            RibbonButton b = new RibbonButton();
            b.Text = text;
            b.ShowText = true;
            b.ShowImage = true;
            b.Size = RibbonItemSize.Standard;
            b.Orientation = Orientation.Horizontal;
            b.CommandParameter = "_" + command + " ";
            b.CommandHandler = new SendCommandHandler();
            ApplyIcons(b, icon);
            _themed[b] = icon;
            EnsureThemeWatcher();
            return b;
        }

        // Вертикальная колонка из кнопок: собственный RibbonRowPanel с RibbonRowBreak
        // между кнопками.
        public static RibbonRowPanel MakeColumn(params RibbonItem[] items)
        {
            RibbonRowPanel row = new RibbonRowPanel();
            for (int i = 0; i < items.Length; i++)
            {
                // A row break goes between items, never before the first: three buttons give
                // button, break, button, break, button.
                if (i > 0)
                {
                    row.Items.Add(new RibbonRowBreak());
                }
                row.Items.Add(items[i]);
            }
            return row;
        }

        // Выпадающее меню (RibbonMenuButton): нажатие самой кнопки разворачивает список
        // переданных кнопок/меню.
        public static RibbonMenuButton MakeFlyout(string text, string icon, params RibbonItem[] items)
        {
            RibbonMenuButton fly = new RibbonMenuButton();
            fly.Text = text;
            fly.ShowText = true;
            fly.ShowImage = true;
            fly.Size = RibbonItemSize.Large;
            fly.Orientation = Orientation.Vertical;
            // Items are added in argument order; the flyout itself has no command handler and only
            // gets icons.
            foreach (RibbonItem it in items)
            {
                fly.Items.Add(it);
            }
            ApplyIcons(fly, icon);
            _themed[fly] = icon;
            EnsureThemeWatcher();
            return fly;
        }

        // Строка выпадающего меню — кнопка с иконкой (не голый текст).
        public static RibbonMenuItem MakeMenuItem(string text, string command, string icon)
        {
            RibbonMenuItem mi = new RibbonMenuItem();
            mi.Text = text;
            mi.ShowText = true;
            mi.ShowImage = true;
            // Same command text format as the buttons.
            mi.CommandParameter = "_" + command + " ";
            mi.CommandHandler = new SendCommandHandler();
            ApplyIcons(mi, icon);
            _themed[mi] = icon;
            EnsureThemeWatcher();
            return mi;
        }

        // RibbonItem не предоставляет публичного события смены оформления — отслеживается
        // переменная COLORTHEME AutoCAD: все созданные кнопки перезагружают иконки.
        private static bool _themeWatcherAttached;

        private static void EnsureThemeWatcher()
        {
            if (_themeWatcherAttached)
            {
                return;
            }
            // Subscribed once and never removed; every change of COLORTHEME reapplies the icons of
            // all registered items.
            Application.SystemVariableChanged += delegate(object sender, SystemVariableChangedEventArgs e)
            {
                if (!string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                foreach (KeyValuePair<RibbonCommandItem, string> kv in _themed)
                {
                    ApplyIcons(kv.Key, kv.Value);
                }
            };
            _themeWatcherAttached = true;
        }
        /// <summary>
        /// Maps each item to its icon base name, kept so icons can be rebuilt after a theme change;
        /// registering the same item again overwrites its entry.
        /// </summary>
        private static readonly Dictionary<RibbonCommandItem, string> _themed = new Dictionary<RibbonCommandItem, string>();

        // Имя файла без расширения -> <имя>_16_dark/light.png + <имя>_32_dark/light.png
        // (пересчитывается при смене темы — сохраняется имя для повторов). С расширением — одна PNG.
        private static void ApplyIcons(RibbonCommandItem item, string icon)
        {
            // A name ending in .png is a single image, used only as the large icon and the same
            // under both themes.
            if (icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                BitmapImage single = LoadImage(icon);
                if (single != null)
                {
                    item.LargeImage = single;
                }
                return;
            }
            // E.g. icon "area" under the dark theme loads area_16_dark.png as Image and
            // area_32_dark.png as LargeImage; a missing file leaves the previous image in place.
            string theme = IsDarkTheme() ? "dark" : "light";
            BitmapImage img16 = LoadImage(icon + "_16_" + theme + ".png");
            BitmapImage img32 = LoadImage(icon + "_32_" + theme + ".png");
            if (img16 != null)
            {
                item.Image = img16;
            }
            if (img32 != null)
            {
                item.LargeImage = img32;
            }
        }

        private static bool IsDarkTheme()
        {
            try
            {
                object value = Application.GetSystemVariable("COLORTHEME");
                // COLORTHEME 0 is the dark theme; a failed read also counts as dark.
                return value != null && Convert.ToInt32(value) == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static BitmapImage LoadImage(string fileName)
        {
            // Looks in the Resources folder beside the assembly's folder: an assembly in
            // <root>/bin loads from <root>/Resources.
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "..", "Resources", fileName));
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path);
            // With OnLoad, the whole file is read at EndInit, so the image does not keep the file
            // open.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            return img;
        }
    }
}
