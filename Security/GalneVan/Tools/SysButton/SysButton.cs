/*
 * Subclasses the WinForms Button without adding behavior; it acts exactly like Button.
 */
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace GalneVan.Tools.SysButton
{
    public class SysButton:Button
    {
        /// <summary>
        /// The JIT may not inline this empty constructor into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysButton()
        {
            
        }
    }
}
