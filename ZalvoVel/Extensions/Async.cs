using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Runs work on a background thread and hands its result back on the thread that called
    /// Run (through its SynchronizationContext, i.e. the UI thread in the program).
    /// </summary>
    public static class Async
    {
        /// <summary>
        /// Shows (true) or hides (false) the busy state of the object given to BusyIndicator.
        /// The UI library sets it; without it BusyIndicator has no visible effect.
        /// </summary>
        public static Action<object, bool> BusyIndicatorHandler { get; set; }

        public static Async<T> Create<T>(Func<T> function)
        {
            return new Async<T>(function);
        }

        public static Async<object> Create(Action action)
        {
            return new Async<object>(() =>
            {
                action();
                return null;
            });
        }
    }

    public sealed class Async<T>
    {
        private readonly Func<T> _Function;
        private object _BusyTarget;

        internal Async(Func<T> function)
        {
            _Function = function ?? throw new ArgumentNullException(nameof(function));
        }

        /// <summary>
        /// Marks target as busy while the work runs.
        /// </summary>
        public Async<T> BusyIndicator(object target)
        {
            _BusyTarget = target;
            return this;
        }

        public void Run(Action onCompleted, Action<Exception> onError = null)
        {
            Run(_ => onCompleted?.Invoke(), onError);
        }

        /// <summary>
        /// Starts the work. onResult gets the result, onError an exception the work threw; without
        /// onError the exception is rethrown on the calling thread's context.
        /// </summary>
        public void Run(Action<T> onResult, Action<Exception> onError = null)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SetBusy(true);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T result = default;
                Exception error = null;
                try
                {
                    result = _Function();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                Post(context, () =>
                {
                    SetBusy(false);
                    if (error == null)
                    {
                        onResult?.Invoke(result);
                    }
                    else if (onError != null)
                    {
                        onError(error);
                    }
                    else if (context != null)
                    {
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                    else
                    {
                        Trace.TraceError(error.ToString());
                    }
                });
            });
        }

        private void SetBusy(bool isBusy)
        {
            if (_BusyTarget != null)
            {
                Async.BusyIndicatorHandler?.Invoke(_BusyTarget, isBusy);
            }
        }

        private static void Post(SynchronizationContext context, Action action)
        {
            if (context == null)
            {
                action();
            }
            else
            {
                context.Post(_ => action(), null);
            }
        }
    }
}
