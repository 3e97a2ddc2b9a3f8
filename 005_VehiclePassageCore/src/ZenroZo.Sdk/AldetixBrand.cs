namespace ZenroZo.Sdk;

/// <summary>
/// Фирменные строки — чтобы не держать литералы (URL сайта и идентификаторы
/// ленты) в нескольких местах одновременно.
/// </summary>
internal static class AldetixBrand
{
    public const string WebsiteUrl = "https://vendor.example";

    public const string RibbonTabId = "ZENROZO_TAB";
    public const string RibbonTabTitle = "Модули";
}
