/*
 * Tests custom WinForms controls without showing them. Each control is painted into a bitmap or
 * queried for item geometry, and the test then scans pixels or compares rectangles. The list tests
 * build their rows only through the control's own Items collection, then read the base ListBox
 * rows and row rectangles. A small subclass raises the protected mouse handlers directly to test
 * where the item button responds to a click.
 */
using System.Drawing;
using System.Windows.Forms;
using OverrideControl;
using Xunit;

namespace CysaLia.Tests
{
    public class OverrideControlTests
    {
        [Fact]
        public void ItemsAddedThroughCollectionAreRows()
        {
            using (var list = new UserListBox { Size = new Size(200, 200) })
            {
                // CreateControl makes the window handle without showing a form, so the list holds
                // real rows and can report their rectangles.
                list.CreateControl();
                var first = new ListBoxItem { Text = "first" };
                var status = new ListBoxItem { Text = "status", Name = "status" };
                list.Items.Add(first);
                list.Items.AddRange(new[] { new ListBoxItem { Text = "gone" }, status });
                // Index 1 is "gone", the first item of the AddRange call, so only first and status
                // should remain.
                list.Items.RemoveAt(1);

                // The cast reads ListBox.Items itself, so the assertions check that additions and
                // removals made through the list's own Items reached the base rows.
                ListBox.ObjectCollection rows = ((ListBox)list).Items;
                Assert.Equal(new object[] { first, status }, new object[] { rows[0], rows[1] });
                Assert.Equal(2, rows.Count);
                // Row 0 spans y 0 to 39, so a Top of 40 for row 1 means every row is 40 pixels
                // high.
                Assert.Equal(40, list.GetItemRectangle(1).Top);
                using (var bitmap = new Bitmap(200, 200))
                {
                    // No assertion follows; the test only requires that painting two rows of items
                    // completes without throwing.
                    list.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 200));
                }
            }
        }

        [Fact]
        public void PictureBoxDrawsTextWithoutImageText()
        {
            // Menu rows set Text only.
            using (var box = new UserPictureBox { Size = new Size(120, 34), BackColor = Color.White, TextColor = Color.Black })
            using (var bitmap = new Bitmap(120, 34))
            {
                box.TextFont = new Font(FontFamily.GenericSansSerif, 12);
                box.Text = "Exit";
                box.DrawToBitmap(bitmap, new Rectangle(0, 0, 120, 34));

                // The background is white, so any pixel whose red channel is below 128 must come
                // from the black text.
                bool dark = false;
                for (int x = 0; x < 120; x++)
                    for (int y = 0; y < 34; y++)
                        dark |= bitmap.GetPixel(x, y).R < 128;
                Assert.True(dark);
            }
        }

        [Fact]
        public void TabControlPaintsWithoutPagesAndWithDefaultFont()
        {
            using (var tabs = new UserTabControl { Size = new Size(300, 200) })
            using (var bitmap = new Bitmap(300, 200))
            {
                // The first paint has no pages at all and only has to complete without throwing.
                tabs.DrawToBitmap(bitmap, new Rectangle(0, 0, 300, 200));
                // TabFont left at its default; the captions not selected come in TabFontColor.
                tabs.TabPages.Add("Account");
                tabs.TabPages.Add("Notice");
                tabs.TabFontColor = Color.Red;
                tabs.DrawToBitmap(bitmap, new Rectangle(0, 0, 300, 200));

                // A pixel with red above 200 and green below 80 can come from neither a white nor
                // a black surface, so finding one means a caption was drawn in TabFontColor.
                bool red = false;
                for (int x = 0; x < 300; x++)
                    for (int y = 0; y < 200; y++)
                        red |= bitmap.GetPixel(x, y).R > 200 && bitmap.GetPixel(x, y).G < 80;
                Assert.True(red);
            }
        }

        class PointedList : UserListBox
        {
            /// <summary>
            /// Raises a move and then a click at the same point, as a real pointer would, through
            /// handlers the test could not otherwise reach.
            /// </summary>
            public void ClickAt(int x, int y)
            {
                OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
                OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }
        }

        [Fact]
        public void ItemButtonFiresOnStatusRowOnly()
        {
            using (var list = new PointedList { Size = new Size(200, 200), ItemButtonImage = new Bitmap(16, 16) })
            {
                list.CreateControl();
                int fired = 0;
                list.ItemButton = (sender, e) => fired++;
                list.Items.Add(new ListBoxItem { Text = "plain" });
                list.Items.Add(new ListBoxItem { Text = "status", Name = "status" });
                // Where the status row draws its button, at the right edge.
                Rectangle plain = list.GetItemRectangle(0), status = list.GetItemRectangle(1);
                // The click lands 20 pixels left of the right edge and 20 pixels below the row
                // top, which is the middle of a 40-pixel row; the plain row must not fire the
                // button, and the status row must fire it exactly once.
                list.ClickAt(plain.Width - 20, plain.Top + 20);
                Assert.Equal(0, fired);
                list.ClickAt(status.Width - 20, status.Top + 20);
                Assert.Equal(1, fired);
            }
        }
    }
}
