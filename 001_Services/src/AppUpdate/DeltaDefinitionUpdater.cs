/*
 * Decides whether the local signature database needs updating and brings it up to date. Check
 * first reads latest.json from the static servers, with this PC's canary bucket applied. It then
 * tries a chain of one-step deltas, otherwise asks the API for a delta from the installed version,
 * and falls back to a full package built in a new file and swapped in. Every package is a base64
 * payload plus an RSA signature, verified against either trusted key before its gzipped JSON is
 * read. The state file is re-read and rewritten around most steps, and a one-entry five-minute
 * response cache serves Probe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Reporsitories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Net;
using Services.Admin;
using System.Security.Cryptography;
using Services.Utils;

namespace Services.AppUpdate
{
	/// <summary>
	/// Keeps the signature database up to date.
	///
	/// Three kinds of response, decided by the HTTP status:
	///   204: nothing new,
	///   200 + package: bring the local database to the version the server knows, which is usually a delta
	///   409: the server never saw this database, take the whole thing
	/// </summary>
	public class DeltaDefinitionUpdater
	{
		/// <summary>
		/// The key this build trusts. Everything that only asks whether there is a key goes through HasKey.
		/// </summary>
		public static string PublicKeyXml = DefinitionKeys.ForThisBuild();

		/// <summary>
		/// A second trusted key, kept for key rotation.
		/// </summary>
		public static string StandbyPublicKeyXml = DefinitionKeys.StandbyForThisBuild();

		/// <summary>
		/// True when either key is non-empty, the same key test that Enabled applies and that
		/// Verify relies on when it tries both keys.
		/// </summary>
		public static bool HasKey { get { return !string.IsNullOrEmpty(PublicKeyXml) || !string.IsNullOrEmpty(StandbyPublicKeyXml); } }

		/// <summary>
		/// The servers, in this order, first answer wins.
		/// </summary>
		public static string[] BaseUrls = Services.Definitions.Constants.ApiServerBases();

		/// <summary>
		/// Hosts for latest.json and the per-version delta files, tried in order by Fetch. When the
		/// list is empty, FetchLatest returns null and only the API route is used.
		/// </summary>
		public static string[] StaticBaseUrls = Services.Definitions.Constants.DefinitionsStaticBases();

		public const string LatestPath = "/definitions/latest.json";

		/// <summary>
		/// Names the package that brings the database to toVersion, so 42 gives
		/// "/definitions/delta/42.pkg"; ApplyChain expects it to start from 41.
		/// </summary>
		public static string DeltaPath(int toVersion)
		{
			return "/definitions/delta/" + toVersion + ".pkg";
		}

		/// <summary>
		/// What was published. Version is what this PC installs; the canary fields name a newer version
		/// and decide which PCs get it.
		/// </summary>
		public sealed class Latest
		{
			public int Version;
			/// <summary>
			/// Zero or missing means no lower bound in ChainPossible.
			/// </summary>
			public int OldestDelta;
			public int CanaryVersion;
			/// <summary>
			/// Whole percent from 0 to 100; zero turns the canary off in NewestFor.
			/// </summary>
			public int CanaryPercent;
			public string CanarySeed;
		}

		/// <summary>
		/// Reads latest.json. Anything that is not that file at all is null.
		///
		/// A canary section that does not read cleanly is the same as there not being one.
		/// </summary>
		public static Latest ParseLatest(byte[] body)
		{
			try
			{
				// A null body becomes an empty string, which does not parse, so the outer catch
				// returns null, as it does for any JSON that is not an object.
				JObject j = JObject.Parse(Encoding.UTF8.GetString(body ?? new byte[0]));
				// A missing version casts to null and reads as 0, which is rejected below; a
				// non-numeric version throws and also ends in null.
				int v = (int?)j["version"] ?? 0;
				if (v <= 0)
					return null;
				
				var r = new Latest { Version = v, OldestDelta = (int?)j["oldestDelta"] ?? 0 };
				try
				{
					JObject c = j["canary"] as JObject;
					// The token types are checked first so the casts below cannot throw on a wrong
					// type; percent may be fractional, such as 12.7.
					if (c != null && c["version"] != null && c["version"].Type == JTokenType.Integer &&
					    c["percent"] != null && (c["percent"].Type == JTokenType.Integer || c["percent"].Type == JTokenType.Float) &&
					    c["seed"] != null && c["seed"].Type == JTokenType.String)
					{
						int cv = (int)c["version"];
						double p = (double)c["percent"];
						string seed = (string)c["seed"];
						// All or nothing: a canary with version 0, percent 150 or an empty seed
						// leaves all three canary fields at their defaults.
						if (cv > 0 && p >= 0 && p <= 100 && !String.IsNullOrEmpty(seed))
						{
							r.CanaryVersion = cv;
							// Rounds down, so 12.7 becomes 12 and only buckets 0 to 11 get the
							// canary.
							r.CanaryPercent = (int)Math.Floor(p);
							r.CanarySeed = seed;
						}
					}
				}
				catch (Exception) { r.CanaryVersion = 0; r.CanaryPercent = 0; r.CanarySeed = null; }
				
				return r;
			}
			catch (Exception) { return null; }
		}

		/// <summary>
		/// Which of a hundred buckets the install is in, from the seed and the install id.
		/// </summary>
		public static int CanaryBucket(string seed, string installId)
		{
			using (SHA256 sha = SHA256.Create())
			{
				// The install id is lowercased, so its case never changes the bucket; a null seed
				// or id counts as empty.
				byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes((seed ?? "") + (installId ?? "").ToLowerInvariant()));
				// Takes the first four hash bytes as a big-endian unsigned number modulo 100,
				// giving 0 to 99. The same seed and id always land in the same bucket, and a new
				// seed reshuffles every install.
				return (int)((((uint)h[0] << 24) | ((uint)h[1] << 16) | ((uint)h[2] << 8) | h[3]) % 100u);
			}
		}

		public static int NewestFor(Latest latest, string installId)
		{
			if (latest == null)
				return 0;
			// Without a complete canary section, every PC gets the published version.
			if (latest.CanaryVersion <= 0 || String.IsNullOrEmpty(latest.CanarySeed) || latest.CanaryPercent <= 0)
				return latest.Version;
			// The bucket must be below the percent, so 25 selects buckets 0 to 24 and 100 selects
			// every install.
			return CanaryBucket(latest.CanarySeed, installId) < latest.CanaryPercent ? latest.CanaryVersion : latest.Version;
		}

		/// <summary>
		/// Only if the chain is short and starts no earlier than the oldest delta still published.
		/// </summary>
		public static int MaxChain = 60;

		public static bool ChainPossible(int current, Latest latest)
		{
			// Example: current 100, published 130 and oldestDelta 95 give 30 steps, within
			// MaxChain, and the first delta needed is 101, which is at least 95, so the chain is
			// possible. With oldestDelta 105 it is not. A version of 0 never chains.
			return current > 0 && latest != null && latest.Version > current && latest.Version - current <= MaxChain && (latest.OldestDelta <= 0 || current + 1 >= latest.OldestDelta);
		}

		/// <summary>
		/// A non-200 answer or an unreadable body gives null, which CheckCore and Probe treat as
		/// having no static information and send to the API instead.
		/// </summary>
		private Latest FetchLatest(bool useCache)
		{
			if (StaticBaseUrls == null || StaticBaseUrls.Length == 0)
				return null;
			var r = Fetch(LatestPath, useCache, StaticBaseUrls, Get);
			Latest latest = r != null && r.Item1 == 200 ? ParseLatest(r.Item2) : null;
			if (latest != null && latest.CanaryVersion > 0)
			{
				// Version is overwritten with this PC's own target, so the comparisons and the
				// chain after this use the canary version when the install is in the canary share.
				int mine = NewestFor(latest, InstallId?.Invoke() ?? "");
				if (mine != latest.Version)
					Log("latest.json: canary " + mine + " for this PC (others: " + latest.Version + ")");
				latest.Version = mine;
			}
			return latest;
		}

		/// <summary>
		/// Applies one delta per version step, each checked against the step before, after
		/// refreshing the backup. It stops at the first step that goes wrong, and the steps already
		/// applied stay in the live database. Refused is passed up as is so that CheckCore stops,
		/// while any other failure lets it fall through to a full download.
		/// </summary>
		private Result ApplyChain(int current, Latest latest)
		{
			EnsurePrevious();
			for (int v = current + 1; v <= latest.Version; v++)
			{
				var r = Fetch(DeltaPath(v), false, StaticBaseUrls, Get);
				if (r == null || r.Item1 != 200)
				{
					Log("static delta " + v + ": " + (r == null ? "no answer" : r.Item1.ToString()));
					return Result.Failed;
				}
				Package pkg;
				// Apply checks that the package starts at v - 1 and goes higher.
				var a = Apply(r.Item2, false, v - 1, Repository, out pkg);
				if (a != Result.Updated)
				{
					Log("static delta " + v + ": " + a);
					return a == Result.Refused ? Result.Refused : Result.Failed;
				}
				// The package must also land exactly on v; a 42.pkg whose toVersion is 45 counts
				// as failed.
				if ((pkg.ToVersion ?? 0) != v)
				{
					Log("static delta " + v + ": package says " + pkg.ToVersion);
					return Result.Failed;
				}
				// Extras are written after every step, so each later package overwrites the pulled
				// list and rule files from earlier ones.
				WriteExtras(pkg);
			}
			return Result.Updated;
		}

		public static readonly string DefaultExtrasFolder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Definitions");

		/// <summary>
		/// Replaceable producer of the headers that FullGetter sends with the full download when
		/// the default getter is in use.
		/// </summary>
		public static Func<IDictionary<string, string>> FullDownloadHeaders = DefaultFullDownloadHeaders;

		public static IDictionary<string, string> DefaultFullDownloadHeaders()
		{
			string id = "", code = "";
			// A failure reading the id or the activation code leaves that value empty, and
			// DefaultGet leaves out headers with empty values.
			try { id = Utils.PopupTracker.InstallId() ?? ""; } catch (Exception) { }
			try { code = Utils.ServerComputerList.CleanCode(new Utils.SubscriptionUtils().getActivationCode() ?? ""); } catch (Exception) { }
			return BuildFullDownloadHeaders(id, code);
		}

		/// <summary>
		/// The licence header is the SHA-256 of the activation code, never the code itself.
		/// </summary>
		public static IDictionary<string, string> BuildFullDownloadHeaders(string installId, string activationCode)
		{
			string licence = "";
			// Lowercase hex of the hash, 64 characters; with no activation code the header stays
			// empty and is not sent.
			if (!String.IsNullOrEmpty(activationCode))
				using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
					licence = String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(activationCode)).Select(b => b.ToString("x2")));
			return new Dictionary<string, string> { { "X-DraleRel-Install", installId ?? "" }, { "X-DraleRel-License", licence }, { "X-DraleRel-Version", Services.Definitions.Constants.AppVersion } };
		}

		/// <summary>
		/// Inside Open and Apply, Updated also means "opened or applied". Refused means an
		/// unreadable envelope or a signature that fails to verify. Disabled is never recorded in
		/// the state file.
		/// </summary>
		public enum Result
		{
			UpToDate,
			Updated,
			FullUpdated,
			Refused,
			Failed,
			Disabled
		}

		/// <summary>
		/// Unknown covers being disabled, the backoff after a failure, and answers that decide
		/// nothing.
		/// </summary>
		public enum Availability
		{
			UpToDate,
			Available,
			Unknown
		}

		/// <summary>
		/// FullUpdated counts as a success, just like UpToDate and Updated.
		/// </summary>
		public static bool Succeeded(Result r)
		{
			return r == Result.UpToDate || r == Result.Updated || r == Result.FullUpdated;
		}

		/// <summary>
		/// Saved as indented JSON in StateFile. A LastSuccessUtc of DateTime.MinValue means no
		/// success has been recorded yet.
		/// </summary>
		public class State
		{
			public DateTime LastSuccessUtc { get; set; }
			public DateTime LastCheckUtc { get; set; }
			public int Version { get; set; }
			public string LastResult { get; set; }
			public string LastHost { get; set; }
			public int Successes { get; set; }
			public int Failures { get; set; }
		}

		public string StateFile { get; set; } = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "definitions-update.json");

		public string ExtrasFolder { get; set; } = DefaultExtrasFolder;

		/// <summary>
		/// Injectable clock for state timestamps, the backoff, the cache age and the age of the
		/// backup.
		/// </summary>
		public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

		/// <summary>
		/// When null, Check returns Disabled and Probe returns Unknown.
		/// </summary>
		public FileSpywareDefinitionRepository Repository { get; set; }

		public Func<IEnumerable<string>> GetPulled { get; set; }

		private static readonly Action<IEnumerable<string>> DefaultSetPulled = Services.Reputation.PulledDetections.Set;
		/// <summary>
		/// WriteExtras compares this by reference with the default to decide whether the default
		/// pulled-list reader and restore hook apply.
		/// </summary>
		public Action<IEnumerable<string>> SetPulled { get; set; } = DefaultSetPulled;

		/// <summary>
		/// Runs after the pulled list has been written, with the previous one. Without it, the default
		/// restore only runs when SetPulled is left at its default.
		/// </summary>
		public Action<IEnumerable<string>, IEnumerable<string>> PulledChanged { get; set; }

		/// <summary>Anything that is not a json object we understand reads as a fresh state, never an exception, a scan can't be held up over this file.</summary>
		public State LoadState()
		{
			try
			{
				// A missing file, unreadable content or a JSON null all give a new State whose
				// times are MinValue, so the hourly limit in ShouldCheckNow is passed.
				return File.Exists(StateFile) ? (JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State()) : new State();
			}
			catch (Exception) { return new State(); }
		}

		private void SaveState(State s)
		{
			// Write errors are ignored, so after a failed save the next LoadState returns the
			// older values.
			try { DataFiles.WriteAllText(StateFile, JsonConvert.SerializeObject(s, Formatting.Indented)); }
			catch (Exception) { }
		}

		/// <summary>
		/// Off without a key, and off unless the deltaupdates flag is on.
		/// </summary>
		public bool Enabled { get { return (!String.IsNullOrEmpty(PublicKeyXml) || !String.IsNullOrEmpty(StandbyPublicKeyXml)) && FeatureFlags.IsOn("deltaupdates"); } }

		/// <summary>
		/// Only while the user has been active in the last ten minutes, and at most once an hour.
		/// </summary>
		public bool ShouldCheckNow(TimeSpan userIdle)
		{
			// Example: idle for 3 minutes and last checked 61 minutes ago gives true; a fresh
			// state, whose check time is MinValue, always meets the hour condition.
			return Enabled && userIdle < TimeSpan.FromMinutes(10) && Now() - LoadState().LastCheckUtc >= TimeSpan.FromHours(1);
		}

		private bool NeedFull(State st, bool intact, int version)
		{
			// A full download is needed when the version is unknown, the database fails its
			// integrity check, or the last success is over 30 days old. A success time that was
			// never set does not count as stale.
			return version <= 0 || !intact || (st.LastSuccessUtc != DateTime.MinValue && Now() - st.LastSuccessUtc > TimeSpan.FromDays(30));
		}

		public Result Check()
		{
			// CheckCore has already stored LastCheckUtc; this step adds the result and the
			// counters.
			Result r = CheckCore();
			if (r == Result.Disabled)
				return r;

			// State is re-read here because CheckCore, Fetch and Success have saved it in between.
			var s = LoadState();
			s.LastResult = r.ToString();
			if (Succeeded(r))
				s.Successes++;
			else if (r != Result.Disabled)
				s.Failures++;
			SaveState(s);
			Log("check: " + r + (s.LastHost != null ? " (" + s.LastHost + ")" : ""));
			return r;
		}
		
		/// <summary>
		/// What an update would do on this PC right now, without applying anything.
		/// </summary>
		public Availability Probe()
		{
			if (!Enabled || Repository == null)
				return Availability.Unknown;
			
			// After a failure, the backoff applies before asking again.
			var st0 = LoadState();
			// Example: a Failed result recorded less than FailureBackoff ago makes the probe
			// answer Unknown without any network request.
			if ((st0.LastResult == Result.Failed.ToString() || st0.LastResult == Result.Refused.ToString()) && Now() - st0.LastCheckUtc < FailureBackoff)
				return Availability.Unknown;
			
			bool intact = Repository.PassesIntegrityCheck();
			// A damaged database is reported as version 0, so the API is asked for a delta from 0.
			int version = intact ? Repository.GetDefinitionsVersion() : 0;
			bool full = NeedFull(st0, intact, version);

			var latest = FetchLatest(true);
			if (latest != null)
			{
				// Compares against the canary-adjusted version, so a local version newer than the
				// published one also counts as up to date.
				if (intact && version > 0 && latest.Version <= version)
					return Availability.UpToDate;
				return Availability.Available;
			}

			var r = Fetch("/api/definitions/delta?from=" + version, true);
			if (r == null)
				return Availability.Unknown;
			// A 204 still means Available when NeedFull holds, because CheckCore would then
			// download the full package.
			if (r.Item1 == 204)
				return full ? Availability.Available : Availability.UpToDate;
			if (r.Item1 == 200 || r.Item1 == 409)
				return Availability.Available;
			return Availability.Unknown;
		}

		private Result CheckCore()
		{
			if (!Enabled || Repository == null)
				return Result.Disabled;

			var state = LoadState();
			// Stored before any network access, so the hourly limit and the backoff count this
			// attempt even when it fails.
			state.LastCheckUtc = Now();
			SaveState(state);

			bool intact = Repository.PassesIntegrityCheck();
			// Only an intact database gets its schema brought up to date; a damaged one is
			// replaced by a full package.
			if (intact)
				Repository.EnsureSchema();
			int version = intact ? Repository.GetDefinitionsVersion() : 0;
			bool full = NeedFull(state, intact, version);

			var latest = FetchLatest(false);
			if (latest != null)
			{
				// Example: local 120 and published 118 is up to date, and no package is fetched.
				if (intact && version > 0 && latest.Version <= version)
				{
					Success();
					return Result.UpToDate;
				}
				if (intact && ChainPossible(version, latest))
				{
					var r = ApplyChain(version, latest);
					if (r == Result.Updated)
					{
						Success();
						return Result.Updated;
					}
					if (r == Result.Refused)
						return Result.Refused;
					// a failed chain falls through to the full download
				}
				// Whenever latest.json was readable but the database is neither current nor
				// chained, the API delta is skipped and the full download is used.
				full = true;
			}
			if (!full)
			{
				// Reached only without usable static information; the server compares its own data
				// with the installed version.
				var r = Fetch("/api/definitions/delta?from=" + version, false);
				if (r == null)
					return Result.Failed;
				if (r.Item1 == 204) { Success(); return Result.UpToDate; }
				// 409 is the server saying it does not know this version, so only a full package
				// will do.
				if (r.Item1 == 409) { full = true; }
				else if (r.Item1 == 200)
				{
					// The backup is refreshed before the live database is changed.
					EnsurePrevious();
					Package pkg;
					var a = Apply(r.Item2, false, version, Repository, out pkg);
					if (a == Result.Updated)
					{
						WriteExtras(pkg);
						Success();
						return Result.Updated;
					}
					if (a == Result.Refused)
						return Result.Refused;
					// A delta that fails for any reason other than its signature leads to the full
					// download.
					full = true;
				}
				else return Result.Failed;
			}

			// The full package comes from the API servers through FullGetter, which can add the
			// install and licence headers.
			var f = Fetch("/api/definitions/full", false, BaseUrls, FullGetter());
			if (f == null || f.Item1 != 200)
				return Result.Failed;
			// intact lets ApplyFull reject an older package and allows the in-place fallback.
			var fa = ApplyFull(f.Item2, intact);
			if (fa == Result.Updated)
			{
				Success();
				return Result.FullUpdated;
			}
			return fa;
		}

		/// <summary>
		/// Re-reads state because Fetch may have saved LastHost since. The version is read back
		/// from the database after the update. Errors from AfterUpdate are ignored so that clearing
		/// caches cannot change the result.
		/// </summary>
		private void Success()
		{
			var s = LoadState();
			s.LastSuccessUtc = Now();
			s.Version = Repository.GetDefinitionsVersion();
			SaveState(s);
			try { AfterUpdate(); } catch (Exception) { }
		}

		/// <summary>
		/// Builds a full package into a new database file and swaps it in for the live one.
		/// </summary>
		private Result ApplyFull(byte[] envelopeBytes, bool intact)
		{
			Package pkg;
			// The envelope is verified and its header read here to check the kind and version
			// before any file is created; Apply below verifies it again for the new file.
			var opened = Open(envelopeBytes, out pkg);
			if (opened != Result.Updated)
				return opened;
			if (pkg.Kind != "full")
				return Result.Failed;

			// A full package older than the installed database is not applied.
			int current = intact ? Repository.GetDefinitionsVersion() : 0;
			// Example: local 130 and package 128 is not applied, while an equal version is. A
			// damaged database accepts any version.
			if (intact && (pkg.ToVersion ?? 0) < current)
			{
				Log("full: version " + pkg.ToVersion + " is older than this database (" + current + "), not applied");
				return Result.Failed;
			}

			string path = Repository.DatabasePath;
			string newPath = path + ".new";
			try
			{
				// A leftover .new file is removed first, then the new file gets the full schema,
				// including MigrateSchema.
				if (File.Exists(newPath)) File.Delete(newPath);
				CreateEmptyDatabase(newPath);
			}
			catch (Exception ex) { Log("full: can't create " + newPath + ": " + ex.Message); return Result.Failed; }

			// The package is loaded into the separate file and checked for integrity there, so the
			// live database stays untouched until the swap.
			var candidate = new FileSpywareDefinitionRepository(null, newPath);
			var a = Apply(envelopeBytes, true, 0, candidate, out pkg);
			if (a != Result.Updated || !candidate.PassesIntegrityCheck())
			{
				TryDelete(newPath);
				return a == Result.Refused ? Result.Refused : Result.Failed;
			}

			// Pools are cleared so SQLite does not keep the replaced file open.
			SQLiteConnection.ClearAllPools();
			string prev = path + ".prev";
			try
			{
				// File.Replace keeps the outgoing live database as .prev, overwriting the older
				// backup; without a live file, the new one is simply moved into place.
				if (File.Exists(path))
					File.Replace(newPath, path, prev, true);
				else
					File.Move(newPath, path);
			}
			catch (Exception ex)
			{
				Log("full: swap failed (" + ex.Message + ")" + (intact ? ", applying in place" : ""));
				TryDelete(newPath);
				// The in-place fallback needs an intact live database. It first copies it to .prev
				// as best it can, then loads the full package straight into it.
				if (!intact) return Result.Failed;
				try { File.Copy(path, prev, true); } catch (Exception) { }
				a = Apply(envelopeBytes, true, 0, Repository, out pkg);
				if (a != Result.Updated) return a;
			}

			WriteExtras(pkg);
			return Result.Updated;
		}

		/// <summary>
		/// A copy of the database beside it, refreshed when it is a week or more old.
		/// </summary>
		private void EnsurePrevious()
		{
			try
			{
				string path = Repository.DatabasePath;
				string prev = path + ".prev";
				if (!File.Exists(path)) return;
				if (File.Exists(prev) && Now() - File.GetLastWriteTimeUtc(prev) < TimeSpan.FromDays(7)) return;
                File.Copy(path, prev, true);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Returns false when there is no backup or it fails the integrity check. It copies through
		/// .restore so .prev survives for later use, and it keeps the replaced database as .bad.
		/// The state file is not touched.
		/// </summary>
		public bool RestorePrevious()
		{
			string path = Repository.DatabasePath;
			string prev = path + ".prev";
			if (!File.Exists(prev) || !new FileSpywareDefinitionRepository(null, prev).PassesIntegrityCheck())
				return false;
			try
			{
				SQLiteConnection.ClearAllPools();
                string next = path + ".restore";
				File.Copy(prev, next, true);
				if (File.Exists(path)) File.Replace(next, path, path + ".bad", true); else File.Move(next, path);
				try { AfterUpdate(); } catch (Exception) { }
				return true;
			}
			catch (Exception) { return false; }
		}

		private static void TryDelete(string f)
		{
			try { if (File.Exists(f)) File.Delete(f); }
			catch (Exception) { }
		}

		/// <returns>Status and body. Null when no server answered.</returns>
		private Tuple<int, byte[]> Fetch(string path, bool useCache)
		{
			return Fetch(path, useCache, BaseUrls, Get);
		}

		/// <summary>
		/// When set, it overrides the getter used for the full download.
		/// </summary>
		public Func<string, Tuple<int, byte[]>> GetFull { get; set; }

		private Func<string, Tuple<int, byte[]>> FullGetter()
		{
			// Order of choice: GetFull, then a replaced Get, which gets no extra headers, then
			// DefaultGet with the full-download headers. Delegates compare equal when they wrap
			// the same method, so the second test fails only while Get is still the default.
			if (GetFull != null) return GetFull;
			if (Get != (Func<string, Tuple<int, byte[]>>)DefaultGet) return Get;
			return url => DefaultGet(url, FullDownloadHeaders?.Invoke());
		}

		/// <summary>
		/// Tries each server in order, and the first answer below 500 wins. A 5xx answer is kept
		/// and returned only if no later server answers. A null result or an exception moves on to
		/// the next server.
		/// </summary>
		private Tuple<int, byte[]> Fetch(string path, bool useCache, string[] bases, Func<string, Tuple<int, byte[]>> get)
		{
			// The cache holds one path only, for five minutes, and only calls with useCache read
			// or fill it; a call without it clears the cache so later probes ask again.
			if (useCache && _cachedUrl == path && _cachedResponse != null && Now() - _cachedAt < TimeSpan.FromMinutes(5))
				return _cachedResponse;
			if (!useCache)
			{
				_cachedUrl = null;
				_cachedResponse = null;
			}

			Tuple<int, byte[]> last = null;
			int failedResolves = 0;
			foreach (string baseUrl in bases)
			{
				try
				{
					var r = get(baseUrl.TrimEnd('/') + path);
					if (r == null)
						continue;
					last = r;
					if (r.Item1 >= 500)
					{
						// Bad gateway / service unavailable - the next server, which may well be up.
						Log(baseUrl + path + " → " + r.Item1 + ", trying the next server");
						continue;
					}
					if (r.Item1 != 200 && r.Item1 != 204 && r.Item1 != 409)
						Log(baseUrl + path + " → " + r.Item1);
					// LastHost is rewritten only when it changes, and static hosts are recorded
					// too.
					var st = LoadState();
					if (st.LastHost != baseUrl)
					{
						st.LastHost = baseUrl;
						SaveState(st);
					}
					if (useCache)
					{
						_cachedUrl = path;
						_cachedResponse = r;
						_cachedAt = Now();
					}
					return r;
				}
				catch (Exception ex)
				{
					// Name not resolved - counted and reported once at the end.
					if (ex.Message.StartsWith("The remote name could not be resolved", StringComparison.Ordinal))
					{
						failedResolves++;
						continue;
					}
					Log(baseUrl + path + " → " + ex.GetType().Name + ": " + ex.Message
						+ (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : ""));
				}
			}
			// Only reported when no server answered at all.
			if (failedResolves > 0 && last == null)
				Log(path + ": no internet (" + failedResolves + " server name(s) not resolved)");
			return last;
		}

		/// <summary>
		/// Unparsable JSON or base64, or a failed signature, gives Refused; a verified payload
		/// whose header can't be read gives Failed. Missing fields become empty arrays, and an
		/// empty signature never verifies.
		/// </summary>
		private Result Open(byte[] envelopeBytes, out Package pkg)
		{
			pkg = null;
			byte[] payload, signature;
			try
			{
				var env = JObject.Parse(Encoding.UTF8.GetString(envelopeBytes ?? new byte[0]));
				payload = Convert.FromBase64String((string)env["payload"] ?? "");
				signature = Convert.FromBase64String((string)env["signature"] ?? "");
			}
			catch (Exception) { return Result.Refused; }

			if (!Verify(payload, signature))
				return Result.Refused;

			try { pkg = Package.ReadHeader(payload); }
			catch (Exception) { return Result.Failed; }
			return Result.Updated;
		}

		/// <summary>
		/// Rules: a delta must start at currentVersion and end above it, while a full package
		/// ignores fromVersion; toVersion must be positive. Example: with current 100, a delta from
		/// 100 to 101 applies and one from 99 fails. Row sections are passed as lazy sequences,
		/// each decompressing the payload again as it is enumerated.
		/// </summary>
		private Result Apply(byte[] envelopeBytes, bool expectFull, int currentVersion, FileSpywareDefinitionRepository target, out Package pkg)
		{
			var opened = Open(envelopeBytes, out pkg);
			if (opened != Result.Updated)
				return opened;
			bool full = pkg.Kind == "full";
			if (expectFull && !full)
				return Result.Failed;
			if (!full && pkg.FromVersion != currentVersion)
				return Result.Failed;

			int to = pkg.ToVersion ?? 0;
			if (to <= 0 || (!full && to <= currentVersion))
				return Result.Failed;

			var p = pkg;
			// Rows added and hashes removed, each in two sections (added/removed and
			// added256/removed256).
			if (!target.ApplyPackage(full, to, p.Rows("added"), p.Strings("removed"), p.Rows("added256"), p.Strings("removed256")))
				return Result.Failed;
			return Result.Updated;
		}

		/// <summary>
		/// Each section is handled on its own, and failures here are only logged or ignored, so
		/// they never change the update result.
		/// </summary>
		private void WriteExtras(Package pkg)
		{
			if (pkg == null)
				return;
			try
			{
				// Only a pulled array is applied: a missing section leaves the list as it is, and
				// an empty array clears it.
				if (pkg.Pulled is JArray rows)
				{
					List<string> incoming = rows.Select(x => (string)x).Where(x => !String.IsNullOrEmpty(x)).ToList();
					// The default previous-list reader and restore hook apply only while SetPulled
					// is the default; otherwise PulledChanged and GetPulled must be supplied.
					bool defaultWriter = SetPulled == DefaultSetPulled;
					Func<IEnumerable<string>> getPulled = GetPulled ?? (defaultWriter ? (Func<IEnumerable<string>>)Services.Reputation.PulledDetections.Snapshot : null);
					Action<IEnumerable<string>, IEnumerable<string>> onChange = PulledChanged ?? (defaultWriter
						? (Action<IEnumerable<string>, IEnumerable<string>>)((previous, current) => Services.Antispyware.PulledRestore.OnPulledChanged(previous, current, Log))
						: null);
					List<string> before = null;
					if (onChange != null)
					{
						// If reading the previous list throws, the change hook is skipped, but the
						// new list is still written.
						try { before = (getPulled != null ? getPulled() : null)?.ToList() ?? new List<string>(); }
						catch (Exception) { before = null; }
					}
					SetPulled(incoming);
					if (onChange != null && before != null)
					{
						try { onChange(before, incoming); }
						catch (Exception ex) { Log("pulled restore: " + ex.Message); }
					}
				}
			}
			catch (Exception) { }

			try
			{
				Directory.CreateDirectory(ExtrasFolder);
				// Each section is written as indented UTF-8 without a BOM to a .tmp file and then
				// swapped in; a section missing from the package leaves the existing file alone.
				foreach (var extra in new[] { Tuple.Create("footprints", pkg.Footprints), Tuple.Create("rules", pkg.Rules), Tuple.Create("lists", pkg.Lists) })
				{
					if (extra.Item2 == null)
						continue;
					string path = Path.Combine(ExtrasFolder, extra.Item1 + ".json");
					string tmp = path + ".tmp";
					File.WriteAllText(tmp, extra.Item2.ToString(Formatting.Indented), new UTF8Encoding(false));
					if (File.Exists(path))
						File.Replace(tmp, path, null, true);
					else
						File.Move(tmp, path);
				}
			}
			catch (Exception ex) { Log("extras not written: " + ex.Message); }

			if (pkg.LangPacks != null)
				try
				{
					// Localisation is reloaded only when the pack for the currently requested
					// language was written.
					if (Localization.LanguagePacks.Apply(pkg.LangPacks, Path.Combine(ExtrasFolder, "lang"), Log)
						.Any(x => x.Status == "written" && x.Code == Localization.Loc.Requested.Code))
						Localization.Loc.Reload();
				}
				catch (Exception ex) { Log("language packs not written: " + ex.Message); }
		}

		/// <summary>
		/// Creates the file, then the two definition tables, the Versions table and the hash index
		/// in one transaction, with MigrateSchema run inside the same transaction.
		/// </summary>
		public static void CreateEmptyDatabase(string path)
		{
			SQLiteConnection.CreateFile(path);
			using (var con = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
			{
				con.Open();
				using (var tx = con.BeginTransaction())
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = "CREATE TABLE `ASFileDefs` (`Id` INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, `Hash` TEXT NOT NULL UNIQUE, `NameId` INTEGER);"
						+ "CREATE TABLE `ASFileNames` (`NameId` INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, `Name` TEXT UNIQUE);"
						+ "CREATE TABLE [Versions] ( [Id] INTEGER NOT NULL , [Version] INTEGER NOT NULL , CONSTRAINT [PK_Versions] PRIMARY KEY ([Id]) );"
						+ "CREATE INDEX `HashIndex` ON `ASFileDefs` (`Hash`);";
					cmd.ExecuteNonQuery();
					FileSpywareDefinitionRepository.MigrateSchema(con);
					tx.Commit();
				}
			}
		}

		/// <summary>The public keys this build trusts - this one, and the standby.</summary>
		public static bool Verify(byte[] payload, byte[] signature)
		{
			// A payload passes if either key verifies it, so packages signed with the standby key
			// are accepted during a key change.
			if (payload == null || signature == null || signature.Length == 0)
				return false;
			return VerifyWith(PublicKeyXml, payload, signature) || VerifyWith(StandbyPublicKeyXml, payload, signature);
		}

		/// <summary>
		/// RSA PKCS#1 v1.5 with SHA-256; an empty key or any exception, such as unreadable key XML,
		/// counts as not verified.
		/// </summary>
		private static bool VerifyWith(string keyXml, byte[] payload, byte[] signature)
		{
			if (String.IsNullOrEmpty(keyXml))
				return false;
			try
			{
				// PersistKeyInCsp off, so the key is not put in the machine's key container.
				using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
				{
					rsa.FromXmlString(keyXml);
					return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
				}
			}
			catch (Exception) { return false; }
		}

		private static bool IsLocalTestUrl(string url)
		{
			return url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase);
		}

		private static Tuple<int, byte[]> DefaultGet(string url) { return DefaultGet(url, null); }

		/// <summary>
		/// Waits up to 30 seconds for the response and 120 seconds for reading the body, with gzip
		/// and deflate decompressed; headers with empty values are not sent.
		/// </summary>
		private static Tuple<int, byte[]> DefaultGet(string url, IDictionary<string, string> headers)
		{
			// Plain http is refused except for a local test server.
			if (!UpdateSecurity.IsHttps(url) && !IsLocalTestUrl(url))
				throw new InvalidOperationException("HTTPS only");
			UpdateSecurity.EnableModernTls();

			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Timeout = 30000;
			req.ReadWriteTimeout = 120000;
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			req.UserAgent = Services.Definitions.Constants.UserAgent;
			if (headers != null)
				foreach (var kv in headers)
					if (!String.IsNullOrEmpty(kv.Value))
						req.Headers[kv.Key] = kv.Value;
			try
			{
				using (var resp = (HttpWebResponse)req.GetResponse())
				{
					// Checks where the request ended up after redirects, not only the URL that was
					// requested.
					if (!IsLocalTestUrl(url) && !UpdateSecurity.EndedOnHttps(resp))
						throw new InvalidOperationException("redirected off https");
					using (var ms = new MemoryStream())
					{
						resp.GetResponseStream().CopyTo(ms);
						return Tuple.Create((int)resp.StatusCode, ms.ToArray());
					}
				}
			}
			catch (WebException ex) when (ex.Response is HttpWebResponse httpResp)
			{
				using (httpResp)
					return Tuple.Create((int)httpResp.StatusCode, new byte[0]);
			}
		}

		/// <summary>
		/// Returns an empty id on failure, which makes the canary bucket depend on the seed alone.
		/// </summary>
		public Func<string> InstallId { get; set; } = () =>
		{
			try { return Utils.PopupTracker.InstallId() ?? ""; }
			catch (Exception) { return ""; }
		};

		/// <summary>
		/// Used for latest.json, the deltas and the API checks; replacing it also changes what
		/// FullGetter picks.
		/// </summary>
		public Func<string, Tuple<int, byte[]>> Get { get; set; } = DefaultGet;

		private string _cachedUrl;

		private Tuple<int, byte[]> _cachedResponse;

		private DateTime _cachedAt;

		/// <summary>
		/// Only Probe reads this.
		/// </summary>
		public static TimeSpan FailureBackoff = DefinitionsSchedule.MinGap;

		/// <summary>
		/// Runs after every successful check and after a restore, with its exceptions ignored by
		/// the callers.
		/// </summary>
		public Action AfterUpdate { get; set; } = () =>
		{
			Services.Definitions.ThreatClassifier.ClearCache();
			Services.Definitions.DefinitionLists.Invalidate();
		};

		/// <summary>
		/// Every message is logged at Error level, and logger failures are ignored.
		/// </summary>
		public Action<string> Log { get; set; } = (m =>
		{
			try { new LoggerNLog().Error("[DeltaDefinitionUpdater] " + m); }
			catch (Exception) { }
		});

		/// <summary>
		/// A verified, gzipped package. Only the header fields are read up front; the row sections are
		/// streamed one at a time when asked for.
		/// </summary>
		internal sealed class Package
		{
			private readonly byte[] _gz;
			public string Kind;
			public int? FromVersion;
			public int? ToVersion;
			public JToken Pulled;
			public JToken Footprints;
			public JToken Rules;
			public JToken Lists;
			public JToken LangPacks;

			private Package(byte[] gz)
			{
				_gz = gz;
			}

			private JsonTextReader Reader()
			{
				// Dates are not parsed, so date-like strings such as the sus value stay as raw
				// strings.
				var r = new JsonTextReader(new StreamReader(new GZipStream(new MemoryStream(_gz), CompressionMode.Decompress), Encoding.UTF8));
				r.DateParseHandling = DateParseHandling.None;
				return r;
			}

			/// <summary>
			/// Reads only the top-level scalars and the extras sections; the row arrays and unknown
			/// properties are skipped. A toVersion that is not an integer throws, which Open turns
			/// into Failed, and a missing one stays null, which Apply rejects.
			/// </summary>
			public static Package ReadHeader(byte[] gz)
			{
				var pkg = new Package(gz);
				using (JsonTextReader r = pkg.Reader())
				{
					if (!r.Read() || r.TokenType != JsonToken.StartObject)
						throw new InvalidDataException("not an object");
					while (r.Read() && r.TokenType == JsonToken.PropertyName)
					{
						switch ((string)r.Value)
						{
							case "kind":
								pkg.Kind = r.ReadAsString();
								break;
							case "fromVersion":
								pkg.FromVersion = r.ReadAsInt32();
								break;
							case "toVersion":
								pkg.ToVersion = r.ReadAsInt32();
								break;
							case "pulled":
								r.Read();
								pkg.Pulled = JToken.ReadFrom(r);
								break;
							case "footprints":
								r.Read();
								pkg.Footprints = JToken.ReadFrom(r);
								break;
							case "rules":
								r.Read();
								pkg.Rules = JToken.ReadFrom(r);
								break;
							case "lists":
								r.Read();
								pkg.Lists = JToken.ReadFrom(r);
								break;
							case "langpacks":
								r.Read();
								pkg.LangPacks = JToken.ReadFrom(r);
								break;
							default:
								r.Read();
								r.Skip();
								break;
						}
					}
				}
				return pkg;
			}

			/// <summary>
			/// Leaves the reader on the value of the named property, or returns false after
			/// reaching the end of the object.
			/// </summary>
			private static bool Seek(JsonTextReader r, string prop)
			{
				if (!r.Read() || r.TokenType != JsonToken.StartObject)
					throw new InvalidDataException("not an object");
				while (r.Read() && r.TokenType == JsonToken.PropertyName)
				{
					string name = (string)r.Value;
					r.Read();
					if (name == prop)
						return true;
					r.Skip();
				}
				return false;
			}

			/// <summary>
			/// Reads rows with the short keys h, n, c, s and sus, yielding each one as it is
			/// decoded. A missing or null section gives no rows, and absent keys leave their fields
			/// null.
			/// </summary>
			public IEnumerable<FileSpywareDefinitionRepository.PackageRow> Rows(string prop)
			{
				using (JsonTextReader r = Reader())
				{
					if (!Seek(r, prop) || r.TokenType == JsonToken.Null)
						yield break;
					if (r.TokenType != JsonToken.StartArray)
						throw new InvalidDataException(prop + " is not an array");
					while (r.Read() && r.TokenType != JsonToken.EndArray)
					{
						if (r.TokenType != JsonToken.StartObject)
							throw new InvalidDataException(prop + ": row is not an object");
						var row = new FileSpywareDefinitionRepository.PackageRow();
						while (r.Read() && r.TokenType == JsonToken.PropertyName)
						{
							switch ((string)r.Value)
							{
								case "h":
									row.Hash = r.ReadAsString();
									break;
								case "n":
									row.Name = r.ReadAsString();
									break;
								case "c":
									row.Category = r.ReadAsString();
									break;
								case "s":
									row.Sha256 = r.ReadAsString();
									break;
								// Only a string is kept, and any other value leaves
								// SuspiciousSince null.
								case "sus":
									r.Read();
									if (r.TokenType == JsonToken.String)
										row.SuspiciousSince = (string)r.Value;
									else
										r.Skip();
									break;
								default:
									r.Read();
									r.Skip();
									break;
							}
						}
						yield return row;
					}
				}
			}

			/// <summary>
			/// Any entry that is not a string, such as a number, throws InvalidDataException
			/// partway through the enumeration.
			/// </summary>
			public IEnumerable<string> Strings(string prop)
			{
				using (JsonTextReader r = Reader())
				{
					if (!Seek(r, prop) || r.TokenType == JsonToken.Null)
						yield break;
					if (r.TokenType != JsonToken.StartArray)
						throw new InvalidDataException(prop + " is not an array");
					while (r.Read() && r.TokenType != JsonToken.EndArray)
					{
						if (r.TokenType != JsonToken.String)
							throw new InvalidDataException(prop + ": entry is not a string");
						yield return (string)r.Value;
					}
				}
			}
		}
	}
}
