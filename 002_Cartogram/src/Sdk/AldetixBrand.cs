/*
 * Shared constants for the website and the ribbon tab's identifier and title.
 */
namespace ZenroZo.Sdk
{
    internal static class AldetixBrand
    {
        public const string WebsiteUrl = "https://vendor.example";

        public const string RibbonTabId = "ZENROZO_TAB";

        public const string RibbonTabTitle = "Модули";
    }
}
