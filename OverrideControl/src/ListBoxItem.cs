using System.Drawing;

namespace OverrideControl
{
    /// <summary>
    /// One row of a UserListBox: its text, an optional icon, and a Name that marks "status" and
    /// "NoticeList" rows.
    /// </summary>
    public class ListBoxItem
    {
        public string Text { get; set; }

        public string Name { get; set; } = string.Empty;

        public Image Image { get; set; }

        /// <summary>True while the pointer is over the row's button.</summary>
        public bool IsFocus { get; set; }
    }
}
