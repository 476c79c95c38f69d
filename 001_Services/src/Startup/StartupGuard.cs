/*
 * Tracks startup progress in a JSON state file so that the next launch can tell whether the
 * previous one died before its window appeared. Begin reads the previous state, builds the new one
 * with NextState and decides on safe mode. Stage records progress, and StartWatchdog reports a
 * window that is late. MarkWindowShown stops the watchdog and starts a timer that later calls
 * MarkHealthy. MarkHealthy, MarkCleanExit and RepairDone each reset the crash count, but only
 * RepairDone clears pending safe mode. All mutable state is guarded by _gate, and every public
 * entry swallows its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.DiskHealth;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Utils;
using CrashReporter = Services.Infrastructure.CrashReporter;

namespace Services.Startup
{
	/// <summary>
	/// Keeps a bad update or bad definition file from leaving SpyZooka
	/// unable to start.
	///
	/// Startup records where it's up to. If the start is still marked
	/// running when the next one begins, the last start died before the
	/// window appeared. Two of those in a row opens a safe mode, in which
	/// scanning is switched off until the data files check out.
	/// </summary>
	public static class StartupGuard
	{
		/// <summary>
		/// How many crashed starts in a row before safe mode.
		/// </summary>
		public const int CrashesForSafeMode = 2;

		/// <summary>
		/// How long after the window appears the start is treated as proven.
		/// </summary>
		public static TimeSpan HealthyAfter = TimeSpan.FromMinutes(2);

		/// <summary>
		/// How long the window may take to appear before the start is
		/// reported as slow or stuck.
		/// </summary>
		public static TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Settable; both Read and Write use whatever path it holds at the time of the call.
		/// </summary>
		public static string StateFile
		{
			get;
			set;
		} = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "startup-state.json");

		public static bool SafeMode
		{
			get;
			private set;
		}

		public static bool FilesRebuilt
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers cannot change the recorded list. It is
		/// empty before Begin runs.
		/// </summary>
		public static List<string> CrashStages
		{
			get
			{
				lock (_gate)
				{
					return new List<string>(_state?.CrashStages ?? new List<string>());
				}
			}
		}

		/// <summary>
		/// Begin sets this to the new state's count, which already includes the previous crash. It
		/// is 0 after a clean or healthy previous start.
		/// </summary>
		public static int PreviousCrashedStarts
		{
			get;
			private set;
		}

		/// <summary>
		/// The stage the previous start reached before it died; null when that start did not crash.
		/// </summary>
		public static string PreviousCrashStage
		{
			get;
			private set;
		}

		public static string CurrentStage
		{
			get
			{
				lock (_gate)
				{
					return _state?.Stage;
				}
			}
		}

		/// <summary>
		/// The features forced off in safe mode.
		/// </summary>
		public static readonly string[] SafeModeOffFeatures = SafeModeRules.ForcedOff(true, false);

		public static bool WindowWasShown
		{
			get
			{
				lock (_gate)
				{
					return _windowShown;
				}
			}
		}

		/// <summary>
		/// Decides this start's safe mode off the recorded state.
		///
		/// A start still marked Running when the next one begins died before
		/// the window appeared. That's the whole signal.
		/// </summary>
		public static State NextState(State previous, DateTime nowUtc, string version, out bool safeMode, out bool previousCrashed)
		{
			// A missing or unreadable file arrives as null and is treated as a fresh State, which
			// counts as no crash.
			var prev = previous ?? new State();
			// A start counts as crashed only if it was still Running and never reached Healthy. A
			// start that passed HealthyAfter and died later does not count, and neither does one
			// that ended through MarkCleanExit.
			previousCrashed = prev.Running && !prev.Healthy;

			// The count is consecutive. For example, a previous CrashedStarts of 1 plus this crash
			// gives 2, which meets CrashesForSafeMode. A non-crashed previous start resets the
			// count to 0.
			var crashedStarts = previousCrashed ? prev.CrashedStarts + 1 : 0;
			// Appends the crashed start's stage, or "?" when none was recorded, and keeps only the
			// last five. For example, stages [a,b,c,d,e] plus f become [b,c,d,e,f]. A non-crashed
			// previous start empties the list.
			var s = new State
			{
				Running = true,
				Healthy = false,
				StartedUtc = nowUtc,
				Version = version,
				Stage = "start",
				CrashedStarts = crashedStarts,
				CrashStages = previousCrashed
					// Keep the last few stages, oldest first. One crash is noise;
					// the pattern across crashes is what points at the fault.
					? (prev.CrashStages ?? new List<string>()).Concat(new[] { prev.Stage ?? "?" }).Reverse().Take(5).Reverse().ToList()
					: new List<string>()
			};
			// Pending safe mode is sticky: once set, it carries forward through every later start,
			// healthy or clean, until RepairDone clears it.
			s.SafeModePending = prev.SafeModePending || s.CrashedStarts >= CrashesForSafeMode;
			safeMode = s.SafeModePending;
			return s;
		}

		/// <summary>
		/// Records that a start is underway and decides this start's safe
		/// mode.
		///
		/// A start that was still marked running when this one begins died
		/// before the window appeared. After two of those in a row, safe
		/// mode comes on.
		/// </summary>
		public static void Begin(string version)
		{
			StartupTiming.Mark("startup checks begin");
			try
			{
				bool safe;
				bool crashed;
				lock (_gate)
				{
					// Reading, computing and writing all happen under one lock, so Stage or
					// MarkHealthy cannot write in between.
					var previous = Read();
					_state = NextState(previous, DateTime.UtcNow, version, out safe, out crashed);
					_beganUtc = DateTime.UtcNow;
					_windowShown = false;
					SafeMode = safe;
					PreviousCrashedStarts = _state.CrashedStarts;
					// Taken from the previous state, because the new state's Stage is already
					// "start".
					PreviousCrashStage = crashed ? previous?.Stage : null;
					Write(_state);
				}
				if (crashed)
				{
					Log("[Startup] the previous start crashed at stage '" + PreviousCrashStage + "' (" + PreviousCrashedStarts + " in a row)");
				}
				if (safe)
				{
					FilesRebuilt = false;

					// Forces the safe-mode feature set off before later startup work runs;
					// FilesChecked may swap in a different set afterwards.
					FeatureFlags.SetForcedOff(SafeModeRules.ForcedOff(true, false));
					SafeModeFlag.Set(_state.CrashedStarts + " crashed starts: " + string.Join(" | ", _state.CrashStages));
					lock (_gate)
					{
						_flagTouch?.Dispose();
						// Re-sets the flag every hour while SafeMode is still true, with the first
						// tick an hour after Begin. RepairDone disposes this timer.
						_flagTouch = new Timer(_ =>
						{
							if (SafeMode) SafeModeFlag.Set("still open in safe mode");
						}, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
					}
					Log("[Startup] SAFE MODE: crashed starts " + string.Join(" | ", _state.CrashStages));
					Report("SpyZooka started in safe mode",
						"Crashed starts in a row: " + _state.CrashedStarts
						+ ". Stages reached: " + string.Join(" | ", _state.CrashStages)
						+ ". Version " + version);
				}
				else
				{
					// A start outside safe mode clears any flag left by an earlier start.
					SafeModeFlag.Clear();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Where the start has got to, so a crashed start can be told apart
		/// by the stage it reached.
		/// </summary>
		public static void Stage(string name)
		{
			StartupTiming.Mark(name);
			try
			{
				lock (_gate)
				{
					// Does nothing before Begin or after MarkHealthy, so a healthy start's file
					// keeps its last recorded stage.
					if (_state == null || _state.Healthy) return;
					_state.Stage = name;
					// Each stage goes straight to disk, so a crash immediately afterwards still
					// shows where the start had got to.
					Write(_state);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reports a start that's alive but slow, so it turns up somewhere.
		/// </summary>
		public static void StartWatchdog(TimeSpan? timeout = null, Action<string, TimeSpan> onStuck = null)
		{
			try
			{
				// The timer fires once, limit after this call rather than after Begin.
				var limit = timeout ?? WatchdogTimeout;
				onStuck = onStuck ?? ((stage, elapsed) =>
				{
					Log("[Startup] window not shown after " + (int)elapsed.TotalSeconds + " s; stuck at '" + stage + "'");
					Report("SpyZooka startup is slow or stuck",
						"The window was not shown within " + (int)limit.TotalSeconds
						+ " s. Stuck at stage: " + stage + ". Elapsed " + (int)elapsed.TotalSeconds + " s.");
					// MarkWindowShown reads and clears this flag to send a follow-up report with
					// the actual time taken.
					lock (_gate) _slowReported = true;
				});
				var began = DateTime.UtcNow;
				lock (_gate)
				{
					// Calling again replaces any earlier watchdog, so only one can fire.
					_watchdog?.Dispose();
					_watchdog = new Timer(_ =>
					{
						string stage;
						bool shown;
						lock (_gate)
						{
							// Both values are read under the lock, and onStuck runs outside it so
							// that logging and reporting do not hold up other startup calls.
							shown = _windowShown;
							stage = _state?.Stage ?? "before startup state";
						}
						if (!shown)
						{
							try
							{
								onStuck(stage, DateTime.UtcNow - began);
							}
							catch (Exception)
							{
							}
						}
					}, null, limit, Timeout.InfiniteTimeSpan);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Called once the main window has been shown. Clears the crash
		/// counter after a delay, so a window that appears and then
		/// crashes still counts as a crashed start.
		/// </summary>
		public static void MarkWindowShown()
		{
			lock (_gate)
			{
				_windowShown = true;
				// The deadline is met; don't let it fire later and report a
				// start that the user already has a window from.
				try { _watchdog?.Dispose(); } catch (Exception) { }
				_watchdog = null;
			}
			// Recorded after the watchdog stops. Until MarkHealthy runs, this is the stage a later
			// crash would show.
			Stage("window shown");

			// Lifts the wizard's hold right away.
			try
			{
				// Each step below has its own try, so the hold is lifted even if timing or
				// reporting fails.
				Services.Admin.StartupHold.WindowShown();
			}
			catch (Exception)
			{
			}

			try
			{
				string version;
				lock (_gate)
				{
					version = _state?.Version ?? "";
				}
				var seconds = StartupTiming.Finish(version);
				bool slow;
				lock (_gate)
				{
					// Reading and resetting the flag together means one watchdog report leads to
					// at most one follow-up report.
					slow = _slowReported;
					_slowReported = false;
				}
				if (slow)
				{
					Report("SpyZooka startup was slow",
						"The window was shown after " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s. "
						+ StartupTiming.Summary(8));
				}
			}
			catch (Exception)
			{
			}

			try
			{
				lock (_gate)
				{
					_healthy?.Dispose();
					// The crash count is cleared only HealthyAfter (two minutes by default) after
					// the window appears, so a crash before then still counts. A repeat call
					// restarts the delay.
					_healthy = new Timer(_ => MarkHealthy(), null, HealthyAfter, Timeout.InfiniteTimeSpan);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Timer callback, so nothing may escape from here.
		/// </summary>
		public static void MarkHealthy()
		{
			try
			{
				lock (_gate)
				{
					if (_state == null) return;
					// Healthy stays true for the rest of this run, which also stops Stage from
					// writing.
					_state.Healthy = true;
					_state.CrashedStarts = 0;
					_state.CrashStages = new List<string>();
					Write(_state);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The user asked to close SpyZooka. That's the opposite of a crash,
		/// so the counter is cleared outright and the start is marked as no
		/// longer running, which the next start doesn't count as a crash.
		/// </summary>
		public static void MarkCleanExit()
		{
			try
			{
				lock (_gate)
				{
					if (_state == null) return;
					// NextState checks Running, so setting it false keeps the next start from
					// counting as a crash. SafeModePending is left unchanged.
					_state.Running = false;
					_state.CrashedStarts = 0;
					_state.CrashStages = new List<string>();
					_state.Stage = "exited";
					Write(_state);
				}
			}
			catch (Exception)
			{
			}
		}

		public static void FilesChecked(ICollection<DataFileCheck.Finding> recheck)
		{
			try
			{
				// Acts at most once per safe-mode start; outside safe mode nothing changes.
				if (!SafeMode || FilesRebuilt)
				{
					return;
				}
				if (!SafeModeRules.FilesRebuilt(recheck))
				{
					// A null recheck is logged as an empty list.
					var still = (recheck ?? new List<DataFileCheck.Finding>())
						.Select(f => f.ToString()).ToList();
					Log("[Startup] safe mode: damaged files still there, scanning stays off: " + string.Join("; ", still));
					return;
				}
				FilesRebuilt = true;
				// Swaps in the forced-off set for rebuilt files. SafeMode itself stays true until
				// RepairDone.
				FeatureFlags.SetForcedOff(SafeModeRules.ForcedOff(true, true));
				Log("[Startup] safe mode: damaged files backed up and rebuilt, scanning is on again");
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Called once a repair is done. Clears the pending safe mode and the
		/// crash counter and lifts the forced-off features.
		/// </summary>
		public static void RepairDone()
		{
			try
			{
				lock (_gate)
				{
					if (_state == null)
					{
						// Also works before Begin by loading the file, or by starting from a fresh
						// State, so the cleared pending flag is still saved.
						_state = Read() ?? new State();
					}
					_state.SafeModePending = false;
					_state.CrashedStarts = 0;
					_state.CrashStages = new List<string>();
					Write(_state);
				}
				SafeMode = false;
				FilesRebuilt = false;
				lock (_gate)
				{
					try { _flagTouch?.Dispose(); } catch (Exception) { }
					_flagTouch = null;
				}
				SafeModeFlag.Clear();
				FeatureFlags.SetForcedOff(null);
				Log("[Startup] safe mode cleared after repair");
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// For tests.
		/// </summary>
		public static void ResetForTests()
		{
			lock (_gate)
			{
				try
				{
					_watchdog?.Dispose();
					_healthy?.Dispose();
					_flagTouch?.Dispose();
				}
				catch (Exception)
				{
				}
				_watchdog = null;
				_healthy = null;
				_flagTouch = null;
				_state = null;
				_windowShown = false;
				SafeMode = false;
				FilesRebuilt = false;
				PreviousCrashedStarts = 0;
				PreviousCrashStage = null;
			}
		}

		/// <summary>
		/// Replaceable delegates. Report reads Reporter once per call, so replacing it does not
		/// affect a report already queued.
		/// </summary>
		public static Action<string, string> Reporter = DefaultReport;
		public static Action<string> Log = DefaultLog;

		public static State Read()
		{
			try
			{
				// A missing file, unreadable text or bad JSON all give null, which NextState
				// treats as no recorded crash.
				if (!File.Exists(StateFile)) return null;
				return JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile));
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Written to a temp file and swapped in, so a crash or kill
		/// mid-write can't leave a half-written file - an unreadable file
		/// reads back as "no recorded crashes" and costs safe mode.
		/// </summary>
		private static void Write(State s)
		{
			try
			{
				// Creates the folder on first use and keeps the temp file beside the target, so
				// the swap stays within one directory.
				Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
				var tmp = StateFile + ".tmp";
				File.WriteAllText(tmp, JsonConvert.SerializeObject(s));
				if (File.Exists(StateFile))
				{
					// File.Replace needs an existing target, so the first write moves the temp
					// file into place instead.
					File.Replace(tmp, StateFile, null);
				}
				else
				{
					File.Move(tmp, StateFile);
				}
			}
			catch (Exception)
			{
				// Fall back to a plain write; a partial write is better
				// known than dropped.
				try
				{
					File.WriteAllText(StateFile, JsonConvert.SerializeObject(s));
				}
				catch (Exception)
				{
				}
			}
		}

		public static void Report(string title, string details)
		{
			try
			{
				// A null Reporter sends nothing. Any failure inside the queued task is swallowed.
				var report = Reporter;
				if (report == null) return;
				// Reporting isn't urgent, so it doesn't hold the startup it's
				// reporting on up.
				System.Threading.Tasks.Task.Run(() =>
				{
					try
					{
						report(title, details);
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

		private static void DefaultReport(string title, string details)
		{
			// Sends nothing unless reporting is allowed; otherwise the problem goes out as a
			// Warning-level StartupProblemException.
			if (!BugReportingAllowed()) return;
			CrashReporter.ReportIgnoreSettings(
				new StartupProblemException(title + ": " + details),
				SharpRaven.Data.ErrorLevel.Warning);
		}

		public static bool BugReportingAllowed()
		{
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey("Software\\SpyZooka", false))
				{
					// Allowed only when the per-user value IsSilentBugReportingEnabled reads as
					// "1". A missing key, a missing value, any other value or a read failure all
					// mean no.
					return key != null && Convert.ToString(key.GetValue("IsSilentBugReportingEnabled", 0)) == "1";
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void DefaultLog(string line)
		{
			try
			{
				new LoggerNLog().Warn(line);
			}
			catch (Exception)
			{
			}
		}

		private static readonly object _gate = new object();
		private static State _state;
		private static DateTime _beganUtc;
		private static Timer _watchdog;
		private static Timer _healthy;
		private static bool _windowShown;
		private static bool _slowReported;
		private static Timer _flagTouch;

		static StartupGuard()
		{
			// Installed here so it is in place before anything logs a SQLite
			// recovery.
			SqliteRecovery.Log = line =>
			{
				try
				{
					// Log is looked up on every call, so a later replacement of Log takes effect
					// here too.
					Log?.Invoke(line);
				}
				catch (Exception)
				{
				}
			};
		}

		/// <summary>
		/// Serialized as JSON to StateFile, so its properties must stay publicly settable for
		/// Newtonsoft.Json to read them back.
		/// </summary>
		public class State
		{
			public bool Running { get; set; }
			public bool Healthy { get; set; }
			public int CrashedStarts { get; set; }
			public List<string> CrashStages { get; set; } = new List<string>();
			public bool SafeModePending { get; set; }
			public string Stage { get; set; }
			public DateTime StartedUtc { get; set; }
			public string Version { get; set; }
		}

		public class StartupProblemException : Exception
		{
			public StartupProblemException(string message) : base(message)
			{
			}
		}
	}
}
