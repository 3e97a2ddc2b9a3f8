/*
 * Startup dialog that reuses MessageDialog with fixed table strings, the default link and a
 * heading equal to the title.
 */
using System.Windows.Forms;
using Resources;

namespace Cartogram.Sampling
{
    class StartupDialog : Codes.MessageDialog
    {
        public StartupDialog()
            : base(StringTable.GetString185(), StringTable.GetString450(), null, null)
        {

        }
    }
}
