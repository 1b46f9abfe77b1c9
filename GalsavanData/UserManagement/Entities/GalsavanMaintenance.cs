using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>
    /// A maintenance window: during StartTime..EndTime users see a notice (and with Exit are logged out);
    /// Timer minutes before the start a countdown is shown.
    /// </summary>
    public sealed class GalsavanMaintenance : GalsavanEntity
    {
        private DateTime? _StartTime;
        private DateTime? _EndTime;
        private bool _Exit;
        private bool _CanAdminLogin;
        private int _Timer;
        private string _Message;

        public DateTime? StartTime { get => _StartTime; set => Set(ref _StartTime, value); }
        public DateTime? EndTime { get => _EndTime; set => Set(ref _EndTime, value); }
        public bool Exit { get => _Exit; set => Set(ref _Exit, value); }
        public bool CanAdminLogin { get => _CanAdminLogin; set => Set(ref _CanAdminLogin, value); }

        /// <summary>Minutes of countdown before the start.</summary>
        public int Timer { get => _Timer; set => Set(ref _Timer, value); }
        public string Message { get => _Message; set => Set(ref _Message, value); }

        public void Wellform()
        {
            Message = Message?.Trim();
        }

        [JsonIgnore]
        public bool IsActive => DateTime.Now >= StartTime && DateTime.Now < EndTime;

        [JsonIgnore]
        public bool IsTimerActive => DateTime.Now >= StartTime?.AddMinutes(-Timer) && DateTime.Now < StartTime;

        [JsonIgnore]
        public string TimeRangeString => StartTime?.Date == EndTime?.Date
            ? $"{StartTime:dd.MM.yyyy HH:mm} bis {EndTime:HH:mm} Uhr"
            : $"{StartTime:dd.MM.yyyy HH:mm} bis {EndTime:dd.MM.yyyy HH:mm} Uhr";

        [JsonIgnore]
        public string TimerCountdownString
        {
            get
            {
                var left = StartTime - DateTime.Now;
                // The minutes are total minutes, so 75 minutes 5 seconds left shows "75:05". A
                // null start or a start already passed shows "00:00".
                return left is not { } rest || rest <= TimeSpan.Zero ? "00:00" : $"{(int)rest.TotalMinutes:00}:{rest.Seconds:00}";
            }
        }
    }

    public sealed class GalsavanMaintenanceWindowCollection : GalsavanEntityCollection<GalsavanMaintenance, GalsavanMaintenanceWindowCollection>
    {
        public GalsavanMaintenanceWindowCollection()
        {
        }

        public GalsavanMaintenanceWindowCollection(IEnumerable<GalsavanMaintenance> items) : base(items)
        {
        }
    }
}
