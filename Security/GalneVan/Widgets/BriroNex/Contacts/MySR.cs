/*
 * Renders tool strips in the system style while drawing no border around them.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace GalneVan.Widgets.BriroNex.Contacts
{
    public class MySR : ToolStripSystemRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MySR()
        {
        }

        /// <summary>
        /// Leaving this empty skips the base class's border painting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }
}
