/*
 * The one pause switch every scan loop looks at. Pause closes the gate and Resume opens it again;
 * WaitWhilePaused blocks the calling scan thread until the gate is open, so a scan finishes the
 * item it is on and then waits. IsPaused lets the scan watchdog leave held time off the clock.
 */
using System.Threading;

namespace Services.Utils
{
    /// <summary>
    /// Process-wide: one paused scan holds every scan loop in this process.
    /// </summary>
    public static class ScanPauseGate
    {
        /// <summary>Set means open: scans run. Starts open.</summary>
        private static readonly ManualResetEventSlim _open = new ManualResetEventSlim(true);

        /// <summary>True while the scan is held.</summary>
        public static bool IsPaused { get { return !_open.IsSet; } }

        /// <summary>Holds the scans at their next WaitWhilePaused.</summary>
        public static void Pause()
        {
            _open.Reset();
        }

        /// <summary>Lets held scans go on. Harmless when nothing is held.</summary>
        public static void Resume()
        {
            _open.Set();
        }

        /// <summary>Returns at once when not paused; otherwise blocks until Resume.</summary>
        public static void WaitWhilePaused()
        {
            _open.Wait();
        }
    }
}
