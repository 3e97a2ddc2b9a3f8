/*
 * Declares shared enums, a point-measuring interface, string constants and a center-plus-size
 * rectangle struct for two namespaces, with nullable annotations turned off.
 */
#nullable disable

namespace Cartogram
{
    internal enum Channel
    {
        None, Primary, Secondary
    }

    internal interface IMeasurer
    {
        /// <summary>
        /// Implementations must assign value even when returning false, since it is an out
        /// parameter.
        /// </summary>
        bool Measure(Point2D point, out double value);
    }
}

namespace Cartogram2
{
    internal static class AppConstants
    {
        public const string SiteUrl = "https://vendor.example";
        public const string TabKey = "ZENROZO_TAB";
        public const string ModulesLabel = "Модули";
    }

    internal enum Tint
    {
        None, First, Second
    }

    internal struct Dimensions
    {
        public global::Cartogram.Point2D Center;
        public double Width, Height;
    }

    internal enum Layout
    {
        None, Grid
    }

    internal enum Align { None, Left, Right }
}
