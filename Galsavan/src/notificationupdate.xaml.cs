/*
 * Shows one update notification in the main window's notification list, reusing a pending or
 * successful update item instead of adding another. A reused item is marked with MarkRead(false)
 * and the notifications menu is opened. When install is requested, installation starts only from
 * the Ready page.
 */
using System;
using System.Windows;
using static Galsavan.Singletons;

namespace Galsavan
{
    public partial class NotificationUpdate : NotificationItemBase
    {
        public NotificationUpdateViewModel ViewModel { get; private set; }

        private NotificationUpdate(Version versionGalsavan, string versionPro, Version versionUpdateService)
        {
            ViewModel = new NotificationUpdateViewModel(this);
            InitializeComponent();
            CanClose = true;

            ViewModel.VersionGalsavan = versionGalsavan;
            ViewModel.VersionPro = versionPro;
            ViewModel.VersionUpdateService = versionUpdateService;
        }

        /// <summary>
        /// If the item's page is already Downloading when this handler runs, the install command is
        /// run again.
        /// </summary>
        private void NotificationUpdate_Added(object sender, EventArgs e)
        {
            if (ViewModel.Page == NotificationUpdatePage.Downloading)
            {
                ViewModel.InstallCommand.Execute();
            }
        }

        public static void Show(Version versionGalsavan, string versionPro, Version versionUpdateService, bool install)
        {
            var item = Singletons.ViewModels.MainWindow.Notifications.FindItemByStatus<NotificationUpdate>(NotificationItemStatus.Pending, NotificationItemStatus.Success);

            if (item != null)
            {
                // On any other page the install request is ignored, and the existing item is only
                // resurfaced.
                if (install && item.ViewModel.Page == NotificationUpdatePage.Ready)
                {
                    item.ViewModel.InstallCommand.Execute();
                }

                item.MarkRead(false);
                Singletons.ViewModels.MainWindow.Menu.IsMenuNotificationsOpen = true;
                return;
            }

            Singletons.ViewModels.MainWindow.Notifications.AddItem(new NotificationUpdate(versionGalsavan, versionPro, versionUpdateService));

            if (install)
            {
                // Calls itself so that, if the search finds the new item, the existing-item branch
                // handles the install request.
                NotificationUpdate.Show(versionGalsavan, versionPro, versionUpdateService, true);
            }
        }
    }
}
