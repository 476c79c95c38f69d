/*
 * Notices when the UI thread stops answering. A background thread posts a no-op to the dispatcher
 * every Beat and waits for it to run; when it takes longer than Telemetry.UiBlocked, the block is
 * reported as a "ui_blocked" event once it ends. The watchdog's own gaps are measured too: when the
 * watchdog itself was held up (the PC slept, or the whole process was frozen), Telemetry.IsUiStall
 * refuses the block, so only real UI stalls are reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace Services.Utils
{
    public static class UiWatchdog
    {
        /// <summary>How often the UI thread is pinged, and how often the watchdog looks while it waits.</summary>
        private static readonly TimeSpan Beat = TimeSpan.FromMilliseconds(250);

        private static readonly object _gate = new object();
        private static Thread _thread;

        /// <summary>Starts watching this dispatcher; once per process, later calls do nothing.</summary>
        public static void Start(Dispatcher dispatcher)
        {
            if (dispatcher == null) return;
            lock (_gate)
            {
                if (_thread != null) return;
                _thread = new Thread(() => Run(dispatcher)) { IsBackground = true, Name = "UiWatchdog", Priority = ThreadPriority.AboveNormal };
                _thread.Start();
            }
        }

        private static void Run(Dispatcher dispatcher)
        {
            var answered = new ManualResetEventSlim(false);
            while (!dispatcher.HasShutdownStarted)
            {
                try
                {
                    answered.Reset();
                    var sw = Stopwatch.StartNew();
                    dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => answered.Set()));
                    // The largest gap between two of the watchdog's own wake-ups while it waited.
                    var maxGap = TimeSpan.Zero;
                    var last = sw.Elapsed;
                    while (!answered.Wait(Beat))
                    {
                        if (dispatcher.HasShutdownStarted) return;
                        var t = sw.Elapsed;
                        if (t - last > maxGap) maxGap = t - last;
                        last = t;
                    }
                    var took = sw.Elapsed;
                    if (Telemetry.IsUiStall(took, maxGap))
                        Telemetry.Event("ui_blocked",
                            "UI thread blocked for " + took.TotalSeconds.ToString("0.0") + " s",
                            new Dictionary<string, string> { { "ms", ((int)took.TotalMilliseconds).ToString() }, { "screen", Telemetry.LastScreen ?? "" } },
                            Telemetry.LastScreen);
                    Thread.Sleep(Beat);
                }
                catch (Exception)
                {
                    // A dispatcher that is gone ends the watch; anything else waits a beat and tries
                    // again.
                    if (dispatcher.HasShutdownStarted) return;
                    Thread.Sleep(Beat);
                }
            }
        }
    }
}
