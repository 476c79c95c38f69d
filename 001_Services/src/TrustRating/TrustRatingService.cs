/*
 * Rates how far a scanner should trust startup entries, files, command lines, browser URLs and
 * system.ini values, and caches file ratings in memory and in a JSON file on disk. A file path
 * goes through bare-name resolution and several shortcut checks, then a memory cache, then the
 * disk cache, and only then a signature check and name and location heuristics. The memory and
 * disk caches share one key, built from the path, last-write time and length, so a changed file
 * gets a new key and is rated again. New disk entries trigger a delayed whole-file save that
 * bursts of entries push back. A per-thread flag turns lookups into cache-only answers, so a UI
 * pass never waits on a signature check.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Services.Utils;

namespace Services.TrustRating
{
    public static class TrustRatingService
    {
        /// <summary>
        /// Keyed by KeyOf output, so a path has one entry per on-disk version; comparison ignores
        /// case because Windows paths do.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TrustResult> _cache = new ConcurrentDictionary<string, TrustResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Public and writable, so a caller can point the cache elsewhere, but only before the
        /// first read of Disk, which loads the file once.
        /// </summary>
        public static string DiskCacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SpyZooka\trust-cache-v2.json");
        /// <summary>
        /// Null until Disk first runs; after that it is never replaced, so every reader and writer
        /// shares the same map.
        /// </summary>
        private static ConcurrentDictionary<string, TrustResult> _disk;
        /// <summary>
        /// Guards both the one-time load of _disk and the creation or reset of _saveTimer.
        /// </summary>
        private static readonly object _diskGate = new object();
        /// <summary>
        /// Held in a static field so the one-shot timer stays referenced until it fires; it is
        /// created once and re-armed after that.
        /// </summary>
        private static Timer _saveTimer;

        /// <summary>
        /// Clears only the memory cache; the disk map and file keep their entries, so the next
        /// lookup refills memory from disk.
        /// </summary>
        public static void ClearCache()
        {
            _cache.Clear();
        }
        /// <summary>
        /// A trust-cache.json file beside DiskCacheFile, which each successful SaveDiskCache
        /// deletes.
        /// </summary>
        private static string OldDiskCacheFile { get { return Path.Combine(Path.GetDirectoryName(DiskCacheFile) ?? "", "trust-cache.json"); } }

        // The real Program Files folder, which can legitimately differ from
        // what "%ProgramFiles%" says in this process's environment (32-bit
        // processes, interactively or as a service, get redirected silently).
        public static string RealProgramFiles
        {
            get
            {
                // When the variable is missing or empty, the process's own ProgramFiles folder is
                // used instead.
                string pw6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                if (!string.IsNullOrEmpty(pw6432)) return pw6432;
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        // Microsoft Store apps live in a WindowsApps folder. Paths there are
        // already signature-verified by Windows, so there's no need to ask
        // the user about them.
        public static string StoreAppsFolder
        {
            // The trailing backslash makes IsStoreApp match only paths inside the folder, not a
            // sibling whose name merely starts with WindowsApps.
            get { return Path.Combine(RealProgramFiles, "WindowsApps") + @"\"; }
        }

        public static bool IsStoreApp(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(StoreAppsFolder, StringComparison.OrdinalIgnoreCase);
        }

        // folder id is e.g. "SpotifyAB.SpotifyMusic_1.0.69.0_x64__zpdnekdrzrea0"
        private static TrustResult StoreRating(string path)
        {
            string rest = path.Substring(StoreAppsFolder.Length);
            string folder = rest.Split('\\')[0];
            // The text before the first underscore becomes the Reason, "Pub.App" in the example
            // above; a folder with no underscore is used whole.
            string name = folder.Split('_')[0];
            return new TrustResult { Level = TrustLevel.Safe, Publisher = "Microsoft Store app", Reason = name };
        }

        // ---- Disk cache (survives reboots) ----
        // One ConcurrentDictionary backs the load/lookup/save cycle; it is
        // built the first time it's needed.
        private static ConcurrentDictionary<string, TrustResult> Disk
        {
            get
            {
                // Fast path without the lock once loaded; the second check inside the lock stops
                // two threads from both reading the file.
                var existing = _disk;
                if (existing != null) return existing;
                lock (_diskGate)
                {
                    if (_disk != null) return _disk;
                    var map = new ConcurrentDictionary<string, TrustResult>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // A missing, unreadable or malformed file leaves the map empty, because
                        // the catch below swallows every failure and the map is still published.
                        if (File.Exists(DiskCacheFile))
                        {
                            string json = File.ReadAllText(DiskCacheFile);
                            var entries = JsonConvert.DeserializeObject<System.Collections.Generic.List<DiskEntry>>(json) ?? new System.Collections.Generic.List<DiskEntry>();
                            // Null entries and entries without a key are skipped; if a key
                            // repeats, the last entry wins.
                            foreach (var e in entries)
                                if (e != null && e.K != null)
                                    map[e.K] = new TrustResult { Level = e.L, Publisher = e.P, Reason = e.R };
                        }
                    }
                    catch { }
                    _disk = map;
                    return _disk;
                }
            }
        }

        /// <summary>
        /// The single-letter fields are the JSON property names, filled from the key, Level,
        /// Publisher and Reason by the load and save code; renaming them makes existing files load
        /// as empty.
        /// </summary>
        private class DiskEntry { public string K; public TrustLevel L; public string P; public string R; }

        private static void ScheduleSave()
        {
            // Many files resolve to new cache entries all at once at startup,
            // and each save rewrites the whole (potentially large) file.
            // Coalesce bursts into one write a few seconds later; the save
            // itself goes to a per-process temp file first so two services
            // saving at the same moment can't trample each other's write.
            lock (_diskGate)
            {
                // Each call pushes the single 5000 ms deadline back, so a steady stream of new
                // entries delays the save until 5 seconds after the last one.
                if (_saveTimer == null)
                    _saveTimer = new Timer(_ => SaveDiskCache(), null, 5000, Timeout.Infinite);
                else
                    _saveTimer.Change(5000, Timeout.Infinite);
            }
        }

        public static void SaveDiskCache()
        {
            try
            {
                // Writes at most 20000 entries, taken in the dictionary's enumeration order, so
                // which entries survive past that count is not controlled.
                var snapshot = Disk.Take(20000).Select(kv => new DiskEntry { K = kv.Key, L = kv.Value.Level, P = kv.Value.Publisher, R = kv.Value.Reason }).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(DiskCacheFile));
                // The temp name includes the process id, so processes saving at once write to
                // different temp files before one of them swaps its file in.
                string tmp = DiskCacheFile + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(snapshot));
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead.
                if (File.Exists(DiskCacheFile))
                    File.Replace(tmp, DiskCacheFile, null);
                else
                    File.Move(tmp, DiskCacheFile);
                // Runs only after the new file is in place; failures here and anywhere in the save
                // are swallowed, so a failed save leaves the earlier file as it was.
                try { if (File.Exists(OldDiskCacheFile)) File.Delete(OldDiskCacheFile); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// For an existing file, "C:\x\a.exe" becomes "C:\x\a.exe|&lt;last-write
        /// ticks&gt;|&lt;length&gt;". A missing file, or one that can't be read, keeps the bare
        /// path as its key, so when it appears later it gets a new key and is rated afresh.
        /// </summary>
        private static string KeyOf(string filePath)
        {
            string key = filePath;
            try
            {
                var fi = new FileInfo(SystemPaths.ForReading(filePath));
                if (fi.Exists)
                    key += "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length; // re-rate when the file changes
            }
            catch { }
            return key;
        }

        // Memory, then disk, or false.
        public static bool TryGetCached(string filePath, out TrustResult result)
        {
            result = null;
            // An empty path is treated as a system entry and counts as a hit without touching
            // either cache.
            if (string.IsNullOrWhiteSpace(filePath)) { result = new TrustResult { Level = TrustLevel.System, Publisher = "System" }; return true; }
            string key = KeyOf(filePath);
            if (_cache.TryGetValue(key, out result)) return true;
            // A disk hit is copied into memory, so the next lookup for the same key skips the disk
            // map.
            if (Disk.TryGetValue(key, out result)) { _cache[key] = result; return true; }
            return false;
        }

        // Cached-or-nothing mode for the UI thread (ListRenderer.Collect):
        // never blocks on a fresh, uncached Authenticode signature
        // verification. It answers from the memory or disk cache whenever
        // the question has already been asked, and otherwise returns a
        // "Checking" placeholder right away; the caller schedules
        // GetTrustRating separately (which populates the same cache, so
        // the next list open finds it cached).
        [ThreadStatic] private static bool _cachedOnly;
        /// <summary>
        /// Sets the flag only for the calling thread and restores the earlier value afterward, so
        /// nested calls work and other threads still do full checks.
        /// </summary>
        public static T CachedOnly<T>(Func<T> f)
        {
            bool prev = _cachedOnly;
            _cachedOnly = true;
            try { return f(); }
            finally { _cachedOnly = prev; }
        }

        // The transient placeholder CachedOnly mode returns
        // (Reason "not checked yet") - lets the UI repaint this row once the
        // background sweep lands, instead of leaving it stuck on the
        // placeholder forever (see ListRenderer.ListView.ApplyDeferredRatings).
        public static bool IsPending(TrustResult r) { return r == null || r.Level == TrustLevel.Checking; }

        /// <summary>
        /// Order matters: bare names are resolved first so the later checks see a full path, and
        /// blocked, own and Store paths return before any cache, so they are never stored.
        /// </summary>
        public static TrustResult GetTrustRating(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return new TrustResult { Level = TrustLevel.System, Publisher = "System" };

            // autorun.inf-style bare name ("SpyZooka8SetUp.exe" with no
            // directory) - resolve it first.
            if (SystemPaths.IsBareName(filePath))
                filePath = SystemPaths.Resolve(filePath, null, true) ?? filePath;

            if (PathProbe.Blocked(filePath))
                return TrustDisplay.MissingResult();

            if (OwnFiles.IsOurs(filePath))
                return OwnFiles.Rating();

            if (IsStoreApp(filePath))
                return StoreRating(filePath);

            // Cache-only mode answers before KeyOf and GetOrAdd, so no signature check ever runs
            // on this path.
            if (_cachedOnly)
            {
                TrustResult cachedResult;
                if (TryGetCached(filePath, out cachedResult)) return cachedResult;
                // Only say "missing" when the file genuinely isn't there -
                // "not checked yet" covers real files that simply no
                // background sweep has verified yet. Callers
                // (ListRenderer.ApplyDeferredRatings) pick this row back up
                // as Pending and schedule the real GetTrustRating for it.
                bool exists = System.IO.File.Exists(SystemPaths.ForReading(filePath));
                // A missing file gets the same Publisher text RateFile uses, so the UI shows both
                // the same way, but this result is not cached.
                return exists
                    ? new TrustResult { Level = TrustLevel.Checking, Publisher = null, Reason = "not checked yet" }
                    : new TrustResult { Level = TrustLevel.Unknown, Publisher = "File not found" };
            }

            string key = KeyOf(filePath);
            // On a memory miss the factory tries the disk map first and calls RateFile only when
            // both caches miss.
            return _cache.GetOrAdd(key, k =>
            {
                TrustResult disk; if (Disk.TryGetValue(k, out disk)) return disk;  // survives reboots
                TrustResult fresh = RateFile(filePath);
                // transient results stay memory-only; everything else is
                // stored on disk under its path+mtime+size key.
                if (fresh.Publisher != "File not found" && fresh.Publisher != "Couldn't check")
                {
                    Disk[k] = fresh;
                    ScheduleSave();
                }
                return fresh;
            });
        }

        private static TrustResult RateFile(string filePath)
        {
            try
            {
                // A file deleted between the caller's check and now lands here and is not stored
                // on disk.
                if (!System.IO.File.Exists(SystemPaths.ForReading(filePath))) return new TrustResult { Level = TrustLevel.Unknown, Publisher = "File not found" };
                if (IsStoreApp(filePath)) return StoreRating(filePath);
                // A valid signature wins outright as Safe, a signature that fails gives Unknown
                // with the verifier's error as Reason, and only files with no signature reach the
                // heuristics.
                Authenticode.Result a = Authenticode.Verify(SystemPaths.ForReading(filePath));
                if (a.Valid) return new TrustResult { Level = TrustLevel.Safe, Publisher = a.Publisher ?? "Signed" };
                if (a.HasSignature) return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Invalid signature", Reason = a.Error };
                // No signature - label it, and say something better than "unsigned" in
                // "unknown" circumstances so the user can actually decide.
                return CheckHeuristics(filePath);
            }
            catch (Exception ex) { return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Couldn't check", Reason = ex.Message }; }
        }

        // Unsigned is not automatically bad - plenty of legitimate stuff is
        // unsigned. The interesting signal is an unsigned binary living
        // somewhere autogenerated junk tends to live, or a name that looks
        // generated rather than chosen.
        public static TrustResult CheckHeuristics(string filePath)
        {
            // Lower-cased once so the folder tests below ignore case; a null path is treated as
            // empty.
            string lower = (filePath ?? "").ToLowerInvariant();
            var reasons = new System.Collections.Generic.List<string>();
            // Temp takes precedence: a path under AppData\Local\Temp reports only the Temp reason,
            // because the AppData test is the else branch.
            if (lower.Contains(@"\temp\") || lower.Contains(@"\tmp\")) reasons.Add("runs from a Temp folder");
            else if (lower.Contains(@"\appdata\") && !KnownAppDataApps.Any(a => lower.Contains(a))) reasons.Add("runs from AppData");
            string name = Path.GetFileNameWithoutExtension(filePath ?? "");
            if (HasRandomName(name)) reasons.Add("random-looking name");
            // A file sitting directly in the root of a drive.
            string dir = Path.GetDirectoryName(filePath ?? "");
            // A root directory such as "C:\" has length 3, and a file in it trips this test; a
            // null or empty directory does not.
            if (dir != null && dir.Length <= 3 && dir.Length > 0) reasons.Add("runs from the root of a drive");
            // An unsigned binary named like a known system process but living
            // outside the Windows folder - call it out rather than leaving it
            // at plain "unsigned".
            if (SystemProcessNames.Contains(name.ToLowerInvariant()) && !lower.Contains(@"\windows\"))
                reasons.Add("system process name outside Windows folder");
            // Each reason found turns Caution into Suspicious; for example "C:\Temp\svchost.exe"
            // collects three reasons and reads "Unsigned, runs from a Temp folder, runs from the
            // root of a drive, system process name outside Windows folder"... only when every test
            // matches.
            return new TrustResult { Level = reasons.Count > 0 ? TrustLevel.Suspicious : TrustLevel.Caution, Publisher = "Unsigned", Reason = reasons.Count > 0 ? "Unsigned, " + string.Join(", ", reasons) : "Unsigned" };
        }

        // Runs of 5+ consonants ("wrtgefgs", "xkjqzrp") are implausible
        // as a deliberate name.
        public static bool HasRandomName(string name)
        {
            // Names shorter than 4 characters are never flagged.
            if (string.IsNullOrEmpty(name) || name.Length < 4) return false;
            int maxRun = 0, run = 0;
            string n = name.ToLowerInvariant();
            foreach (char c in n)
            {
                // Letters other than a, e, i, o, u and y extend the run, and anything else, digits
                // included, resets it. "xkjqzrp" is a run of 7 and is flagged; a run of exactly 4
                // is not.
                if (char.IsLetter(c) && "aeiouy".IndexOf(c) < 0) { run++; if (run > maxRun) maxRun = run; }
                else run = 0;
            }
            // The digit test needs both a majority of digits and more than 6 characters:
            // "a1234567" has 7 of 8 and is flagged, while "123456" is too short.
            if (maxRun > 4) return true;
            // more than half digits, too
            return name.Count(char.IsDigit) > name.Length * 0.5 && name.Length > 6;
        }

        // Command-line arguments have to be split off before rating - a
        // real-world malicious entry looked like
        //   "...\ask_sjMI_44633.exe" -uninstall -ihe -srcpath -
        public static TrustResult RateCommandLine(string value)
        {
            // Any exception from resolving or rating becomes an Unknown result, so callers never
            // see an exception from here.
            try { return RateCommandLineCore(value); }
            catch (Exception) { return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Unknown", Reason = "couldn't read the target path" }; }
        }

        private static TrustResult RateCommandLineCore(string value)
        {
            // TargetResolver owns the resolution rules; when no target file
            // can be found, the entry is rated as unknown.
            string resolved = TargetResolver.Resolve(value, null);
            // A resolved target goes through the full GetTrustRating path, caches and cache-only
            // mode included.
            if (!string.IsNullOrEmpty(resolved))
                return GetTrustRating(resolved);
            return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Unknown", Reason = "target file not found" };
        }

        public static string TargetOf(string value)
        {
            // Same resolution as RateCommandLine, but it returns null instead of a result when
            // resolution throws.
            try { return TargetResolver.Resolve(value, null); }
            catch (Exception) { return null; }
        }

        // The quoted path at the start of a command line, or everything up to
        // the first executable extension.
        public static string ExtractFilePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            // A quoted path returns its contents; an opening quote with no closing quote falls
            // through, and the quote stays at the start of the result.
            if (value.StartsWith("\"")) { int close = value.IndexOf('"', 1); if (close > 0) return value.Substring(1, close - 1); }
            // Otherwise take everything up to the extension likely to end the command
            string lower = value.ToLowerInvariant();
            int cutIndex = -1;
            string foundExt = null;
            // The extension found earliest in the string decides the cut, whichever of these it
            // is.
            foreach (string ext in new[] { ".exe", ".dll", ".bat", ".cmd", ".vbs", ".js", ".ps1", ".scr", ".com" })
            {
                int i = lower.IndexOf(ext, StringComparison.Ordinal);
                // Index 0 is ignored, so a value that begins with an extension is not cut there.
                if (i > 0 && (cutIndex < 0 || i < cutIndex)) { cutIndex = i; foundExt = ext; }
            }
            // "C:\x\run.exe -silent" yields "C:\x\run.exe"; a value with none of these extensions
            // is returned whole after trimming.
            return cutIndex > 0 ? value.Substring(0, cutIndex + foundExt.Length).Trim() : value;
        }

        // Detects Ask Toolbar / Ask Partner Network bundleware by its uninstall
        // registry entries. Ask.com as the default search/homepage is how the
        // toolbar hijacks you, so it's only flagged as suspicious when Ask's
        // bundled software is present.
        private static bool? _askBundleware;
        private static bool DetectAskBundleware()
        {
            // The first answer is kept for the rest of the process, so software installed or
            // removed afterwards does not change it.
            if (_askBundleware.HasValue) return _askBundleware.Value;
            bool found = false;
            string[] uninstallRoots =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (string root in uninstallRoots)
            {
                // Both uninstall roots are searched under the machine and current-user hives, and
                // a failure opening one key only skips that key.
                foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                {
                    try
                    {
                        using (var key = hive.OpenSubKey(root))
                        {
                            if (key == null) continue;
                            foreach (string sub in key.GetSubKeyNames())
                            {
                                using (var app = key.OpenSubKey(sub))
                                {
                                    // DisplayName and Publisher are joined and lower-cased, so a
                                    // match in either one counts; a subkey that can't be opened
                                    // gives a string of just a space.
                                    string display = (app?.GetValue("DisplayName") as string) + " " + (app?.GetValue("Publisher") as string);
                                    display = display.ToLowerInvariant();
                                    if (display.Contains("ask toolbar") || display.Contains("ask.com") ||
                                        display.Contains("ask partner network") || display.Contains("apn, llc") ||
                                        display.Contains("ask app") || display.Contains("ask search"))
                                    { found = true; break; }
                                }
                            }
                        }
                    }
                    catch { }
                    // These two breaks stop the outer loops once a match is found inside the inner
                    // loop.
                    if (found) break;
                }
                if (found) break;
            }
            _askBundleware = found;
            return found;
        }

        // Tests can override this without touching the real registry
        public static Func<bool> AskBundlewareInstalled = DetectAskBundleware;

        public static TrustResult RateUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Empty" };
            var trimmed = url.Trim();
            // Internet Explorer stores "about:blank" for blank-tab URLs; those
            // aren't a host and parse with an empty .Host - show them as safe
            // built-in values.
            if (trimmed.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("about:home", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("about:newtab", StringComparison.OrdinalIgnoreCase))
                return new TrustResult { Level = TrustLevel.Safe, Publisher = trimmed };
            try
            {
                if (!trimmed.Contains("://")) trimmed = "http://" + trimmed;
                var host = new Uri(trimmed).Host.ToLowerInvariant();
                System.Func<System.Collections.Generic.HashSet<string>, bool> matches = set => set.Any(d => host == d || host.EndsWith("." + d));
                // The hijacker list is checked first, so a host in both lists is rated Suspicious;
                // the ask.com test comes before the safe list for the same reason.
                if (matches(SuspiciousDomains)) return new TrustResult { Level = TrustLevel.Suspicious, Publisher = host, Reason = "known browser hijacker" };
                // Ask.com as your default is the classic way these toolbars get in:
                // flag it as suspicious when Ask's own bundleware is installed.
                if (host == "ask.com" || host.EndsWith(".ask.com"))
                {
                    // Goes through the replaceable delegate, so a test can replace the registry
                    // scan with a fixed answer.
                    bool askInstalled = AskBundlewareInstalled();
                    return new TrustResult { Level = askInstalled ? TrustLevel.Suspicious : TrustLevel.Unknown, Publisher = host, Reason = askInstalled ? "set by Ask bundled software, not by you" : "Ask search - fine if you chose it" };
                }
                if (matches(SafeDomains)) return new TrustResult { Level = TrustLevel.Safe, Publisher = host };
                // A host in no list is Unknown with the host as Publisher, not Suspicious.
                return new TrustResult { Level = TrustLevel.Unknown, Publisher = host };
            }
            catch (Exception) { return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Invalid URL" }; }
        }

        private static readonly string[] SystemProcessNames = { "svchost", "csrss", "lsass", "explorer", "winlogon", "services", "smss", "wininit", "spoolsv", "taskhostw" };
        private static readonly string[] KnownAppDataApps = { "discord", "spotify", "slack", "zoom", "teams", "chrome", "firefox", "opera", "brave", "steam", "signal", "telegram", "vscode", "microsoft vs code", "github", "onedrive", "dropbox", "whatsapp" };
        private static readonly System.Collections.Generic.HashSet<string> SafeDomains = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "microsoft.com", "msn.com", "bing.com", "live.com", "google.com", "google.co.uk", "google.com.au", "google.ca", "google.de", "google.fr", "mozilla.org", "firefox.com", "apple.com", "icloud.com", "yahoo.com", "duckduckgo.com", "vendor-site.example" };
        private static readonly System.Collections.Generic.HashSet<string> SuspiciousDomains = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "search.mysearchengine.com", "search.babylon.com", "delta-search.com", "search.conduit.com", "isearch.omiga-plus.com", "trovi.com", "mystartsearch.com", "sweet-page.com" };

        // The odd value out is a non-standard Shell= entry, or a suspicious
        // executable.
        public static TrustResult RateSystemIni(string key, string value)
        {
            // The key is compared ignoring case, but the value must be exactly "explorer.exe"
            // after trimming, so a full path such as "C:\Windows\explorer.exe" is rated
            // Suspicious.
            if (string.Equals(key, "Shell", StringComparison.OrdinalIgnoreCase))
            {
                string sh = (value ?? "").Trim();
                return string.Equals(sh, "explorer.exe", StringComparison.OrdinalIgnoreCase)
                    ? new TrustResult { Level = TrustLevel.Safe, Publisher = "Microsoft" }
                    : new TrustResult { Level = TrustLevel.Suspicious, Publisher = "Non-standard shell", Reason = "Shell is not explorer.exe" };
            }
            // Any other key's value is rated as a command line, so its target file gets the full
            // file rating.
            return RateCommandLine(value);
        }

        /// <summary>Sort order for "most suspicious first": Suspicious &lt; Unknown = Caution &lt; Checking &lt; Safe.</summary>
        public static int SortKey(TrustLevel l)
        {
            // Levels not listed here, such as System, all get 4 and sort after Safe.
            switch (l)
            {
                case TrustLevel.Suspicious: return 0;
                case TrustLevel.Unknown: return 1;
                case TrustLevel.Caution: return 1;
                case TrustLevel.Checking: return 2;
                case TrustLevel.Safe: return 3;
                default: return 4;
            }
        }
    }
}
