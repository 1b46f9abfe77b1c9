using Npgsql;
using GalsavanData.Update;
using ValbeRia.Json;

namespace Galsavan
{
    public sealed partial class UpdateServiceClient
    {
        /// <summary>
        /// Each NOTIFY on "updateservicenotification" carries a command as JSON; the commands the
        /// update service sends show in the notification menu.
        /// </summary>
        private void OnMessageRecieved(object sender, NpgsqlNotificationEventArgs e)
        {
            UpdateServiceCommand command = JSerialize.Deserialize<UpdateServiceCommand>(e.Payload);
            if (command?.Sender == UpdateServiceSenderType.Service)
            {
                Show(command);
            }
        }

        /// <summary>Shows the command on the UI thread; a method of its own, so that the handler also runs where WPF does not load.</summary>
        private static void Show(UpdateServiceCommand command) => System.Windows.Application.Current?.Dispatcher.Invoke(() => NotificationUpdateService.Show(command));
    }
}
