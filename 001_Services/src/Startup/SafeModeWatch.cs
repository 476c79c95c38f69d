/*
 * Polls a supplied on/off check and calls back only on transitions. The first Poll just records a
 * baseline, so Start's immediate poll sets the starting state without a callback. A timer then
 * repeats Poll at the chosen interval, and Dispose stops it.
 */
using System;
using System.Threading;

namespace Services.Startup
{
    /// <summary>
    /// Watches the safe-mode flag: <see cref="Poll"/> runs now and then, and each time the flag shows up or goes away
    /// the callback is told.
    /// </summary>
    public sealed class SafeModeWatch : IDisposable
    {
        public SafeModeWatch(Func<bool> isOn, Action<bool> changed)
        {
            _isOn = isOn;
            _changed = changed;
        }

        /// <summary>
        /// Starts polling every <paramref name="interval"/> (30 seconds by default). Polls once right away too.
        /// </summary>
        public void Start(TimeSpan? interval = null)
        {
            var every = interval ?? TimeSpan.FromSeconds(30);
            Poll();
            _timer = new Timer(_ => Poll(), null, every, every);
        }

        /// <summary>Looks at the flag once and reports a change (off &gt; on, or on &gt; off) — if there was one — to the callback. Returns true when there was.</summary>
        public bool Poll()
        {
            bool on;
            bool changed;
            lock (_gate)
            {
                // An exception from the check counts as off rather than stopping the watch.
                try { on = _isOn(); }
                catch (Exception) { on = false; }
                // With no earlier reading (_last null), nothing is reported. For example, readings
                // off, off, on, on report only the third.
                changed = _last.HasValue && _last.Value != on;
                _last = on;
            }
            // The callback runs outside the lock, and its exceptions are swallowed so a failing
            // handler cannot stop the timer's polling.
            if (changed) { try { _changed(on); } catch (Exception) { } }
            return changed;
        }

        public void Dispose()
        {
            try { _timer?.Dispose(); }
            catch (Exception) { }
        }

        readonly Func<bool> _isOn;
        readonly Action<bool> _changed;
        readonly object _gate = new object();
        bool? _last;
        Timer _timer;
    }
}
