/*
 * Builds the paving panel's ribbon by passing each call on to the SDK's AldetixRibbon, so the tab,
 * panels and buttons follow the shared ribbon's rules; InitializeRibbon hands the build callback
 * to AldetixRibbon.WhenReady.
 */
using System;
using Autodesk.Windows;
using ZenroZo.Sdk;

namespace App.PaverLayout;

/// <summary>The paving panel's ribbon calls, made by the SDK's shared ribbon (tab "Модули").</summary>
internal static class ApplicationUiFactory
{
    public static void InitializeRibbon(Action build) => AldetixRibbon.WhenReady(build);

    public static RibbonTab CreateRibbonTab() => AldetixRibbon.EnsureTab();

    public static RibbonPanel CreateRibbonPanel(RibbonTab tab, string id, string title) => AldetixRibbon.EnsurePanel(tab, id, title);

    public static RibbonButton CreateLargeButton(string text, string command, string icon) => AldetixRibbon.MakeButton(text, command, icon);

    public static RibbonButton CreateButton(string text, string command, string icon) => AldetixRibbon.MakeSmallButton(text, command, icon);

    public static RibbonRowPanel CreateRibbonRow(RibbonItem[] items) => AldetixRibbon.MakeColumn(items);

    /// <summary>
    /// Unlike CreateRibbonRow, this adds the column from AldetixRibbon.MakeColumn straight into the
    /// panel's Source items instead of returning it.
    /// </summary>
    public static void AddRowPanel(RibbonPanel panel, RibbonItem[] items) => panel.Source.Items.Add(AldetixRibbon.MakeColumn(items));
}
