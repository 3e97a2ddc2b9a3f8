/*
 * Holds constants for a website link and for the identifier and title of the ribbon tab.
 */
namespace ZenroZo.Sdk;

/// <summary>Фирменные константы раздела (сокращённый бренд-kit).</summary>
internal static class AldetixBrand
{
    public const string WebsiteUrl = "https://vendor.example";
    public const string RibbonTabId = "ZENROZO_TAB";
    public const string RibbonTabTitle = "Модули";
}
