using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoVel.Threading
{
    /// <summary>
    /// Starts background work. An exception in the work goes to the given handler instead of
    /// ending the process.
    /// </summary>
    public sealed class ThreadFactory
    {
        private ThreadFactory()
        {
        }

        public static Thread StartThread(Action action, Action<Exception> exceptionHandler = null, ThreadPriority priority = ThreadPriority.Normal)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    if (exceptionHandler == null)
                    {
                        Trace.TraceError(exception.ToString());
                    }
                    else
                    {
                        exceptionHandler(exception);
                    }
                }
            })
            {
                IsBackground = true,
                Priority = priority
            };
            if (OperatingSystem.IsWindows())
            {
                thread.SetApartmentState(ApartmentState.STA);
            }
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Runs asynchronous work on its own thread until it has completed.
        /// </summary>
        public static Thread StartThread(Func<Task> action, Action<Exception> exceptionHandler = null, ThreadPriority priority = ThreadPriority.Normal)
        {
            return StartThread(() => action().GetAwaiter().GetResult(), exceptionHandler, priority);
        }

        public static Stopwatch StartStopwatch()
        {
            return Stopwatch.StartNew();
        }
    }
}
