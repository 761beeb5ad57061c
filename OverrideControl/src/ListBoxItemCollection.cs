/*
 * Keeps a UserListBox's typed rows and its OldItemSource list in step. Each insert, replace,
 * remove and clear goes through the Collection<T> hooks, which change this collection first and
 * then make the same change at the same index in OldItemSource.
 */
using System.Collections.ObjectModel;

namespace OverrideControl
{
    /// <summary>
    /// The rows of a UserListBox. Every change is mirrored into the owner's base ListBox rows,
    /// which GetItemRectangle and OnMeasureItem rely on.
    /// </summary>
    public class ListBoxItemCollection : Collection<ListBoxItem>
    {
        private UserListBox m_Owner;

        public ListBoxItemCollection(UserListBox owner)
        {
            m_Owner = owner;
        }

        /// <summary>
        /// Each item goes through Add, and so through InsertItem, one at a time. A null array
        /// throws.
        /// </summary>
        public void AddRange(ListBoxItem[] items)
        {
            foreach (ListBoxItem item in items)
            {
                Add(item);
            }
        }

        protected override void InsertItem(int index, ListBoxItem item)
        {
            // The same index is used on both lists, which only lines up while both hold the same
            // rows in the same order.
            base.InsertItem(index, item);
            m_Owner.OldItemSource.Insert(index, item);
        }

        protected override void SetItem(int index, ListBoxItem item)
        {
            base.SetItem(index, item);
            m_Owner.OldItemSource[index] = item;
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            m_Owner.OldItemSource.RemoveAt(index);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            m_Owner.OldItemSource.Clear();
        }
    }
}
