/*
 * Loads the first embedded resource whose name ends with the brand icon suffix, compared
 * case-insensitively, and falls back to the standard application icon when none matches or its
 * stream is null.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ZenroZo.Sdk
{
    // Фирменная иконка (*.aldetix.ico) вшита в сборку модуля как EmbeddedResource.
    internal static class AldetixIcon
    {
        public static Icon Create()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(".aldetix.ico", System.StringComparison.OrdinalIgnoreCase))
                {
                    Stream stream = asm.GetManifestResourceStream(names[i]);
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            return SystemIcons.Application;
        }
    }
}
