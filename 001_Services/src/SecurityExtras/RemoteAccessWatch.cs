/*
 * Spots remote-access tools by matching process file names and installed-program display names
 * against a fixed table. It alerts only on tools that were not already present when the baseline
 * was taken and that the user has not marked as their own. Which tools are in the baseline or
 * user-installed is kept in a small JSON file that is reloaded on every query. ShouldAlert decides
 * whether to warn about a starting executable, and RemoveIt kills a tool's processes and launches
 * its silent uninstaller. TakeBaseline is meant to run once, before alerts are judged.
 */
using Newtonsoft.Json;
using Services.Bloatware;
using Services.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Rescue;
using Services.Utils;

namespace Services.SecurityExtras {
	/// <summary>
	/// Known remote-access tools: someone who talks a parent into installing one and hands over a
	/// one-time code has the machine. Quick Assist is Microsoft's own and cannot be uninstalled, so
	/// it is always warned about when it starts.
	/// </summary>
	public class RemoteAccessWatch {
		/// <summary>
		/// Exes are stored lowercase because Match lowercases the file name before comparing.
		/// UninstallName is matched as a case-insensitive prefix of installed-program display
		/// names, and a null value means the tool can only be stopped, never uninstalled.
		/// </summary>
		public static List<RemoteTool> Tools = new() {
			new RemoteTool { Name = "AnyDesk", Exes = new[] {"anydesk.exe"}, UninstallName = "AnyDesk" },
			new RemoteTool { Name = "TeamViewer", Exes = new[] {"teamviewer.exe", "teamviewer_service.exe", "tv_w32.exe", "tv_x64.exe"}, UninstallName = "TeamViewer" },
			new RemoteTool { Name = "UltraViewer", Exes = new[] {"ultraviewer_desktop.exe", "ultraviewer_service.exe"}, UninstallName = "UltraViewer" },
			new RemoteTool { Name = "ScreenConnect", Exes = new[] {"screenconnect.clientservice.exe", "screenconnect.windowsclient.exe"}, UninstallName = "ScreenConnect Client" },
			new RemoteTool { Name = "LogMeIn", Exes = new[] {"logmein.exe", "lmiguardiansvc.exe", "logmeinsystray.exe"}, UninstallName = "LogMeIn" },
			new RemoteTool { Name = "Splashtop", Exes = new[] {"srservice.exe", "srmanager.exe", "strwinclt.exe"}, UninstallName = "Splashtop Streamer" },
			new RemoteTool { Name = "RustDesk", Exes = new[] {"rustdesk.exe"}, UninstallName = "RustDesk" },
			new RemoteTool { Name = "Supremo", Exes = new[] {"supremo.exe", "supremoservice.exe"}, UninstallName = "Supremo" },
			new RemoteTool { Name = "Ammyy Admin", Exes = new[] {"aa_v3.exe", "ammyy_admin.exe"}, UninstallName = "Ammyy" },
			new RemoteTool { Name = "Zoho Assist", Exes = new[] {"za_connect.exe", "zohotray.exe", "zaservice.exe"}, UninstallName = "Zoho Assist" },
			new RemoteTool { Name = "GoTo Assist", Exes = new[] {"g2ax_customer.exe", "g2ax_service.exe", "gotoassist.exe"}, UninstallName = "GoTo" },
			new RemoteTool { Name = "Quick Assist", Exes = new[] {"quickassist.exe"}, UninstallName = null },
		};

		/// <summary>Baseline: the tools already present on an account that has been here before.</summary>
		class State { public bool BaselineTaken; public HashSet<string> Baseline = new(); public HashSet<string> UserInstalled = new(); }

		/// <summary>
		/// Settable so the state can live elsewhere; it sits under the machine-wide application
		/// data folder, so every account shares one baseline.
		/// </summary>
		public string StateFile { get; set; } = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "remote-access.json");

		/// <summary>
		/// A missing file, unreadable JSON or a null result all yield an empty State, so a corrupt
		/// file silently resets to "no baseline taken".
		/// </summary>
		State Load() {
			try { return !File.Exists(StateFile) ? new State() : JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State(); }
			catch (Exception) { return new State(); }
		}
		/// <summary>
		/// Creates the folder first because WriteAllText fails if the directory does not exist; the
		/// whole state is rewritten each time.
		/// </summary>
		void Save(State s) {
			Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
			File.WriteAllText(StateFile, JsonConvert.SerializeObject(s));
		}

		/// <summary>
		/// Only the file name counts, lowercased: "C:\\X\\AnyDesk.EXE" becomes "anydesk.exe" and
		/// matches AnyDesk. A null path becomes "" and matches nothing.
		/// </summary>
		public static RemoteTool Match(string exePath) {
			var name = Path.GetFileName(exePath ?? "").ToLowerInvariant();
			return Tools.FirstOrDefault(t => t.Exes.Contains(name));
		}

		/// <summary>
		/// On first run, every tool already present is recorded as the baseline and not alerted on:
		/// false alerts train the user to ignore the one that matters.
		/// </summary>
		public void TakeBaseline(IEnumerable<string> presentToolNames) {
			// Loads existing state so repeated calls add to the baseline rather than replace it.
			var s = Load();
			foreach (var n in presentToolNames) s.Baseline.Add(n);
			s.BaselineTaken = true;
			Save(s);
		}

		/// <summary>
		/// Reads the file on every access; nothing is cached.
		/// </summary>
		public bool BaselineTaken => Load().BaselineTaken;

