/*
 * Finds which footprint definitions match this machine and returns one detection for each match.
 * Scan loads the definitions from the Footprints seam, or from DefinitionsPath when that seam is
 * null. It skips disabled, pulled and switched-off definitions and passes each remaining one to
 * Match. Match sends every element through MatchElement to a matcher for its kind. It counts how
 * many elements got at least one hit and compares that count with MatchAll or MinHits. The
 * matchers read files, registry keys, path variables and trust ratings only through the seam
 * properties at the end of the class, so those properties must be set before Scan. All regex tests
 * go through SafeMatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Services.BrowserExtensions;
using Services.Definitions;
using Services.Localization;
using Services.NetworkSettings;
using Services.Persistence;
using Services.Restore;
using Services.TrustRating;
using Services.Utils;

namespace Services.Footprints
{
    /// <summary>
    /// Matches enabled footprint definitions against the machine's collected evidence:
    /// folders, files, registry, scheduled tasks, services, browser extensions and
    /// settings, proxy, DNS and root certificates. Definitions are data
    /// (<see cref="FootprintDefinitions"/>); protected locations are excluded through
    /// <see cref="FootprintGuards"/>.
    ///
    /// A definition becomes a detection only when its minimum number of elements is
    /// satisfied, or every element when it asks for all of them.
    /// </summary>
    public sealed class FootprintEngine
    {
        /// <summary>Feature switch for footprint detection.</summary>
        public const string Feature = "footprints";

        /// <summary>
        /// Caps the candidates kept at each expansion step, so a broad wildcard cannot
        /// grow the set without bound.
        /// </summary>
        public const int MaxCandidates = 2000;

        /// <summary>A single broad element cannot drown the report in one definition's hits.</summary>
        public const int MaxHitsPerElement = 50;

        /// <summary>
        /// Service keys are always read in the "64" view and are never rewritten with PhysicalKey.
        /// </summary>
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services";

        /// <summary>Test seam: a footprint source bypassing the definitions file.</summary>
        public Func<IReadOnlyList<Footprint>> Footprints { get; set; }

        /// <summary>
        /// When the Footprints seam is set, DefinitionsPath is never read. Any exception thrown
        /// here reaches Scan's catch, which returns an empty list.
        /// </summary>
        private IReadOnlyList<Footprint> Load()
        {
            if (Footprints == null) return FootprintDefinitions.Load(DefinitionsPath).Footprints;
            return Footprints();
        }

        /// <summary>
        /// Matches every enabled footprint against the collected inputs.
        /// </summary>
        public List<FootprintDetection> Scan(FootprintInputs inputs)
        {
            // The same list is returned for every early exit, so the caller always gets a non-null
            // list.
            var results = new List<FootprintDetection>();
            if (!FeatureFlags.IsOn(Feature)) return results;     // switched off: no detections

            IReadOnlyList<Footprint> footprints;
            // If loading fails, the scan ends here with no detections. No definitions from a
            // partial load are used.
            try { footprints = Load(); } catch (Exception) { return results; }

            foreach (var fp in footprints)
            {
                // Disabled definitions are dropped before the pulled and category seams are
                // called, so those seams never see them.
                if (!fp.Enabled) continue;
                // One bad definition must not poison the rest of the pass.
                try
                {
                    // A pulled detection is never raised again.
                    if (IsPulled(fp.Name) || IsPulled(fp.Id)) continue;
                    // A footprint whose category is switched off stays quiet.
                    if (DefinitionCategories.IsSwitchedOffCategory(fp.Category)) continue;
                    var d = Match(fp, inputs);
                    if (d != null) results.Add(d);
                }
                catch (Exception ex) { Trace.WriteLine("[footprints] " + fp.Id + ": " + ex.Message); }
            }
            return results;
        }

        /// <summary>Match ONE definition. Folder elements are matched first.</summary>
        public FootprintDetection Match(Footprint fp, FootprintInputs inputs)
        {
            // The hits from all elements are collected in one list. They are deduplicated only
            // after the threshold check, so duplicate hits never change the element count.
            var hits = new List<FootprintHit>();
            // This counts elements that produced any hit, not hits. An element with 1 hit and an
            // element with 50 hits each add one.
            int satisfied = 0;
            var folders = new List<string>();   // this footprint's own folder hits, for bare-file scoping

            // OrderBy is a stable sort, so non-folder elements keep their definition order. For
            // example, [RegKey, Folder, File] is matched as Folder, RegKey, File.
            foreach (var e in fp.Elements.OrderBy(x => x.Kind == FootprintKind.Folder ? 0 : 1))
            {
                // Folders sort first: a definition's folder hits are the context for
                // judging its bare-file hits.
                var eh = MatchElement(e, inputs, folders);
                if (eh.Count > 0)
                {
                    satisfied++;
                    hits.AddRange(eh);
                    // Only folder hits extend this list. A later bare-file element searches inside
                    // exactly these folder paths.
                    if (e.Kind == FootprintKind.Folder) folders.AddRange(eh.Select(x => x.Path));
                }
                else if (fp.MatchAll)
                    return null;    // matchAll: one missing element kills the definition
            }

            // For example, with MinHits 0 or a negative value, need becomes 1. With four elements,
            // MinHits 2, and hits only for a folder and a registry key, satisfied is 2 and the
            // definition is reported.
            int need = fp.MatchAll ? fp.Elements.Count : Math.Max(1, fp.MinHits);
            if (satisfied < need) return null;

            // Hits reach the detection in element order, with folder elements first.
            return new FootprintDetection { Footprint = fp, Hits = Dedupe(hits) };
        }

        // The same finding reached through several elements of one kind is reported once.
        private static List<FootprintHit> Dedupe(List<FootprintHit> hits)
        {
            // The key joins the element kind with the localized What text. The first hit for each
            // key is kept and the order is preserved. Two File elements that both reach the same
            // path collapse into one hit. A Folder hit and a File hit with the same path stay
            // separate because their kinds differ.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return hits.Where(h => seen.Add(h.Element.Kind + "|" + h.What)).ToList();
        }

        /// <summary>
        /// The default arm handles every kind that is not listed, so any other kind goes to the
        /// root-certificate matcher. A null folder list becomes empty, so a bare-file element
        /// matched on its own searches only persistence file paths. Take applies the per-element
        /// cap after each matcher has finished.
        /// </summary>
        public List<FootprintHit> MatchElement(FootprintElement e, FootprintInputs inputs, IList<string> footprintFolders = null) =>
            (e.Kind switch
            {
                FootprintKind.Folder      => (IEnumerable<FootprintHit>)MatchFolder(e),
                FootprintKind.File        => MatchFile(e, inputs, footprintFolders ?? Array.Empty<string>()),
                FootprintKind.RegKey      => MatchRegistry(e),
                FootprintKind.Task        => MatchTask(e, inputs),
                FootprintKind.Service     => MatchService(e, inputs),
                FootprintKind.ExtensionId => MatchExtension(e, inputs),
                FootprintKind.HijackUrl   => MatchHijack(e, inputs),
                FootprintKind.Proxy       => MatchProxy(e, inputs),
                FootprintKind.Dns         => MatchDns(e, inputs),
                _                         => MatchRootCert(e, inputs),
            }).Take(MaxHitsPerElement).ToList();

        // --------------------------------------------------------------- expansion ---

        /// <summary>
        /// One case-insensitive table of the supported path variables. A variable we
        /// cannot resolve yields null and the element is skipped; it never becomes a
        /// wildcard.
        /// </summary>
        public static string DefaultExpand(string name)
        {
            // This is shorthand for Environment.GetFolderPath, so each case below stays on one
            // line.
            Func<Environment.SpecialFolder, string> sf = Environment.GetFolderPath;
            // The name is lowercased with the invariant culture, so "ProgramFiles" and
            // "PROGRAMFILES" resolve the same way. A null name would throw here; Expand never
            // passes null.
            switch (name.ToLowerInvariant())
            {
                case "programfiles"           : return sf(Environment.SpecialFolder.ProgramFiles);
                case "programfiles(x86)"      : return sf(Environment.SpecialFolder.ProgramFilesX86);
                // When the ProgramW6432 environment variable is absent, this falls back to the
                // ProgramFiles special folder.
                case "programw6432"           : return Environment.GetEnvironmentVariable("ProgramW6432") ?? sf(Environment.SpecialFolder.ProgramFiles);
                case "commonprogramfiles"     : return sf(Environment.SpecialFolder.CommonProgramFiles);
                case "commonprogramfiles(x86)": return sf(Environment.SpecialFolder.CommonProgramFilesX86);
                case "programdata"            :
                case "allusersprofile"        : return sf(Environment.SpecialFolder.CommonApplicationData);
                case "appdata"                : return sf(Environment.SpecialFolder.ApplicationData);
                case "localappdata"           : return sf(Environment.SpecialFolder.LocalApplicationData);
                case "userprofile"            : return sf(Environment.SpecialFolder.UserProfile);
                // This returns null when the PUBLIC environment variable is not set, so elements
                // rooted there match nothing.
                case "public"                 : return Environment.GetEnvironmentVariable("PUBLIC");
                case "windir"                 :
                case "systemroot"             : return sf(Environment.SpecialFolder.Windows);
                case "temp"                   :
                // GetTempPath ends with a backslash. It is trimmed so that joining a segment adds
                // exactly one separator.
                case "tmp"                    : return Path.GetTempPath().TrimEnd('\\');
                // For example, a Windows folder of C:\Windows gives the path root "C:\", which is
                // trimmed to "C:". The null-conditional handles a path root of null.
                case "systemdrive"            : return Path.GetPathRoot(sf(Environment.SpecialFolder.Windows))?.TrimEnd('\\');
                // Any name not in this table yields null, and Expand returns no candidates for it.
                default: return null;
            }
        }

        /// <summary>
        /// Root + segments -> existing paths, capped at <see cref="MaxCandidates"/> per
        /// step. The root is ALWAYS literal; only later segments turn into path globs.
        /// </summary>
        internal List<string> Expand(FootprintElement e, bool wantDirs)
        {
            // The whole Root value is passed to ExpandVariable as a variable name. An unknown
            // name, a null result or an empty result yields no candidates.
            string root = e.Root == null ? null : ExpandVariable(e.Root);
            if (string.IsNullOrEmpty(root)) return new List<string>();

            // The trailing backslash is trimmed so that every join below inserts a single "\\".
            // With no segments, the expanded root itself is returned without an existence check.
            var current = new List<string> { root.TrimEnd('\\') };
            // The loop stops as soon as a step leaves no candidates, so deeper segments are never
            // enumerated.
            for (int i = 0; i < e.Segments.Length && current.Count > 0; i++)
            {
                var seg = e.Segments[i];
                // Only the last segment can name a file. Every earlier segment must resolve to a
                // directory.
                bool last = i == e.Segments.Length - 1;
                var next = new List<string>();
                foreach (var p in current)
                {
                    // A literal segment costs one existence check for each parent path.
                    if (!FootprintDefinitions.HasWild(seg))
                    {
                        var q = p + "\\" + seg;
                        if (last ? (wantDirs ? Files.DirectoryExists(q) : Files.FileExists(q))
                                 : Files.DirectoryExists(q)) next.Add(q);
                    }
                    else
                    {
                        var rx = FootprintDefinitions.PathGlob(seg);
                        // A wildcard segment lists the children of each parent and keeps those
                        // whose names match the glob. It lists files only when this is the last
                        // segment and files are wanted; otherwise it lists directories. For
                        // example, with segments ["Vendor*", "app.exe"], the first step lists
                        // directories under the root, and the second step checks app.exe in each
                        // of them.
                        foreach (var name in last && !wantDirs ? Files.FileNames(p) : Files.DirectoryNames(p))
                            if (SafeMatch(rx, name)) next.Add(p + "\\" + name);
                    }
                    // The cap is checked after each parent is finished. The step can therefore
                    // pass MaxCandidates by the children of one parent, and the remaining parents
                    // at this step are not examined.
                    if (next.Count >= MaxCandidates) break;
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Existing directories go to the protected-folder guard together with the same variable
        /// expander the engine uses. Every folder that passes the guard becomes one hit.
        /// </summary>
        private List<FootprintHit> MatchFolder(FootprintElement e) =>
            Expand(e, wantDirs: true)
                .Where(p => !FootprintGuards.IsProtectedFolder(p, ExpandVariable))
                .Select(p => new FootprintHit { Element = e, Path = p,
                    What = Loc.F("Engine.Footprint.Folder", p) }).ToList();

        // A bare file name is looked up among the persistence items' files and inside
        // the folders this footprint already matched.
        private List<FootprintHit> MatchFile(FootprintElement e, FootprintInputs inputs, IList<string> folders)
        {
            IEnumerable<string> candidates;
            // A bare file name has no root or segments, and ValueRx is matched against leaf names
            // only.
            if (e.BareFileName)
            {
                var names = new List<string>();
                // Persistence items are matched on the file name part alone, but the hit keeps the
                // full path.
                foreach (var it in inputs.GetPersistence())
                    if (!string.IsNullOrEmpty(it.FilePath) && SafeMatch(e.ValueRx, Path.GetFileName(it.FilePath)))
                        names.Add(it.FilePath);
                // Only folders this footprint already matched are searched, using the file names
                // Files.FileNames lists for each one.
                foreach (var f in folders)
                    foreach (var n in Files.FileNames(f))
                        if (SafeMatch(e.ValueRx, n)) names.Add(f + "\\" + n);
                // The case-insensitive Distinct means a file found both through persistence and
                // through a folder is checked only once. FileExists drops persistence paths that
                // no longer exist. The query is lazy, so these checks run inside the loop below.
                candidates = names.Distinct(StringComparer.OrdinalIgnoreCase).Where(Files.FileExists);
            }
            else
                candidates = Expand(e, wantDirs: false);

            // Early-exit at MaxHitsPerElement: MaxHits can only truncate what we
            // already have, so stop hashing files once it is reached.
            var hits = new List<FootprintHit>();
            foreach (var p in candidates)
            {
                // The cheap size check comes first, then MD5 and then SHA-256, so a file is hashed
                // only when the earlier filters pass.
                if (e.Size.HasValue && Files.FileSize(p) != e.Size.Value) continue;
                if (e.Md5 != null && !string.Equals(Files.Md5(p), e.Md5, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.Sha256 != null && !string.Equals(Files.Sha256(p), e.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                // The trust guard runs after the content filters, so only files that otherwise
                // match are rated.
                if (FootprintGuards.IsProtectedFile(p, Trust)) continue;
                hits.Add(new FootprintHit { Element = e, Path = p, What = Loc.F("Engine.Footprint.File", p) });
                // Because of this early stop, MatchElement's own cap never truncates file hits.
                if (hits.Count >= MaxHitsPerElement) break;
            }
            return hits;
        }

        // ---------------------------------------------------------------- registry ---

        // The OS bitness decides which views to open: "any" on a 64-bit OS means
        // BOTH views. On a 32-bit OS only the one view exists.
        private IEnumerable<string> Views(FootprintElement e) =>
            Registry.Is64BitOs
                ? (e.View == "any" ? new[] { "64", "32" } : new[] { e.View })
                : new[] { "64" };

        /// <summary>
        /// The physical key behind a logical one: in the 32-bit view on a 64-bit OS,
        /// HKLM\SOFTWARE keys live under SOFTWARE\WOW6432Node.
        /// </summary>
        public static string PhysicalKey(string root, string key, string view, bool is64BitOs) =>
            is64BitOs && view == "32" && root == "HKLM"
            && key.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase)
            && !key.StartsWith("SOFTWARE\\WOW6432Node", StringComparison.OrdinalIgnoreCase)
                ? "SOFTWARE\\WOW6432Node\\" + key.Substring("SOFTWARE\\".Length)
                : key;

        // Hits carry the PHYSICAL key, so both views reaching one key report it once.
        private List<FootprintHit> MatchRegistry(FootprintElement e)
        {
            // This set is shared by both views and keyed on the physical key. A key that both
            // views reach is therefore reported once.
            var hits = new List<FootprintHit>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The hive name, such as "HKLM", is passed unchanged to the registry seam, to the
            // guards and to the hit.
            var root = e.Root;

            foreach (var view in Views(e))
            {
                // The walk starts from an empty key path, so the first segment gets no leading
                // backslash.
                var keys = new List<string> { "" };
                for (int i = 0; i < e.Segments.Length && keys.Count > 0; i++)
                {
                    var seg = e.Segments[i];
                    var next = new List<string>();
                    foreach (var k in keys)
                    {
                        if (!FootprintDefinitions.HasWild(seg))
                        {
                            var q = k.Length == 0 ? seg : k + "\\" + seg;
                            // Only the last literal segment is checked for existence. A missing
                            // intermediate key leaves later SubKeyNames and KeyExists calls with
                            // nothing to find.
                            if (i < e.Segments.Length - 1 || Registry.KeyExists(root, q, view)) next.Add(q);
                        }
                        else
                        {
                            var rx = FootprintDefinitions.PathGlob(seg);
                            // A wildcard segment lists the subkeys of each key in the current view
                            // and keeps those matching the glob.
                            foreach (var name in Registry.SubKeyNames(root, k, view))
                                if (SafeMatch(rx, name)) next.Add(k.Length == 0 ? name : k + "\\" + name);
                        }
                        // The candidate cap works the same way as in Expand: it is checked after
                        // each parent key is finished.
                        if (next.Count >= MaxCandidates) break;
                    }
                    keys = next;
                }

                // Keys are opened by their logical path plus the view. The physical path is used
                // only for guards, deduplication and reporting.
                foreach (var logical in keys)
                {
                    // For example, HKLM SOFTWARE\Foo in view "32" on a 64-bit OS becomes
                    // SOFTWARE\WOW6432Node\Foo, while view "64" keeps SOFTWARE\Foo. These are
                    // separate hits. An HKCU key is unchanged in both views, so the seen set
                    // collapses it to one hit.
                    var key = PhysicalKey(root, logical, view, Registry.Is64BitOs);
                    // A null ValueName means the element asks only whether the key is present.
                    if (e.ValueName == null)
                    {
                        if (Registry.KeyExists(root, logical, view) && !FootprintGuards.IsProtectedKey(root, key)
                            && seen.Add(root + "\\" + key))
                            hits.Add(new FootprintHit { Element = e, RegRoot = root, RegKey = key,
                                What = Loc.F("Engine.Footprint.RegKey", root + "\\" + key) });
                        continue;
                    }
                    // An empty ValueName means the key's default value. A wildcard ValueName lists
                    // the key's value names and filters them with ValueNameRx. Any other ValueName
                    // is used as a literal name.
                    IEnumerable<string> names = e.ValueName.Length == 0 ? new[] { "" }
                        : (FootprintDefinitions.HasWild(e.ValueName)
                            ? Registry.ValueNames(root, logical, view).Where(n => SafeMatch(e.ValueNameRx, n))
                            : new[] { e.ValueName });
                    foreach (var vn in names)
                    {
                        // A value that is absent in this view is skipped without producing a hit.
                        if (!Registry.TryGetValue(root, logical, vn, view, out var data)) continue;
                        // DataRx passes when any one text form of the data matches.
                        if (e.DataRx != null && !DataText(data).Any(t => SafeMatch(e.DataRx, t))) continue;
                        // The value guard is given the physical key, so protected entries are
                        // caught in both views.
                        if (FootprintGuards.IsProtectedValue(root, key, vn)) continue;
                        // Deduplication is per key and value name, so one key can report several
                        // values.
                        if (!seen.Add(root + "\\" + key + "|" + vn)) continue;
                        hits.Add(new FootprintHit
                        {
                            Element = e, RegRoot = root, RegKey = key, RegValue = vn,
                            What = Loc.F("Engine.Footprint.RegValue", root + "\\" + key, vn.Length == 0 ? Loc.T("Engine.Footprint.DefaultValue") : vn)
                        });
                    }
                }
            }
            return hits;
        }

        // String data is matched as stored and expanded; a DWORD as signed and unsigned.
        private static IEnumerable<string> DataText(object v)
        {
            switch (v)
            {
                // The expanded form uses the current process environment. For example,
                // "%APPDATA%\x.exe" is tested both as stored and with APPDATA resolved.
                case string s   : return new[] { s, Environment.ExpandEnvironmentVariables(s) };
                // Each string of a multi-string value is tested on its own.
                case string[] a : return a;
                // A DWORD of -1 is tested as both "-1" and "4294967295".
                case int i      : return new[] { i.ToString(CultureInfo.InvariantCulture), ((uint)i).ToString(CultureInfo.InvariantCulture) };
                // A long is rendered only as a signed number.
                case long l     : return new[] { l.ToString(CultureInfo.InvariantCulture) };
                // Any other data type gives no text, so a DataRx element never matches it.
                default         : return Array.Empty<string>();
            }
        }

        // ------------------------------------------------------ tasks and services ---

        private List<FootprintHit> MatchTask(FootprintElement e, FootprintInputs inputs)
        {
            var hits = new List<FootprintHit>();
            // A Value that contains a backslash is matched against the full task path; otherwise
            // it is matched against the task's leaf name.
            bool pathValue = e.Value.IndexOf('\\') >= 0;
            foreach (var it in inputs.GetPersistence().Where(x => x.TaskName != null))
            {
                // For example, "\Vendor\Updater\" is trimmed to "Vendor\Updater", whose leaf is
                // "Updater".
                var name = it.TaskName.Trim('\\');
                // The guard is given the full trimmed name, before any name matching.
                if (FootprintGuards.IsProtectedTask(name)) continue;
                var leaf = name.Split('\\').Last();
                if (!SafeMatch(e.ValueRx, pathValue ? name : leaf)) continue;
                // A null command is tested as an empty string.
                if (e.CommandRx != null && !SafeMatch(e.CommandRx, it.Command ?? "")) continue;
                hits.Add(new FootprintHit { Element = e, Item = it,
                    What = Loc.F("Engine.Footprint.Task", name) });
            }
            return hits;
        }

        /// <summary>
        /// Candidate services come from the registry. The persistence list supplies only an
        /// existing item to attach to each hit.
        /// </summary>
        private List<FootprintHit> MatchService(FootprintElement e, FootprintInputs inputs)
        {
            // One persistence row per service NAME; case-only duplicates keep the first.
            var byName = inputs.GetPersistence().Where(x => x.ServiceName != null)
                .GroupBy(x => x.ServiceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            IEnumerable<string> names;
            // A literal Value costs a single KeyExists check. A wildcard Value lists all service
            // keys and filters them with ValueRx.
            if (!FootprintDefinitions.HasWild(e.Value))
                names = Registry.KeyExists("HKLM", ServicesKey + "\\" + e.Value, "64") ? new[] { e.Value } : new string[0];
            else
                names = Registry.SubKeyNames("HKLM", ServicesKey, "64").Where(n => SafeMatch(e.ValueRx, n));

            var hits = new List<FootprintHit>();
            // The cap applies after the name filter, so at most MaxCandidates matching services
            // are examined.
            foreach (var name in names.Take(MaxCandidates))
            {
                var skey = ServicesKey + "\\" + name;
                // A Start value of 4 marks a disabled service, which is skipped. A missing or
                // non-integer Start value lets the service through.
                if (Registry.TryGetValue("HKLM", skey, "Start", "64", out var st) && st is int start && start == 4) continue;
                // When ImagePath is absent, path stays null and raw becomes an empty string.
                Registry.TryGetValue("HKLM", skey, "ImagePath", "64", out var path);
                var raw = path as string ?? "";
                var exe = raw.Length == 0 ? "" : PersistenceScanner.NormalizeServicePath(raw);
                // ImagePathRx passes if it matches either the normalized executable path or the
                // raw ImagePath.
                if (e.ImagePathRx != null && !SafeMatch(e.ImagePathRx, exe) && !SafeMatch(e.ImagePathRx, raw)) continue;
                // The service guard judges the normalized executable path together with the Trust
                // seam.
                if (FootprintGuards.IsProtectedService(exe, Trust)) continue;
                // When the persistence scan did not list the service, an item is built from the
                // registry data, so a hit always has an item.
                if (!byName.TryGetValue(name, out var item))
                    item = new PersistenceItem { Category = "Services", Name = name, Location = "HKLM\\" + skey, Command = raw, FilePath = exe, ServiceName = name };
                hits.Add(new FootprintHit { Element = e, Item = item,
                    What = exe.Length > 0 ? Loc.F("Engine.Footprint.ServicePath", name, exe) : Loc.F("Engine.Footprint.Service", name) });
            }
            return hits;
        }

        // --------------------------------------------------------------- browser ---

        private List<FootprintHit> MatchExtension(FootprintElement e, FootprintInputs inputs) =>
            inputs.GetExtensions()
                .Where(x => string.Equals(x.Id, e.Value, StringComparison.OrdinalIgnoreCase)
                         && (e.Browser == "any" || string.Equals(x.Browser, e.Browser, StringComparison.OrdinalIgnoreCase)))
                .Where(x => !BrowserExtensionsService.KnownPublisherIds.ContainsKey(x.Id ?? ""))
                .Select(x => new FootprintHit { Element = e, Extension = x,
                    What = x.Browser + " extension " + (x.Name ?? x.Id) }).ToList();

        /// <summary>Host equal to OR a dot-subdomain of the domain - never a substring.</summary>
        public static bool DomainMatches(string url, string domain)
        {
            // A URL with no host part gives an empty host, which never matches.
            var host = FootprintDefinitions.Host(url);
            // For a domain D, the host D matches and sub.D matches, but otherD does not. The
            // comparison is ordinal, so letter case must agree.
            return host.Length > 0 && (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal));
        }

        private List<FootprintHit> MatchHijack(FootprintElement e, FootprintInputs inputs)
        {
            var hits = new List<FootprintHit>();
            foreach (var b in inputs.GetBrowsers())
            {
                // In each tuple, Item1 is the key compared with Where, Item2 is the setting label
                // shown to the user, and Item3 is the URL.
                var urls = new List<Tuple<string, string, string>>
                {
                    Tuple.Create("homepage", "homepage", b.Homepage),
                    Tuple.Create("search", "search engine", b.SearchUrl),
                    Tuple.Create("newtab", "new tab page", b.NewTabPage)
                };
                // A null StartupPages list counts as no startup pages. Each startup page is tested
                // as its own entry.
                foreach (var s in b.StartupPages ?? new List<string>())
                    urls.Add(Tuple.Create("startup", "startup page", s));
                foreach (var u in urls)
                {
                    // Where is either "any" or one of the Item1 keys.
                    if (e.Where != "any" && e.Where != u.Item1) continue;
                    // A setting whose URL is null is skipped.
                    if (u.Item3 == null || !DomainMatches(u.Item3, e.Host)) continue;
                    hits.Add(new FootprintHit { Element = e, Browser = b.Browser, Setting = u.Item2, Url = u.Item3,
                        What = b.Browser + " " + u.Item2 + " " + u.Item3 });
                }
            }
            return hits;
        }

        // ------------------------------------------------------------- network ---

        private List<FootprintHit> MatchProxy(FootprintElement e, FootprintInputs inputs)
        {
            var hits = new List<FootprintHit>();
            // When no proxy information was collected, this element gets no proxy hit.
            var p = inputs.GetProxy();
            if (p == null) return hits;
            // A bare IPv6 definition (a ":" without brackets) is matched against the
            // whole entry, since splitting at the first colon would cut the address.
            var bareIpv6 = e.Host.Contains(":") && !e.Host.StartsWith("[");

            // Only an enabled manual proxy is examined. Its server string may hold several entries
            // split by ';', for example "http=h1:8080;https=h2:443".
            if (p.Enabled && !string.IsNullOrWhiteSpace(p.Server))
                foreach (var entry in p.Server.Split(';'))
                {
                    // A "protocol=" prefix is removed, so "https=h2:443" becomes "h2:443".
                    var val = entry.Contains("=") ? entry.Substring(entry.IndexOf('=') + 1) : entry;
                    val = System.Text.RegularExpressions.Regex.Replace(val.Trim().ToLowerInvariant(), "^[a-z]+://", "");
                    // For example, "h2:443" gives the host part "h2".
                    var hostPart = val.Split(':')[0];
                    if (!SafeMatch(e.ValueRx, bareIpv6 ? val : hostPart)) continue;
                    hits.Add(new FootprintHit { Element = e, Net = new NetFinding {
                        Area = "Proxy", Name = Loc.F("Engine.Footprint.ProxyName", val), Detail = p.Server,
                        Trust = TrustLevel.Suspicious, FixKind = "proxy",
                        Root = "HKCU", Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings" },
                        What = Loc.F("Engine.Footprint.Proxy", p.Server) });
                    // The loop stops at the first matching entry, so an element adds at most one
                    // manual proxy hit. That hit's Detail still shows the whole server string.
                    break;
                }

            // A proxy script is examined only when its URL is absolute and not a file URL. An
            // element can therefore produce two hits: one for the manual server and one for the
            // script.
            if (!string.IsNullOrWhiteSpace(p.AutoConfigUrl) && Uri.TryCreate(p.AutoConfigUrl, UriKind.Absolute, out var pac) && !pac.IsFile)
            {
                var host = pac.Host.ToLowerInvariant();
                // For bare IPv6 definitions, the host is compared with its port appended unless
                // the port is the scheme's default.
                if (SafeMatch(e.ValueRx, bareIpv6 ? host + (pac.IsDefaultPort ? "" : ":" + pac.Port) : host))
                    hits.Add(new FootprintHit { Element = e, Net = new NetFinding {
                        Area = "Proxy", Name = Loc.T("Engine.Net.ProxyScript"), Detail = p.AutoConfigUrl,
                        Trust = TrustLevel.Suspicious, FixKind = "pac",
                        Root = "HKCU", Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings" },
                        What = Loc.F("Engine.Footprint.ProxyScript", p.AutoConfigUrl) });
            }
            return hits;
        }

        private List<FootprintHit> MatchDns(FootprintElement e, FootprintInputs inputs)
        {
            var hits = new List<FootprintHit>();
            // Every server of every adapter is tested. A server that appears on two adapters gives
            // two hits.
            foreach (var a in inputs.GetDns())
                foreach (var srv in a.Servers)
                {
                    // Exact IP match: strip the zone and compare CANONICAL text, so
                    // "FD12:0:0:0:0:0:0:1" and "fd12::1" are one entry.
                    // IPv4 dotted quads pass through unchanged.
                    var host = System.Net.IPAddress.TryParse((srv ?? "").Split('%')[0], out var _ip) ? _ip.ToString() : srv;
                    // The comparison ignores letter case. A server that does not parse as an IP
                    // address is compared exactly as collected.
                    if (!string.Equals(host, e.Value, StringComparison.OrdinalIgnoreCase)) continue;
                    // The same localized text is used for both the finding's name and the hit's
                    // What.
                    hits.Add(new FootprintHit { Element = e, Net = new NetFinding {
                        Area = "DNS", Name = Loc.F("Engine.Footprint.Dns", host, a.Adapter), Detail = host,
                        Trust = TrustLevel.Suspicious, FixKind = "dns", Adapter = a.Adapter },
                        What = Loc.F("Engine.Footprint.Dns", host, a.Adapter) });
                }
            return hits;
        }

        // Microsoft program roots and the roots Windows requires are never reported.
        private List<FootprintHit> MatchRootCert(FootprintElement e, FootprintInputs inputs)
        {
            var hits = new List<FootprintHit>();
            foreach (var c in inputs.GetRootCerts())
            {
                // A certificate with no thumbprint is checked against the required list as an
                // empty string.
                if (c.MicrosoftProgram || NetworkSettingsCheck.WindowsRequiredRoots.Contains(c.Thumbprint ?? "")) continue;
                // A thumbprint element needs an exact thumbprint match, ignoring letter case. Any
                // other element matches its regex against the subject.
                var hit = e.IsThumbprint
                    ? string.Equals(c.Thumbprint, e.Value, StringComparison.OrdinalIgnoreCase)
                    : SafeMatch(e.ValueRx, c.Subject ?? "");
                if (!hit) continue;
                // For example, "CN=Foo CA, O=Bar" gives "Foo CA". A subject with no CN uses the
                // whole subject.
                var cn = System.Text.RegularExpressions.Regex.Match(c.Subject ?? "", "CN=([^,]+)");
                var cname = cn.Success ? cn.Groups[1].Value : c.Subject;
                hits.Add(new FootprintHit { Element = e, Net = new NetFinding {
                    Area = "Root certificates", Name = cname, Detail = c.Subject,
                    Trust = TrustLevel.Suspicious, FixKind = "cert",
                    Thumbprint = c.Thumbprint, StoreLocation = c.Store },
                    What = Loc.F("Engine.Footprint.Cert", cname, c.Store) });
            }
            return hits;
        }

        // A match that times out counts as no match.
        private static bool SafeMatch(System.Text.RegularExpressions.Regex rx, string s)
        {
            // A null regex or a null input text counts as no match.
            if (rx == null || s == null) return false;
            // Only a timeout is caught here. Any other exception reaches Scan's per-definition
            // catch and skips that definition.
            try { return rx.IsMatch(s); } catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
        }

        /// <summary>Where the definitions live; the test seam points elsewhere.</summary>
        public string DefinitionsPath { get; set; } = FootprintDefinitions.DefaultPath;

        /// <summary>Registry, file and expansion primitives: seams for fixtures, real reads by default.</summary>
        public IFootprintRegistry Registry { get; set; } = new RealFootprintRegistry();
        /// <summary>
        /// All file existence checks, directory listings, sizes and hashes go through this seam.
        /// </summary>
        public IFootprintFileSystem Files { get; set; } = new RealFootprintFileSystem();
        /// <summary>
        /// This seam resolves element roots and is also passed to the protected-folder guard.
        /// </summary>
        public Func<string, string> ExpandVariable { get; set; } = DefaultExpand;
        /// <summary>
        /// The file guard and the service guard both rate candidates through this function.
        /// </summary>
        public Func<string, TrustResult> Trust { get; set; } = TrustRatingService.GetTrustRating;

        /// <summary>Seam: whether a detection has been pulled and must not be raised again.</summary>
        public Func<string, bool> IsPulled { get; set; } = name => Reputation.PulledDetections.IsPulled(null, name);
    }
}
