/*
 * Shows an update-service command to the user as a closable item in the main window's notification
 * list. The static Show method builds the item and adds it to the notification list reached
 * through the global Singletons view models.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.IO;
using System.Windows.Forms;
using GalsavanData.Update;
using ZalvoVel.IO.Http;
using ZalvoVel;
using Telerik.Windows.Controls;   //For RadWindows
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using GalsavanData;
using ZalvoVel.IO.FileSystem;
using ZalvoVel.Extensions;

namespace Galsavan
{
    public partial class NotificationUpdateService : NotificationItemBase
    {
        public NotificationUpdateServiceViewModel ViewModel { get; private set; }

        public NotificationUpdateService(GalsavanData.Update.UpdateServiceCommand command)
        {
            // The view model is created before InitializeComponent and receives the received
            // command only after the control is built.
            ViewModel = new NotificationUpdateServiceViewModel(this);
            InitializeComponent();
            this.CanClose = true;
            ViewModel.RecievedCommand = command;
        }

        public static void Show(GalsavanData.Update.UpdateServiceCommand command)
        {
            // Notifications window globally accesible via singletons
            Singletons.ViewModels.MainWindow.Notifications.AddItem(new NotificationUpdateService(command));
        }
    }
}
