/*
 * Checks two Windows Forms pieces: the SysButton on the example window must close that window, and
 * the MySR tool-strip renderer must paint no border line. The border check renders a tool strip to
 * a bitmap and compares the colours down its middle pixel column.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalneVan.Tools.SysButton;
using GalneVan.Widgets.BriroNex.Contacts;
using Xunit;

namespace Security.Tests
{
    public class ControlsTests
    {
        [Fact]
        public void SysButtonClosesTheExampleWindow()
        {
            using (Form form = Example.Program.CreateControlsForm())
            {
                bool closed = false;
                // Sets the flag when the form closes, so the assertion can see whether the
                // button's click closed it.
                form.FormClosed += delegate { closed = true; };
                form.Show();
                form.Controls.OfType<SysButton>().Single().PerformClick();
                Assert.True(closed);
            }
        }

        [Fact]
        public void MySRDrawsNoBorderLine()
        {
            // The stock system renderer gives the column more than one colour, which shows that
            // the sampling can detect a border, while MySR must give exactly one.
            Assert.NotEqual(1, MiddleColumn(new ToolStripSystemRenderer()).Distinct().Count());
            Assert.Single(MiddleColumn(new MySR()).Distinct());
        }

        static Color[] MiddleColumn(ToolStripRenderer renderer)
        {
            using (ToolStrip toolStrip = new ToolStrip())
            using (Bitmap bitmap = new Bitmap(200, 25))
            {
                toolStrip.GripStyle = ToolStripGripStyle.Hidden;
                toolStrip.Renderer = renderer;
                toolStrip.Size = bitmap.Size;
                toolStrip.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                // Samples x = 100 for every row from 0 to 24 of the 200×25 image.
                return Enumerable.Range(0, bitmap.Height).Select(y => bitmap.GetPixel(bitmap.Width / 2, y)).ToArray();
            }
        }
    }
}
