/*
 * Keeps past scan runs in one JSON file. Save cleans a run's lists, merges the run into what Load
 * reads back, trims the set and rewrites the whole file. The record types below hold history
 * events, per-category details, dated counts and totals. One static lock is shared by every
 * instance, so loads and saves never overlap. Read and write failures are swallowed rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Admin;

namespace Services.Utils {
	public class ScanRunStore {
		// Keep the most recent runs only (newest first when written back).
		public const int MaxRuns = 300;

		// Per category id cap (controls file size).
		public const int MaxItems = 25;

		// Only the most recent runs keep their full clean lists; older ones still show counts.
		// This keeps the file (and the app's memory) from growing with every scan it has ever recorded.
		public const int MaxRunsWithLists = 20;

		/// <summary>
		/// Static, so one lock guards every instance and file; Save holds it while calling Load,
		/// which re-enters on the same thread without blocking.
		/// </summary>
		private static readonly object Gate = new object();
		
		// Save the run into the prog data
		public string File { get; set; }

		public ScanRunStore(string file = null) {
			// With no path given, the file goes under the machine-wide application data folder,
			// which all users share.
			File = file ?? Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"SpyZooka", "scan-history.json");
		}

		public List<ScanRun> Load() {
			lock (Gate) {
				try {
					if (!System.IO.File.Exists(File)) {
						return new List<ScanRun>();
					}
					// Text that deserializes to null also gives an empty list.
					return JsonConvert.DeserializeObject<List<ScanRun>>(System.IO.File.ReadAllText(File))
					       ?? new List<ScanRun>();
				} catch (Exception) {
					// Any read or parse failure yields an empty history; the next Save starts over
					// and replaces the file only when the text could not be parsed.
					return new List<ScanRun>();
				}
			}
		}

		public void Save(ScanRun run) {
			if (run == null) {
				return;
			}

			foreach (var cat in run.Cats) {
				// Per category, drops blank entries and those Stalkerware.IsMonitoring flags,
				// removes repeats while keeping first-seen order, then caps at MaxItems; e.g.
				// ["a", " ", "a", "b"] becomes ["a", "b"].
				cat.Items = ((cat.Items ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i))
				             .Where(i => !Services.SecurityExtras.Stalkerware.IsMonitoring(i)))
				                                           .Distinct().Take(MaxItems)
				                                           .ToList();
			}

			// Removed and NotRemoved get the same monitoring filter by Name; a null list stays
			// null.
			run.Removed = run.Removed?.Where(x => !Services.SecurityExtras.Stalkerware.IsMonitoring(x.Name)).ToList();
			run.NotRemoved = run.NotRemoved?.Where(x => !Services.SecurityExtras.Stalkerware.IsMonitoring(x.Name)).ToList();

			lock (Gate) {
				List<ScanRun> all;
				try {
					all = System.IO.File.Exists(File)
						? JsonConvert.DeserializeObject<List<ScanRun>>(System.IO.File.ReadAllText(File)) ?? new List<ScanRun>()
						: new List<ScanRun>();
				} catch (JsonException) {
					// Unparseable text is replaced by the runs saved from here on.
					all = new List<ScanRun>();
				} catch (Exception) {
					// The file could not be read just now; keep it as it is rather than overwrite it.
					return;
				}
				// Saving a run whose Id is already stored replaces that entry rather than adding a
				// second one.
				all.RemoveAll(r => r.Id == run.Id);
				all.Add(run);
				// Sorting newest first before Take keeps the MaxRuns latest by WhenUtc, so the
				// oldest runs fall off.
				all = all.OrderByDescending(r => r.WhenUtc).Take(MaxRuns).ToList();

				// Everything past the newest MaxRunsWithLists keeps only its counts, not the saved per-item lists.
				// Only runs that still hold lists count against the cap, so reopening an old run doesn't push others out.
				foreach (var old in all.Where(r => r.Removed != null || r.NotRemoved != null).Skip(MaxRunsWithLists)) {
					// E.g. with 25 runs still holding lists, the newest 20 keep them and the other
					// 5 drop to counts only; their Cats are left as they are.
					old.Removed = null;
					old.NotRemoved = null;
				}

				try {
					DataFiles.WriteAllText(File, JsonConvert.SerializeObject(all));
				} catch (Exception) {
					// Saving the history is best effort; never fail a scan over it.
				}
			}
		}
	}
	
	public class HistoryEvent {
		public DateTime WhenUtc { get; set; }
		public string Kind { get; set; }
		public string Title { get; set; }
		public string ScanType { get; set; }
		/// <summary>
		/// Lists start empty so a newly built event can be filled without null checks.
		/// </summary>
		public List<HistoryEventCategory> Categories { get; set; } = new List<HistoryEventCategory>();
		public List<string> Names { get; set; } = new List<string>();
		public List<Services.Reputation.DetectionRef> Detections { get; set; } = new List<Services.Reputation.DetectionRef>();
		public string Summary { get; set; }
		public string Size { get; set; }
		public string Source { get; set; }
		public string RunId { get; set; }
	}
	
	// Data for Category Views
	public class HistoryEventCategory {
		public string Key { get; set; }
		public string Label { get; set; }
		public long Found { get; set; }
		public long Cleaned { get; set; }
		public List<string> Items { get; set; } = new List<string>();
		public List<Services.Reputation.DetectionRef> Detections { get; set; } = new List<Services.Reputation.DetectionRef>();
	}
	
	// Additions recording
	public class HistoryCount {
		/// <summary>
		/// Newtonsoft.Json uses this public parameterless constructor when reading saved counts,
		/// then sets the properties.
		/// </summary>
		public HistoryCount() { }

		public HistoryCount(DateTime whenUtc, string key, long n) {
			WhenUtc = whenUtc;
			Key = key;
			N = n;
		}

		public DateTime WhenUtc { get; set; }
		public string Key { get; set; }
		public long N { get; set; }
	}

	public class HistoryTotalRow {
		public string Key { get; set; }
		public string Label { get; set; }
		public long Month { get; set; }
		public long AllTime { get; set; }
		public bool IsBytes { get; set; }
	}

	// Data which is locally saved to storage - This is main saving data for overall stats / totals
	public class HistoryData {
		/// <summary>
		/// Both lists start empty, so a fresh HistoryData serializes as two empty arrays rather
		/// than nulls.
		/// </summary>
		public List<HistoryCount> Counts { get; set; } = new List<HistoryCount>();
		public List<HistoryEvent> Events { get; set; } = new List<HistoryEvent>();
	}
}
