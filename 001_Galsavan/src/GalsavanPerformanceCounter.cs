using System.Diagnostics;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// Memory and thread count of this process for the status bar; Update reads them again.
    /// </summary>
    public sealed class GalsavanPerformanceCounter : ObservableObject
    {
        private long _WorkingSetMegabytes;
        private int _ThreadCount;

        public GalsavanPerformanceCounter()
        {
            Update();
        }

        public long WorkingSetMegabytes
        {
            get => _WorkingSetMegabytes;
            private set => Set(ref _WorkingSetMegabytes, value);
        }

        public int ThreadCount
        {
            get => _ThreadCount;
            private set => Set(ref _ThreadCount, value);
        }

        public void Update()
        {
            using Process process = Process.GetCurrentProcess();
            WorkingSetMegabytes = process.WorkingSet64 / (1024 * 1024);
            ThreadCount = process.Threads.Count;
        }
    }
}
