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
                list.CreateControl();
                var first = new ListBoxItem { Text = "first" };
                var status = new ListBoxItem { Text = "status", Name = "status" };
                list.Items.Add(first);
                list.Items.AddRange(new[] { new ListBoxItem { Text = "gone" }, status });
                list.Items.RemoveAt(1);

                ListBox.ObjectCollection rows = ((ListBox)list).Items;
                Assert.Equal(new object[] { first, status }, new object[] { rows[0], rows[1] });
                Assert.Equal(2, rows.Count);
                Assert.Equal(40, list.GetItemRectangle(1).Top);
                using (var bitmap = new Bitmap(200, 200))
                {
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

                bool dark = false;
                for (int x = 0; x < 120; x++)
                    for (int y = 0; y < 34; y++)
                        dark |= bitmap.GetPixel(x, y).R < 128;
                Assert.True(dark);
            }
        }
    }
}
