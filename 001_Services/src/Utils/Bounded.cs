/*
 * Runs a blocking call on a dedicated background thread owned by the calling thread, and waits for
 * it no longer than a limit, which inside a scan category is shortened to the category's
 * Remaining. Run clamps the limit, adds any test stall and calls RunCore, which reuses this
 * thread's Worker or makes a new one. A worker whose call overruns is marked poisoned and left to
 * finish on its own, and the next call gets a fresh worker. The result or exception crosses back
 * through captured variables, and both timeouts and cancellation report false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Services.Utils
{
    /// <summary>
    /// Runs a short SYNCHRONOUS call that has no cancellation token on a worker
    /// thread that the caller stops waiting for after <i>max</i>, when the token
    /// fires, or when the current scan category's hard limit comes first.
    ///
    /// A worker whose call is still running after the deadline cannot be stopped
    /// from the outside, so it is given up and the next call on that thread gets
    /// a fresh worker. Each calling thread owns its worker, so parallel scans and
    /// parallel tests do not queue behind one another. Callers treat a timeout as
    /// their normal "nothing to report" path.
    /// </summary>
    public static class Bounded
    {
        /// <summary>
        /// ThreadLocal gives each calling thread its own worker, so concurrent callers never wait
        /// on each other's calls.
        /// </summary>
        private static readonly ThreadLocal<Worker> _worker = new ThreadLocal<Worker>();

        /// <returns>true when the call finished inside <paramref name="limit"/> (its result is in <paramref name="result"/>); false on timeout or cancellation.</returns>
        public static bool Run<T>(Func<T> f, TimeSpan limit, CancellationToken ct, out T result, string what)
        {
            // Inside a scan category the wait never outlasts the category's hard limit.
            try
            {
                var cat = ScanWatchdog.Current;
                if (cat != null)
                {
                    var left = cat.Remaining;
                    // An infinite Remaining means limits are not enforced, so the limit is left
                    // alone; with a 10 s limit and 3 s left, the wait becomes 3 s.
                    if (left != Timeout.InfiniteTimeSpan && left < limit) limit = left;
                }
            }
            catch (Exception) { }
            // A zero limit still hands the call to the worker, but the wait returns at once, so
            // the worker is usually poisoned.
            if (limit < TimeSpan.Zero) limit = TimeSpan.Zero;

            // Test hook: holds the named call back before it runs.
            var stall = TestStall.For(what);
            // The stall runs on the worker, so it counts against the limit just as a slow call
            // would.
            var doWork = stall > TimeSpan.Zero ? (Func<T>)(() => { Thread.Sleep(stall); return f(); }) : f;
            if (RunCore(doWork, limit, ct, out result)) return true;

            Log("[Bounded] gave up after " + Math.Round(limit.TotalSeconds, 1) + " s"
                + (ct.IsCancellationRequested ? " (cancelled)" : "") + ": " + what);
            return false;
        }

        /// <summary>
        /// Convenience: run and return <paramref name="onTimeout"/> when the call could not finish
        /// within <paramref name="limit"/> or <paramref name="ct"/> fired. Never throws — callers
        /// treat the timeout value exactly as their normal "nothing to report" path.
        /// </summary>
        public static T Run<T>(Func<T> f, TimeSpan limit, CancellationToken ct, T onTimeout, string what)
        {
            // An exception from the call, rethrown by RunCore, is caught here too, so failures
            // also give onTimeout.
            try { return Run(f, limit, ct, out var r, what) ? r : onTimeout; }
            catch (Exception) { return onTimeout; }
        }

        /// <summary>
        /// Runs the call on this thread's worker and waits at most <paramref name="max"/> for it.
        /// A worker left with an unfinished call is marked poisoned and replaced on the next call.
        /// An exception from the call is rethrown here.
        /// </summary>
        internal static bool RunCore<T>(Func<T> f, TimeSpan max, CancellationToken ct, out T result)
        {
            var w = _worker.Value;
            // A missing or poisoned worker is replaced before the call is handed over.
            if (w == null || w.Poisoned) { w = new Worker(); _worker.Value = w; }
            T r = default(T);
            Exception err = null;

            // The worker thread writes r or err before it signals done, and they are read only
            // when the wait reports done.
            bool done = w.Run(() =>
            {
                try { r = f(); }
                catch (Exception ex) { err = ex; }
            }, max, ct);

            if (!done)
            {
                // The worker's thread keeps running its call; once the call returns, it signals
                // done, sees Poisoned and leaves its loop.
                w.Poisoned = true;   // cannot cancel a blocked call; the next caller gets a fresh worker
                result = default(T);
                return false;
            }
            if (err != null) throw err;
            result = r;
            return true;
        }

        private static void Log(string s)
        {
            try { FileWalk.Logger?.Info(s); } catch (Exception) { }
        }

        /// <summary>One reusable worker: serialised while it is healthy and free.</summary>
        private sealed class Worker
        {
            /// <summary>
            /// Auto-reset, so each Set releases the worker loop for exactly one job.
            /// </summary>
            private readonly AutoResetEvent _go = new AutoResetEvent(false);
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            private Action _job;
            public volatile bool Poisoned;

            public Worker()
            {
                // Loop: wait for a job, run it with exceptions swallowed, signal done, and stop
                // once poisoned. Between jobs the thread holds the worker only weakly, so a worker
                // no longer referenced (its owner ended or it was replaced) is finalized, which
                // wakes the loop to stop.
                var go = _go;
                var self = new WeakReference<Worker>(this);
                var t = new Thread(() =>
                {
                    while (true)
                    {
                        go.WaitOne();
                        if (!Step(self)) break;
                    }
                    go.Dispose();
                });
                // A background thread, so a worker stuck in a call does not keep the process
                // alive.
                t.IsBackground = true;
                t.Name = "Bounded helper";
                t.Start();
            }

            ~Worker()
            {
                try { _go.Set(); } catch (Exception) { }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool Step(WeakReference<Worker> self)
            {
                if (!self.TryGetTarget(out var w)) return false;
                try { w._job?.Invoke(); } catch (Exception) { }
                w._done.Set();
                return !w.Poisoned;
            }

            public bool Run(Action job, TimeSpan max, CancellationToken ct)
            {
                // Done is reset before the job is handed over, so a signal from an earlier job
                // cannot end this wait.
                _done.Reset();
                _job = job;
                _go.Set();
                try
                {
                    return _done.Wait(max, ct);   // OperationCanceledException if ct fires first
                }
                catch (OperationCanceledException) { return false; }
            }
        }
    }
}
