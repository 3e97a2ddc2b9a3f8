namespace Enumerations
{
    /// <summary>The about box of the paving plug-in: the SDK's shared one.</summary>
    internal class BaseDialog : ZenroZo.Sdk.AldetixAboutForm
    {
        public BaseDialog(string moduleTitle, string bodyText, string websiteUrl, string headerTitle)
            : base(moduleTitle, bodyText, websiteUrl, headerTitle)
        {
        }
    }
}
