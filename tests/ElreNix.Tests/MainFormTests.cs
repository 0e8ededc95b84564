/*
 * Builds the main window and checks that a test queue shows up as a row in its printer list. Field
 * reads a private instance field by name through reflection, so renaming _lvPrinters breaks this
 * test.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElreNix.Tests
{
    public class MainFormTests
    {
        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void MainFormListsTheQueue()
        {
            using (TestQueue q = new TestQueue())
            using (MainForm f = new MainForm())
            {
                // The row is matched by its first-column text. Single fails if the name is listed
                // zero times or more than once. Sub-items 1, 3 and 7 carry the status text, the
                // driver name and the local marker.
                ListViewItem row = Field<ListView>(f, "_lvPrinters").Items.Cast<ListViewItem>().Single(i => i.Text == q.Name);
                Assert.Equal("空闲/就绪", row.SubItems[1].Text);
                Assert.Equal("Generic PostScript Printer", row.SubItems[3].Text);
                Assert.Equal("本地", row.SubItems[7].Text);
            }
        }
    }
}
