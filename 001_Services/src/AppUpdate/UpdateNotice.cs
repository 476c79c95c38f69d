/*
 * Keeps a per-machine flag saying an update should be announced once, and supplies the what's-new
 * points for it. MarkPending writes a fresh state with Shown false, Pending returns the version
 * while Shown is false, and MarkShown sets Shown on whatever state is stored. WhatsNew reads up to
 * five points from updates.ini and falls back to the built-in list. Every method absorbs failures,
 * so a broken or missing file reads as nothing pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Services.Admin;
using Services.Utils;

namespace Services.AppUpdate
{
	/// <summary>
	/// "DraleRel has been updated" notice state: the service does the silent
	/// update and marks the notice pending; an interactive client picks it up
	/// on its next start and shows what's new once. The state lives in a small
	/// per-machine file under ProgramData.
	/// </summary>
	public static class UpdateNotice
	{
		public static string File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "update-notice.json");

		/// <summary>
		/// Serialized as JSON; MarkedUtc records when MarkPending wrote it.
		/// </summary>
		public class State
		{
			public string Version;
			public bool Shown;
			public DateTime MarkedUtc;
		}

		/// <summary>
		/// Hardcoded fallback bullets, shown when updates.ini carries no
		/// whats-new entries.
		/// </summary>
		public static readonly string[] BuiltInWhatsNew = new[] {
			"A completely new look, screen by screen",
			"Spyware Quick Check: running programs, startup and browsers, removed free",
			"Notification Spam, Camera & Mic and Account Protection screens",
			"Startup Manager shows when each program was last used"
		};

		/// <summary>An update's whats-new bullets read from updates.ini, with the
		/// built-in fallback, without marking a notice pending.</summary>
		public static List<string> WhatsNew(string iniPath = null)
		{
			var points = new List<string>();
			try
			{
				iniPath = iniPath ?? Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini");
				if (System.IO.File.Exists(iniPath))
				{
					var ini = new IniFile(iniPath);
					// Reads WhatsNew1 to WhatsNew5 with File01; blank entries are skipped, so gaps
					// are allowed, and at most five points result.
					for (int i = 1; i <= 5; i++)
					{
						var point = ini.Read("WhatsNew" + i, "File01");
						if (!string.IsNullOrWhiteSpace(point)) points.Add(point.Trim());
					}
				}
			}
			catch (Exception) { }
			// The fallback applies only when nothing was read, including after an exception
			// part-way through.
			if (points.Count == 0) points.AddRange(BuiltInWhatsNew);
			return points;
		}

		public static void MarkPending(string version)
		{
			try
			{
				// Overwrites the whole file, so a newer version replaces any earlier one and
				// resets Shown.
				DataFiles.WriteAllText(File, JsonConvert.SerializeObject(
					new State { Version = version, Shown = false, MarkedUtc = DateTime.UtcNow }));
			}
			catch (Exception) { } // presentational message only
		}

		/// <summary>The version to announce, or null when none is pending.</summary>
		public static string Pending()
		{
			try
			{
				if (!System.IO.File.Exists(File)) return null;
				var state = JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(File));
				// A file holding JSON null, or a notice already shown, yields null.
				return state != null && !state.Shown ? state.Version : null;
			}
			catch (Exception) { return null; }
		}

		public static void MarkShown()
		{
			try
			{
				// With no file, a state with no version is written already shown, so Pending keeps
				// returning null.
				var state = !System.IO.File.Exists(File)
					? new State()
					: (JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(File)) ?? new State());
				state.Shown = true;
				DataFiles.WriteAllText(File, JsonConvert.SerializeObject(state));
			}
			catch (Exception) { }
		}
	}
}
