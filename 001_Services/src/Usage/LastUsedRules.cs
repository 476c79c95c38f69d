/*
 * Combines the dates that several usage sources report for a program into one last-used result.
 * The result carries a label, the date, its source and whether the program counts as unused for 60
 * days. Decide picks the latest plausible date, then applies the usage log's maturity rules, with
 * stricter handling for programs that start with Windows. Ago turns a date into the label, and
 * NormalizePath, ExeFrom and ProcessStartTarget prepare paths and commands so they can be matched.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Services.Usage
{
	/// <summary>
	/// Decides a "last used" date, and says where it came from. Kept in one place so every
	/// caller agrees about whether something is unused.
	/// </summary>
	public static class LastUsedRules
	{
		// Where a date came from.
		public const string SrcRunning = "running";
		public const string SrcLog = "usage log";
		public const string SrcPrefetch = "prefetch";
		public const string SrcUserAssist = "userassist";
		public const string SrcNone = "none";

		/// <summary>A usage log that has recorded this many days is mature.</summary>
		public const int MatureLogDays = 14;

		/// <summary>Used within this many days counts as recently used.</summary>
		public const int RecentDays = 14;

		/// <summary>Nothing used in this long means it is time to let it go.</summary>
		public const int UnusedDays = 60;

		/// <summary>Days of the last 60 a log has to have recorded before it can say a program went 60 days unused.</summary>
		public const int WatchedDaysFor60 = 20;

		/// <summary>
		/// Trims quotes and trailing backslashes, expands a rooted path and lowercases it, so two
		/// paths can be compared. Null when there is no path.
		/// </summary>
		public static string NormalizePath(string p)
		{
			if (string.IsNullOrWhiteSpace(p)) return null;
			var n = p.Trim().Trim('"');
			if (n.Length == 0) return null;
			try
			{
				// GetFullPath runs only for rooted paths that contain a backslash, and if it
				// throws the trimmed text is kept. For example, "C:\Apps\Tool\" in quotes becomes
				// c:\apps\tool.
				if (Path.IsPathRooted(n) && n.IndexOf('\\') >= 0) n = Path.GetFullPath(n);
			}
			catch (Exception) { }
			return n.TrimEnd('\\').ToLowerInvariant();
		}

		/// <param name="now">passed in so tests can pin the clock</param>
		public static LastUsedResult Decide(LastUsedInputs x, DateTime now)
		{
			if (x == null) x = new LastUsedInputs();
			if (x.RunningNow)
				return new LastUsedResult { Label = Services.Localization.Loc.T("Engine.LastUsed.InUse"), At = now, Source = SrcRunning };

			// The latest date any source has wins. Dates more than a day ahead, or before 2000,
			// are ignored.
			DateTime? best = null;
			string src = SrcNone;
			// Only a strictly later date replaces best, so ties keep the earlier source; the call
			// order below lets the log win a tie.
			Action<DateTime?, string> consider = (d, s) =>
			{
				if (!d.HasValue || d.Value > now.AddDays(1) || d.Value.Year < 2000) return;
				if (!best.HasValue || d.Value > best.Value) { best = d; src = s; }
			};
			consider(x.LogLast, SrcLog);
			consider(x.PrefetchLast, SrcPrefetch);
			consider(x.UserAssistLast, SrcUserAssist);

			bool matureLog = x.LogDays >= MatureLogDays;
			// Example: a log that started 70 days ago and recorded 25 of the last 60 days has
			// watched those 60 days; one that recorded only 15 has not.
			bool watched60 = x.LogFirstDay.HasValue && (now.Date - x.LogFirstDay.Value.Date).TotalDays >= UnusedDays
				&& x.LogDaysLast60 >= WatchedDaysFor60;

			// A program that starts with Windows runs at every login, so until the log is mature
			// only a recent date says anything.
			if (x.StartsWithWindows && !matureLog)
			{
				// Recent means under 14 days; anything older is reported as unknown rather than
				// unused.
				if (best.HasValue && (now - best.Value).TotalDays < RecentDays)
					return new LastUsedResult { Label = Ago(best, now), At = best, Source = src };

				return new LastUsedResult { Label = Services.Localization.Loc.T("Engine.LastUsed.Unknown"), At = null, Source = SrcNone, IsUnknown = true };
			}

			if (!best.HasValue)
			{
				// A mature log with nothing in it has watched the program run zero times.
				if (matureLog && x.LogFirstDay.HasValue)
				{
					// The count is at least 1, so a log first seen today still reports one day. A
					// log started 30 days ago with no runs says not used in 30 days.
					int watchedDays = Math.Max(1, (int)(now.Date - x.LogFirstDay.Value.Date).TotalDays);
					return new LastUsedResult { Label = Services.Localization.Loc.P("Engine.LastUsed.NotUsedIn", watchedDays), At = x.LogFirstDay.Value.Date, Unused60 = watched60, Source = SrcNone };
				}
				return new LastUsedResult { Label = Services.Localization.Loc.T("Engine.LastUsed.Unknown"), At = null, Source = SrcNone, IsUnknown = true };
			}

			double days = (now - best.Value).TotalDays;
			// "Not used in 60 days" from the usage log needs the log to have watched those 60
			// days. From prefetch or UserAssist it counts outright, except for a program that
			// starts with Windows, which also needs a mature log.
			bool unused = false;
			// Example: a prefetch date 90 days old on a program that does not start with Windows
			// is unused. The same age from the log alone depends on watched60.
			if (days >= UnusedDays)
				unused = src == SrcLog
					? watched60
					: (x.StartsWithWindows ? x.LogDays >= MatureLogDays : true);
			return new LastUsedResult { Label = Ago(best, now), At = best, Unused60 = unused, Source = src };
		}

		/// <summary>Plain-English age, counted in calendar days (and months/years once large).</summary>
		public static string Ago(DateTime? when, DateTime now)
		{
			if (!when.HasValue) return Services.Localization.Loc.T("Engine.LastUsed.Never");
			// Counts days between calendar dates, ignoring time of day, and a future date counts
			// as today. Examples: 45 days is 1 month, 364 is 12 months, 400 is 1 year.
			int d = (int)(now.Date - when.Value.Date).TotalDays;
			if (d <= 0) return Services.Localization.Loc.T("Engine.LastUsed.Today");
			if (d == 1) return Services.Localization.Loc.T("Engine.LastUsed.Yesterday");
			if (d < 31) return Services.Localization.Loc.P("Engine.LastUsed.DaysAgo", d);
			if (d < 365) { int m = Math.Max(1, d / 30); return Services.Localization.Loc.P("Engine.LastUsed.MonthsAgo", m); }
			int y = d / 365;
			return Services.Localization.Loc.P("Engine.LastUsed.YearsAgo", y);
		}

		/// <summary>
		/// Pulls the executable out of a startup shortcut command - `"C:\p\a.exe" -x` or
		/// `C:\p\setup.exe -silent` - so the entry can be judged by what it runs. Null when the
		/// command is empty.
		/// </summary>
		public static string ExeFrom(string fileOrCommand)
		{
			var raw = (fileOrCommand ?? "").Trim();
			if (raw.Length == 0) return null;
			raw = Environment.ExpandEnvironmentVariables(raw);

			if (raw.StartsWith("\""))
			{
				int close = raw.IndexOf('"', 1);
				// An unclosed quote, or a closing quote right after the opening one, falls back to
				// the text with its quotes trimmed.
				return close > 1 ? raw.Substring(1, close - 1) : raw.Trim('"');
			}
			// No quotes: the executable is everything up to the first executable extension.
			var m = Regex.Match(raw, @"^(.+?\.(exe|com|bat|cmd|scr))(\s|$)", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : raw;
		}

		/// <summary>
		/// A launcher started with --processStart hands the work to the program named after it.
		/// Returns that target, or null when this is ordinary.
		/// </summary>
		public static string ProcessStartTarget(string command)
		{
			// Example: Update.exe --processStart "App.exe" returns App.exe. The captured target
			// stops at a quote or whitespace.
			var m = Regex.Match(command ?? "", @"--processStart(?:AndWait)?\s+""?([^""\s]+\.exe)",
				RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : null;
		}
	}
}
