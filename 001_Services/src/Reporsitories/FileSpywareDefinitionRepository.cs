/*
 * Stores threat file hashes in SQLite: MD5 rows in ASFileDefs and SHA-256 rows in ASFileDefs256,
 * each pointing by NameId into ASFileNames for the name and category. EnsureSchema runs
 * MigrateSchema in a transaction to bring older files forward, and ApplyPackage validates and
 * writes a full or partial update in one transaction before setting the version. Lookups go
 * through SqlQueries, which opens a read-only connection lazily and picks its columns from cached
 * Schema facts; LookupSession gives each scanning thread its own SqlQueries. Every structural
 * write must be followed by Schema.Forget so lookups do not read stale cached facts.
 */
using Services.Interfaces;
using Services.Models.Antispyware;
using Services.Models.DatabaseUpdate;
using System;
using System.Collections.Concurrent;
using Services.Definitions;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.Reporsitories
{
	/// <summary>
	/// The antispyware definitions database. Each definition may carry a MD5 or a SHA-256, plus a threat category.
	/// Updates are applied as whole packages in one transaction that rolls back on any error —
	/// the database is never left half-applied.
	/// </summary>
	public class FileSpywareDefinitionRepository : RepositoryBase, Interfaces.IFileSpywareDefinitionRepository, Interfaces.IRepositoryBase, Interfaces.IFileHashLookupSessionSource
	{
		/// <summary>
		/// May be null: DefaultCategoryLookup builds a repository with a null logger, which is why
		/// every log call here goes through ?..
		/// </summary>
		private readonly ILog _log;

		public const int SchemaVersion = 2;

		/// <summary>Schema version that holds the <c>ASFileDefs256</c> SHA-256 table and the suspicious-entry columns
		/// (see <see cref="MigrateSchema"/>).</summary>
		public const int SuspiciousSchema = 2;

		public const string SignedChannel = "signed";

		private static readonly string INSERT_AS_FILE_NAME = "INSERT OR IGNORE INTO [ASFileNames] ([Name]) VALUES (@Name);";
		private static readonly string INSERT_AS_FILE_DEF = "INSERT OR REPLACE INTO [ASFileDefs] ([Hash], [NameId]) VALUES (@Hash, (SELECT NameId FROM [ASFileNames] WHERE [Name] = @Name));";
		private static readonly string DELETE_AS_FILE_DEF = "DELETE FROM [ASFileDefs] WHERE EXISTS (SELECT * FROM [ASFileDefs] WHERE Hash = @Hash) AND Hash = @Hash";
		/// <summary>
		/// The outer join still returns a hash whose NameId resolves to nothing; its Name is then
		/// DBNull, which GetByFileContentHash turns into an empty string through ToString.
		/// </summary>
		private static readonly string GET_FILE_CONTENT_HASH_QUERY = "SELECT ASFileDefs.Hash, ASFileNames.Name FROM ASFileDefs LEFT OUTER JOIN ASFileNames ON ASFileDefs.NameId = ASFileNames.NameId WHERE ASFileDefs.Hash=@Hash LIMIT 1";

		/// <summary>
		/// Both patterns accept lowercase hex only, so callers trim and lowercase before matching;
		/// " ABCD…" becomes "abcd…" and can pass, while a value with a 0x prefix fails.
		/// </summary>
		private static readonly Regex Md5Re = new Regex("^[0-9a-f]{32}$", RegexOptions.Compiled);
		private static readonly Regex Sha256Re = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);

		public FileSpywareDefinitionRepository(ILog logger) : base(logger)
		{
			_log = logger;
		}

		/// <summary>Targets the given database file instead of the default location.</summary>
		public FileSpywareDefinitionRepository(ILog logger, string dbPath) : base(logger)
		{
			DbPath = dbPath;
			_log = logger;
		}

		/// <summary>The database file this repository operates on.</summary>
		public string DatabasePath => DbPath;

		/// <summary>Integrity gate — a missing or corrupt file never passes. Opens the file read-only and fails
		/// closed.</summary>
		public bool PassesIntegrityCheck()
		{
			if (!File.Exists(DbPath)) return false;
			string verdict = null;
			try
			{
				using (var c = new SQLiteConnection("Data Source=" + DbPath + "; Version=3; Read Only=True"))
				{
					c.Open();
					// quick_check returns the single text "ok" for a sound file and a list of
					// problems otherwise, so anything but "ok" fails.
					using (var cmd = new SQLiteCommand("PRAGMA quick_check", c)) verdict = Convert.ToString(cmd.ExecuteScalar());
				}
			}
			catch (Exception) { return false; }
			// A sound file still fails unless GetVersion reports a positive version, so a file at
			// version 0 or one whose version cannot be read is rejected.
			return verdict == "ok" && GetVersion() > 0;
		}

		/// <summary>Brings an older definitions database up to the current shape (idempotent). Already-current files
		/// return immediately; never throws.</summary>
		public bool EnsureSchema()
		{
			if (!File.Exists(DbPath)) return false;
			try
			{
				// Files already at SuspiciousSchema or higher return here without opening a
				// writable connection.
				if (GetSchemaVersion() >= SuspiciousSchema) return true;
				using (var conn = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;"))
				{
					// Waits up to 5000 ms for another connection's lock instead of failing at
					// once.
					conn.BusyTimeout = 5000;
					conn.Open();
					// The migration runs in one transaction: an exception from any ALTER or CREATE
					// skips Commit, disposal rolls back, and the file keeps its old layout and
					// version.
					using (var tx = conn.BeginTransaction())
					{
						MigrateSchema(conn);
						tx.Commit();
					}
				}
				// Drops the cached Schema for this path so the version check below reads the
				// migrated file instead of facts cached before the change.
				Schema.Forget(DbPath);
				return GetSchemaVersion() >= SuspiciousSchema;
			}
			catch (Exception ex)
			{
				_log?.Error("[FileSpywareDefinitionRepository] schema migration failed (lookups keep the old layout)", ex);
				return false;
			}
		}

		/// <summary>Adds the <c>Category</c>, <c>Sha256</c> and <c>SuspiciousSince</c> columns, the
		/// <c>ASFileDefs256</c> SHA-256 table and the <c>DefinitionsChannel</c> table, then sets the schema version.
		/// Idempotent.</summary>
		public static void MigrateSchema(SQLiteConnection c)
		{
			Func<string, string, bool> columnExists = (table, col) =>
			{
				using (var cmd = new SQLiteCommand("PRAGMA table_info([" + table + "])", c))
				using (var r = cmd.ExecuteReader())
					while (r.Read())
						if (string.Equals(Convert.ToString(r["name"]), col, StringComparison.OrdinalIgnoreCase))
							return true;
				return false;
			};
			Action<string> exec = sql => { using (var cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery(); };
			// Each ADD COLUMN is guarded because SQLite rejects adding a column that already
			// exists; these guards and IF NOT EXISTS let the method run again on a migrated file
			// without error.
			if (!columnExists("ASFileNames", "Category")) exec("ALTER TABLE [ASFileNames] ADD COLUMN [Category] TEXT");
			if (!columnExists("ASFileDefs", "Sha256")) exec("ALTER TABLE [ASFileDefs] ADD COLUMN [Sha256] TEXT");
			exec("CREATE TABLE IF NOT EXISTS [ASFileDefs256] ([Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [Hash] TEXT NOT NULL UNIQUE, [NameId] INTEGER)");
			// Pending suspicious entries carry when they were first listed.
			if (!columnExists("ASFileDefs", "SuspiciousSince")) exec("ALTER TABLE [ASFileDefs] ADD COLUMN [SuspiciousSince] TEXT");
			if (!columnExists("ASFileDefs256", "SuspiciousSince")) exec("ALTER TABLE [ASFileDefs256] ADD COLUMN [SuspiciousSince] TEXT");
			exec("CREATE TABLE IF NOT EXISTS [DefinitionsChannel] ([Channel] TEXT NOT NULL PRIMARY KEY, [Version] INTEGER NOT NULL, [UpdatedUtc] TEXT)");
			// The version is written only after every structural step has run, so an exception in
			// an earlier step leaves user_version as it was.
			exec("PRAGMA user_version = " + SchemaVersion);
		}

		public int GetSchemaVersion()
		{
			// Read from the cached Schema facts, so repeated calls do not reopen the file while
			// its last-write time and length are unchanged; a missing file reports 0.
			return Schema.Of(DbPath).UserVersion;
		}

		/// <summary>Cached schema facts — <c>PRAGMA user_version</c>, whether <c>ASFileDefs256</c> exists and whether
		/// it has any rows — keyed on the file's last-write time + length so a scan never reopens them per file.
		/// <see cref="Schema.Forget"/> drops a path's entry after structural changes.</summary>
		private sealed class Schema
		{
			/// <summary>
			/// Maps a path to the stamp it was read at and the facts read; the comparer ignores
			/// case, so paths differing only in case share one entry.
			/// </summary>
			private static readonly ConcurrentDictionary<string, Tuple<long, Schema>> _cache = new ConcurrentDictionary<string, Tuple<long, Schema>>(StringComparer.OrdinalIgnoreCase);

			public int UserVersion;
			public bool Has256Table;
			public bool Has256Rows;

			/// <summary>
			/// Callers call this after writing to the file; a null path is ignored.
			/// </summary>
			public static void Forget(string path) { if (path != null) { Tuple<long, Schema> drop; _cache.TryRemove(path, out drop); } }

			public static Schema Of(string path)
			{
				long stamp;
				try
				{
					var fi = new FileInfo(path);
					// A missing or unreadable file yields default facts (version 0, no SHA-256
					// table) that are never cached, so the file is checked again on the next call.
					if (!fi.Exists) return new Schema();
					// The stamp XORs last-write ticks with length, so a write that changes either
					// normally misses the cache. Example: ticks 1024 and length 8 give 1024 ^ 8 =
					// 1032.
					stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
				}
				catch (Exception) { return new Schema(); }
				Tuple<long, Schema> hit;
				// A hit counts only when the stored stamp equals the current one; otherwise the
				// file is read again and the entry replaced.
				if (_cache.TryGetValue(path, out hit) && hit.Item1 == stamp) return hit.Item2;

				var s = new Schema();
				try
				{
					using (var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;Read Only=True;"))
					{
						conn.Open();
						using (var cmd = new SQLiteCommand("PRAGMA user_version", conn)) s.UserVersion = Convert.ToInt32(cmd.ExecuteScalar());
						using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ASFileDefs256'", conn))
							s.Has256Table = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
						// The row check runs only when the table exists, since selecting from a
						// missing table throws; Has256Rows stays false otherwise.
						if (s.Has256Table) using (var cmd = new SQLiteCommand("SELECT EXISTS (SELECT 1 FROM [ASFileDefs256])", conn))
							s.Has256Rows = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
					}
				}
				catch (Exception) { return s; } // not cached — retried next file
				// Only a complete read is cached; on the catch above the partly filled facts are
				// returned but not stored.
				_cache[path] = Tuple.Create(stamp, s);
				return s;
			}
		}

		/// <summary>The lookup reader behind the shared definition matcher: name+category by MD5 and SHA-256.
		/// Commands are prepared once per connection, and the schema is read from <see cref="Schema.Of"/> — never
		/// reopened per file.</summary>
		private sealed class SqlQueries : IDefinitionQueries, IDisposable
		{
			/// <summary>
			/// Definition reader for one path. The connection and commands are created on first use
			/// and kept until Dispose, and each command reuses one parameter, so an instance serves
			/// one caller at a time.
			/// </summary>
			private readonly string _path;
			private SQLiteConnection _c;
			private SQLiteCommand _md5;
			private SQLiteCommand _sha;
			private Schema _schema;

			public SqlQueries(string path) { _path = path; }

			private void Open()
			{
				// Open does its work once per instance; later calls return at once and reuse the
				// prepared commands. After Dispose sets _c to null, the next lookup opens a fresh
				// connection.
				if (_c != null) return;
				_schema = Schema.Of(_path);
				_c = new SQLiteConnection("Data Source=" + _path + ";Version=3;Read Only=True;");
				_c.Open();
				// Files at version 1 or higher are read with Category and Sha256 columns; older
				// files get NULL for both, so one reader shape serves every layout.
				var hasCategory = _schema.UserVersion >= 1;
				// The suspicious column is read only from a current schema; an older database leaves it NULL.
				var sus = _schema.UserVersion >= SuspiciousSchema ? "d.SuspiciousSince" : "NULL AS SuspiciousSince";
				_md5 = new SQLiteCommand(hasCategory ? "SELECT n.Name, n.Category, d.Sha256, " + sus + " FROM ASFileDefs d LEFT OUTER JOIN ASFileNames n ON d.NameId = n.NameId WHERE d.Hash = @hash LIMIT 1"
					: "SELECT n.Name, NULL AS Category, NULL AS Sha256, NULL AS SuspiciousSince FROM ASFileDefs d LEFT OUTER JOIN ASFileNames n ON d.NameId = n.NameId WHERE d.Hash = @hash LIMIT 1", _c);
				_md5.Parameters.Add("@hash", System.Data.DbType.String);
				// Without ASFileDefs256 no SHA-256 command is prepared, and BySha256 then returns
				// null.
				if (_schema.Has256Table)
				{
					// ASFileDefs256 has no Sha256 column, so that field is always NULL for SHA-256
					// matches.
					_sha = new SQLiteCommand(hasCategory ? "SELECT n.Name, n.Category, NULL AS Sha256, " + sus + " FROM ASFileDefs256 d LEFT OUTER JOIN ASFileNames n ON d.NameId = n.NameId WHERE d.Hash = @hash LIMIT 1"
						: "SELECT n.Name, NULL AS Category, NULL AS Sha256, NULL AS SuspiciousSince FROM ASFileDefs256 d LEFT OUTER JOIN ASFileNames n ON d.NameId = n.NameId WHERE d.Hash = @hash LIMIT 1", _c);
					_sha.Parameters.Add("@hash", System.Data.DbType.String);
				}
			}

			private static DefinitionRow Read(SQLiteCommand cmd, string hash)
			{
				// Only the value changes between calls; the prepared command and its parameter are
				// reused.
				cmd.Parameters["@hash"].Value = hash;
				// Returns null when no row matches; a matched hash with no name row gives an empty
				// Name rather than null.
				using (var r = cmd.ExecuteReader())
					return r.Read() ? new DefinitionRow
					{
						Name = r["Name"] as string ?? "",
						Category = r["Category"] as string,
						Sha256 = r["Sha256"] as string,
						SuspiciousSince = SuspiciousNew.Parse(r["SuspiciousSince"] as string)
					} : null;
			}

			public DefinitionRow ByMd5(string md5) { Open(); return Read(_md5, md5); }
			public DefinitionRow BySha256(string sha256) { Open(); return _sha != null ? Read(_sha, sha256) : null; }
			/// <summary>Whether the SHA-256 table has rows, answered from the cached <see cref="Schema"/>.</summary>
			public bool HasSha256Only { get { return (_schema ?? Schema.Of(_path)).Has256Rows; } }

			/// <summary>
			/// MD5 lookup only: the row's Sha256 is dropped, and only name, category and suspicious
			/// date are carried into the definition.
			/// </summary>
			public FileSpywareDefinition ByHash(string hash)
			{
				var row = ByMd5(hash);
				return row == null ? null : new FileSpywareDefinition(row.Name) { Category = row.Category, SuspiciousSince = row.SuspiciousSince };
			}

			public void Dispose()
			{
				// Each dispose is wrapped on its own so a failure in one still lets the other
				// command and the connection close.
				try { _md5?.Dispose(); } catch (Exception) { }
				try { _sha?.Dispose(); } catch (Exception) { }
				try { _c?.Dispose(); } catch (Exception) { }
				_c = null;
			}
		}

		/// <summary>One row of a package — hash (MD5 32-hex or SHA-256 64-hex), name, category (null = unclassified),
		/// and when the entry was first listed suspicious.</summary>
		public sealed class PackageRow
		{
			public string Hash { get; set; }
			public string Name { get; set; }
			public string Category { get; set; }
			/// <summary>SHA-256 stored alongside the MD5 in <see cref="Hash"/>. Null = none.</summary>
			public string Sha256 { get; set; }
			/// <summary>When the entry was first listed suspicious; null for normal rows.</summary>
			public string SuspiciousSince { get; set; }

			public PackageRow() { }

			public PackageRow(string hash, string name, string category = null, string sha256 = null, string suspiciousSince = null)
			{
				Hash = hash;
				Name = name;
				Category = category;
				Sha256 = sha256;
				SuspiciousSince = suspiciousSince;
			}
		}

		/// <summary>Version of the definitions, never negative.</summary>
		public int GetDefinitionsVersion()
		{
			// GetVersion can report -1 (see IsDatabaseStable); clamping maps that to 0 so version
			// comparisons treat an unreadable version as the lowest.
			return Math.Max(0, GetVersion());
		}

		private static object SusValue(PackageRow r)
		{
			// Stores a canonical date only when SuspiciousNew.Parse accepts the text; a null or
			// unparseable value is written as SQL NULL rather than failing the package.
			var since = SuspiciousNew.Parse(r.SuspiciousSince);
			return since.HasValue ? (object)SuspiciousNew.ToStored(since.Value) : DBNull.Value;
		}

		/// <summary>
		/// Whole-package transaction: <c>full == true</c> replaces all rows, <c>full == false</c> applies the
		/// package's added and removed rows. On any error the transaction rolls back (using-dispose) and
		/// <c>false</c> comes back — nothing half-applied, ever.
		/// </summary>
		public bool ApplyPackage(bool full, int toVersion, IEnumerable<PackageRow> addedMd5, IEnumerable<string> removedMd5, IEnumerable<PackageRow> addedSha256, IEnumerable<string> removedSha256)
		{
			// A non-positive target version is refused before any work.
			if (toVersion <= 0) return false;
			// Example: with the database at 10, a partial package to 10 or 9 returns false, a
			// partial to 11 proceeds, and a full package to 10 is applied again.
			if (!full && toVersion <= GetDefinitionsVersion()) return false; // idempotence: never apply the same/older version twice
			try
			{
				// EnsureSchema's result is not used; the check on the next line decides, so a
				// failed migration ends with false and nothing written.
				EnsureSchema();
				if (GetSchemaVersion() < SuspiciousSchema) return false; // no migrated schema — nothing to apply structurally
				using (var conn = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;"))
				{
					conn.BusyTimeout = 5000;
					conn.Open();
					// Every write below runs on this transaction; any exception before Commit
					// leaves the using block, the transaction is disposed and rolled back, and the
					// catch reports false.
					using (var tx = conn.BeginTransaction())
					using (var insName = new SQLiteCommand(INSERT_AS_FILE_NAME, conn))
					using (var setCat = new SQLiteCommand("UPDATE [ASFileNames] SET [Category] = @C WHERE [Name] = @Name AND ([Category] IS NULL OR [Category] <> @C)", conn))
					using (var addMd5 = new SQLiteCommand("INSERT OR REPLACE INTO [ASFileDefs] ([Hash], [NameId], [Sha256], [SuspiciousSince]) VALUES (@Hash, (SELECT NameId FROM [ASFileNames] WHERE [Name] = @Name), @S, @Sus)", conn))
					using (var addSha = new SQLiteCommand("INSERT OR REPLACE INTO [ASFileDefs256] ([Hash], [NameId], [SuspiciousSince]) VALUES (@Hash, (SELECT NameId FROM [ASFileNames] WHERE [Name] = @Name), @Sus)", conn))
					using (var delMd5 = new SQLiteCommand("DELETE FROM [ASFileDefs] WHERE [Hash] = @Hash", conn))
					using (var delSha = new SQLiteCommand("DELETE FROM [ASFileDefs256] WHERE [Hash] = @Hash", conn))
					{
						// Parameters are declared once; only their values change per row.
						foreach (var p in new[] { insName }) p.Parameters.Add("@Name", System.Data.DbType.String);
						setCat.Parameters.Add("@C", System.Data.DbType.String); setCat.Parameters.Add("@Name", System.Data.DbType.String);
						addMd5.Parameters.Add("@Hash", System.Data.DbType.String); addMd5.Parameters.Add("@Name", System.Data.DbType.String); addMd5.Parameters.Add("@S", System.Data.DbType.String); addMd5.Parameters.Add("@Sus", System.Data.DbType.String);
						addSha.Parameters.Add("@Hash", System.Data.DbType.String); addSha.Parameters.Add("@Name", System.Data.DbType.String); addSha.Parameters.Add("@Sus", System.Data.DbType.String);
						delMd5.Parameters.Add("@Hash", System.Data.DbType.String); delSha.Parameters.Add("@Hash", System.Data.DbType.String);
						Action<string> exec = sql => { using (var c = new SQLiteCommand(sql, conn)) c.ExecuteNonQuery(); };
						// A full package clears both hash tables inside the same transaction, so a
						// later failure restores the old rows.
						if (full)
						{
							exec("DELETE FROM [ASFileDefs]");
							exec("DELETE FROM [ASFileDefs256]");
						}
						// The name is inserted with INSERT OR IGNORE before use, a null name being
						// stored as empty. A category is written only when ThreatClassifier yields
						// a stored value, and the WHERE clause skips rows already holding it.
						Action<PackageRow> ensureName = r =>
						{
							var name = r.Name ?? "";
							insName.Parameters["@Name"].Value = name;
							insName.ExecuteNonQuery();
							var cat = Services.Definitions.ThreatClassifier.ToStored(Services.Definitions.ThreatClassifier.Parse(r.Category));
							if (cat != null)
							{
								setCat.Parameters["@C"].Value = cat;
								setCat.Parameters["@Name"].Value = name;
								setCat.ExecuteNonQuery(); // only ever sets/updates a non-null, valid category — never clears a good one
							}
						};
						// Each MD5 is trimmed and lowercased before checking; one malformed MD5 or
						// attached SHA-256 throws and discards the whole package. An empty or
						// whitespace Sha256 is stored as NULL.
						foreach (var r in addedMd5 ?? Enumerable.Empty<PackageRow>())
						{
							var h = (r.Hash ?? "").Trim().ToLowerInvariant();
							if (!Md5Re.IsMatch(h)) throw new InvalidDataException("Malformed MD5 in update: " + r.Hash);
							string s = string.IsNullOrWhiteSpace(r.Sha256) ? null : r.Sha256.Trim().ToLowerInvariant();
							if (s != null && !Sha256Re.IsMatch(s)) throw new InvalidDataException("Malformed SHA-256 in update: " + r.Sha256);
							// The name row must exist before the insert, because the insert
							// resolves NameId by a subquery on the name.
							ensureName(r);
							addMd5.Parameters["@Hash"].Value = h;
							addMd5.Parameters["@Name"].Value = r.Name ?? "";
							addMd5.Parameters["@S"].Value = (object)s ?? System.DBNull.Value;
							addMd5.Parameters["@Sus"].Value = SusValue(r);
							addMd5.ExecuteNonQuery();
						}
						foreach (var r in addedSha256 ?? Enumerable.Empty<PackageRow>())
						{
							var s = (r.Hash ?? "").Trim().ToLowerInvariant();
							if (!Sha256Re.IsMatch(s)) throw new InvalidDataException("Malformed SHA-256 in update: " + r.Hash);
							ensureName(r);
							addSha.Parameters["@Hash"].Value = s;
							addSha.Parameters["@Name"].Value = r.Name ?? "";
							addSha.Parameters["@Sus"].Value = SusValue(r);
							// Hash is UNIQUE in ASFileDefs256, so INSERT OR REPLACE overwrites a
							// re-sent hash with the newer name and date.
							addSha.ExecuteNonQuery();
						}
						// Removals run after additions, so a hash listed both as added and removed
						// ends deleted. Removed hashes are normalized but not validated; a
						// malformed one matches no row.
						foreach (var h in removedMd5 ?? Enumerable.Empty<string>()) { delMd5.Parameters["@Hash"].Value = (h ?? "").Trim().ToLowerInvariant(); delMd5.ExecuteNonQuery(); }
						foreach (var h in removedSha256 ?? Enumerable.Empty<string>()) { delSha.Parameters["@Hash"].Value = (h ?? "").Trim().ToLowerInvariant(); delSha.ExecuteNonQuery(); }
						// Only a full package prunes names; a partial one can leave names that no
						// hash references.
						if (full)
						{
							// Replace semantics: names no longer referenced by any defs are dropped.
							exec("DELETE FROM [ASFileNames] WHERE [NameId] NOT IN (SELECT [NameId] FROM [ASFileDefs] WHERE [NameId] IS NOT NULL UNION SELECT [NameId] FROM [ASFileDefs256] WHERE [NameId] IS NOT NULL)");
						}
						exec("DELETE FROM [DefinitionsChannel]"); // per-channel versions are dropped with the package
						// Every Versions row is set to the new version; when the table has no row
						// yet, one with Id 1 is inserted.
						using (var up = new SQLiteCommand("UPDATE [Versions] SET [Version] = @V", conn)) { up.Parameters.AddWithValue("@V", toVersion); if (up.ExecuteNonQuery() == 0) using (var ins = new SQLiteCommand("INSERT INTO [Versions] ([Id], [Version]) VALUES (1, @V)", conn)) { ins.Parameters.AddWithValue("@V", toVersion); ins.ExecuteNonQuery(); } }
						tx.Commit();
					}
				}
				Schema.Forget(DbPath); // structural changes must never leave stale lookup schema info cached
				return true;
			}
			catch (Exception ex)
			{
				_log?.Error("[FileSpywareDefinitionRepository] package rolled back", ex);
				// Clearing on failure too means the next read takes facts from the file as it
				// stands after the rollback.
				Schema.Forget(DbPath);
				return false;
			}
		}

		public string GetNameBySha256(string sha256)
		{
			// Opens a one-off read-only connection and closes it on return; null comes back when
			// the file lacks ASFileDefs256 or the hash is not listed.
			using (var q = new SqlQueries(DbPath))
			{
				var r = q.BySha256((sha256 ?? "").Trim().ToLowerInvariant());
				return r == null ? null : r.Name;
			}
		}

		/// <summary>Category of an exact definition name: the first match wins. Null = unknown name, no category,
		/// missing database or no schema version: the caller falls back to its enum default.</summary>
		public string GetCategoryByName(string name)
		{
			// Below version 1 SqlQueries also treats Category as absent, so older or missing files
			// return null without querying.
			if (string.IsNullOrEmpty(name) || !File.Exists(DbPath) || GetSchemaVersion() < 1) return null;
			string cat = null;
			ExecuteReaderQuery("SELECT [Category] FROM [ASFileNames] WHERE [Name] = @N LIMIT 1",
				r => { if (r != null && r.Read()) cat = r["Category"] as string; },
				new Dictionary<string, object>() { { "@N", name } });
			// An empty stored category is treated like none.
			return string.IsNullOrEmpty(cat) ? null : cat;
		}

		/// <summary>Static convenience lookup of a category by name; never throws (null on any failure or unknown
		/// name).</summary>
		private static FileSpywareDefinitionRepository _defaultForCategories;
		public static string DefaultCategoryLookup(string name)
		{
			// The shared repository is built with the one-argument constructor on first use and
			// then reused; any exception from it becomes null.
			try { return (_defaultForCategories ?? (_defaultForCategories = new FileSpywareDefinitionRepository(null))).GetCategoryByName(name); }
			catch (Exception) { return null; }
		}

		/// <summary>Definition matching the given file, or null when unknown or when the database is missing. Uses
		/// the shared matcher and reads at whatever schema the database actually has.</summary>
		public FileSpywareDefinition LookupFile(string path)
		{
			// A fresh SqlQueries is used per call and disposed after the match, so each file costs
			// one connection; a lookup session keeps connections across files.
			if (string.IsNullOrEmpty(path) || !File.Exists(DbPath)) return null;
			using (var q = new SqlQueries(DbPath)) return DefinitionMatcher.Match(path, q);
		}

		/// <summary>Definition matching already computed hashes, or null when unknown or when the database is
		/// missing.</summary>
		public FileSpywareDefinition LookupHashes(string md5, string sha256)
		{
			if (!File.Exists(DbPath)) return null;
			using (var q = new SqlQueries(DbPath)) return DefinitionMatcher.MatchHashes(md5, sha256, q);
		}

		/// <summary>Whether the definitions database file exists.</summary>
		public bool IsRepositoryAvailable { get { return File.Exists(DbPath ?? GetDbPath()); } }

		/// <summary>Starts a per-scan lookup session.</summary>
		public Interfaces.IFileHashLookupSession BeginLookupSession() { return new LookupSession(this, DbPath); }

		/// <summary>Per-scan lookup session. Holds ONE prepared <see cref="SqlQueries"/> PER WORKER THREAD: each
		/// carries its own connection + commands (never shared concurrently); lookups are read-only so no transaction
		/// is needed. Falls back to the repository itself when the session is disposed or a query fails.</summary>
		private sealed class LookupSession : Interfaces.IFileHashLookupSession, IDisposable
		{
			/// <summary>
			/// Routes lookups through per-thread SqlQueries and falls back to the repository's own
			/// methods, which open their own connections, after disposal or when a thread's query
			/// throws.
			/// </summary>
			private readonly FileSpywareDefinitionRepository _repository;
			private readonly System.Threading.ThreadLocal<SqlQueries> _queries;
			private volatile bool _disposed;

			public LookupSession(FileSpywareDefinitionRepository repository, string dbPath)
			{
				_repository = repository;
				// ThreadLocal.Dispose does not dispose the values it holds, and Value reaches only
				// the calling thread's instance, so each new SqlQueries is also added to _all for
				// Dispose to close.
				_queries = new System.Threading.ThreadLocal<SqlQueries>(() => { var q = new SqlQueries(dbPath); _all.Add(q); return q; }); // thread → own connection/commands; ASFileDefs256 presence detected once per connection
			}

			public FileSpywareDefinition GetByFileContentHash(string hash)
			{
				// The fallback returns only the name, without category or suspicious date, unlike
				// the per-thread ByHash.
				if (_disposed) return _repository.GetByFileContentHash(hash);
				try { return _queries.Value.ByHash(hash); }
				catch (Exception) { return _repository.GetByFileContentHash(hash); }
			}

			public FileSpywareDefinition LookupFile(string path)
			{
				if (_disposed) return _repository.LookupFile(path);
				try { return DefinitionMatcher.Match(path, _queries.Value); }
				catch (Exception) { return _repository.LookupFile(path); }
			}

			/// <summary>
			/// Field initializers run before the constructor body, so _all exists when the
			/// ThreadLocal factory first adds to it.
			/// </summary>
			private readonly System.Collections.Concurrent.ConcurrentBag<SqlQueries> _all = new System.Collections.Concurrent.ConcurrentBag<SqlQueries>();
			public void Dispose()
			{
				// Set first so lookups arriving during or after disposal go to the repository
				// instead of the instances being closed.
				_disposed = true;
				foreach (var q in _all) try { q.Dispose(); } catch (Exception) { }
				_queries.Dispose();
			}
		}

		public FileSpywareDefinition GetByFileContentHash(string hash)
		{
			// The hash is passed as given, without the trimming and lowercasing the other lookups
			// apply.
			FileSpywareDefinition entity = null;

			ExecuteReaderQuery(GET_FILE_CONTENT_HASH_QUERY, reader =>
			{
				// A null reader is skipped, leaving the result null.
				if (reader == null)
					return;
				if (reader.Read())
					entity = new FileSpywareDefinition(reader["Name"].ToString());
			}, new Dictionary<string, object>() { { "@Hash", hash } });

			return entity;
		}

		/// <summary>
		/// Adds all the given entities into database. Return added row count.
		/// </summary>
		/// <param name="databaseUpdateItems"></param>
		/// <returns></returns>
		public int InsertNames(List<DatabaseUpdateItem> databaseUpdateItems)
		{
			// Rows skipped by INSERT OR IGNORE report 0, so the total counts only names actually
			// inserted.
			int affectedRows = 0;

			ExecuteTransactionQuery(cmd =>
			{
				cmd.CommandText = INSERT_AS_FILE_NAME;
				// The value "Name" only creates the parameter; each item overwrites it before
				// executing.
				cmd.Parameters.AddWithValue("@Name", "Name");
				foreach (var databaseUpdateItem in databaseUpdateItems)
				{
					cmd.Parameters["@Name"].Value = databaseUpdateItem.Name;
					affectedRows += cmd.ExecuteNonQuery();
				}
			});

			return affectedRows;
		}

		/// <summary>
		/// Adds all the given entities into database. Return added row count.
		/// </summary>
		/// <param name="databaseUpdateItems"></param>
		/// <returns></returns>
		public int InsertHashes(List<DatabaseUpdateItem> databaseUpdateItems)
		{
			int affectedRows = 0;

			ExecuteTransactionQuery(cmd =>
			{
				cmd.CommandText = INSERT_AS_FILE_DEF;
				cmd.Parameters.AddWithValue("@Hash", "Hash");
				cmd.Parameters.AddWithValue("@Name", "Name");
				foreach (var databaseUpdateItem in databaseUpdateItems)
				{
					// Example: " 0XAB…" with 32 hex digits after the prefix is trimmed, lowercased
					// and stripped to the 32 digits; a 40-digit value returns null, is skipped and
					// never counts toward the total.
					var h = NormalizeHash(databaseUpdateItem.Hash);
					if (h == null) continue; // never write truncated/garbage into a 32-char-keyed column
					cmd.Parameters["@Hash"].Value = h;
					cmd.Parameters["@Name"].Value = databaseUpdateItem.Name;
					affectedRows += cmd.ExecuteNonQuery();
				}
			});

			return affectedRows;
		}

		/// <summary>Canonical form of an MD5 hash: 32 lowercase hex digits, trimmed, without a <c>0x</c> prefix.
		/// Anything else is not an MD5 and is refused (null).</summary>
		public static string NormalizeHash(string hash)
		{
			// Lowercasing happens before the prefix test, so 0x and 0X are both stripped; "0x"
			// plus 32 hex digits normalizes, "0x" plus 33 does not.
			var h = (hash ?? "").Trim().ToLowerInvariant();
			if (h.StartsWith("0x")) h = h.Substring(2);
			return Regex.IsMatch(h, "^[0-9a-f]{32}$") ? h : null;
		}

		/// <summary>Defensive repair of an already-seeded definitions database: invalid-hash rows are removed, and
		/// rows pointing at deleted names are relinked to a clearly-marked placeholder name rather than stripped, so
		/// no hash is lost to a legacy broken file.</summary>
		public Tuple<int, int> RepairDefinitions()
		{
			// Returns (rows removed as invalid, rows relinked); only ASFileDefs is repaired, and
			// ASFileDefs256 is not touched.
			int removedInvalid = 0, relinked = 0;
			ExecuteTransactionQuery(cmd =>
			{
				// Valid MD5 only: 32 lowercase hex chars.
				cmd.CommandText = "DELETE FROM [ASFileDefs] WHERE length([Hash]) <> 32 OR [Hash] GLOB '*[^0-9a-f]*'";
				// GLOB is case-sensitive, so a row holding uppercase hex matches '[^0-9a-f]' and
				// is deleted rather than lowercased.
				removedInvalid = cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT OR IGNORE INTO [ASFileNames] ([Name]) VALUES (@Placeholder)";
				cmd.Parameters.AddWithValue("@Placeholder", LostNamePlaceholder);
				cmd.ExecuteNonQuery();
				// Rows with a NULL NameId or one with no matching ASFileNames row get the
				// placeholder's NameId, so they keep reporting a name.
				cmd.CommandText = "UPDATE [ASFileDefs] SET [NameId] = (SELECT [NameId] FROM [ASFileNames] WHERE [Name] = @Placeholder) WHERE [NameId] IS NULL OR [NameId] NOT IN (SELECT [NameId] FROM [ASFileNames])";
				relinked = cmd.ExecuteNonQuery();
			});
			return Tuple.Create(removedInvalid, relinked);
		}

		/// <summary>Label for rows whose name id no longer resolves (still reported, so users keep seeing the hash).</summary>
		public const string LostNamePlaceholder = "Spyware (name lost in an old update)";

		/// <summary>
		/// Deletes entity with given hash and returns deleted row count.
		/// </summary>
		/// <param name="hash"></param>
		/// <returns></returns>
		public int DeleteASFileDefs(string hash)
		{
			// The hash is matched in the form InsertHashes stored it; one that isn't an MD5 is passed as given.
			return ExecuteNonQueryQuery(DELETE_AS_FILE_DEF, new Dictionary<string, object>() { { "@Hash", NormalizeHash(hash) ?? hash } });
		}

		/// <summary>Whether the database file exists and its version can be read.</summary>
		public bool IsDatabaseStable() { return File.Exists(DbPath) && GetVersion() != -1; }

		public override string GetDatabaseFileName()
		{
			return "FennoLin.SD.db";
		}
	}
}
