/*
 * Compacts the registry hives in four stages and supports undoing that. Preview gathers the target
 * hives and the reasons the run is blocked without changing anything. Run repeats that check, then
 * works inside a rescue transaction: it saves a slimmed copy of each hive, requires a restore
 * point, saves each copy again, checks it against the live hive and schedules the replacements for
 * the next reboot. A JSON marker under the data folder holds the files to wait on, the scheduled
 * hives and the rescue id, and CleanUpAfterRestart, CanUndo and UndoHive all read it.
 * CompactRescueHives connects CanUndo and UndoHive to the rescue list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Localization;
using Services.Rescue;

namespace Services.Tuneup
{
	/// <summary>
	/// Compacts the registry hives.
	///
	/// A hive can't be compacted while it's loaded. So each one is written
	/// slimmed out to a file, checked against the live tree, then swapped in by
	/// the next reboot. The old hive is kept so the change can be undone.
	/// </summary>
	public class RegistryCompactor
	{
		/// <summary>The marker, including whether the pending swap is an undo.</summary>
		public const string StateFileName = "compact-registry.json";
		/// <summary>
		/// Category under which Run begins its rescue transaction.
		/// </summary>
		public const string RescueCategory = "Optimizations";
		public const string RestorePointName = "DraleRel Compact registry";

		/// <summary>Value an older version put in HKLM's RunOnce.</summary>
		public const string OldRunOnceName = "DraleRelCompactRegistry";
		/// <summary>
		/// Read and written through the 64-bit registry view in RemoveOldRunOnce.
		/// </summary>
		const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

		/// <summary>Privileges plus the hive open/replace/save calls. Replaceable in tests.</summary>
		public IRegistryHiveOps Ops { get; set; }
		/// <summary>Clock, free space, power, file IO.</summary>
		public ICompactSystem Sys { get; set; }
		/// <summary>Rescue service used to stage the old hives and record the substitutions.</summary>
		public Func<RescueCenter> Rescue { get; set; }
		/// <summary>(step, hive id or null); called between hives so the UI stays alive.</summary>
		public Action<string, string> Progress { get; set; }
		/// <summary>One log line.</summary>
		public Action<string> Log { get; set; }

		/// <summary>
		/// Progress and Log start out null; Step and Say check them before each call.
		/// </summary>
		public RegistryCompactor(IRegistryHiveOps ops, ICompactSystem sys, Func<RescueCenter> rescue)
		{
			Ops = ops;
			Sys = sys;
			Rescue = rescue;
		}

		/// <summary>
		/// The rescue lambda builds a new RescueCenter every time Rescue() is called, so WorkRoot
		/// and Run each get their own instance.
		/// </summary>
		public static RegistryCompactor Real()
		{
			return new RegistryCompactor(new RegistryHiveNative(), new RealCompactSystem(),
				() => new RescueCenter(null));
		}

		/// <summary>
		/// Built on every access from Sys.DataDir, so swapping Sys also moves the marker.
		/// </summary>
		string StatePath { get { return Path.Combine(Sys.DataDir, StateFileName); } }

		/// <summary>Reads the state; never throws, a missing or broken file is a fresh state.</summary>
		public CompactState LoadState()
		{
			// Text that deserializes to null, such as the literal "null", also falls through to a
			// fresh state.
			try
			{
				var text = Sys.ReadText(StatePath);
				if (!string.IsNullOrEmpty(text)) return JsonConvert.DeserializeObject<CompactState>(text) ?? new CompactState();
			}
			catch (Exception) { }
			return new CompactState();
		}

		/// <summary>
		/// Write failures are swallowed, so the previous marker stays on disk and the caller gets
		/// no signal.
		/// </summary>
		void SaveState(CompactState st)
		{
			try { Sys.WriteText(StatePath, JsonConvert.SerializeObject(st, Formatting.Indented)); }
			catch (Exception) { }
		}

		/// <summary>
		/// After the restart the swap has happened; this only gets to run once
		/// the waited-on files are free again.
		/// </summary>
		public void CleanUpAfterRestart()
		{
			// Returns early when no run has been recorded or while a waited-on file is still
			// locked. It clears leftovers for all five fixed ids whether or not they were
			// compacted, and it leaves the .original files alone so undo stays possible.
			var st = LoadState();
			if (string.IsNullOrEmpty(st.RescueId) || WaitingForRestart(st)) return;
			var hives = Path.Combine(WorkRoot(), st.RescueId, "hives");
			foreach (var id in new[] { "ntuser", "usrclass", "software", "system", "default" })
			{
				DeleteCopy(Path.Combine(hives, id + ".compact"));
				DeleteCopy(Path.Combine(hives, id + ".check"));
			}
		}

		/// <summary>True when the waited-on copies are still in use.</summary>
		public bool WaitingForRestart(CompactState st)
		{
			// A file that is missing, or whose probe throws, counts as free. An empty list
			// therefore means nothing is being waited on.
			return st.WaitFiles.Any(f => { try { return Sys.Exists(f) && Sys.InUse(f); } catch (Exception) { return false; } });
		}

		/// <summary>
		/// What the compaction would touch, computed without touching anything.
		/// </summary>
		public CompactPreview Preview()
		{
			var r = new CompactPreview();
			var work = WorkRoot();
			// Protected hives are listed first, and the same Skipped list is handed to Targets.
			foreach (var id in CompactRules.NeverTouched) r.Skipped.Add(new HiveSkip { Id = id, Reason = "protected" });
			foreach (var t in CompactRules.Targets(Sys.UserSid, Sys.UserProfile, Sys.LocalAppData, Sys.ConfigDir, r.Skipped))
			{
				long? size = null;
				try { size = Sys.FileSize(t.FilePath); } catch (Exception) { }
				// A size that can't be read, or that is zero or negative, skips the hive as
				// "notfound".
				if (size == null || size <= 0) { r.Skipped.Add(new HiveSkip { Id = t.Id, Reason = "notfound" }); continue; }
				// The hive file and the work folder must share a volume, or the hive is skipped as
				// "otherdrive".
				if (!CompactRules.SameVolume(t.FilePath, work)) { r.Skipped.Add(new HiveSkip { Id = t.Id, Reason = "otherdrive" }); continue; }
				r.Hives.Add(new HiveResult { Target = t, Before = size.Value });
			}
			r.State = LoadState();
			r.NextAllowedUtc = CompactRules.NextAllowedUtc(r.State);
			// 64 MB of headroom on top of the hives themselves.
			r.NeededBytes = r.TotalBytes + (64L << 20);
			r.Drive = SafeRoot(work);
			long? free = null;
			// Each probe falls back on failure: free space becomes null, and battery, pending
			// update and admin become false. So a failed admin probe reaches Blockers as "not
			// admin".
			try { free = Sys.FreeSpace(work); } catch (Exception) { }
			var pending = false; var battery = false; var admin = false;
			try { battery = Sys.OnBattery(); } catch (Exception) { }
			try { pending = Sys.UpdateRestartPending() != null; } catch (Exception) { }
			try { admin = Sys.IsAdmin; } catch (Exception) { }
			// The order of this list matters, because Run reports only its first entry.
			r.Blockers = CompactRules.Blockers(admin, WaitingForRestart(r.State), pending, battery, r.State,
				Sys.UtcNow, free, r.NeededBytes, r.Hives.Count);
			return r;
		}

		/// <summary>
		/// Returns an empty string instead of throwing on a malformed path.
		/// </summary>
		static string SafeRoot(string path) { try { return Path.GetPathRoot(path) ?? ""; } catch (Exception) { return ""; } }

		string WorkRoot()
		{
			// If the rescue service can't be built, work goes to a Rescue folder under the data
			// directory.
			try { return Rescue().Root; }
			catch (Exception) { return Path.Combine(Sys.DataDir, "Rescue"); }
		}

		/// <summary>
		/// Exceptions from the UI callback are swallowed so they can't end a run halfway through.
		/// </summary>
		void Step(string step, string id)
		{
			try { if (Progress != null) Progress(step, id); } catch (Exception) { }
		}

		void Say(string s)
		{
			try { if (Log != null) Log("[compact registry] " + s); } catch (Exception) { }
		}

		/// <summary>
		/// Every early exit after the transaction begins goes through Abort, which discards the
		/// transaction and clears Used on all hives. The outcome field tells the caller which stage
		/// stopped the run.
		/// </summary>
		public CompactResult Run(CancellationToken token = default(CancellationToken))
		{
			var preview = Preview();
			var r = new CompactResult { Hives = preview.Hives };
			if (!preview.CanRun)
			{
				r.Outcome = CompactOutcome.Blocked;
				// Only the first blocker is reported and logged.
				r.Blocker = preview.Blockers[0];
				Say("blocked: " + preview.Blockers[0]);
				return r;
			}
			string priv;
			// When elevation is null, priv holds the reason. The using block disposes the handle
			// on every return below.
			using (var elevation = Ops.Privileges(out priv))
			{
				if (elevation == null) { r.Outcome = CompactOutcome.NoPrivileges; r.Detail = priv; Say("privileges: " + priv); return r; }
				RescueTransaction tx;
				// No transaction exists yet at this point, so a failure here returns Failed
				// without calling Abort.
				try { tx = Rescue().Begin(RescueCategory, RescueTitle.Of("Engine.Rescue.CompactReg.Title")); }
				catch (Exception ex) { r.Outcome = CompactOutcome.Failed; r.Detail = ex.Message; return r; }
				var hives = Path.Combine(tx.Folder, "hives");
				// Becomes true once any replacement is queued. It then selects PartlyScheduled
				// rather than a discard, both in the schedule loop and in the catch.
				var scheduled = false;
				try
				{
					Sys.PrepareFolder(hives);
					// 1, save each hive slimmed out. Nothing outside the backup folder yet.
					foreach (var h in r.Hives)
					{
						if (token.IsCancellationRequested) { r.Outcome = CompactOutcome.Cancelled; return Abort(r, tx); }
						Step("copy", h.Target.Id);
						var file = NewFile(hives, h.Target);
						// Removes any stale copy so the save starts from an empty path.
						try { if (Sys.Exists(file)) Sys.Delete(file); } catch (Exception) { }
						var err = Ops.SaveCompactCopy(h.Target.KeyPath, file);
						if (err != null)
						{
							r.Outcome = CompactOutcome.CopyFailed; r.FailedHive = h.Target.Id; r.Detail = err;
							Say("copy " + h.Target.Id + ": " + err);
							return Abort(r, tx);
						}
						h.After = Sys.FileSize(file);
						// A save that reports no error but leaves no readable file is still
						// treated as CopyFailed.
						if (h.After == null) { r.Outcome = CompactOutcome.CopyFailed; r.FailedHive = h.Target.Id; Say("copy " + h.Target.Id + ": no file"); return Abort(r, tx); }
						h.Used = CompactRules.Worth(h.Before, h.After.Value);
						Say(h.Target.Id + ": " + h.Before + " -> " + h.After + " bytes (" + h.SavedPercent + "%)" + (h.Used ? " used" : " left as it is"));
					}
					var used = r.Hives.Where(h => h.Used).ToList();
					// Copies that aren't worth using are removed at once, together with their
					// .LOG1 and .LOG2 files.
					foreach (var h in r.Hives.Where(x => !x.Used)) DeleteCopy(NewFile(hives, h.Target));
					// Even with nothing to gain, LastCheckUtc is stamped in the marker before the
					// transaction is discarded.
					if (used.Count == 0) { r.Outcome = CompactOutcome.NothingToGain; var st = LoadState(); st.LastCheckUtc = Sys.UtcNow; SaveState(st); return Abort(r, tx); }
					if (token.IsCancellationRequested) { r.Outcome = CompactOutcome.Cancelled; return Abort(r, tx); }

					// 2, restore point. No point, no work.
					Step("restorepoint", null);
					// An exception from the restore point call counts as a failure, and the run
					// stops there.
					var rp = false; try { rp = Sys.CreateRestorePoint(RestorePointName); } catch (Exception) { }
					if (!rp) { r.Outcome = CompactOutcome.RestorePointFailed; Say("restore point failed"); return Abort(r, tx); }
					tx.Entry.RestorePointCreated = true;

					// 3, verify. Live against this copy, and only then is the copy used.
					int? cs = null; try { cs = Ops.CurrentControlSet(); } catch (Exception) { }
					var report = new StringBuilder();
					foreach (var h in used)
					{
						if (token.IsCancellationRequested) { r.Outcome = CompactOutcome.Cancelled; return Abort(r, tx); }
						Step("check", h.Target.Id);
						var file = NewFile(hives, h.Target);
						var critical = CompactRules.CriticalSubtrees(h.Target.Id, cs);
						// A fresh copy after the restore point; that is the one
						// checked and swapped in.
						DeleteCopy(file);
						var checkErr = Ops.SaveCompactCopy(h.Target.KeyPath, file);
						// A null size covers both a save error and a save that wrote no file.
						var after = checkErr == null ? Sys.FileSize(file) : null;
						if (after == null)
						{
							h.Used = false;
							h.Check = new CopyVerdict { Reason = "load", Detail = checkErr ?? "no file" };
							report.AppendLine(h.Target.Id + ": NOT USED, copy after the restore point: " + h.Check.Detail);
							DeleteCopy(file);
							continue;
						}
						// Re-check the size of the fresh copy.
						h.After = after;
						// Worth is judged again on the fresh copy, because its size may differ
						// from the first pass.
						if (!CompactRules.Worth(h.Before, after.Value))
						{
							h.Used = false;
							Say(h.Target.Id + ": after the restore point " + after + " bytes, left as it is");
							DeleteCopy(file);
							continue;
						}
						try
						{
							// Counting takes the token, so a cancel can surface as
							// OperationCanceledException and is turned into Cancelled below.
							var live = Ops.CountLive(h.Target.KeyPath, critical, token);
							var c1 = Ops.CountCopy(file, critical, token);
							HiveCounts c2 = null;
							// When the copy doesn't match the live hive, a second
							// copy is counted so keys that come and go aren't
							// taken for losses.
							if (live.Collected.Keys.Any(k => !c1.Collected.ContainsKey(k)) ||
							    !CompactRules.CountsMatch(live, c1, 0, 0))
							{
								var file2 = Path.Combine(hives, h.Target.Id + ".check");
								try { if (Sys.Exists(file2)) Sys.Delete(file2); } catch (Exception) { }
								var err = Ops.SaveSecondCopy(h.Target.KeyPath, file2);
								// The finally block deletes the second copy even if counting it
								// throws. A failed second save leaves c2 null for CheckCopy.
								if (err == null) try { c2 = Ops.CountCopy(file2, critical, token); } finally { DeleteCopy(file2); }
								else Say("second copy " + h.Target.Id + ": " + err);
							}
							h.Check = CompactRules.CheckCopy(live, c1, c2);
							// Permille values are divided by ten, so 998 is printed as 99.8%.
							report.AppendLine(h.Target.Id + ": live " + live + "; copy " + c1 + (c2 == null ? "" : "; second copy " + c2) +
								"; keys " + (h.Check.KeysPermille / 10.0) + "%, values " + (h.Check.ValuesPermille / 10.0) + "%; " +
								(h.Check.Ok ? "OK" : "NOT USED: " + h.Check.Reason));
							if (h.Check.Volatile.Count > 0)
								report.AppendLine("  volatile (in neither copy, excluded): " + string.Join(" | ", h.Check.Volatile));
							if (h.Check.Missing.Count > 0)
								report.AppendLine("  missing from the copy: " + string.Join(" | ", h.Check.Missing.Take(200)));
						}
						catch (OperationCanceledException) { r.Outcome = CompactOutcome.Cancelled; return Abort(r, tx); }
						catch (Exception ex)
						{
							// Any other counting failure refuses the copy under the reason "load".
							h.Check = new CopyVerdict { Reason = "load", Detail = ex.Message };
							report.AppendLine(h.Target.Id + ": NOT USED, " + ex.Message);
						}
						// The live hive's permissions go onto the copy.
						if (h.Check.Ok)
						{
							// The live hive file's security descriptor is copied onto the compact
							// file. If that fails, the copy is refused with the reason
							// "permissions".
							try { Sys.CopySecurity(h.Target.FilePath, file); }
							catch (Exception ex)
							{
								h.Check = new CopyVerdict { Reason = "permissions", Detail = ex.Message };
								report.AppendLine(h.Target.Id + ": NOT USED, permissions: " + ex.Message);
							}
						}
						// Accepted copies keep their file but lose the .LOG1 and .LOG2 files.
						// Refused copies lose both.
						if (!h.Check.Ok) { h.Used = false; DeleteCopy(file); }
						else { DeleteLogs(file); }
						Say("check " + h.Target.Id + ": " + (h.Check.Ok ? "OK" : h.Check.Reason));
					}
					// The report replaces the previous log. It starts with a UTC time in the
					// universal sortable format.
					try { Sys.WriteText(Path.Combine(Sys.DataDir, "compact-registry-check.log"), Sys.UtcNow.ToString("u") + "\r\n" + report); } catch (Exception) { }
					used = used.Where(h => h.Used).ToList();
					if (used.Count == 0)
					{
						// FailedHive is the first refused hive, or null if no hive counts as
						// refused.
						r.Outcome = CompactOutcome.VerifyFailed; r.FailedHive = r.Hives.FirstOrDefault(h => h.Refused)?.Target.Id;
						return Abort(r, tx);
					}

					// 4, substitute at the next reboot, smaller files into the live hives,
					// the live hives into rollback copies.
					if (token.IsCancellationRequested) { r.Outcome = CompactOutcome.Cancelled; return Abort(r, tx); }
					// The per-run lists in the marker are reset. UndoScheduledUtc is cleared
					// because a new compaction replaces any pending undo.
					var state = LoadState();
					state.WaitFiles = new List<string>();
					state.Hives = new List<CompactStateHive>();
					state.UndoScheduledUtc = null;
					foreach (var h in used)
					{
						Step("schedule", h.Target.Id);
						var file = NewFile(hives, h.Target);
						var original = OriginalFile(hives, h.Target);
						// Removes an earlier rollback copy so the live hive can be moved to this
						// path.
						try { if (Sys.Exists(original)) Sys.Delete(original); } catch (Exception) { }
						// Queues the compact file to become the live hive, with the current live
						// hive moved to original.
						var err = Ops.ScheduleReplace(h.Target.KeyPath, file, original);
						if (err != null)
						{
							Say("schedule " + h.Target.Id + ": " + err);
							r.FailedHive = h.Target.Id; r.Detail = err;
							h.Used = false;
							// An unscheduled hive mustn't stay in the Done list
							// as if it had been compacted.
							foreach (var skipped in used.SkipWhile(x => !ReferenceEquals(x, h))) skipped.Used = false;
							r.Outcome = scheduled ? CompactOutcome.PartlyScheduled : CompactOutcome.ScheduleFailed;
							break;
						}
						scheduled = true; r.ScheduledIds.Add(h.Target.Id);
						// Backup and Value are stored relative to the transaction folder. UndoHive
						// uses them to queue the reverse swap.
						tx.Entry.Steps.Add(new RescueStep
						{
							Kind = RescueStepKind.RegistryHive, Key = h.Target.KeyPath, Name = h.Target.Id,
							Path = h.Target.FilePath,
							Backup = Path.Combine("hives", Path.GetFileName(original)),
							Value = Path.Combine("hives", Path.GetFileName(CompactFile(hives, h.Target))),
							Previous = h.Before + "/" + h.After
						});
						// WaitingForRestart treats the run as pending while these files exist and
						// are in use.
						state.WaitFiles.Add(original);
						state.Hives.Add(new CompactStateHive { Id = h.Target.Id, FilePath = h.Target.FilePath, Before = h.Before, After = h.After.Value });
					}
					if (!scheduled) return Abort(r, tx);
					if (r.Outcome != CompactOutcome.PartlyScheduled) r.Outcome = CompactOutcome.Scheduled;
					// Scheduled hives keep their compact file but lose its logs. Every other hive
					// loses its compact file, and every leftover .check log is removed.
					foreach (var h in r.Hives)
					{
						if (h.Used) DeleteLogs(NewFile(hives, h.Target));
						else DeleteCopy(NewFile(hives, h.Target));
						DeleteLogs(Path.Combine(hives, h.Target.Id + ".check"));
					}

					// The plural title takes the number of scheduled hives and the formatted
					// before and after totals.
					var title = RescueTitle.Plural("Engine.Rescue.CompactReg.Done", r.ScheduledIds.Count,
						Bytes(r.UsedBefore), Bytes(r.UsedAfter));
					tx.Entry.Title = title.Text;
					// The entry carries the key and its arguments, with Title as the fallback.
					tx.Entry.TitleKey = title.Key;
					tx.Entry.TitleCount = title.Count;
					tx.Entry.TitleArgs = title.Args;
					tx.How(RescueTitle.Of("Engine.Rescue.How.CompactReg"));
					// Commit happens before SaveState. If the save then fails, the marker lacks
					// this rescue id and CleanUpAfterRestart does nothing.
					tx.Commit();
					r.RescueId = tx.Entry.Id;
					state.LastScheduledUtc = Sys.UtcNow;
					state.LastCheckUtc = Sys.UtcNow;
					state.RescueId = tx.Entry.Id;
					SaveState(state);
					return r;
				}
				catch (Exception ex)
				{
					Say("failed: " + ex);
					r.Detail = ex.Message;
					// Once any swap is queued, the transaction is committed rather than discarded
					// so those hives keep a rollback entry. The marker is not saved on this path.
					if (scheduled)
					{
						r.Outcome = CompactOutcome.PartlyScheduled;
						try { tx.Commit(); r.RescueId = tx.Entry.Id; } catch (Exception) { }
						return r;
					}
					r.Outcome = CompactOutcome.Failed;
					// Nothing was queued, so the run is recorded as Failed and the transaction is
					// discarded through Abort.
					return Abort(r, tx);
				}
			}
		}

		CompactResult Abort(CompactResult r, RescueTransaction tx)
		{
			// ScheduledIds and Outcome are left as set, while every hive is marked unused.
			foreach (var h in r.Hives) h.Used = false;
			// The restore point, if one was made, stays.
			try { tx.Discard(); } catch (Exception) { }
			return r;
		}

		void DeleteCopy(string file)
		{
			try { if (Sys.Exists(file)) Sys.Delete(file); } catch (Exception) { }
			DeleteLogs(file);
		}

		/// <summary>
		/// Clears the .LOG1 and .LOG2 files next to a hive file, skipping any delete that fails.
		/// </summary>
		void DeleteLogs(string file) { foreach (var log in new[] { file + ".LOG1", file + ".LOG2" }) try { if (Sys.Exists(log)) Sys.Delete(log); } catch (Exception) { } }

		/// <summary>
		/// The three suffixes are .compact for the working copy, .original for the displaced live
		/// hive and .compacted for the path UndoHive displaces the compact hive to.
		/// </summary>
		static string NewFile(string dir, HiveTarget t) { return Path.Combine(dir, t.Id + ".compact"); }
		static string OriginalFile(string dir, HiveTarget t) { return Path.Combine(dir, t.Id + ".original"); }
		static string CompactFile(string dir, HiveTarget t) { return Path.Combine(dir, t.Id + ".compacted"); }

		public static string Bytes(long b) { return Loc.Bytes(b); }

		// ----- rollback support for the Rescue list -----

		/// <summary>Why this change can't be undone right now, or null when it can.</summary>
		public string CanUndo(RescueEntry e, string folder)
		{
			// An entry without hive steps is reported as undoable.
			var steps = e.Steps.Where(s => s.Kind == RescueStepKind.RegistryHive).ToList();
			if (steps.Count == 0) return null;
			// A null Backup makes the folder itself the path that is checked.
			var exists = steps.All(s => Sys.Exists(Path.Combine(folder, s.Backup ?? "")));
			// Locks are probed only when every backup exists.
			var locked = exists && steps.Any(s => Sys.InUse(Path.Combine(folder, s.Backup ?? "")));
			// The file and age checks come first. Admin rights, a pending update and the marker's
			// wait files are checked only after they pass.
			switch (CompactRules.Undo(e.WhenUtc, Sys.UtcNow, exists, locked))
			{
				case CompactRules.UndoStatus.FilesGone: return Loc.T("Engine.Rescue.CompactReg.Gone");
				case CompactRules.UndoStatus.WaitingForRestart: return Loc.T("Engine.Rescue.CompactReg.RestartFirst");
				case CompactRules.UndoStatus.TooOld: return Loc.F("Engine.Rescue.CompactReg.TooOld", (int)CompactRules.UndoWindow.TotalDays);
			}
			if (!Sys.IsAdmin) return Loc.T("Engine.Rescue.CompactReg.NotAdmin");
			if (Sys.UpdateRestartPending() != null) return Loc.T("Engine.Rescue.CompactReg.UpdatePending");
			if (WaitingForRestart(LoadState())) return Loc.T("Engine.Rescue.CompactReg.RestartFirst");
			return null;
		}

		/// <summary>Puts one hive back at the next reboot. Null when queued.</summary>
		public string UndoHive(RescueStep s, string folder)
		{
			string priv;
			using (var elevation = Ops.Privileges(out priv))
			{
				// Falls back to the privilege name when no reason was given.
				if (elevation == null) return priv ?? "SeRestorePrivilege";
				var original = Path.Combine(folder, s.Backup ?? "");
				// Without a stored Value, the path is rebuilt as hives\<name>.compacted, with
				// "hive" used when Name is null.
				var smaller = Path.Combine(folder, s.Value ?? Path.Combine("hives", (s.Name ?? "hive") + ".compacted"));
				try { if (Sys.Exists(smaller)) Sys.Delete(smaller); } catch (Exception) { }
				// The roles are the reverse of Run: the backup becomes the live hive, and the
				// compacted hive moves to the smaller path.
				var err = Ops.ScheduleReplace(s.Key ?? "", original, smaller);
				Say("undo " + s.Name + ": " + (err ?? "scheduled"));
				if (err != null) return (s.Name ?? s.Key) + ": " + err;
				var st = LoadState();
				st.UndoScheduledUtc = Sys.UtcNow;
				// The undo now waits on the smaller file instead of the backup. Paths are compared
				// case-insensitively.
				st.WaitFiles.RemoveAll(f => string.Equals(f, original, StringComparison.OrdinalIgnoreCase));
				st.WaitFiles.Add(smaller);
				SaveState(st);
				return null;
			}
		}

		public static string UndoDoneText { get { return Loc.T("Engine.Rescue.CompactReg.Undone"); } }

		/// <summary>Removes the old HKLM RunOnce value left by an older version. Best effort.</summary>
		public static void RemoveOldRunOnce()
		{
			try
			{
				// The value is looked for through a read-only key first, so the key is opened for
				// writing only when there is something to delete.
				using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (var k = m.OpenSubKey(RunOnceKey, false))
					if (k?.GetValue(OldRunOnceName) == null) return;
				using (var m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (var k = m.OpenSubKey(RunOnceKey, true))
					k?.DeleteValue(OldRunOnceName, false);
			}
			catch (Exception) { }
		}
	}

	/// <summary>Rollback of the compacted hives, wired into the Rescue list by the app.</summary>
	public class CompactRescueHives : IRescueHives
	{
		readonly Func<RegistryCompactor> _make;
		/// <summary>
		/// Without a factory, each call gets a fresh Real() compactor, so the marker is read again
		/// on every call.
		/// </summary>
		public CompactRescueHives(Func<RegistryCompactor> make = null) { _make = make ?? (() => RegistryCompactor.Real()); }
		public string CanUndo(RescueEntry e, string folder) { return _make().CanUndo(e, folder); }
		public string Undo(RescueStep s, string folder) { return _make().UndoHive(s, folder); }
		public string DoneText { get { return RegistryCompactor.UndoDoneText; } }
	}
}
