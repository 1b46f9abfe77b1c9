using ZalvoVel.UI.Controls;

namespace Galsavan
{
    /// <summary>
    /// Base of the entries in the main window's notification list. CanClose tells the list
    /// whether the user may remove the entry now.
    /// </summary>
    public class NotificationItemBase : ObservableUserControl
    {
        private bool _CanClose;
        private NotificationItemStatus _Status;
        private bool _IsRead;

        public bool CanClose
        {
            get { return _CanClose; }
            set { Set(ref _CanClose, value); }
        }

        public NotificationItemStatus Status
        {
            get { return _Status; }
            set { Set(ref _Status, value); }
        }

        public bool IsRead
        {
            get { return _IsRead; }
            private set { Set(ref _IsRead, value); }
        }

        public void MarkRead(bool isRead)
        {
            IsRead = isRead;
        }

        /// <summary>
        /// Opens the notification menu so the user sees this entry.
        /// </summary>
        public void ShowNotification()
        {
            Singletons.ViewModels.MainWindow.Menu.IsMenuNotificationsOpen = true;
        }
    }
}
