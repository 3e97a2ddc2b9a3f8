/*
 * Exception thrown when a layout's estimated or actual piece count exceeds the generator's limit;
 * the message includes that count.
 */
namespace App.PaverLayout
{
    public sealed class LayoutLimitException : global::System.Exception
    {
        public LayoutLimitException(long count) : base(Strings.StringTable.Text169() + count + Strings.StringTable.Text294())
        {
        }
    }
}
