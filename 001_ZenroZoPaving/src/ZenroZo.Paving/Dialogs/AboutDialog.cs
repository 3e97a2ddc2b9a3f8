using Strings;

namespace Dialogs
{
    /// <summary>
    /// Has no state of its own; all its content is passed to BaseDialog.
    /// </summary>
    internal sealed class AboutDialog : Enumerations.BaseDialog
    {
        public AboutDialog()
            : base(StringTable.Text048(), StringTable.Text400(), null, null)
        {
        }
    }
}
