/*
 * Supplies the status bar with where PRO is installed, its metadata, the emergency offline state
 * and a performance counter, with tooltip text for the install location and offline state. The
 * constructor reads the configuration once; failures there are logged as warnings and leave
 * IsProLocal null instead of stopping construction. The performance counter is fetched on a
 * background thread, and only in debug mode is it then refreshed every second for as long as the
 * process runs. RefreshEmergency can be called again whenever the offline setting may have
 * changed.
 */
namespace Galsavan
{
    using System;
    using System.Threading;
    using GalsavanData.DataService.Entities;
    using ZalvoVel;
    using ZalvoVel.Threading;
    using ZalvoVel.UI.Data;
    using ValbeRia.Logging;

    public sealed class StatusBarModel : ObservableObject
    {
        private GalsavanProMetaData _ProMetaData;
        private bool? _IsProLocal;
        private string _IsProLocalToolTip;
        private GalsavanPerformanceCounter _PerformanceCounter;
        private bool _IsEmergencyOffline;
        private string _IsEmergencyOfflineToolTip;

        public GalsavanProMetaData ProMetaData { get => _ProMetaData; set => Set(ref _ProMetaData, value); }

        public bool? IsProLocal { get => _IsProLocal; set => Set(ref _IsProLocal, value); }

        public string IsProLocalToolTip { get => _IsProLocalToolTip; set => Set(ref _IsProLocalToolTip, value); }

        public GalsavanPerformanceCounter PerformanceCounter { get => _PerformanceCounter; set => Set(ref _PerformanceCounter, value); }

        public bool IsEmergencyOffline { get => _IsEmergencyOffline; set => Set(ref _IsEmergencyOffline, value); }

        public string IsEmergencyOfflineToolTip { get => _IsEmergencyOfflineToolTip; set => Set(ref _IsEmergencyOfflineToolTip, value); }

        public StatusBarModel()
        {
            try
            {
                IsProLocal = Config.Database.IsProLocal;
                // The server variant appends the configured URL on its own line after a CRLF.
                IsProLocalToolTip = IsProLocal == true ? $"{App.ProductName} ist auf diesem Computer installiert" : $"{App.ProductName} ist auf dem Server installiert" + $"\r\nURL: {Config.Database.ProUrl}";
            }
            catch(Exception ex)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Galsavan, LogEntryType.Unspecified, "Error determining whether PRO is installed locally or remote.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Galsavan, ex);

            }
            ProMetaData = CSharp.Try(() => DataLookup.ProMetaData);
            RefreshEmergency();

            ThreadFactory.StartThread(() =>
            {
                this.PerformanceCounter = Singletons.Application.PerformanceCounter;

                if (ApplicationBase.DebugMode)
                {
                    // This loop never exits, so the thread keeps running; it runs at below-normal
                    // priority and its exceptions are passed to App.HandleException.
                    while (true)
                    {
                        PerformanceCounter.Update();
                        Thread.Sleep(1000);
                    }
                }
            }, App.HandleException, ThreadPriority.BelowNormal);
        }

        public void RefreshEmergency()
        {
            IsEmergencyOffline = Config.App.IsEmergencyOffline;
            // Offline mode gets an explanatory tooltip; otherwise the tooltip is empty.
            IsEmergencyOfflineToolTip = IsEmergencyOffline
                ? $"{App.ProductName} befindet sich im Offline-Modus"
                : string.Empty;
        }
    }
}
