using System;
using System.Windows.Threading;

namespace ZalvoVel.Threading
{
    public static class ThreadFactoryExtensions
    {
        extension(ThreadFactory)
        {
            /// <summary>
            /// Runs action every interval on the current thread's dispatcher; with runImmediately
            /// also once right away, with start false the timer is returned stopped.
            /// </summary>
            public static DispatcherTimer StartDispatcherTimer(Action action, TimeSpan interval, bool runImmediately = false, bool start = true)
            {
                DispatcherTimer timer = new DispatcherTimer { Interval = interval };
                timer.Tick += (sender, e) => action();
                if (runImmediately)
                {
                    action();
                }
                if (start)
                {
                    timer.Start();
                }
                return timer;
            }
        }
    }
}
