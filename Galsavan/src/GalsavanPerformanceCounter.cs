using System.Diagnostics;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// Memory of this process for the status bar; Update reads it again.
    /// </summary>
    public sealed class GalsavanPerformanceCounter : ObservableObject
    {
        private long _WorkingSetMegabytes;

        public GalsavanPerformanceCounter()
        {
            Update();
        }

        public long WorkingSetMegabytes
        {
            get => _WorkingSetMegabytes;
            private set => Set(ref _WorkingSetMegabytes, value);
        }

        public void Update()
        {
            using Process process = Process.GetCurrentProcess();
            WorkingSetMegabytes = process.WorkingSet64 / (1024 * 1024);
        }
    }
}
