using GalsavanData.Update;
using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// A message of the local update service in the notification menu.
    /// </summary>
    public sealed class NotificationUpdateServiceViewModel : ViewModelBase
    {
        private UpdateServiceCommand _RecievedCommand;

        public NotificationUpdateServiceViewModel(NotificationUpdateService view)
        {
            View = view;
        }

        public NotificationUpdateService View { get; }

        public UpdateServiceCommand RecievedCommand
        {
            get => _RecievedCommand;
            set
            {
                Set(ref _RecievedCommand, value);
                // Any received value, even null, marks the notification as successful.
                View.Status = NotificationItemStatus.Success;
                // Text is computed from RecievedCommand, so its change is raised by hand.
                RaisePropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// For example, type X with content "abc" gives "Nachricht des Update-Service (X)."
        /// followed by CRLF and "abc". Empty content adds no line break.
        /// </summary>
        public string Text => RecievedCommand == null ? null
            : (RecievedCommand.Type == UpdateServiceCommandType.ScheduleUpdate
                ? "Der Update-Service hat ein Update geplant."
                : "Nachricht des Update-Service (" + RecievedCommand.Type + ").")
              + (string.IsNullOrEmpty(RecievedCommand.Content) ? "" : "\r\n" + RecievedCommand.Content);
    }
}
