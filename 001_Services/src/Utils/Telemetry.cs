/*
 * Sends anonymous crash reports, performance warnings, breadcrumbs and session envelopes to an
 * error tracking service through one shared sink. Init builds the sink once under a lock, hooks
 * the process-wide exception events and begins a session, then attaches the dispatcher hook and UI
 * watchdog once a WPF Application exists; until a sink exists every reporting call does nothing.
 * Events must pass a feature flag, the EventsAllowed switch, a per-key rate limiter and a dedupe
 * store before they are sent on the thread pool. Crash handlers report each exception object once
 * and close the session as crashed; sessions roll over after 24 hours and close on process exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Services.Infrastructure;
using Services.Support;

namespace Services.Utils
{
    public static class Telemetry
    {
        public const long MemoryLimitBytes = 314572800L;
        public const double BackgroundCpuPercent = 25d;
        public const bool IsDebugBuild = false;

        public static readonly TimeSpan BackgroundCpuFor = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan SlowScreen = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan SlowScanCategory = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan UiBlocked = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan SessionRollover = TimeSpan.FromHours(24);

        /// <summary>
        /// Guards setup, teardown and session start and end; Event, Breadcrumb and NoteError read
        /// the static fields without it, copying them to locals first.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by object identity; entries go away when the exception is collected, so remembered
        /// exceptions are not kept alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Exception, object> Reported = new ConditionalWeakTable<Exception, object>();
        /// <summary>
        /// Start time per running scan category; entries leave on finish, on a "----" mark, or
        /// after an hour.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> RunningScanSteps = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gates events and unobserved-task reports; ResetForTests puts the default back.
        /// </summary>
        public static Func<bool> EventsAllowed = DefaultEventsAllowed;

        private static ITelemetrySink _sink;
        private static TelemetryRateLimiter _limiter;
        private static TelemetrySession _session;
        private static bool _sessionEnded;
        private static bool _hooked;
        private static Dispatcher _dispatcher;

        public static bool IsInitialized { get { return _sink != null; } }

        public static string ProcessName { get; private set; }

        public static string Release { get; private set; }

        public static string EnvironmentName { get; private set; }

        public static string AnonymousId { get; private set; }

        public static string LastScreen { get; private set; }

        public static event Action<string> ScreenWasShown;

        /// <summary>
        /// Later calls build nothing once a sink exists, and every failure is swallowed, so startup
        /// never throws from here.
        /// </summary>
        public static void Init(string dsn, string processName = null)
        {
            try
            {
                lock (Gate)
                {
                    if (_sink == null)
                    {
                        // Returning here also skips dispatcher attachment, so nothing is hooked
                        // while telemetry is switched off or has no DSN.
                        if (IsSwitchedOff() || string.IsNullOrWhiteSpace(dsn)) return;
                        string commit = GetHelpReport.ReadBuildCommit(AppDomain.CurrentDomain.BaseDirectory);
                        string process = processName ?? SafeEntryName();
                        string version = ServicesVersion();
                        string environment = PickEnvironment(commit != null, IsDebugBuild, MetadataEnvironment());
                        string anonymousId = ComputeAnonymousId();
                        CrashReporterClient client = new CrashReporterClient(dsn, BuildRelease(version, commit), environment, anonymousId, process);
                        CrashReporter.SetClient(client);
                        Start(new RavenTelemetrySink(client, dsn), process, BuildRelease(version, commit), environment, anonymousId, DefaultRateFile(process));
                        ResourceMonitor.Start();
                    }
                }
                // Runs on every call and outside the lock, so calling Init again after the WPF
                // Application exists can still attach the dispatcher hook.
                TryAttachCurrentDispatcher();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Installs the given sink without hooking process events or beginning a session; the
        /// dedupe store sits beside the rate file, or none is used when no rate file is given.
        /// </summary>
        public static void StartForTests(ITelemetrySink sink, string rateFile, string process = "Tests", string env = "Test")
        {
            lock (Gate)
            {
                _sink = sink;
                _limiter = new TelemetryRateLimiter(rateFile);
                ReportDedupe.UseForTests(rateFile == null ? null : Path.Combine(Path.GetDirectoryName(rateFile), "report-dedupe.json"));
                ProcessName = process;
                Release = BuildRelease("0.0.0.0", "test");
                EnvironmentName = env;
                AnonymousId = "test";
                _session = null;
                _sessionEnded = false;
                LastScreen = null;
                RunningScanSteps.Clear();
            }
        }

        /// <summary>
        /// Clears the sink and session but leaves _dispatcher and _hooked, so handlers attached
        /// earlier stay attached.
        /// </summary>
        public static void ResetForTests()
        {
            ReportDedupe.UseForTests(null);
            lock (Gate)
            {
                _sink = null;
                _limiter = null;
                _session = null;
                EventsAllowed = DefaultEventsAllowed;
                RunningScanSteps.Clear();
            }
        }

        private static void Start(ITelemetrySink sink, string name, string release, string env, string anon, string rateFile)
        {
            _sink = sink;
            ProcessName = name;
            Release = release;
            EnvironmentName = env;
            AnonymousId = anon;
            _limiter = new TelemetryRateLimiter(rateFile);
            // The process-wide handlers are added only once per process, so a later Start does not
            // report each crash twice.
            if (!_hooked)
            {
                _hooked = true;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
                TaskScheduler.UnobservedTaskException += OnUnobservedTask;
                // Ends the session as "exited" with wait set, which in the sink means a short
                // timeout.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => EndSession("exited", true);
            }
            BeginSession();
        }

        public static void TryAttachCurrentDispatcher()
        {
            try
            {
                Application app = Application.Current;
                // Needs both an Application and a sink; _dispatcher is set once under the lock, so
                // the handler and UiWatchdog are attached at most once.
                if (app == null || !IsInitialized) return;
                lock (Gate)
                {
                    if (_dispatcher != null) return;
                    _dispatcher = app.Dispatcher;
                }
                app.DispatcherUnhandledException += OnDispatcherUnhandled;
                UiWatchdog.Start(app.Dispatcher);
            }
            catch (Exception)
            {
            }
        }

        public static void Breadcrumb(string category, string message, IDictionary<string, string> data = null)
        {
            // Read once into a local so a concurrent reset cannot null it between the check and
            // the call.
            ITelemetrySink sink = _sink;
            if (sink == null) return;
            try
            {
                sink.Breadcrumb(category, message, data);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True means queued, not delivered. False for a missing sink or kind, the "perfevents"
        /// flag off, EventsAllowed false, an exhausted rate limit or a repeated key.
        /// </summary>
        public static bool Event(string kind, string message, IDictionary<string, string> data = null, string subject = null)
        {
            ITelemetrySink sink = _sink;
            if (sink == null || string.IsNullOrEmpty(kind)) return false;
            try
            {
                if (!FeatureFlags.IsOn("perfevents") || !EventsAllowed()) return false;
                // Limits apply per kind and subject: kind "slow_screen" with subject "Settings"
                // uses key "slow_screen:Settings", so one slow screen does not use up another
                // screen's allowance.
                string key = string.IsNullOrEmpty(subject) ? kind : kind + ":" + subject;
                if (_limiter == null || !_limiter.TryTake(key, DateTime.Now)) return false;
                if (!ReportDedupe.AllowKey("event|" + key)) return false;
                // Copied so the added keys never change the caller's dictionary and the background
                // send owns its data.
                Dictionary<string, string> extra = data != null ? new Dictionary<string, string>(data) : new Dictionary<string, string>();
                extra["process"] = ProcessName ?? "";
                // A caller-supplied "last_screen" wins over the tracked one.
                if (LastScreen != null && !extra.ContainsKey("last_screen")) extra["last_screen"] = LastScreen;
                try
                {
                    // Whole minutes since process start, truncated; if the start time cannot be
                    // read the key is left out.
                    extra["uptime_min"] = ((int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMinutes).ToString();
                }
                catch (Exception)
                {
                }
                Task.Run(() =>
                {
                    try
                    {
                        sink.CaptureEvent(kind, message, extra);
                    }
                    catch (Exception)
                    {
                    }
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void NoteError()
        {
            // Interlocked because errors can be noted from any thread; with no session the call
            // does nothing.
            TelemetrySession session = _session;
            if (session != null) Interlocked.Increment(ref session.Errors);
        }

        public static void ScreenOpening(string key)
        {
            if (!IsInitialized) return;
            // Set before the breadcrumb so events raised while the screen loads carry its key.
            LastScreen = key;
            Breadcrumb("screen", key);
        }

        public static void ScreenShown(string key, Stopwatch sinceOpening)
        {
            try
            {
                // Subscribers are told even when telemetry is not initialized.
                ScreenWasShown?.Invoke(key);
            }
            catch (Exception)
            {
            }
            if (!IsInitialized || sinceOpening == null) return;
            try
            {
                Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                if (dispatcher == null)
                {
                    ScreenOpened(key, sinceOpening.Elapsed);
                    return;
                }
                // Queued at Loaded priority so the still-running stopwatch is read after already
                // queued work of higher priority, such as layout and rendering; off a dispatcher
                // thread it is read at once.
                dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ScreenOpened(key, sinceOpening.Elapsed)));
            }
            catch (Exception)
            {
            }
        }

        public static bool ScreenOpened(string key, TimeSpan took)
        {
            // Only times strictly over one second report. Example: key "Cleanup:Browsers" taking
            // 2.5 s gives screen "Cleanup", message "took 2.5 s", ms "2500", and subject
            // "Cleanup", so all variants of a screen share one limit.
            if (took <= SlowScreen || string.IsNullOrEmpty(key)) return false;
            string screen = key.Split(':')[0];
            return Event("slow_screen",
                "Screen '" + screen + "' took " + took.TotalSeconds.ToString("0.0") + " s to open",
                new Dictionary<string, string> { { "screen", key }, { "ms", ((int)took.TotalMilliseconds).ToString() } },
                screen);
        }

        public static void ScanStepStarted(string category)
        {
            if (!IsInitialized || string.IsNullOrEmpty(category)) return;
            RunningScanSteps[category] = DateTime.UtcNow;
            Breadcrumb("scan", category + " started");
        }

        public static bool ScanStepFinished(string category, TimeSpan took, int items)
        {
            if (!IsInitialized || string.IsNullOrEmpty(category)) return false;
            DateTime started;
            // Only clears the running entry and leaves a breadcrumb with seconds and item count;
            // the result is false in every case.
            RunningScanSteps.TryRemove(category, out started);
            Breadcrumb("scan", category + " done",
                new Dictionary<string, string> { { "seconds", took.TotalSeconds.ToString("0.0") }, { "items", items.ToString() } });
            return false;
        }

        public static TimeSpan SlowLimitFor(string category)
        {
            try
            {
                // If the watchdog lookup throws, the two-minute default is used.
                return ScanWatchdog.Limits.For(category).Soft;
            }
            catch (Exception)
            {
                return SlowScanCategory;
            }
        }

        public static void ScanMark(string text)
        {
            if (!IsInitialized) return;
            // A text starting with four dashes clears every running step at once.
            if (text != null && text.StartsWith("----")) RunningScanSteps.Clear();
            Breadcrumb("scan", text);
        }

        public static bool IsUiStall(TimeSpan took, TimeSpan maxWatchdogGap)
        {
            // Example: a 3 s block whose largest watchdog gap was 0.4 s is a stall; with a 2 s gap
            // it is not, and no block of 2 s or less ever is.
            return took > UiBlocked && maxWatchdogGap < TimeSpan.FromSeconds(1.5);
        }

        internal static void CheckRunningScanSteps(DateTime utcNow)
        {
            // Loops over a snapshot while removing; steps running longer than an hour are dropped
            // without any report.
            foreach (KeyValuePair<string, DateTime> step in RunningScanSteps.ToList())
            {
                if (utcNow - step.Value > TimeSpan.FromHours(1))
                {
                    DateTime started;
                    RunningScanSteps.TryRemove(step.Key, out started);
                }
            }
        }

        internal static bool FirstReport(Exception ex)
        {
            // True the first time an exception object is seen, so one exception reaching several
            // handlers is sent once; null always passes. The lock makes check and add one step,
            // since Add throws on a key already present.
            if (ex == null) return true;
            lock (Reported)
            {
                object seen;
                if (Reported.TryGetValue(ex, out seen)) return false;
                Reported.Add(ex, true);
                return true;
            }
        }

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // A thrown non-Exception object is wrapped so it can still be reported.
                Exception ex = e.ExceptionObject as Exception ?? new Exception("Non-exception thrown: " + e.ExceptionObject?.ToString());
                if (FirstReport(ex) && ReportDedupe.Allow(ex)) _sink?.CaptureException(ex, true, "appdomain");
                // Only a terminating exception closes the session as crashed.
                if (e.IsTerminating) EndSession("crashed", true);
            }
            catch (Exception)
            {
            }
        }

        private static void OnDispatcherUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // An exception another handler already marked handled is neither reported nor ends
                // the session.
                if (e.Handled) return;
                if (FirstReport(e.Exception) && ReportDedupe.Allow(e.Exception)) _sink?.CaptureException(e.Exception, true, "dispatcher");
                EndSession("crashed", true);
            }
            catch (Exception)
            {
            }
        }

        private static void OnUnobservedTask(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                AggregateException flattened = e.Exception?.Flatten();
                // A single inner exception is reported alone; several stay together in the
                // flattened aggregate.
                Exception inner = flattened?.InnerExceptions.Count == 1 ? flattened.InnerExceptions[0] : flattened;
                if (inner == null) return;
                // Counted on the session even when the report is then filtered out.
                NoteError();
                if (!EventsAllowed() || !FirstReport(inner) || !ReportDedupe.Allow(inner)) return;
                ITelemetrySink sink = _sink;
                Task.Run(() =>
                {
                    try
                    {
                        sink?.CaptureException(inner, false, "unobserved_task");
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both callers hold Gate. Replaces the current session and sends its opening envelope on
        /// the thread pool; the envelope is built before Init is set false and Seq is raised, so
        /// later envelopes of this session differ in both.
        /// </summary>
        private static void BeginSession()
        {
            TelemetrySession session = new TelemetrySession { Did = AnonymousId, Release = Release, Environment = EnvironmentName };
            _session = session;
            _sessionEnded = false;
            string envelope = session.ToEnvelope(DateTime.UtcNow);
            session.Init = false;
            session.Seq++;
            ITelemetrySink sink = _sink;
            Task.Run(() =>
            {
                try
                {
                    sink?.SendSession(envelope, false);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The ended flag is set under the lock, so a crash handler and process exit racing here
        /// send only one closing envelope; the send itself runs outside the lock.
        /// </summary>
        public static void EndSession(string status, bool wait)
        {
            try
            {
                TelemetrySession session;
                lock (Gate)
                {
                    session = _session;
                    if (session == null || _sessionEnded) return;
                    _sessionEnded = true;
                }
                session.Status = status;
                _sink?.SendSession(session.ToEnvelope(DateTime.UtcNow), wait);
            }
            catch (Exception)
            {
            }
        }

        internal static void RolloverSessionIfDue(DateTime utcNow)
        {
            TelemetrySession session = _session;
            // Nothing happens without a live session or before 24 hours since it started; then the
            // old session closes as "exited" without waiting and a new one begins.
            if (session == null || _sessionEnded || utcNow - session.StartedUtc < SessionRollover) return;
            EndSession("exited", false);
            lock (Gate)
            {
                BeginSession();
            }
        }

        public static string BuildRelease(string version, string commit)
        {
            return "dralerel@" + (string.IsNullOrWhiteSpace(version) ? "0.0.0.0" : version.Trim())
                + (string.IsNullOrWhiteSpace(commit) ? "" : "+" + commit.Trim());
        }

        public static string PickEnvironment(bool hasBuildCommit, bool debugBuild, string metadataEnvironment)
        {
            // A build commit or debug build means "Test"; otherwise only metadata equal to "test"
            // in any case does, and everything else is "Production".
            if (hasBuildCommit | debugBuild) return "Test";
            if (string.Equals(metadataEnvironment, "Test", StringComparison.OrdinalIgnoreCase)) return "Test";
            return "Production";
        }

        private static string MetadataEnvironment()
        {
            try
            {
                foreach (AssemblyMetadataAttribute attribute in typeof(Telemetry).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    // The first non-blank SentryEnvironment entry wins; null on failure, which
                    // PickEnvironment treats as production.
                    if (attribute.Key == "SentryEnvironment" && !string.IsNullOrWhiteSpace(attribute.Value)) return attribute.Value;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string ServicesVersion()
        {
            try
            {
                // Null on failure, which BuildRelease turns into 0.0.0.0.
                return FileVersionInfo.GetVersionInfo(typeof(Telemetry).Assembly.Location).FileVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeEntryName()
        {
            try
            {
                return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location ?? "") ?? "unknown";
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        private static bool IsSwitchedOff()
        {
            string value = Environment.GetEnvironmentVariable("DRALEREL_TELEMETRY");
            // Only "off", "false" (any case) or "0" switch telemetry off; unset, empty or other
            // values leave it on.
            return value != null && (value.Equals("off", StringComparison.OrdinalIgnoreCase) || value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase));
        }

        private static string DefaultRateFile(string process)
        {
            try
            {
                // One file per process name under the local application data folder; null if the
                // path cannot be built.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "telemetry-" + process + ".txt");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ComputeAnonymousId()
        {
            string machineId = null;
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same value;
                // the machine name is used when the value is missing or unreadable.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                {
                    machineId = key?.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(machineId)) machineId = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 of a fixed prefix plus the machine value, keeping the first 8 bytes as
                // 16 lowercase hex digits, so the same machine always yields the same id.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("dralerel-telemetry:" + machineId));
                return string.Concat(hash.Take(8).Select(b => b.ToString("x2")));
            }
        }

        private static bool DefaultEventsAllowed()
        {
            // The Test environment always allows events; otherwise CrashReporter's
            // silent-reporting setting decides.
            if (EnvironmentName == "Test") return true;
            return CrashReporter.SilentReportingEnabled();
        }
    }
}
