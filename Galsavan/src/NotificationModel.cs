using System;
using System.Collections.ObjectModel;
using System.Linq;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// The entries of the notification menu, newest first. Shown asks the main window to open
    /// the menu when an entry is added.
    /// </summary>
    public sealed class NotificationModel : ObservableObject
    {
        private int _UnreadCount;

        public ObservableCollection<NotificationItemBase> Items { get; } = new ObservableCollection<NotificationItemBase>();

        public int UnreadCount
        {
            get => _UnreadCount;
            private set => Set(ref _UnreadCount, value);
        }

        public event EventHandler Shown;

        public void AddItem(NotificationItemBase item)
        {
            Items.Insert(0, item);
            item.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(NotificationItemBase.IsRead))
                    RefreshUnreadCount();
            };
            RefreshUnreadCount();
            Shown?.Invoke(this, EventArgs.Empty);
        }

        public T FindItemByStatus<T>(params NotificationItemStatus[] statuses) where T : NotificationItemBase
        {
            return Items.OfType<T>().FirstOrDefault(item => statuses.Contains(item.Status));
        }

        public void MarkAllRead()
        {
            foreach (NotificationItemBase item in Items)
            {
                item.MarkRead(true);
            }
            RefreshUnreadCount();
        }

        /// <summary>
        /// Removes the entries that may be closed; running ones stay.
        /// </summary>
        public void Clear()
        {
            foreach (NotificationItemBase item in Items.Where(item => item.CanClose).ToArray())
            {
                Items.Remove(item);
            }
            RefreshUnreadCount();
        }

        private void RefreshUnreadCount()
        {
            UnreadCount = Items.Count(item => !item.IsRead);
        }
    }
}
