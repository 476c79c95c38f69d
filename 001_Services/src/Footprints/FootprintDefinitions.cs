/*
 * Loads the footprint definitions file, checks that it is trusted, and turns its JSON into
 * validated Footprint objects. Load caches one LoadResult per path, size and write time under
 * _gate, then hands the text to Parse. Parse sends each object to ParseOne, which reads the shared
 * fields and passes every element to ParseElement. ParseElement runs the per-kind validator, which
 * refuses generic or protected values, normalises the value and compiles the glob regexes stored
 * on the element. Every failure becomes a message in LoadResult.Rejected rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.BrowserExtensions;
using Services.NetworkSettings;
using Services.Utils;

namespace Services.Footprints
{
	/// <summary>
	/// Parser and safety validation for <c>%ProgramData%\DraleRel\Definitions\footprints.json</c>.
	///
	/// The rules here are strict: generic words are refused outright, common Windows/program
	/// file names are refused as bare file-name matches, paths must start with a known
	/// environment variable, and popular sites, public DNS services and roots Windows needs
	/// can never be banned.
	///
	/// Everything fails soft: one bad element is reported and skipped, and a file that isn't
	/// there is an empty list. <see cref="Load"/> never throws.
	/// </summary>
	public static class FootprintDefinitions
	{
		/// <summary>Last version of the evaluator this build understands. A footprint may set
		/// "min_engine" higher; entries for a newer engine are skipped, and that is counted
		/// instead of being a load error.</summary>
		public const int EngineVersion = 1;

		/// <summary>What the definitions file is called.</summary>
		public const string FileName = "footprints.json";

		/// <summary>
		/// Resolves to the machine-wide application data folder, normally %ProgramData%, plus the
		/// Definitions subfolder and FileName.
		/// </summary>
		public static readonly string DefaultPath = Path.Combine(Environment.GetFolderPath(
			Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Definitions", FileName);

		/// <summary>
		/// 8 MiB. Load checks this against FileInfo.Length before reading, so an oversized file is
		/// never read into memory.
		/// </summary>
		public const int MaxFileBytes = 8 * 1024 * 1024;
		/// <summary>
		/// Counts accepted footprints only. Parse stops at the first token after this many have
		/// been kept.
		/// </summary>
		public const int MaxFootprints = 20000;
		public const int MaxElements     = 64;
		public const int MaxIdLength     = 128;
		public const int MaxNameLength   = 128;
		/// <summary>
		/// Applied to an element's raw "value" and "data" strings before trimming.
		/// </summary>
		public const int MaxValueLength  = 400;

		/// <summary>The only thing a footprint's category may be.</summary>
		public static readonly string[] Categories = { "spyware", "adware", "pup", "hijacker",
		                                               "stealer", "trojan", "ransomware", "monitoring", "other" };

		/// <summary>
		/// Compared with LINQ Contains after lowercasing, so "HIGH" is accepted as "high".
		/// </summary>
		public static readonly string[] Severities = { "low", "medium", "high", "critical" };

		/// <summary>Environment variables a footprint path may start with.</summary>
		public static readonly string[] EnvVars = { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
		                                            "CommonProgramFiles", "CommonProgramFiles(x86)", "ProgramData",
		                                            "AllUsersProfile", "AppData", "LocalAppData", "UserProfile",
		                                            "Public", "WinDir", "SystemRoot", "Temp", "Tmp", "SystemDrive" };

		/// <summary>Words that identify nothing on their own, as a whole segment or a whole
		/// name.</summary>
		internal static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"microsoft", "windows", "system32", "syswow64", "sysnative", "temp", "tmp", "common files",
			"start menu", "programs", "startup", "appdata", "local", "roaming", "locallow", "packages",
			"google", "chrome", "mozilla", "firefox", "edge", "user data", "default", "profiles",
			"extensions", "desktop", "documents", "downloads", "music", "pictures", "videos", "public",
			"users", "program files", "program files (x86)", "programdata", "drivers", "config", "tasks",
			"prefetch", "installer", "winsxs", "assembly", "microsoft.net", "framework", "framework64",
			"wow6432node", "software", "classes", "clsid", "currentversion", "run", "runonce",
			"policies", "explorer", "services", "system", "currentcontrolset", "controlset001",
			"controlset002", "control", "uninstall", "windows nt", "winlogon", "image file execution options",
			"internet explorer", "shell", "shellex", "contextmenuhandlers", "browser helper objects",
			"opera software", "bravesoftware", "brave-browser", "opera stable", "crashpad", "cache", "logs",
			"data", "bin", "lib", "update", "updater", "common", "shared", "inf", "fonts",
			"help", "web", "resources", "x86", "x64", "1033", "en-us", "logfiles",
			"spool", "wbem", "catroot", "catroot2", "softwaredistribution", "servicing", "panther", "debug",
			"networklist", "app paths", "file extensions", "interface", "typelib", "appid", "inprocserver32", "localserver32", "parameters", "enum",
			"session manager", "environment", "internet settings", "zonemap", "zones", "notifications", "protect",
			"credentials", "vault", "crypto", "rsa", "systemcertificates", "root", "certificates", "wow64", "setup",
			"boot", "recovery", "sources", "onedrive", "steam"
		};

		/// <summary>Common Windows and program file names: never usable as a bare file-name
		/// element.</summary>
		private static readonly HashSet<string> WindowsFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"svchost.exe", "explorer.exe", "rundll32.exe", "regsvr32.exe", "powershell.exe", "pwsh.exe",
			"cmd.exe", "conhost.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "services.exe", "smss.exe",
			"wininit.exe", "spoolsv.exe", "taskhostw.exe", "dllhost.exe", "mshta.exe", "wscript.exe", "cscript.exe",
			"msiexec.exe", "schtasks.exe", "notepad.exe", "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe",
			"brave.exe", "update.exe", "setup.exe", "install.exe", "uninstall.exe", "unins000.exe", "updater.exe",
			"launcher.exe", "helper.exe", "service.exe", "desktop.ini", "thumbs.db"
		};

		/// <summary>A hijack URL may never target a popular site, or the file could say 'google.com'.</summary>
		private static readonly string[] ProtectedDomains =
		{
			"google.com", "bing.com", "yahoo.com", "duckduckgo.com", "msn.com", "microsoft.com", "live.com",
			"office.com", "outlook.com", "ecosia.org", "startpage.com", "brave.com", "mozilla.org", "mozilla.com",
			"opera.com", "baidu.com", "yandex.ru", "yandex.com", "naver.com", "aol.com", "ask.com", "facebook.com",
			"youtube.com", "amazon.com", "apple.com", "wikipedia.org", "dralerel.com", "fennolin.com", "windows.com"
		};

		/// <summary>
		/// Case-insensitive lookup from the JSON "kind" string to the enum. Several spellings map
		/// to one kind: "file" and "file_pattern" both give File.
		/// </summary>
		private static readonly Dictionary<string, FootprintKind> KindNames = new Dictionary<string, FootprintKind>(StringComparer.OrdinalIgnoreCase)
		{
			{ "folder",        FootprintKind.Folder },
			{ "file_pattern",  FootprintKind.File },
			{ "regkey",        FootprintKind.RegKey },
			{ "task",          FootprintKind.Task },
			{ "service",       FootprintKind.Service },
			{ "extension_id",  FootprintKind.ExtensionId },
			{ "hijack_url",    FootprintKind.HijackUrl },
			{ "proxy",         FootprintKind.Proxy },
			{ "dns",           FootprintKind.Dns },
			{ "root_cert",     FootprintKind.RootCert },
			// tolerated spellings for the same thing
			{ "file",          FootprintKind.File },
			{ "registry",      FootprintKind.RegKey },
			{ "browser_extension", FootprintKind.ExtensionId },
			{ "hijack",        FootprintKind.HijackUrl },
		};

		/// <summary>
		/// Reverse mapping that always returns the canonical spelling, never an alias. For example,
		/// RegKey gives "regkey" even when the file said "registry".
		/// </summary>
		public static string KindName(FootprintKind k)
		{
			switch (k)
			{
				case FootprintKind.Folder: return "folder";
				case FootprintKind.File: return "file_pattern";
				case FootprintKind.RegKey: return "regkey";
				case FootprintKind.Task: return "task";
				case FootprintKind.Service: return "service";
				case FootprintKind.ExtensionId: return "extension_id";
				case FootprintKind.HijackUrl: return "hijack_url";
				case FootprintKind.Proxy: return "proxy";
				case FootprintKind.Dns: return "dns";
				// Returned for RootCert and for any other enum value not listed above.
				default: return "root_cert";
			}
		}

		/// <summary>
		/// Result of a load or parse. Footprints holds accepted entries and Rejected holds one
		/// readable message per refused entry or whole-file problem.
		/// </summary>
		public sealed class LoadResult
		{
			public List<Footprint> Footprints { get; } = new List<Footprint>();
			public List<string> Rejected { get; } = new List<string>();

			/// <summary>Entries skipped because they need a newer engine: not a fault.</summary>
			public int SkippedNewerEngine { get; set; }
		}

		// Parse once per (path, size, mtime) and reuse the result until that changes.
		private static readonly object _gate = new object();
		/// <summary>
		/// Keys whose rejections have already been traced. ResetCache leaves this set alone, so a
		/// reload with the same key does not trace again.
		/// </summary>
		private static readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>
		/// Writes a result's rejections to Trace at most once per key.
		/// </summary>
		static void LogOnce(string key, LoadResult r)
		{
			// Returns before the key is recorded, so a result with no rejections never uses up its
			// key.
			if (r.Rejected.Count == 0) return;
			// The key is added under _gate, so if two threads race only the first one writes the
			// lines.
			lock (_gate) { if (!_logged.Add(key)) return; }
			// Caps output at 50 lines. For 73 rejections this writes 50 messages and then "... and
			// 23 more rejected".
			foreach (var m in r.Rejected.Take(50)) Trace.WriteLine("[footprints] rejected: " + m);
			if (r.Rejected.Count > 50)
				Trace.WriteLine("[footprints] ... and " + (r.Rejected.Count - 50) + " more rejected");
		}
		/// <summary>
		/// Has the form "path|length|ticks" and is null until the first successful load.
		/// </summary>
		private static string _cacheKey;
		/// <summary>
		/// This same object is handed to every caller while _cacheKey still matches.
		/// </summary>
		private static LoadResult _cache;

		/// <summary>Clears the load cache.</summary>
		public static void ResetCache()
		{
			// The next Load then reads and parses the file again, even if it has not changed.
			lock (_gate) { _cacheKey = null; _cache = null; }
		}

		/// <summary>
		/// Reads and validates the footprint file. A missing file is an empty result;
		/// malformed or unsafe entries come back in <see cref="LoadResult.Rejected"/> and are skipped.
		/// </summary>
		public static LoadResult Load(string path = null)
		{
			// A null argument means the standard machine-wide file.
			path = path ?? DefaultPath;
			try
			{
				var fi = new FileInfo(path);
				// A missing file gives a new empty result with no rejection. That result is not
				// cached, so a file created later is picked up.
				if (!fi.Exists) return new LoadResult();
				// The key changes whenever the file's size or last write time changes.
				string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
				// On a hit the stored LoadResult instance itself is returned.
				lock (_gate) { if (_cacheKey == key && _cache != null) return _cache; }
				LoadResult r;
				// Oversize and untrusted files are refused as a whole, before any of their content
				// is read.
				if (fi.Length > MaxFileBytes)
				{
					r = new LoadResult();
					r.Rejected.Add("file is larger than " + MaxFileBytes + " bytes: ignored");
				}
				else if (!DataTrust.IsTrusted(path))
				{
					// A planted footprint like {"kind":"file_pattern","value":"%ProgramData%\\*"}
					// is exactly the match-everything trap the element validation below exists to refuse.
					r = new LoadResult();
					// Used when DataTrust.IsTrusted refuses the path. The result still holds no
					// footprints.
					r.Rejected.Add("not written by DraleRel (owner isn't Administrators / SYSTEM): ignored");
				}
				else r = Parse(File.ReadAllText(path, Encoding.UTF8));
				LogOnce(key, r);
				// Refused results are cached the same way as parsed ones, so an untrusted file is
				// not re-checked until its size or time changes.
				lock (_gate) { _cacheKey = key; _cache = r; }
				return r;
			}
			catch (Exception ex)
			{
				// An exception anywhere above, such as an I/O failure, gives a single rejection.
				// This result is not stored in the cache, so the next call tries again.
				var r = new LoadResult();
				r.Rejected.Add("couldn't read " + path + ": " + ex.Message);
				// The "|error" key depends only on the path, so repeated read failures on one path
				// are traced once per process.
				LogOnce(path + "|error", r);                                 // logs once per path
				return r;
			}
		}

		/// <summary>
		/// Parses a footprints document: the whole file may be a bare JSON array of footprints
		/// or an object with a "footprints" array.
		/// Each footprint is validated on its own; one bad one is skipped, not fatal.
		/// </summary>
		public static LoadResult Parse(string json)
		{
			// Empty or whitespace-only input gives an empty result with no rejection.
			var r = new LoadResult();
			if (string.IsNullOrWhiteSpace(json)) return r;
			JToken root;
			try
			{
				// MaxDepth on the input: real footprints are only a few levels deep.
				using (var jr = new JsonTextReader(new StringReader(json)) { MaxDepth = 16, DateParseHandling = DateParseHandling.None })
					root = JToken.ReadFrom(jr);
			}
			catch (Exception ex)
			{
				r.Rejected.Add("not valid JSON: " + ex.Message);
				return r;
			}
			// Accepts either [ {...}, ... ] or { "footprints": [ ... ] }. Any other shape leaves
			// this variable null.
			JArray footprints = root as JArray ?? (root as JObject)?["footprints"] as JArray;
			if (footprints == null)
			{
				// A document that is just JSON null counts as empty. Something like 42 or an
				// object without the array is reported.
				if (root.Type != JTokenType.Null) r.Rejected.Add("expected a JSON array of footprints");
				return r;
			}
			// Ids are compared case-insensitively after trimming, so "Foo" and " foo" clash.
			var idSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int i = 0;
			foreach (var token in footprints)
			{
				// i is the 1-based position in the array and is used only in messages.
				i++;
				// Checked before the next token is read. Once 20000 have been accepted, one
				// message is added and everything after is dropped unread.
				if (r.Footprints.Count >= MaxFootprints)
				{
					r.Rejected.Add("more than " + MaxFootprints + " footprints: the rest are ignored");
					break;
				}
				var o = token as JObject;
				if (o == null) { r.Rejected.Add("#" + i + ": not an object"); continue; }
				string error;
				Footprint f = ParseOne(o, out error, out bool newerEngine);
				// Entries that need a newer engine are counted before the label is built. They
				// never reach idSeen, so they cannot cause a duplicate-id rejection.
				if (newerEngine) { r.SkippedNewerEngine++; continue; }
				var idValue = o["id"] as JValue;
				var nameValue = o["name"] as JValue;
				// Labels prefer the raw id, then the name, then nothing. For example, "#3
				// adware-foo". Non-scalar id or name tokens are not JValue and are skipped.
				string label = "#" + i + " " + Short(idValue?.Value?.ToString()
					?? nameValue?.Value?.ToString() ?? "");

				if (f == null)
				{
					r.Rejected.Add(label + ": " + error);
					continue;
				}
				// The first footprint with a given id is kept, and later ones are rejected.
				if (!idSeen.Add(f.Id))
				{
					r.Rejected.Add(label + ": duplicate id " + f.Id);
					continue;
				}
				r.Footprints.Add(f);
			}
			return r;
		}

		private static string Short(string s)
		{
			// Truncates to 60 characters plus "...". A 70-character id is shown as its first 60
			// characters followed by "...".
			return s.Length <= 60 ? s : s.Substring(0, 60) + "...";
		}

		/// <summary>
		/// Parses one footprint object. On failure, <paramref name="error"/> says why and the
		/// result is null (unless the problem was an "engine" one, which sets
		/// <paramref name="newerEngine"/> instead so the caller can skip it without calling
		/// it an error).
		/// </summary>
		public static Footprint ParseOne(JObject o, out string error, out bool newerEngine)
		{
			error = null;
			newerEngine = false;

			// Above EngineVersion: this build can't evaluate it safely.
			int minEngine;
			// min_engine defaults to 1 and must be an integer within int range.
			if (!OptInt(o, "min_engine", 1, out minEngine, ref error)) return null;
			// With EngineVersion 1, "min_engine": 2 sets newerEngine and returns null with error
			// still null.
			if (minEngine > EngineVersion) { newerEngine = true; return null; }

			string name, id;
			if (!ReqString(o, "name", MaxNameLength, out name, ref error)) return null;
			// The 128-character limit applies to the untrimmed string, and the trimmed form is
			// stored later. Control characters anywhere in the name are refused.
			if (name.Trim().Length == 0 || name.Any(char.IsControl)) return Fail("name is empty or has control characters", out error);
			// A missing "id" falls back to the name.
			if (o["id"] == null) id = name;
			else if (!ReqString(o, "id", MaxIdLength, out id, ref error)) return null;
			// The same rule as for the name. When id fell back to name, this repeats the name
			// check.
			if (id.Trim().Length == 0 || id.Any(char.IsControl)) return Fail("id is empty or has control characters", out error);

			string category;
			if (!ReqString(o, "category", 32, out category, ref error)) return null;
			// Lowercased first, so "Adware" matches the lowercase Categories list.
			category = category.ToLowerInvariant();
			if (!Categories.Contains(category)) return Fail("unknown category '" + category + "'", out error);

			// The default follows the already-lowercased category. For example, "ransomware" with
			// no severity becomes "critical".
			string severity = DefaultSeverity(category);
			if (o["severity"] != null)
			{
				if (!ReqString(o, "severity", 16, out severity, ref error)) return null;
				severity = severity.ToLowerInvariant();
				if (!Severities.Contains(severity)) return Fail("unknown severity '" + severity + "'", out error);
			}

			bool enabled = true;
			if (o["enabled"] != null)
			{
				// Only a JSON boolean is accepted. The string "true" and the number 1 are refused.
				if (o["enabled"].Type != JTokenType.Boolean) return Fail("enabled must be true or false", out error);
				enabled = (bool)o["enabled"];
			}

			int version;
			if (!OptInt(o, "version", 1, out version, ref error)) return null;
			if (version < 1) return Fail("version must be 1 or more", out error);

			bool matchAll = false;
			int minHits = 1;
			if (o["match"] != null)
			{
				string m;
				if (!ReqString(o, "match", 8, out m, ref error)) return null;
				// "all" means every element must match; case doesn't matter, anything but
				// "any" or "all" is refused.
				m = m.ToLowerInvariant();
				if (m != "any" && m != "all") return Fail("match must be \"any\" or \"all\"", out error);
				matchAll = m == "all";
			}
			// min_hits is read for both match modes, but it is compared with the element count
			// only in "any" mode.
			if (!OptInt(o, "min_hits", 1, out minHits, ref error)) return null;
			if (minHits < 1) return Fail("min_hits must be 1 or more", out error);

			JArray elements = o["elements"] as JArray;
			if (elements == null || elements.Count == 0) return Fail("elements must be a non-empty array", out error);
			if (elements.Count > MaxElements) return Fail("more than " + MaxElements + " elements", out error);
			// For example, 3 elements with min_hits 4 is refused under "any" but accepted under
			// "all".
			if (!matchAll && minHits > elements.Count)
				return Fail("min_hits (" + minHits + ") is more than the number of elements (" + elements.Count + ")", out error);

			var f = new Footprint
			{
				Id = id.Trim(), Name = name.Trim(), Category = category, Severity = severity,
				Enabled = enabled, Version = version, MatchAll = matchAll, MinHits = minHits
			};
			// n is 1-based for messages. One bad element rejects the whole footprint, not just
			// that element.
			int n = 0;
			foreach (var te in elements)
			{
				n++;
				var eo = te as JObject;
				if (eo == null) return Fail("element " + n + " is not an object", out error);
				string eError;
				FootprintElement e = ParseElement(eo, out eError);
				if (e == null) return Fail("element " + n + ": " + eError, out error);
				f.Elements.Add(e);
			}
			return f;
		}

		/// <summary>
		/// Lets each check set the out error and return null in a single expression.
		/// </summary>
		private static Footprint Fail(string why, out string error) { error = why; return null; }

		/// <summary>The severity a footprint gets from its category when it sets none.</summary>
		public static string DefaultSeverity(string category)
		{
			// The category is expected already lowercased. Anything not listed here gets "medium".
			switch (category)
			{
				case "ransomware": return "critical";
				case "stealer": case "trojan": case "spyware": case "monitoring": return "high";
				case "pup": return "low";
				default: return "medium"; // adware, hijacker, other
			}
		}

		// -------------------------------------------------------------- fields

		private static bool ReqString(JObject o, string field, int max, out string value, ref string error)
		{
			value = null;
			var t = o[field];
			// Only a JSON string passes. A number or an explicit null is refused rather than
			// converted.
			if (t == null || t.Type != JTokenType.String) { error = field + " is missing or not a string"; return false; }
			value = (string)t;
			// The length is measured on the raw string, before any trimming by the caller.
			if (value.Length > max) { error = field + " is longer than " + max + " characters"; return false; }
			return true;
		}

		private static bool OptString(JObject o, string field, int max, out string value, ref string error)
		{
			value = null;
			var t = o[field];
			// Unlike ReqString, an absent field or an explicit JSON null counts as "not given" and
			// leaves value null.
			if (t == null || t.Type == JTokenType.Null) return true;
			return ReqString(o, field, max, out value, ref error);
		}

		private static bool OptInt(JObject o, string field, int dflt, out int value, ref string error)
		{
			value = dflt;
			var t = o[field];
			// An absent field keeps the default. An explicit null is not Integer and so becomes an
			// error.
			if (t == null) return true;
			if (t.Type != JTokenType.Integer) { error = field + " must be a whole number"; return false; }
			// Json.NET Integer tokens can exceed int. The cast then throws, so 3000000000 is
			// reported as out of range. A value like 1.0 is a Float token and was refused above.
			try { value = (int)t; return true; }
			catch (Exception) { error = field + " is out of range"; return false; }
		}

		// ------------------------------------------------------------ elements

		public static FootprintElement ParseElement(JObject o, out string error)
		{
			error = null;
			string kind;
			if (!ReqString(o, "kind", 32, out kind, ref error)) return null;
			FootprintKind fk;
			// Lookup is case-insensitive through KindNames, so "RegKey" and "registry" both give
			// RegKey.
			if (!KindNames.TryGetValue(kind, out fk)) { error = "unknown kind '" + kind + "'"; return null; }
			string value;
			if (!ReqString(o, "value", MaxValueLength, out value, ref error)) return null;
			value = value.Trim();
			// Emptiness and control characters are checked after trimming. The 400-character limit
			// was checked before trimming.
			if (value.Length == 0 || value.Any(char.IsControl)) { error = "value is empty or has control characters"; return null; }

			var e = new FootprintElement { Kind = fk, Value = value };
			string s;

			switch (fk)
			{
				case FootprintKind.Folder:
				case FootprintKind.File:
					// Folders always go through the path rules. Files may instead be a bare file
					// name.
					if (!ValidatePath(e, fk == FootprintKind.File, out error)) return null;
					if (fk == FootprintKind.File)
					{
						if (!OptString(o, "md5", 32, out s, ref error)) return null;
						// Lowercased before matching Hex32, which allows only lowercase, so
						// uppercase hex is accepted and stored lowercase.
						if (s != null) { s = s.ToLowerInvariant(); if (!Hex32.IsMatch(s)) { error = "md5 must be 32 hex characters"; return null; } e.Md5 = s; }
						if (!OptString(o, "sha256", 64, out s, ref error)) return null;
						if (s != null) { s = s.ToLowerInvariant(); if (!Hex64.IsMatch(s)) { error = "sha256 must be 64 hex characters"; return null; } e.Sha256 = s; }
						if (o["size"] != null)
						{
							// Must be a non-negative Integer token. A size beyond long range would
							// throw here and reach Load's catch.
							if (o["size"].Type != JTokenType.Integer || (long)o["size"] < 0) { error = "size must be a whole number of bytes"; return null; }
							e.Size = (long)o["size"];
						}
					}
					break;
				case FootprintKind.RegKey:
					if (!OptString(o, "value_name", 255, out s, ref error)) return null;
					e.ValueName = s;
					if (!OptString(o, "data", MaxValueLength, out s, ref error)) return null;
					e.Data = s;
					// A data pattern only makes sense for a named value, so data without
					// value_name is refused.
					if (e.Data != null && e.ValueName == null) { error = "data needs value_name"; return null; }
					if (!OptString(o, "view", 8, out s, ref error)) return null;
					// When view is absent it becomes "any". Only "any", "32" and "64" survive the
					// next line.
					e.View = (s ?? "any").ToLowerInvariant();
					if (e.View != "any" && e.View != "32" && e.View != "64") { error = "view must be any, 32 or 64"; return null; }
					// Must run after ValueName is set, because a specific value name can make an
					// otherwise generic key acceptable.
					if (!ValidateRegistry(e, out error)) return null;
					break;
				case FootprintKind.Task:
					if (!OptString(o, "command", MaxValueLength, out s, ref error)) return null;
					e.Command = s;
					if (!ValidateTask(e, out error)) return null;
					break;
				case FootprintKind.Service:
					if (!OptString(o, "image_path", MaxValueLength, out s, ref error)) return null;
					e.ImagePath = s;
					if (!ValidateService(e, out error)) return null;
					break;
				case FootprintKind.ExtensionId:
					if (!OptString(o, "browser", 16, out s, ref error)) return null;
					e.Browser = (s ?? "any").ToLowerInvariant();
					// When browser is absent it becomes "any". The value is lowercased before the
					// check, so "Chrome" is accepted.
					if (!new[] { "any", "chrome", "edge", "firefox", "opera", "brave" }.Contains(e.Browser))
						{ error = "browser must be any, chrome, edge, firefox, opera or brave"; return null; }
					if (!ValidateExtension(e, out error)) return null;
					break;
				case FootprintKind.HijackUrl:
					if (!OptString(o, "where", 16, out s, ref error)) return null;
					e.Where = (s ?? "any").ToLowerInvariant();
					if (!new[] { "any", "homepage", "search", "newtab", "startup" }.Contains(e.Where))
						{ error = "where must be any, homepage, search, newtab or startup"; return null; }
					if (!ValidateHijack(e, out error)) return null;
					break;
				case FootprintKind.Proxy:
					// Proxy, Dns and RootCert read no extra fields. Only the value is validated.
					if (!ValidateProxy(e, out error)) return null;
					break;
				case FootprintKind.Dns:
					if (!ValidateDns(e, out error)) return null;
					break;
				case FootprintKind.RootCert:
					if (!ValidateRootCert(e, out error)) return null;
					break;
			}
			return e;
		}

		// --------------------------------------------------------------- globs

		/// <summary>
		/// Anchored wildcard matching for a path/subject/value: '*' is any run of characters
		/// (not crossing a backslash in <see cref="PathGlob"/>), '?' is one.
		/// Everything else is literal. A 200 ms cap means a bad pattern can't hang the sweep.
		/// </summary>
		internal static Regex PathGlob(string p) { return Glob(p, @"[^\\]*", @"[^\\]"); }
		/// <summary>
		/// '*' here may cross backslashes and any other character.
		/// </summary>
		internal static Regex TextGlob(string p) { return Glob(p, ".*", "."); }

		private static Regex Glob(string p, string star, string one)
		{
			// Anchored at both ends, so the whole text must match, not just part of it.
			var sb = new StringBuilder("^");
			char prev = '\0';
			foreach (char c in p)
			{
				// prev collapses a run of stars into one. "a**b" compiles the same as "a*b", which
				// limits backtracking.
				if (c == '*') { if (prev != '*') sb.Append(star); }
				else if (c == '?') sb.Append(one);
				else sb.Append(Regex.Escape(c.ToString()));
				prev = c;
			}
			sb.Append('$');
			// Matching ignores case. A match that runs past 200 ms throws
			// RegexMatchTimeoutException instead of returning.
			return new Regex(sb.ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
		}

		internal static bool HasWild(string s) { return s.IndexOfAny(Wild) >= 0; }
		private static readonly char[] Wild = { '*', '?' };

		/// <summary>
		/// Counts characters that are not wildcards. "Go*gle?" gives 5.
		/// </summary>
		private static int Literal(string s) { return s.Count(c => c != '*' && c != '?'); }

		/// <summary>
		/// A folder/file segment is specific when it is three or more literal characters, is not
		/// a generic word, and its base (name without a short extension) is not one either.
		/// </summary>
		internal static bool IsSpecific(string segment)
		{
			// The whole segment is tested first, so "Program Files" is refused even though it
			// contains a space.
			if (GenericNames.Contains(segment)) return false;
			string baseName = segment;
			int dot = segment.LastIndexOf('.');
			// Strips an extension of at most four characters after the dot, and only when the
			// extension has no wildcard. For example, "WinSearch.exe" becomes base "WinSearch",
			// while "foo.*" keeps its full text.
			if (dot > 0 && segment.Length - dot <= 5 && !HasWild(segment.Substring(dot)))
				baseName = segment.Substring(0, dot);
			// "update.exe" fails here through its base "update", even though the full name is not
			// in GenericNames.
			if (!HasWild(baseName) && GenericNames.Contains(baseName)) return false;
			// A base needs three literal characters. "ab*.exe" has base "ab*" with 2 literals and
			// so is not specific.
			return Literal(baseName) >= 3;
		}

		// ----------------------------------------------------- per-kind checks

		private static readonly char[] BadPathChars = { '<', '>', '"', '|', '/', ':' };
		/// <summary>
		/// Matches only a whole first segment of the form %NAME%, such as "%ProgramFiles%".
		/// </summary>
		private static readonly Regex EnvRoot = new Regex(@"^%([A-Za-z0-9()_]+)%$");

		private static bool ValidatePath(FootprintElement e, bool isFile, out string error)
		{
			error = null;
			string v = e.Value;
			// Without a backslash or '%', a file value is taken as a bare file name. A folder
			// value always goes down the full-path route.
			bool hasTail0 = v.IndexOf('\\') >= 0 || v.IndexOf('%') >= 0;

			// A file may be named by its own name alone ('WinSearch.exe', 'GoogleUpdate*.exe').
			if (isFile && !hasTail0)
			{
				if (v.IndexOfAny(BadPathChars) >= 0) { error = "invalid characters in file name"; return false; }
				// "svchost.exe" passes this test, because its base is not generic. That is why the
				// WindowsFileNames check follows.
				if (!IsSpecific(v)) { error = "file name '" + v + "' is too generic"; return false; }
				if (WindowsFileNames.Contains(v)) { error = "file name '" + v + "' is a common Windows/program file"; return false; }
				e.BareFileName = true;
				e.Segments = new[] { v };
				// The pattern covers only the file name itself, so '*' cannot span folders.
				e.ValueRx = PathGlob(v);
				return true;
			}

			// A value starting with two backslashes, a UNC path, is refused before any splitting.
			if (v.StartsWith(@"\\")) { error = "network paths are not allowed"; return false; }
			var parts = v.Split('\\');
			// "C:\Foo" fails here, because its first segment is not %NAME%.
			var m = EnvRoot.Match(parts[0]);
			if (!m.Success) { error = "a path must start with an environment variable such as %ProgramFiles% (got '" + parts[0] + "')"; return false; }
			// Stores the canonical casing from EnvVars. "%programdata%" gives Root "ProgramData".
			string root = EnvVars.FirstOrDefault(x => string.Equals(x, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
			if (root == null) { error = "environment variable %" + m.Groups[1].Value + "% is not allowed"; return false; }
			var segs = parts.Skip(1).ToArray();
			// "%AppData%" alone, or with nothing after the root, names only a root folder and is
			// refused.
			if (segs.Length == 0) { error = "the path is only a root folder"; return false; }
			if (segs.Length > 24) { error = "too many path segments"; return false; }
			foreach (var seg in segs)
			{
				if (seg.Length == 0) { error = "empty path segment (double or trailing backslash)"; return false; }
				// Blocks relative steps and padded names that would not match a literal segment.
				if (seg == "." || seg == ".." || seg.Trim() != seg) { error = "'.', '..' and leading/trailing spaces are not allowed in a path"; return false; }
				// A '%' after the root is refused, so only the first segment can be an environment
				// variable.
				if (seg.IndexOfAny(BadPathChars) >= 0 || seg.IndexOf('%') >= 0) { error = "invalid characters in path segment '" + seg + "'"; return false; }
			}
			// "%AppData%\Microsoft\Windows" has no specific segment and is refused.
			// "%AppData%\Microsoft\FooBar" passes on "FooBar".
			if (!segs.Any(IsSpecific)) { error = "'" + v + "' is too generic (it would match folders many programs or Windows use)"; return false; }
			if (segs.Count(HasWild) > 3) { error = "at most 3 path segments may have wildcards"; return false; }
			e.Root = root;
			e.Segments = segs;
			// The regex is built from the full value, including the literal %ROOT% text.
			e.ValueRx = PathGlob(v);
			return true;
		}

		private static bool ValidateRegistry(FootprintElement e, out string error)
		{
			error = null;
			var parts = e.Value.Split('\\');
			// The hive match ignores case, and the long names are shortened.
			// "hkey_current_user\Software\Foo" gives Root "HKCU" with segments Software and Foo.
			string hive = parts[0].ToUpperInvariant();
			if (hive == "HKEY_LOCAL_MACHINE") hive = "HKLM";
			if (hive == "HKEY_CURRENT_USER") hive = "HKCU";
			if (hive != "HKLM" && hive != "HKCU") { error = "registry keys must start with HKLM\\ or HKCU\\"; return false; }
			var segs = parts.Skip(1).ToArray();
			// At least two segments are needed under the hive, so "HKLM\Software" is refused.
			if (segs.Length < 2) { error = "registry key is too short"; return false; }
			if (segs.Length > 32) { error = "registry key is too deep"; return false; }
			if (segs.Any(s => s.Length == 0)) { error = "empty registry key segment"; return false; }
			if (segs.Count(HasWild) > 3) { error = "at most 3 registry key segments may have wildcards"; return false; }
			bool keySpecific = segs.Any(IsSpecific);
			// A non-generic value name with three or more literals rescues a generic key. For
			// example, ...\CurrentVersion\Run with value_name "FooAgent" is accepted.
			bool valueSpecific = e.ValueName != null && e.ValueName.Length > 0 && Literal(e.ValueName) >= 3 && !GenericNames.Contains(e.ValueName);
			if (!keySpecific && !valueSpecific) { error = "'" + e.Value + "' is too generic (name a specific key or value)"; return false; }
			e.Root = hive;
			e.Segments = segs;
			// An empty value_name passes the earlier checks but gets no regex.
			if (e.ValueName != null && e.ValueName.Length > 0) e.ValueNameRx = TextGlob(e.ValueName);
			if (e.Data != null) e.DataRx = TextGlob(e.Data);
			return true;
		}

		private static bool ValidateTask(FootprintElement e, out string error)
		{
			error = null;
			// Slashes become backslashes and outer ones are stripped. "/Foo/Bar/" becomes
			// "Foo\Bar".
			string v = e.Value.Replace('/', '\\').Trim('\\');
			if (v.Length == 0) { error = "task name is empty"; return false; }
			// Runs after trimming, so "\Microsoft\Windows\X" is refused too.
			if (v.StartsWith(@"Microsoft\", StringComparison.OrdinalIgnoreCase)) { error = "tasks under \\Microsoft\\ belong to Windows"; return false; }
			var parts = v.Split('\\');
			string leaf = parts.Last();
			// Only the last path part, the task's own name, is checked for being generic.
			if (Literal(leaf) < 3 || GenericNames.Contains(leaf)) { error = "task name '" + e.Value + "' is too generic"; return false; }
			// The normalised name replaces the original value.
			e.Value = v;
			e.ValueRx = TextGlob(v);
			if (e.Command != null) e.CommandRx = TextGlob(e.Command);
			return true;
		}

		private static bool ValidateService(FootprintElement e, out string error)
		{
			error = null;
			if (e.Value.IndexOf('\\') >= 0 || e.Value.IndexOf('/') >= 0) { error = "service name can't contain slashes"; return false; }
			// The service name must have three or more literal characters and must not be a
			// generic word such as "services".
			if (Literal(e.Value) < 3 || GenericNames.Contains(e.Value)) { error = "service name '" + e.Value + "' is too generic"; return false; }
			e.ValueRx = TextGlob(e.Value);
			if (e.ImagePath != null) e.ImagePathRx = TextGlob(e.ImagePath);
			return true;
		}

		private static bool ValidateExtension(FootprintElement e, out string error)
		{
			error = null;
			string v = e.Value;
			// A Chromium id is exactly 32 letters a–p. A Firefox id is a braced GUID or
			// name@domain. No string can match both.
			bool chromium = ChromiumId.IsMatch(v);
			bool firefox = FirefoxId.IsMatch(v);
			if (!chromium && !firefox) { error = "'" + v + "' is not a Chromium (32 letters a-p) or Firefox (name@domain or {guid}) extension id"; return false; }
			// A Chromium-style id is accepted for "any" or for any Chromium browser, but not for
			// "firefox".
			if (chromium && e.Browser == "firefox") { error = "a Chromium id can't be a Firefox extension"; return false; }
			// A Firefox-style id is accepted only with browser "any" or "firefox".
			if (firefox && !chromium && e.Browser != "any" && e.Browser != "firefox") { error = "a Firefox id can't be a " + e.Browser + " extension"; return false; }
			// Ids that appear as keys in BrowserExtensionsService.KnownPublisherIds are refused.
			if (BrowserExtensionsService.KnownPublisherIds.ContainsKey(v)) { error = "'" + v + "' is a known publisher's extension"; return false; }
			return true;
		}

		internal static string Host(string url)
		{
			// A null input is treated as empty, giving "".
			var m = HostOf.Match(url ?? "");
			return m.Groups[1].Value.Trim().TrimEnd('.').ToLowerInvariant();
		}
		/// <summary>
		/// Captures everything after an optional scheme up to the first '/', ':', '?' or '#'.
		/// </summary>
		private static readonly Regex HostOf = new Regex(@"^(?:[a-z][a-z0-9+.-]*://)?([^/:?#]+)", RegexOptions.IgnoreCase);

		private static bool ValidateHijack(FootprintElement e, out string error)
		{
			error = null;
			if (e.Value.IndexOf('*') >= 0) { error = "hijack_url takes a domain or URL, no wildcards (subdomains match automatically)"; return false; }
			string host = Host(e.Value);
			if (host.StartsWith("www.")) host = host.Substring(4);
			if (!DomainRx.IsMatch(host)) { error = "'" + e.Value + "' has no valid domain"; return false; }
			// A host is refused if it equals a listed domain or is a subdomain of it.
			// "news.google.com" is refused, while "notgoogle.com" is not, because the suffix must
			// include the dot.
			if (ProtectedDomains.Any(d => host == d || host.EndsWith("." + d)) ||
			    new NetLists().PopularHosts.Any(d => host == d || host.EndsWith("." + d)))
				{ error = "'" + host + "' is a popular site, not a hijacker"; return false; }
			// The cleaned host is stored, and Value keeps the original URL.
			e.Host = host;
			return true;
		}

		private static bool ValidateProxy(FootprintElement e, out string error)
		{
			error = null;
			string v = e.Value.ToLowerInvariant();
			v = Regex.Replace(v, @"^[a-z]+://", ""); // http://, socks://...
			// The remaining text may hold only lowercase letters, digits, '.', '*', '?', ':',
			// brackets and '-'.
			if (!ProxyRx.IsMatch(v)) { error = "proxy must be a host or host:port pattern"; return false; }
			// A bracketed IPv6 host is taken through its ']'. Otherwise the host is the text
			// before the first ':'.
			string host = v.Contains("]") ? v.Substring(0, v.IndexOf(']') + 1) : v.Split(':')[0];
			bool hasPort = v.Length > host.Length && v[host.Length] == ':' && v.Substring(host.Length + 1).Length > 0 && !HasWild(v.Substring(host.Length + 1));
			if (Literal(host) < 3 && !hasPort) { error = "proxy host '" + e.Value + "' is too generic"; return false; }
			// Loopback proxies are how every local proxy tool (Fiddler, Charles, mitm
			// debugging) works: banning 127.0.0.1 outright would hand every dev box a
			// match. A local proxy needs a port to be a useful, non-generic signature.
			if (!HasWild(host) && NetworkSettingsCheck.IsLocal(host.Trim('[', ']')) && !hasPort)
				{ error = "a local proxy (" + host + ") needs a port, or it would match every local proxy tool"; return false; }
			// "*.*.*.*:8080" passes the check above, since its three dots count as literals, but
			// it is refused here because no letters or digits remain.
			if (HasWild(host) && Literal(host.Replace(".", "")) < 3) { error = "proxy host '" + e.Value + "' is too generic"; return false; }
			// Host keeps the whole normalised value, including any port.
			e.Host = v;
			e.ValueRx = TextGlob(v);
			return true;
		}

		private static bool ValidateDns(FootprintElement e, out string error)
		{
			error = null;
			IPAddress ip;
			// TryParse also accepts a bare number such as "12345". Requiring a '.' or ':' refuses
			// those.
			if (!IPAddress.TryParse(e.Value, out ip) || (e.Value.IndexOf('.') < 0 && e.Value.IndexOf(':') < 0))
				{ error = "dns must be an IP address"; return false; }
			// The parsed form is used for the list checks and is stored, so every address is
			// compared and saved in one spelling.
			string s = ip.ToString();
			if (NetworkSettingsCheck.IsLocal(s)) { error = s + " is a local/private address (routers use these)"; return false; }
			var lists = new NetLists();
			// The address is refused if it is on the public resolver list from NetLists.
			if (lists.PublicResolvers.Contains(s)) { error = s + " is a known public DNS service"; return false; }
			e.Value = s;
			return true;
		}

		private static bool ValidateRootCert(FootprintElement e, out string error)
		{
			error = null;
			// A full SHA-1 thumbprint is the one certificate element that is the same on any
			// machine: it is that exact root and nothing else.
			if (Hex40.IsMatch(e.Value))
			{
				// Uppercased so that the thumbprint compares and is stored in one form.
				e.Value = e.Value.ToUpperInvariant();
				if (NetworkSettingsCheck.WindowsRequiredRoots.Contains(e.Value))
					{ error = "that root certificate is required by Windows"; return false; }
				e.IsThumbprint = true;
				return true;
			}
			// A subject pattern needs at least six literal characters.
			if (Literal(e.Value) < 6) { error = "root_cert subject pattern '" + e.Value + "' is too generic"; return false; }
			// The words are matched anywhere in the pattern, ignoring case, so "CN=Windows Foo*"
			// is refused.
			if (Regex.IsMatch(e.Value, "microsoft|windows", RegexOptions.IgnoreCase))
				{ error = "root_cert subject patterns can't name Microsoft/Windows"; return false; }
			e.ValueRx = TextGlob(e.Value);
			return true;
		}

		/// <summary>
		/// Lowercase only, because the md5 and sha256 strings are lowercased before they are
		/// matched.
		/// </summary>
		private static readonly Regex Hex32 = new Regex(@"^[0-9a-f]{32}$");
		/// <summary>
		/// Accepts either case, because root thumbprints are uppercased only after this match.
		/// </summary>
		private static readonly Regex Hex40 = new Regex(@"^[0-9a-fA-F]{40}$");
		private static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$");
		private static readonly Regex ChromiumId = new Regex(@"^[a-p]{32}$");
		private static readonly Regex FirefoxId = new Regex(@"^(\{[0-9a-fA-F-]{36}\}|[A-Za-z0-9._+-]{1,80}@[A-Za-z0-9._-]{1,80})$");
		/// <summary>
		/// The lookahead limits the total length to 4–253 characters. Each label is at most 63
		/// characters and cannot start or end with '-'.
		/// </summary>
		private static readonly Regex DomainRx = new Regex(@"^(?=.{4,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{0,62}$");
		/// <summary>
		/// This runs after lowercasing, so uppercase letters never need to be allowed.
		/// </summary>
		private static readonly Regex ProxyRx = new Regex(@"^[a-z0-9.*?:\[\]-]{1,253}$");

		// Every field a footprint object may have.
		private static readonly HashSet<string> FootprintFields = new HashSet<string>(StringComparer.Ordinal)
		{ "id", "name", "category", "severity", "enabled", "version", "match", "min_hits", "min_engine",
		  "elements", "comment", "source" };
	}
}
