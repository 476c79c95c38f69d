/*
 * Runs a drive check and compares each drive's verdict with the one saved from the previous check.
 * It then saves the new verdicts and the check time in a JSON state file. Every property and
 * method reloads that file, so no state is held in memory between calls; CheckNow and WarnOn write
 * it back through Save. DailyCheck runs CheckNow only when 24 hours have passed since the last
 * saved check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Services.DiskHealth
{
	/// <summary>
	/// Reads the drives once a day, and compares against what was read last time so the owner is
	/// only heard from once per change - not every login.
	/// </summary>
	public class DiskHealthMonitor
	{
		public string StateFile { get; set; } = System.IO.Path.Combine(
			System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
			"DraleRel", "diskhealth.json");

		/// <summary>
		/// Reaches into the drives, so it can be swapped for one that asks elsewhere.
		/// </summary>
		public Func<List<DiskReport>> Check { get; set; } = DiskHealthService.Check;

		public class State
		{
			public DateTime LastCheckUtc { get; set; }
			/// <summary>Last verdict for each drive, keyed by serial+model.</summary>
			public Dictionary<string, DiskVerdict> Verdicts { get; set; } = new Dictionary<string, DiskVerdict>();
			public bool Warn { get; set; } = true;
		}

		public State Load()
		{
			try
			{
				// A missing, empty or unreadable file gives a fresh State, with Warn on and no
				// verdicts.
				return File.Exists(StateFile)
				    ? JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State()
				    : new State();
			}
			catch (Exception) { return new State(); }
		}

		/// <summary>
		/// Written through the shared data-file writer; a failed write is ignored.
		/// </summary>
		void Save(State st)
		{
			try
			{
				Services.Admin.DataFiles.WriteAllText(StateFile, JsonConvert.SerializeObject(st));
			}
			catch (Exception) { }
		}

		/// <summary>
		/// When the disks were last read, or null when they never were.
		/// </summary>
		public DateTime? LastCheckUtc()
		{
			var last = Load().LastCheckUtc;
			// A fresh State holds DateTime.MinValue, which is reported as never checked.
			return last > DateTime.MinValue ? last : (DateTime?)null;
		}

		public bool WarnOn
		{
			get { return Load().Warn; }
			set
			{
				var st = Load();
				st.Warn = value;
				Save(st);
			}
		}

		/// <summary>
		/// Reads every drive and returns them all; <paramref name="worse"/> gets the ones whose
		/// condition changed for the worse since the last check (or which weren't seen before).
		/// </summary>
		public List<DiskReport> CheckNow(out List<DiskReport> worse)
		{
			var all = Check() ?? new List<DiskReport>();
			var st = Load();
			worse = new List<DiskReport>();

			// NotAvailable drives are neither flagged nor stored, so they cannot later count as
			// worse.
			foreach (var r in all.Where(r => r.Verdict != DiskVerdict.NotAvailable && r.Reading != null))
			{
				var key = r.Reading.Serial + "|" + r.Reading.Model;
				DiskVerdict before;
				bool haveBefore = st.Verdicts.TryGetValue(key, out before);
				// The comparison uses DiskVerdict's underlying values. An unseen drive that is
				// already Caution or Bad is flagged; one that keeps the same verdict is not.
				if ((r.Verdict == DiskVerdict.Caution || r.Verdict == DiskVerdict.Bad)
				    && (!haveBefore || r.Verdict > before))
					worse.Add(r);

				// Always stored, so an improved verdict becomes the new baseline.
				st.Verdicts[key] = r.Verdict;
			}
			st.LastCheckUtc = DateTime.UtcNow;
			Save(st);
			return all;
		}

		/// <summary>Reads drive health at most once a day and returns the drives that got worse.</summary>
		public List<DiskReport> DailyCheck(bool force = false)
		{
			// A never-checked state holds MinValue, so the gap is huge and the check runs. Passing
			// force skips the 24-hour gate.
			if (!force && DateTime.UtcNow - Load().LastCheckUtc < TimeSpan.FromHours(24))
				return new List<DiskReport>();
			List<DiskReport> worse;
			CheckNow(out worse);
			return worse;
		}
	}
}
