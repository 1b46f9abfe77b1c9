using System;

namespace GalsavanData.Update
{
    /// <summary>
    /// A command between the program and the local update service. It is stored in the database and announced
    /// with a NOTIFY on "updateservicenotification", whose payload is this command as JSON.
    /// </summary>
    public sealed class UpdateServiceCommand
    {
        public UpdateServiceCommand()
        {
        }

        public UpdateServiceCommand(UpdateServiceCommandType type)
        {
            Type = type;
        }

        public long Id { get; set; }
        public UpdateServiceCommandType Type { get; set; }
        public UpdateServiceSenderType Sender { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string Content { get; set; }
        public TimeSpan Time { get; set; }
    }

    public enum UpdateServiceCommandType
    {
        SetProMetaData,
        SetSettings,
        DATABASE_META_DATA_CHANGED,
        SETTINGS_CHANGED,
        ENABLE_SERVICE,
        DISABLE_SERVICE,
        ScheduleUpdate,
        Debug1,
        Debug2,
        DebugLog
    }

    public enum UpdateServiceSenderType
    {
        Client,
        Service
    }
}
