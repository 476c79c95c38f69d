/*
 * Lists the processes in the user's own session, groups them by executable path into BackgroundApp
 * entries, and totals each group's memory and CPU. It also records window presence, sleep state
 * and which independently started copies can be closed. CPU figures are differences between
 * successive samples kept in _lastCpu, so a pid's first sample reads 0 until a later pass, and
 * ListMeasured primes that baseline. Sleeping turns on execution-speed throttling and idle
 * priority together through Efficiency. SleepForMode records each pid's start time and earlier
 * class, so WakeForMode can reject a reused pid before restoring. CloseExtras checks the leftover
 * pids from the last listing again against a fresh snapshot before it asks them to close or kills
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Services.ScanCategories;
using Services.TrustRating;
using Services.Utils;

namespace Services.BackgroundApps
{
	/// <summary>
	/// Each instance keeps its own CPU baselines and path cache, while the sleep set and file-info
	/// cache are static and shared by all instances.
	/// </summary>
	public class BackgroundAppsService
	{
		/// <summary>
		/// The same information class index is used both to query throttling in AsleepNow and to
		/// set it in Efficiency.
		/// </summary>
		const int ProcessPowerThrottling = 4; // PROCESS_INFORMATION_CLASS
		const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
		const uint PROCESS_SET_INFORMATION = 0x0200;
		const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
		const uint WM_CLOSE = 0x0010;

		[StructLayout(LayoutKind.Sequential)]
		struct PROCESS_POWER_THROTTLING_STATE
		{
			/// <summary>
			/// ControlMask selects which throttling bit a set call governs, and StateMask turns
			/// that bit on when sleeping or off when waking.
			/// </summary>
			public uint Version, ControlMask, StateMask;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct PROCESSENTRY32W
		{
			/// <summary>
			/// Must hold the marshaled struct size before Process32FirstW is called, as ParentPids
			/// sets it.
			/// </summary>
			public uint dwSize;
			public uint cntUsage;
			public uint th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public uint th32ModuleID;
			public uint cntThreads;
			public uint th32ParentProcessID;
			public int pcPriClassBase;
			public uint dwFlags;
			/// <summary>
			/// A fixed 260-character inline buffer keeps the marshaled layout the same size as the
			/// native entry.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szExeFile;
		}

		delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(IntPtr h);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool SetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int size);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool SetPriorityClass(IntPtr h, uint priorityClass);

		[DllImport("user32.dll")]
		static extern bool IsWindowVisible(IntPtr hWnd);
		[DllImport("user32.dll")]
		static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
		[DllImport("user32.dll")]
		static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
		[DllImport("user32.dll")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
		[DllImport("user32.dll")]
		static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);

		const uint IDLE_PRIORITY_CLASS = 0x40;
		const uint NORMAL_PRIORITY_CLASS = 0x20;
		// Efficiency mode as Task Manager shows it: throttled scheduling and
		// idle priority together. This app remembers which processes it slept
		// so waking restores exactly that.
		public const float IdleCpuPercent = 0.5f; // below this = "sitting idle"

		/// <summary>
		/// Holds process names without extension, compared case-insensitively, to match
		/// Process.ProcessName. Browsers are hidden from listings unless includeAll is set, and
		/// they are never given leftover copies.
		/// </summary>
		static readonly HashSet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "iexplore",
			"msedgewebview2", "arc", "librewolf", "waterfox", "floorp", "thorium", "zen" };
		/// <summary>
		/// Executable paths this app has put to sleep. Listing checks this set first, and a path
		/// found here is reported asleep without opening the process.
		/// </summary>
		static readonly HashSet<string> _sleeping = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Caches version info per path for the whole process lifetime, including null when the
		/// read threw, so a failing file is read only once.
		/// </summary>
		static readonly Dictionary<string, FileVersionInfo> _fileInfo = new Dictionary<string, FileVersionInfo>(StringComparer.OrdinalIgnoreCase);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern uint GetPriorityClass(IntPtr h);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int size);

		/// <summary>
		/// A null process name is matched as empty, so only TouchRules decides in that case.
		/// </summary>
		public static bool IsProtected(string processName, string exePath, string publisher, string description = null)
		{
			if (TouchRules.NeverTouchReason(processName, exePath, publisher, description) != null) return true;
			return Browsers.Contains(processName ?? "");
		}

		public static bool IsSecurityPublisher(string publisher)
		{
			return TouchRules.IsSecurityPublisher(publisher);
		}

		public static bool IsBrowser(string processName)
		{
			return Browsers.Contains(processName ?? "");
		}

		public static bool StillListed(BackgroundApp app)
		{
			// Uses the file name without extension as the process name and a fresh trust-rating
			// publisher; no description is passed to the rules.
			return app != null && !IsProtected(Path.GetFileNameWithoutExtension(app.ExePath), app.ExePath, TrustRatingService.GetTrustRating(app.ExePath).Publisher);
		}

		/// <summary>
		/// Reports asleep only when the execution-speed throttling bit is set and the class is
		/// idle. Failing to open the process, a failed query or an exception all count as awake.
		/// </summary>
		static bool AsleepNow(int pid)
		{
			IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
			if (h == IntPtr.Zero) return false;
			try
			{
				var state = new PROCESS_POWER_THROTTLING_STATE { Version = PROCESS_POWER_THROTTLING_EXECUTION_SPEED };
				if (!GetProcessInformation(h, ProcessPowerThrottling, ref state, Marshal.SizeOf(typeof(PROCESS_POWER_THROTTLING_STATE))))
					return false;
				return (state.StateMask & PROCESS_POWER_THROTTLING_EXECUTION_SPEED) != 0
					&& GetPriorityClass(h) == IDLE_PRIORITY_CLASS;
			}
			catch { return false; }
			finally { CloseHandle(h); }
		}

		// Returns the priority class found before the change, or 0 when neither
		// call succeeded.
		static uint Efficiency(int pid, bool sleep, uint priority = 0)
		{
			// SET_INFORMATION alone cannot read the priority class back.
			IntPtr h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
			if (h == IntPtr.Zero) return 0;
			try
			{
				// The class is read before any change so the caller gets the earlier class; a
				// failed read gives 0, which the return turns into normal.
				uint current = GetPriorityClass(h);
				var state = new PROCESS_POWER_THROTTLING_STATE
				{
					Version = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
					ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
					StateMask = sleep ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
				};
				bool throttled = SetProcessInformation(h, ProcessPowerThrottling, ref state, Marshal.SizeOf(typeof(PROCESS_POWER_THROTTLING_STATE)));
				// On wake, the stored priority is used unless it is 0 or idle, which become
				// normal, so a wake never leaves a process idle. SetSleeping passes no priority
				// and therefore always wakes to normal.
				bool classed = SetPriorityClass(h, sleep ? IDLE_PRIORITY_CLASS : (priority != 0 && priority != IDLE_PRIORITY_CLASS ? priority : NORMAL_PRIORITY_CLASS));
				// Success of either call alone still yields a nonzero result.
				if (!throttled && !classed) return 0;
				return current == 0 ? NORMAL_PRIORITY_CLASS : current;
			}
			finally { CloseHandle(h); }
		}

		/// <summary>
		/// Per pid, holds the UTC time and total processor time of the last sample. It is also the
		/// lock that serializes every listing and CPU refresh, because CpuSample writes to it.
		/// </summary>
		readonly Dictionary<int, Tuple<DateTime, TimeSpan>> _lastCpu = new Dictionary<int, Tuple<DateTime, TimeSpan>>();
		/// <summary>
		/// The key is the pid shifted into the high 32 bits, XORed with the low 32 bits of the
		/// start ticks. A reused pid with a new start time therefore misses the cached path.
		/// </summary>
		readonly Dictionary<long, string> _pathOf = new Dictionary<long, string>();

		/// <summary>
		/// Recomputes CpuPercent for existing groups without rebuilding them. Pids that have exited
		/// add nothing, and a pid with no baseline yet adds 0.
		/// </summary>
		public void RefreshCpu(IEnumerable<BackgroundApp> apps)
		{
			var all = Process.GetProcesses();
			try
			{
				// Grouping first keeps ToDictionary from throwing if the snapshot ever repeats an
				// id.
				var procs = all.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
				lock (_lastCpu)
				{
					foreach (var app in apps ?? Enumerable.Empty<BackgroundApp>())
					{
						float total = 0;
						foreach (int pid in app.Pids.ToList())
						{
							Process p;
							if (procs.TryGetValue(pid, out p)) total += Cpu(p);
						}
						app.CpuPercent = total;
					}
				}
			}
			finally
			{
				// Every Process object from the snapshot is disposed, not only the ones matched to
				// an app.
				foreach (var p in all) p.Dispose();
			}
		}

		public List<BackgroundApp> List()
		{
			lock (_lastCpu) { return ListCore(false); }
		}

		public List<BackgroundApp> List(bool includeAll)
		{
			lock (_lastCpu) { return ListCore(includeAll); }
		}

		/// <summary>
		/// The current view with CPU percentages. On the very first pass after
		/// the sampler has been empty, the percentages are primed over 500 ms
		/// and the view re-read once, so no cold start shows "no measurement"
		/// where a measurement is obtainable.
		/// </summary>
		public List<BackgroundApp> ListMeasured(bool includeAll = false)
		{
			lock (_lastCpu)
			{
				// When no baselines exist, the first pass runs only to seed them and its result is
				// dropped.
				if (_lastCpu.Count == 0) { ListCore(includeAll); Thread.Sleep(500); }
				return ListCore(includeAll);
			}
		}

		/// <summary>
		/// One-line phase breakdown of the last list.
		/// </summary>
		public string LastTiming { get; private set; }

		/// <summary>
		/// Callers must hold the _lastCpu lock. Processes are grouped by path, and copy roots and
		/// leftovers are then worked out with the parent map, the window set and the per-pid CPU.
		/// </summary>
		List<BackgroundApp> ListCore(bool includeAll)
		{
			var sw = Stopwatch.StartNew();
			var phase = Stopwatch.StartNew();
			long tProcs, tParents, tWindows, tPaths = 0, tTrust = 0, tFileInfo = 0, tAsleep = 0;
			long tPolicy;
			var ownSession = Process.GetCurrentProcess().SessionId;
			var all = Process.GetProcesses();
			tProcs = phase.ElapsedMilliseconds; phase.Restart();
			var parents = ParentPids();
			tParents = phase.ElapsedMilliseconds; phase.Restart();
			var visible = WindowPids();
			tWindows = phase.ElapsedMilliseconds;
			var seenKeys = new HashSet<long>();
			var groups = new Dictionary<string, BackgroundApp>(StringComparer.OrdinalIgnoreCase);
			var pidExe = new Dictionary<int, string>();
			var sigOneCall = new Dictionary<string, FileVersionInfo>(StringComparer.OrdinalIgnoreCase);
			var aliveSet = new HashSet<int>(); // same-snapshot liveness, no re-query
			var started = new Dictionary<int, DateTime>();
			var pidCpu = new Dictionary<int, float?>();
			foreach (Process p in all)
			using (p)
			{
				try
				{
					aliveSet.Add(p.Id);
					DateTime? start = null;
					// Start time can throw for processes this user cannot query; such a process
					// still counts as alive but has no entry in started.
					try { start = p.StartTime; started[p.Id] = start.Value; } catch { }
					// Liveness and start times are recorded before this filter, so processes in
					// other sessions still count as live parents for the leftover checks.
					if (p.SessionId != ownSession || p.Id <= 4) continue;
					bool measured;
					var cpu = CpuSample(p, out measured);
					// An unmeasured sample is stored as null, so LeftoverCopies treats that copy
					// as unknown rather than idle.
					pidCpu[p.Id] = measured ? cpu : (float?)null;
					phase.Restart();
					var key0 = ((long)p.Id << 32) ^ (start.HasValue ? start.Value.Ticks & 0xFFFFFFFF : 0);
					seenKeys.Add(key0);
					string path;
					// Without a start time the path is fetched on every pass and never cached.
					if (!start.HasValue || !_pathOf.TryGetValue(key0, out path))
					{
						path = ProcessMonitorService.GetProcessPath(p.Id);
						if (start.HasValue) _pathOf[key0] = path;
					}
					tPaths += phase.ElapsedMilliseconds;
					if (string.IsNullOrEmpty(path)) continue;
					pidExe[p.Id] = path;
					phase.Restart();

					var rating = TrustRatingService.GetTrustRating(path);
					bool pending = TrustRatingService.IsPending(rating);
					tTrust += phase.ElapsedMilliseconds; phase.Restart();
					FileVersionInfo fvi = null; // one call per file per session
					// Version info is read only for the first pid of a path, or when the trust
					// rating is pending. Later pids of an existing group leave fvi null.
					if (pending || !groups.ContainsKey(path))
					{
						if (!sigOneCall.TryGetValue(path, out fvi))
						{
							lock (_fileInfo)
							{
								if (!_fileInfo.TryGetValue(path, out fvi))
								{
									try { fvi = FileVersionInfo.GetVersionInfo(path); } catch { }
									_fileInfo[path] = fvi;
								}
							}
							sigOneCall[path] = fvi;
						}
					}
					tFileInfo += phase.ElapsedMilliseconds; phase.Restart();
					// While the rating is pending, the publisher comes from the file's CompanyName
					// instead of the rating.
					string publisher = pending ? fvi?.CompanyName : rating.Publisher;
					var neverTouch = TouchRules.NeverTouchReason(p.ProcessName, path, publisher, fvi?.FileDescription);
					bool browser = Browsers.Contains(p.ProcessName);
					// With includeAll, protected programs and browsers stay listed but carry
					// NeverTouch and IsBrowser.
					if (!includeAll && (neverTouch != null || browser)) continue;
					BackgroundApp g;
					if (!groups.TryGetValue(path, out g))
					{
						string name = null;
						if (fvi != null)
						{
							name = fvi.FileDescription;
							if (string.IsNullOrWhiteSpace(name)) name = fvi.ProductName;
						}
						phase.Restart();
						// The static set is checked first so a known sleeper is not opened and
						// queried.
						bool asleep = _sleeping.Contains(path) || AsleepNow(p.Id);
						tAsleep += phase.ElapsedMilliseconds;
						g = new BackgroundApp
						{
							ExePath = path,
							Name = string.IsNullOrWhiteSpace(name) ? p.ProcessName : name.Trim(),
							Sleeping = asleep,
							TrustPending = pending,
							Publisher = publisher,
							Description = fvi?.FileDescription,
							IsBrowser = browser,
							NeverTouch = neverTouch,
						};
						groups[path] = g;
					}
					g.Pids.Add(p.Id);
					// Each process is floored to whole MB before summing, so two 1.5 MB processes
					// add up to 2.
					try { g.MemoryMB += p.WorkingSet64 / (1024L * 1024L); }
					catch { }
					// An unmeasured pid adds its 0 here.
					g.CpuPercent += cpu;
					// RunningSince ends as the earliest start time among the group's pids.
					if (started.ContainsKey(p.Id)
						&& (g.RunningSince == null || started[p.Id] < g.RunningSince))
						g.RunningSince = started[p.Id];
					if (visible.Contains(p.Id)) { g.HasWindow = true; g.WindowPids.Add(p.Id); }
				}
				catch { }
			}
			// Path cache entries of processes not seen this pass.
			foreach (long k in _pathOf.Keys.Where(k => !seenKeys.Contains(k)).ToList()) _pathOf.Remove(k);
			phase.Restart();
			foreach (var g in groups.Values)
			{
				// A root is a pid whose parent is missing or runs a different executable. Example:
				// a.exe 100 spawns a.exe 101, and a.exe 200 was started separately, giving roots
				// 100 and 200 and Instances 2.
				var copyRoots = g.Pids
					.Where(pid =>
					{
						int par;
						string parExe;
						return !parents.TryGetValue(pid, out par)
							|| !pidExe.TryGetValue(par, out parExe)
							|| !string.Equals(parExe, g.ExePath, StringComparison.OrdinalIgnoreCase);
					}).ToList();
				g.Instances = copyRoots.Count;
				// Leftovers are computed only when there are at least two roots, the program is
				// not a browser, and ExtraCopiesRules does not exempt the path.
				g.LeftoverPids = copyRoots.Count > 1 && !g.IsBrowser && !ExtraCopiesRules.NeverLeftover(g.ExePath)
					? LeftoverCopies(copyRoots, parents, aliveSet, started, visible, pidCpu)
					: new List<int>();
			}
			// Largest memory users come first.
			var result = groups.Values.OrderByDescending(g => g.MemoryMB).ToList();
			LastTiming = string.Format(
				"list {0} ms: processes {1} ({2}), parents {3}, windows {4}, paths {5}, signatures {6}, file info {7}, asleep {8}, leftovers {9}; {10} programs",
				sw.ElapsedMilliseconds, tProcs, all.Length, tParents, tWindows, tPaths, tTrust, tFileInfo, tAsleep, tPolicy = phase.ElapsedMilliseconds, groups.Count);

			return result;
		}

		public static Dictionary<int, int> ParentMap()
		{
			return ParentPids();
		}

		/// <summary>
		/// Maps each pid to its parent pid from one toolhelp snapshot, and a repeated pid keeps its
		/// last entry. A parent id may already belong to a newer process, which is why the leftover
		/// checks compare start times.
		/// </summary>
		static Dictionary<int, int> ParentPids()
		{
			var map = new Dictionary<int, int>();
			try
			{
				IntPtr snap = CreateToolhelp32Snapshot(2, 0); // TH32CS_SNAPPROCESS
				// Both a zero handle and the all-ones invalid handle value mean the snapshot
				// failed.
				if (snap != IntPtr.Zero && snap != new IntPtr(-1))
				{
					try
					{
						var entry = new PROCESSENTRY32W
						{
							dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)),
						};
						for (bool ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
							map[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
					}
					finally { CloseHandle(snap); }
				}
			}
			catch { }
			// WMI is asked only when the snapshot produced no entries at all.
			if (map.Count > 0) return map;
			// Fallback only: if the snapshot yields nothing, ask WMI.
			try
			{
				foreach (var row in Wmi.Query("root\\cimv2", "SELECT ProcessId, ParentProcessId FROM Win32_Process") ?? new List<Dictionary<string, object>>())
					map[Convert.ToInt32(Wmi.Val(row, "ProcessId"))] = Convert.ToInt32(Wmi.Val(row, "ParentProcessId"));
			}
			catch { }
			return map;
		}

		float Cpu(Process p)
		{
			bool measured;
			return CpuSample(p, out measured);
		}

		/// <summary>
		/// The baseline is overwritten on every call, even the first. Example: on 2 processors, 50
		/// ms of CPU over 500 ms of wall time gives 50 / (2 × 500) × 100 = 5%.
		/// </summary>
		float CpuSample(Process p, out bool known)
		{
			known = false;
			try
			{
				var now = DateTime.UtcNow;
				var t = p.TotalProcessorTime;
				Tuple<DateTime, TimeSpan> last;
				_lastCpu.TryGetValue(p.Id, out last);
				_lastCpu[p.Id] = Tuple.Create(now, t);
				if (last == null || p.StartTime.ToUniversalTime() > last.Item1) return 0; // first sample of this process: no baseline yet
				double wall = (now - last.Item1).TotalMilliseconds;
				if (wall <= 0) return 0;
				// Known is true only with an earlier baseline and a positive elapsed time.
				known = true;
				return (float)((t - last.Item2).TotalMilliseconds / (Environment.ProcessorCount * wall) * 100.0);
			}
			catch { return 0; }
		}

		public int SetSleeping(BackgroundApp app, bool sleep)
		{
			// A protected app is left untouched and yields 0.
			if (app == null || IsProtected(Path.GetFileNameWithoutExtension(app.ExePath), app.ExePath, TrustRatingService.GetTrustRating(app.ExePath).Publisher)) return 0;
			int done = 0;
			// Returns how many pids changed; the sleep set and app.Sleeping follow the request
			// even when none succeeded.
			foreach (int pid in app.Pids) if (Efficiency(pid, sleep) != 0) done++;
			if (sleep) _sleeping.Add(app.ExePath);
			else _sleeping.Remove(app.ExePath);
			app.Sleeping = sleep;
			return done;
		}

		// The processes carry their start times and priority classes so the
		// wake can refuse a pid the system has reused and put back exactly what
		// was there.
		public List<SleptProcess> SleepForMode(BackgroundApp app)
		{
			var slept = new List<SleptProcess>();
			// Uses the app's stored publisher and description, querying the rating only when no
			// publisher is stored. Only TouchRules is consulted here, not the browser list.
			if (app == null || TouchRules.NeverTouchReason(Path.GetFileNameWithoutExtension(app.ExePath), app.ExePath, app.Publisher ?? TrustRatingService.GetTrustRating(app.ExePath).Publisher, app.Description) != null) return slept;
			foreach (int pid in app.Pids)
			{
				// The start time is taken before sleeping, so it describes the process that is
				// being changed.
				var started = StartTimeUtc(pid);
				uint priority = Efficiency(pid, true);
				if (priority != 0) slept.Add(new SleptProcess { Pid = pid, ExePath = app.ExePath, StartedUtc = started, Priority = priority });
			}
			// The app is marked asleep only if at least one pid was actually changed.
			if (slept.Count > 0) { _sleeping.Add(app.ExePath); app.Sleeping = true; }
			return slept;
		}

		public int WakeForMode(IEnumerable<SleptProcess> slept)
		{
			int woke = 0;
			foreach (var s in slept ?? Enumerable.Empty<SleptProcess>())
			{
				// A rejected entry also leaves its path in the sleep set.
				if (!SameProcess(s)) continue; // the pid belonged to another process, or to none
				if (Efficiency(s.Pid, false, s.Priority) != 0) woke++;
				// The path is dropped from the sleep set even when restoring failed.
				if (s.ExePath != null) _sleeping.Remove(s.ExePath);
			}
			return woke;
		}

		static DateTime? StartTimeUtc(int pid)
		{
			try { using (var p = Process.GetProcessById(pid)) return p.StartTime.ToUniversalTime(); }
			catch { return null; }
		}

		/// <summary>
		/// A path that differs rejects the match, but a path that cannot be read does not. Start
		/// times within 2 seconds of each other count as the same process.
		/// </summary>
		static bool SameProcess(SleptProcess s)
		{
			if (s == null || s.Pid <= 4) return false;
			try
			{
				using (var p = Process.GetProcessById(s.Pid))
				{
					if (!string.IsNullOrEmpty(s.ExePath))
					{
						string path = ProcessMonitorService.GetProcessPath(s.Pid);
						if (!string.IsNullOrEmpty(path) && !string.Equals(path, s.ExePath, StringComparison.OrdinalIgnoreCase)) return false;
					}
					if (s.StartedUtc != null)
						return Math.Abs((p.StartTime.ToUniversalTime() - s.StartedUtc.Value).TotalSeconds) < 2;
					// No start time was kept: a process still idle is the one this left sleeping.
					return p.PriorityClass == ProcessPriorityClass.Idle;
				}
			}
			catch { return false; }
		}

		public int CloseExtras(BackgroundApp app)
		{
			return CloseExtras(app, false);
		}

		/// <summary>
		/// In forMode, only TouchRules and an msedgewebview2 exclusion apply; otherwise IsProtected
		/// also rules out browsers. Targets come only from LeftoverPids, each checked again against
		/// fresh process data.
		/// </summary>
		public int CloseExtras(BackgroundApp app, bool forMode)
		{
			if (app == null || app.Instances <= 1) return 0;
			string name = Path.GetFileNameWithoutExtension(app.ExePath);
			bool allowed = forMode
				? TouchRules.NeverTouchReason(name, app.ExePath, app.Publisher ?? TrustRatingService.GetTrustRating(app.ExePath).Publisher, app.Description) == null
					&& !string.Equals(name, "msedgewebview2", StringComparison.OrdinalIgnoreCase)
				: !IsProtected(name, app.ExePath, TrustRatingService.GetTrustRating(app.ExePath).Publisher);
			if (!allowed) return 0;
			if (app.LeftoverPids == null || app.LeftoverPids.Count == 0) return 0;
			var parents = ParentPids();
			var windows = WindowPids();
			var alive = new HashSet<int>();
			var started = new Dictionary<int, DateTime>();
			// Liveness here covers every session, like the snapshot taken during listing.
			foreach (Process p in Process.GetProcesses())
			using (p)
			{
				alive.Add(p.Id);
				try { started[p.Id] = p.StartTime; } catch { }
			}
			var targets = app.LeftoverPids.Where(pid => LeftoverStillQualifies(pid, parents, alive, started, windows)).ToList();
			var procs = new List<Process>();
			foreach (int pid in targets)
			{
				try { if (string.Equals(ProcessMonitorService.GetProcessPath(pid), app.ExePath, StringComparison.OrdinalIgnoreCase)) procs.Add(Process.GetProcessById(pid)); } catch { }
			}
			int closed = 0;
			foreach (var p in procs)
			{
				try
				{
					// When there is no main window to close, WM_CLOSE is posted to every top-level
					// window the pid owns.
					bool asked = p.CloseMainWindow() || CloseHiddenWindows(p.Id);
					// The process waits 5 seconds only if it was asked to close. It is killed only
					// if it has not exited and has no main window or does not respond.
					if (!p.WaitForExit(asked ? 5000 : 0) && (p.MainWindowHandle == IntPtr.Zero || !p.Responding)) p.Kill();
					// A process counts as closed only if it has exited within 2 more seconds.
					if (p.WaitForExit(2000)) closed++;
				}
				catch { }
				finally { p.Dispose(); }
			}
			return closed;
		}

		/// <summary>
		/// Grows the pid's tree of live descendants by scanning the whole parent map until it stops
		/// growing. The pid is rejected if any process in that tree shows a window, or if its
		/// parent is alive and not younger than it. A missing start time also rejects it, because
		/// the parent then does not count as younger.
		/// </summary>
		public static bool LeftoverStillQualifies(int pid, IDictionary<int, int> parents, ICollection<int> alive, IDictionary<int, DateTime> started, ICollection<int> windowPids)
		{
			if (alive != null && !alive.Contains(pid)) return false;
			var tree = new HashSet<int> { pid };
			bool grew = true;
			while (grew)
			{
				grew = false;
				foreach (var kv in parents ?? new Dictionary<int, int>())
				{
					if (!tree.Contains(kv.Key) && tree.Contains(kv.Value) && (alive == null || alive.Contains(kv.Key)))
					{
						tree.Add(kv.Key);
						grew = true;
					}
				}
			}
			// Any visible, unowned window anywhere in the tree keeps the copy.
			if (windowPids != null && tree.Any(windowPids.Contains)) return false;
			int parent;
			// A live parent that started after the pid must be a reused id, so the pid is treated
			// as orphaned.
			if (parents != null && parents.TryGetValue(pid, out parent) && parent > 4 && alive != null && alive.Contains(parent))
			{
				DateTime parentStart, ownStart;
				bool parentYounger = started != null && started.TryGetValue(parent, out parentStart)
					&& started.TryGetValue(pid, out ownStart) && parentStart > ownStart;
				if (!parentYounger) return false;
			}
			return true;
		}

		public static List<int> LeftoverCopies(IEnumerable<int> copyRoots, IDictionary<int, int> parents, ICollection<int> alive, IDictionary<int, DateTime> started, ICollection<int> windowPids, IDictionary<int, float?> cpu)
		{
			var roots = (copyRoots ?? Enumerable.Empty<int>()).Distinct().ToList();
			var children = new Dictionary<int, List<int>>();
			// Builds a parent-to-children index from live processes only.
			foreach (var kv in parents ?? new Dictionary<int, int>())
			{
				if (alive != null && !alive.Contains(kv.Key)) continue;
				List<int> list;
				if (!children.TryGetValue(kv.Value, out list)) children[kv.Value] = list = new List<int>();
				list.Add(kv.Key);
			}
			var leftovers = new List<int>();
			foreach (int root in roots)
			{
				var tree = new HashSet<int> { root };
				var stack = new Stack<int>();
				stack.Push(root);
				while (stack.Count > 0)
				{
					List<int> kids;
					if (!children.TryGetValue(stack.Pop(), out kids)) continue;
					foreach (int kid in kids)
					{
						DateTime kidStart, rootStart;
						// A child that started before the root must be listed under a reused
						// parent id, so it is not followed.
						if (started != null && started.TryGetValue(kid, out kidStart)
							&& started.TryGetValue(root, out rootStart) && kidStart < rootStart) continue;
						if (tree.Add(kid)) stack.Push(kid);
					}
				}
				if (windowPids != null && tree.Any(windowPids.Contains)) continue;
				int parent;
				if (parents != null && parents.TryGetValue(root, out parent) && parent > 4 && alive != null && alive.Contains(parent))
				{
					DateTime parentStart, rootStart;
					bool parentYounger = started != null && started.TryGetValue(parent, out parentStart)
						&& started.TryGetValue(root, out rootStart) && parentStart > rootStart;
					if (!parentYounger) continue;
				}
				float total = 0;
				bool measured = true;
				foreach (int pid in tree)
				{
					float? value;
					// One unmeasured pid makes the whole copy unknown, and an unknown copy is
					// never a leftover.
					if (cpu == null || !cpu.TryGetValue(pid, out value) || !value.HasValue) { measured = false; break; }
					total += value.Value;
				}
				// Example: a tree at 0.2% and 0.2% totals 0.4%, below 0.5, so the root is a
				// leftover.
				if (measured && total < IdleCpuPercent) leftovers.Add(root);
			}
			// If every root qualifies, the newest is kept so one copy stays running. Roots without
			// a start time sort as MinValue and are never the one kept while any root has a time.
			if (leftovers.Count > 0 && leftovers.Count == roots.Count)
			{
				int newest = leftovers.OrderByDescending(p =>
				{
					DateTime t;
					return started != null && started.TryGetValue(p, out t) ? t : DateTime.MinValue;
				}).First();
				leftovers.Remove(newest);
			}
			return leftovers;
		}

		/// <summary>
		/// Follows descendants only among the app's own pids, unlike the two functions above. The
		/// parents and windowPids arguments must not be null.
		/// </summary>
		internal static bool CopyHasWindow(int root, IEnumerable<int> appPids, IDictionary<int, int> parents, ICollection<int> windowPids)
		{
			var tree = new HashSet<int> { root };
			var pids = appPids.ToList();
			bool grew = true;
			while (grew)
			{
				grew = false;
				foreach (int pid in pids)
				{
					int parent;
					if (!tree.Contains(pid) && parents.TryGetValue(pid, out parent) && tree.Contains(parent))
					{
						tree.Add(pid);
						grew = true;
					}
				}
			}
			return tree.Any(windowPids.Contains);
		}

		static HashSet<int> WindowPids()
		{
			var set = new HashSet<int>();
			try
			{
				EnumWindows((h, l) =>
				{
					// Only visible windows with no owner count, so dialogs owned by another window
					// are ignored.
					if (IsWindowVisible(h) && GetWindow(h, 4) == IntPtr.Zero) // GW_OWNER
					{
						uint pid;
						GetWindowThreadProcessId(h, out pid);
						set.Add((int)pid);
					}
					return true;
				}, IntPtr.Zero);
			}
			catch { }
			return set;
		}

		/// <summary>
		/// Posts WM_CLOSE to every top-level window of the pid, hidden ones included, and returns
		/// without waiting for any of them to close.
		/// </summary>
		static bool CloseHiddenWindows(int pid)
		{
			bool any = false;
			EnumWindows((h, l) =>
			{
				uint owner;
				GetWindowThreadProcessId(h, out owner);
				if ((int)owner == pid)
				{
					PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
					any = true;
				}
				return true;
			}, IntPtr.Zero);
			return any;
		}
	}
}
