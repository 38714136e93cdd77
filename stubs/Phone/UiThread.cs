// Stand-in for the phone's main thread and its message loop: one thread that runs queued work in
// order, with a SynchronizationContext so awaits started on it come back to it. It knows when the
// queue is idle, so the host can render after the UI settles and tests can wait for it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace LanneRex.Phone
{
    public sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(Action Action, bool AppWork)> _queue = new BlockingCollection<(Action, bool)>();
        private readonly Thread _thread;
        private readonly object _errorsGate = new object();
        private readonly List<Exception> _errors = new List<Exception>();
        private int _pending;          // queued or running items of app work
        private long _lastActivity;    // Stopwatch ticks when app work last ran or was queued

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "Phone UI thread" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>Unhandled exceptions of the work run on this thread (a phone would crash).</summary>
        public IReadOnlyList<Exception> Errors { get { lock (_errorsGate) return _errors.ToArray(); } }

        public event Action<Exception> Error;

        /// <summary>Raised on this thread after app work when the queue has become empty.</summary>
        public event Action Drained;

        public void ClearErrors() { lock (_errorsGate) _errors.Clear(); }

        /// <summary>Queues app work (BeginInvokeOnMainThread, timers, await continuations).</summary>
        public void Post(Action action)
        {
            Interlocked.Increment(ref _pending);
            Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
            _queue.Add((action, true));
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs a function on this thread and returns its result; exceptions reach the caller.
        /// Inline when already on the thread.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
                return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add((() =>
                {
                    try { result = func(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }, false));
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void Invoke(Action action) => Invoke(() => { action(); return 0; });

        /// <summary>True when no app work is queued or running and none ran for the settle time.</summary>
        public bool IsIdle(TimeSpan settle)
        {
            if (Volatile.Read(ref _pending) > 0)
                return false;
            var since = Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastActivity));
            return since >= settle;
        }

        /// <summary>Waits until the queue is idle (see IsIdle); false on time-out.</summary>
        public bool WaitIdle(TimeSpan settle, TimeSpan timeout)
        {
            if (IsCurrent)
                throw new InvalidOperationException("WaitIdle on the UI thread would never end");
            var watch = Stopwatch.StartNew();
            while (!IsIdle(settle))
            {
                if (watch.Elapsed > timeout)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (action, appWork) in _queue.GetConsumingEnumerable())
            {
                Run(action);
                if (appWork)
                {
                    if (_queue.Count == 0 && Drained != null)
                        Run(Drained);
                    Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
                    Interlocked.Decrement(ref _pending);
                }
            }
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                lock (_errorsGate) _errors.Add(ex);
                try { Error?.Invoke(ex); } catch { }
            }
        }
    }
}
