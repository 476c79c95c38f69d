/*
 * Holds machine-changing service requests made on the UI thread while the window starts, and sends
 * them later in their order of arrival. Begin records the UI thread and arms a timer; TryHold
 * queues a holdable request in Held and answers "held"; WindowShown, from the window or the timer,
 * ends holding, starts SendHeld on a background thread and starts the work queued by AfterWindow.
 * Shared state sits behind Gate, and _sending keeps later holdable requests from any thread in the
 * same queue until it drains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Startup;

namespace Services.Admin
{
    /// <summary>
    /// Requests that must not race the first display.
    ///
    /// While the window is starting, the requests that change something on the machine are held and
    /// answered "held"; once the window has shown (or <see cref="SendAtLatest"/> has passed) they are
    /// sent in order on a background thread, and work queued with <see cref="AfterWindow"/> is started.
    /// </summary>
    public static class StartupHold
    {
        /// <summary>
        /// What is held: the requests that change something on the machine and that the startup
        /// sends.
        /// </summary>
        public static readonly HashSet<string> Holdable = new HashSet<string>(StringComparer.Ordinal) {
            "RegisterTask", "DeleteTask", "EnsureTasks", "SetHklmValue", "SetServiceState", "FixAcl",
            "MigrateLegacyMachineKey", "SetLicenseState", "RecheckLicense", "SetLicenseValue",
            "SetContextMenu", "ModeHoldValue"
        };

        /// <summary>How long held requests keep being retried while the service doesn't answer.</summary>
        public static TimeSpan WaitForService = TimeSpan.FromMinutes(2);
        /// <summary>At most this far before they are sent regardless of whether the window has shown.</summary>
        public static TimeSpan SendAtLatest = TimeSpan.FromSeconds(60);

        private static readonly object Gate = new object();
        private static readonly List<Action> Deferred = new List<Action>();
        private static readonly List<AdminRequest> Held = new List<AdminRequest>();
        /// <summary>
        /// Only requests made on this thread are held while starting; other threads send at once.
        /// </summary>
        private static int _uiThreadId;
        private static volatile bool _holding;
        /// <summary>
        /// True while SendHeld still has requests; holdable requests from any thread join the queue
        /// meanwhile so they don't overtake older ones.
        /// </summary>
        private static volatile bool _sending;
        /// <summary>
        /// Fires WindowShown once after SendAtLatest if the window hasn't shown first.
        /// </summary>
        private static Timer _latest;

        /// <summary>
        /// SendNow, Log and StartDeferred are delegates so sending, logging and starting background
        /// work can be replaced; SendHeld sends each request through SendNow.
        /// </summary>
        public static Func<AdminRequest, AdminResponse> SendNow = r => AdminChannel.SendWithoutHold(r);

        public static Action<string> Log = t => {
            try { AdminChannel.Log(t); } catch (Exception) { }
        };

        /// <summary>
        /// Each piece of work runs on the thread pool; an exception is logged and goes no further.
        /// </summary>
        public static Action<Action> StartDeferred = work => {
            Task.Run(() => {
                try {
                    work();
                } catch (Exception e) {
                    Log("[Startup] background work after the window failed: " + e.GetType().Name + ": " + e.Message);
                }
            });
        };

        public static bool Holding { get { return _holding; } }

        /// <summary>Starts holding; called on the UI thread as the window starts.</summary>
        public static void Begin()
        {
            lock (Gate) {
                _uiThreadId = Thread.CurrentThread.ManagedThreadId;
                _holding = true;
                // Calling Begin again replaces any earlier timer and restarts the deadline.
                try { _latest?.Dispose(); } catch (Exception) { }
                _latest = new Timer(_ => WindowShown(), null, SendAtLatest, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>The pure policy: should the request be held right now?</summary>
        public static bool ShouldHold(AdminRequest r, bool holding, bool onUiThread)
        {
            // All conditions must hold; a null request or command is never held.
            return holding && onUiThread && r != null && r.Command != null && Holdable.Contains(r.Command);
        }

        /// <summary>
        /// Returns what to send back now, or null to send the request now. While the held requests
        /// are being sent, a holdable request joins them so the order is kept.
        /// </summary>
        public static AdminResponse TryHold(AdminRequest r)
        {
            // A first check without the lock; the state is checked again under Gate, because
            // WindowShown or SendHeld may have ended holding and sending in between.
            if (!(_sending && r?.Command != null && Holdable.Contains(r.Command)) &&
                !ShouldHold(r, _holding, Thread.CurrentThread.ManagedThreadId == _uiThreadId)) {
                return null;
            }

            lock (Gate) {
                if (!_holding && !_sending) return null;
                Held.Add(r);
            }

            try {
                if (StartupTiming.Active) {
                    StartupTiming.Mark("service request " + r.Command + " held until the window shows");
                }
            } catch (Exception) { }
            // The caller gets success with the message "held", not the service's answer; a later
            // refusal is only logged by SendHeld.
            return AdminResponse.Success("held");
        }

        /// <summary>The last held licence value of that name, or null.</summary>
        public static AdminRequest HeldLicenseValue(string name)
        {
            lock (Gate) {
                // The last match wins, so a value set twice while held reads as its newer value.
                return Held.LastOrDefault(h =>
                    h.Command == "SetLicenseValue" && string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Runs the work in the background once the window has shown.</summary>
        public static void AfterWindow(Action work)
        {
            if (work == null) return;
            lock (Gate) {
                // Work queued before the window shows waits for WindowShown; afterwards it starts
                // at once.
                if (_holding) {
                    Deferred.Add(work);
                    return;
                }
            }
            StartDeferred(work);
        }

        /// <summary>Stops holding, sends what was held and starts the deferred work.</summary>
        public static void WindowShown()
        {
            List<Action> deferred;
            bool anyHeld;
            lock (Gate) {
                // Only the first call acts, so the window and the timer can both call it.
                if (!_holding) return;
                _holding = false;
                try { _latest?.Dispose(); } catch (Exception) { }
                _latest = null;
                deferred = new List<Action>(Deferred);
                Deferred.Clear();
                anyHeld = Held.Count > 0;
                // _sending is set under the same lock that ends holding, so no holdable request
                // slips between the two.
                if (anyHeld) _sending = true;
            }

            if (anyHeld) {
                new Thread(SendHeld) { IsBackground = true, Name = "DraleRel held service requests" }.Start();
            }
            foreach (var work in deferred) {
                StartDeferred(work);
            }
        }

        /// <summary>Sends the held requests in order, retrying each until the service answers or
        /// <see cref="WaitForService"/> has passed.</summary>
        public static void SendHeld()
        {
            // The deadline covers the whole queue, not each request: once it has passed, each
            // remaining request is tried just once. With two minutes and a two-second pause, an
            // unanswered first request is tried about 60 times.
            var deadline = DateTime.UtcNow + WaitForService;
            int sent = 0, refused = 0;
            while (true) {
                AdminRequest request;
                lock (Gate) {
                    if (Held.Count == 0) {
                        // _sending is cleared only when the queue is empty, under the lock TryHold
                        // checks again.
                        _sending = false;
                        break;
                    }
                    // The request is read but not removed, so a request added meanwhile goes after
                    // it.
                    request = Held[0];
                }

                AdminResponse response = null;
                while (true) {
                    try {
                        response = SendNow(request);
                    } catch (Exception) {
                        response = null;
                    }
                    if (response != null || DateTime.UtcNow >= deadline) break;
                    Thread.Sleep(2000);
                }

                lock (Gate) {
                    // Removed whatever the outcome, so an unanswered or refused request is not
                    // tried again.
                    Held.Remove(request);
                }

                if (response == null) {
                    Log("[Admin] held request " + request.Command + " " + request.Name + ": the DraleRel service didn't answer");
                } else if (response.Ok) {
                    sent++;
                } else {
                    refused++;
                    Log("[Admin] held request " + request.Command + " " + request.Name + ": " + response.Code + " " + response.Message);
                }
            }
            Log("[Admin] sent " + sent + " request(s) held while starting" + (refused > 0 ? ", " + refused + " refused" : ""));
        }

        public static void ResetForTests()
        {
            // Clears both queues and both flags and drops the timer.
            lock (Gate) { Held.Clear(); Deferred.Clear(); _holding = false; _sending = false;
                _uiThreadId = 0;
                try { _latest?.Dispose(); } catch (Exception) { }; _latest = null;
            }
        }
    }
}