		/// <summary>
		/// Tools that are running now, by process name, together with those listed among the
		/// installed programs, by display name.
		/// </summary>
		public static List<string> PresentTools() {
			var running = new List<string>();
			// ProcessName has no extension, so ".exe" is appended to match the Exes table.
			// Processes that exit mid-loop can throw, and those are skipped.
			foreach (var p in Process.GetProcesses()) { using (p) try { running.Add(p.ProcessName + ".exe"); } catch (Exception) { } }
			var installed = new List<string>();
			// Both hives and both registry views are scanned so that 32-bit and per-user installs
			// are seen. A view or key that cannot be opened is skipped.
			foreach (var r in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
				foreach (var v in new[] { RegistryView.Registry64, RegistryView.Registry32 })
					try {
						using var root = RegistryKey.OpenBaseKey(r, v);
						using var un = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
						foreach (var name in un?.GetSubKeyNames() ?? Array.Empty<string>()) {
							using var k = un.OpenSubKey(name);
							var display = k?.GetValue("DisplayName") as string;
							if (!string.IsNullOrEmpty(display)) installed.Add(display);
						}
					} catch (Exception) { }
			// Union removes a tool found by both sources, such as a running and installed AnyDesk,
			// so each name appears once.
			return ToolsFromExes(running).Union(ToolsFromDisplayNames(installed)).ToList();
		}

		/// <summary>Pure, so any list of exe names can be judged, not only the process list.</summary>
		public static List<string> ToolsFromExes(IEnumerable<string> exeNames)
			=> (exeNames ?? Enumerable.Empty<string>()).Select(Match).Where(t => t != null).Select(t => t.Name).Distinct().ToList();

		/// <summary>
		/// The installed programs' display names are a second source: a tool counts when a display
		/// name starts with its uninstall name.
		/// </summary>
		public static List<string> ToolsFromDisplayNames(IEnumerable<string> displayNames) {
			var names = displayNames ?? Enumerable.Empty<string>();
			// Prefix match, case-insensitive: the display name "TeamViewer 15" starts with
			// "TeamViewer" and counts. Quick Assist has no uninstall name, so it is found only as
			// a running process.
			return Tools.Where(t => t.UninstallName != null
				&& names.Any(d => (d ?? "").StartsWith(t.UninstallName, StringComparison.OrdinalIgnoreCase)))
				.Select(t => t.Name).ToList();
		}

		/// <summary>Never alert on a domain-joined machine (IT's own remote tools would set off every false alarm).</summary>
		public Func<bool> DomainJoined { get; set; } = () => {
			// Returns the first result's PartOfDomain. A WMI failure or an empty result counts as
			// not joined, which leaves alerts on.
			try {
				using var s = new System.Management.ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
				foreach (System.Management.ManagementObject o in s.Get())
					using (o) return (bool)o["PartOfDomain"];
			} catch (Exception) { }
			return false;
		};

		/// <summary>Quick Assist is the one deliberate exception to the baseline and the user's own installs, because it can never be uninstalled.</summary>
		public RemoteTool ShouldAlert(string exePath) {
			// The order is feature flag, then exe match, then domain check, then the baseline and
			// user lists; the first check that fails returns null (no alert).
			if (!FeatureFlags.IsOn("remoteaccess")) return null;
			var t = Match(exePath);
			if (t == null) return null;
			var s = Load();
			if (DomainJoined()) return null;
			// Quick Assist skips both lists, so it alerts even when it is in the baseline.
			if (t.Name != "Quick Assist" && (s.Baseline.Contains(t.Name) || s.UserInstalled.Contains(t.Name))) return null;
			return t;
		}
		public static string Title => Loc.T("Engine.RemoteAccess.Title");
		public static string Question => Loc.T("Engine.RemoteAccess.Question");
		public static string Warning => Loc.T("Engine.RemoteAccess.Warning");

		/// <summary>
		/// Stops the tool's processes, then starts its silent uninstaller. Returns false when there
		/// is no uninstaller to run.
		/// </summary>
		public System.Func<RemoteTool, bool> RemoveIt { get; set; } = t => {
			// Processes are killed before the uninstaller runs. Any process whose name plus ".exe"
			// is in the tool's Exes list is killed, and failures to kill are ignored.
			foreach (var p in Process.GetProcesses()) { using (p) try { if (t.Exes.Contains(p.ProcessName.ToLowerInvariant() + ".exe")) p.Kill(); } catch (Exception) { } }
			// For Quick Assist the processes are still stopped above, but false is returned
			// because there is nothing to uninstall.
			if (t.UninstallName == null) return false;
			// Unlike PresentTools, this searches the WOW6432Node path explicitly instead of
			// switching registry views.
			foreach (var reg in new[] { Registry.LocalMachine, Registry.CurrentUser })
				foreach (var path in new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" })
					using (var un = reg.OpenSubKey(path))
						foreach (var name in un?.GetSubKeyNames() ?? Array.Empty<string>()) {
							using var k = un.OpenSubKey(name);
							// The first display name with the tool's prefix decides the result;
							// later matches are never tried.
							if ((k?.GetValue("DisplayName") as string ?? "").StartsWith(t.UninstallName, StringComparison.OrdinalIgnoreCase)) {
								// SilentUninstall builds the command from the uninstall and
								// quiet-uninstall strings; null means no silent form, and false is
								// returned.
								var cmd = BloatwareService.SilentUninstall(k.GetValue("UninstallString") as string, k.GetValue("QuietUninstallString") as string);
								if (cmd == null) return false;
								// The uninstaller is launched and not awaited, so true means it
								// started, not that the removal finished.
								using var p = Process.Start(new ProcessStartInfo(cmd.Item1, cmd.Item2) { UseShellExecute = false });
								return true;
							}
						}
			return false;
		};

		/// <summary>
		/// Marks the tool as the user's own so ShouldAlert stops warning about it, except for Quick
		/// Assist.
		/// </summary>
		public void IInstalledIt(RemoteTool t) { var s = Load(); s.UserInstalled.Add(t.Name); Save(s); }
	}
}
