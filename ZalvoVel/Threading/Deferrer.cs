using System;
using System.Diagnostics;
using System.Threading;

namespace ZalvoVel.Threading
{
    /// <summary>
    /// Runs an action once a delay has passed since the last request: repeated requests within
    /// the delay are merged into one run of the latest action (on a timer thread; a failure is
    /// traced).
    /// </summary>
    public sealed class Deferrer
    {
        private readonly int _Delay;
        private readonly Action _DefaultAction;
        private readonly Timer _Timer;
        private readonly object _Lock = new object();
        private Action _Pending;

        public Deferrer(int delayMilliseconds, Action defaultAction = null)
        {
            _Delay = delayMilliseconds;
            _DefaultAction = defaultAction;
            _Timer = new Timer(_ => Elapsed(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Invoke(Action action)
        {
            lock (_Lock)
            {
                _Pending = action;
                _Timer.Change(_Delay, Timeout.Infinite);
            }
        }

        public void InvokeDefault()
        {
            Invoke(_DefaultAction);
        }

        private void Elapsed()
        {
            Action action;
            lock (_Lock)
            {
                action = _Pending;
                _Pending = null;
            }
            try
            {
                action?.Invoke();
            }
            catch (Exception exception)
            {
                // The deferred work runs on a timer thread, where an exception would end the process.
                Trace.TraceError(exception.ToString());
            }
        }
    }
}
