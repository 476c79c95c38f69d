/*
 * Reads the COM and VSTO add-ins of four Office applications from five registry places, finds the
 * file behind each one, and switches their LoadBehavior with a Rescue Center backup. Read walks
 * every app and place and fills each entry from its key, its file, Office's disabled list, policy,
 * load times and an optional trust rating. Merge then folds copies of the same add-in found in
 * several places into one entry. SetOn writes the new LoadBehavior to that entry's key and to
 * every merged copy kept in OtherKeys. File access goes through the replaceable ReadText,
 * FileExists and OfficeFolders delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Services.Rescue;
using Services.TrustRating;
using Services.Localization;

namespace Services.StartupManager
{
    /// <summary>
    /// Read and control the COM and VSTO add-ins that Outlook, Word, Excel and PowerPoint load. They are read from the
    /// per-user, machine, 32-bit and Click-to-Run registry places. The switch is LoadBehavior. Office's own list of
    /// disabled items is only read, never written.
    /// </summary>
    public static class OfficeAddins
    {
        const string C2R = @"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\";

        /// <summary>
        /// Bit 1 means load at startup, and 16 also counts as on. Examples: 3, 9 and 16 are on; 0,
        /// 2 and 8 are off.
        /// </summary>
        public static bool IsOn(int lb) { return (lb & 1) == 1 || lb == 0x10; }

        /// <summary>
        /// LoadBehavior with the load-at-startup bit set or cleared. Off turns 16 into 8 and otherwise clears the bit.
        /// On keeps the other bits when "do not load at startup" (8) is set and becomes 3 otherwise.
        /// </summary>
        public static int Switched(int lb, bool on)
        {
            // A value that is already on comes back unchanged. Examples: 8 becomes 9, 0 and 2
            // become 3, and 3 stays 3.
            if (on) return !IsOn(lb) ? ((lb & 0x8) == 0x8 ? lb | 0x1 : 0x3) : lb;
            // Examples: 16 becomes 8, 3 becomes 2, 9 becomes 8, and 2 stays 2.
            return lb == 0x10 ? 0x8 : lb & ~0x1;
        }

        /// <summary>
        /// Returns the assembly behind a .vsto manifest, or null when the path is not a .vsto file,
        /// no candidate exists on disk, or anything throws. The install dependency names a
        /// manifest, and the candidate is that name without ".manifest" in the .vsto folder. The
        /// .vsto name with ".dll" is the second choice. Read rates this assembly instead of the
        /// XML.
        /// </summary>
        public static string VstoAssembly(string vstoFile)
        {
            try
            {
                if (string.IsNullOrEmpty(vstoFile) || !vstoFile.EndsWith(".vsto", StringComparison.OrdinalIgnoreCase)) return null;
                var dir = Path.GetDirectoryName(vstoFile);
                string dep = null;
                try
                {
                    var xml = ReadText(vstoFile) ?? "";
                    var m = System.Text.RegularExpressions.Regex.Match(xml,
                        "<dependentAssembly[^>]*dependencyType=\"install\"[^>]*codebase=\"([^\"]+\\.manifest)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // When no install dependency is declared, the first codebase naming a
                    // .dll.manifest is used instead.
                    if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(xml,
                        "codebase=\"([^\"]+\\.dll\\.manifest)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) dep = m.Groups[1].Value.Replace('/', '\\');
                }
                catch (Exception) { }
                var candidates = new List<string>();
                // Only a relative path without ".." is joined to the .vsto folder. Example:
                // "MyAddin.dll.manifest" gives dir\MyAddin.dll.
                if (!string.IsNullOrEmpty(dep) && !Path.IsPathRooted(dep) && !dep.Contains(".."))
                    candidates.Add(Path.Combine(dir, dep.Substring(0, dep.Length - ".manifest".Length)));
                candidates.Add(Path.Combine(dir, Path.GetFileNameWithoutExtension(vstoFile) + ".dll"));
                return candidates.FirstOrDefault(FileExists);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks for the file's name in the usual Office folders from <see cref="OfficeFolders"/>. It is used when the
        /// recorded path does not exist. Returns null when the file is found in none of them.
        /// </summary>
        static string InOfficeFolders(string file)
        {
            string name;
            // Quotes and whitespace around the recorded path are dropped first. A null or invalid
            // path throws here, which ends the search with null.
            try { name = Path.GetFileName(file.Trim().Trim('"')); }
            catch (Exception) { return null; }
            if (string.IsNullOrEmpty(name)) return null;
            // Folders are tried in the order OfficeFolders gives, and the first hit wins.
            foreach (var folder in OfficeFolders() ?? Enumerable.Empty<string>())
            {
                var path = Path.Combine(folder, name);
                if (FileExists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// The file path of a VSTO Manifest value: "file:///C:/…/X.vsto|vstolocal" keeps only the local file path.
        /// </summary>
        public static string ManifestPath(string manifest)
        {
            var s = (manifest ?? "").Split('|')[0].Trim();
            if (s.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                s = Uri.UnescapeDataString(s.Substring(8)).Replace('/', '\\');
            return s;
        }

        // ---- reading ----
        public static readonly string[] Apps = { "Outlook", "Word", "Excel", "PowerPoint" };

        /// <summary>
        /// Read visits these places in this order. Merge keeps the earlier copy on a tied score, so
        /// the per-user entry wins ties.
        /// </summary>
        static readonly Place[] Places =
        {
            new Place { Root = "HKCU", Office = @"Software\Microsoft\Office\",                                                  Classes = @"Software\Classes" },
            new Place { Root = "HKLM", Office = @"SOFTWARE\Microsoft\Office\",                                                 Classes = @"SOFTWARE\Classes" },
            new Place { Root = "HKLM", Office = @"SOFTWARE\WOW6432Node\Microsoft\Office\",                                     Classes = @"SOFTWARE\WOW6432Node\Classes", Is32 = true },
            new Place { Root = "HKLM", Office = C2R + @"Microsoft\Office\",                                                    Classes = C2R + @"Classes",                C2R = true  },
            new Place { Root = "HKLM", Office = C2R + @"Wow6432Node\Microsoft\Office\",          Classes = C2R + @"Wow6432Node\Classes", C2R = true, Is32 = true },
        };

        /// <summary>
        /// Returns every add-in of every app, merged across places. The optional trust function
        /// gets the file to rate and is never called for web paths or for files not found on disk.
        /// </summary>
        public static List<OfficeAddin> Read(IRegistryTree reg, Func<string, Services.TrustRating.TrustResult> trust = null)
        {
            var all = new List<OfficeAddin>();
            foreach (var app in Apps)
            {
                var disabledRecords = DisabledItems(reg, app);
                foreach (var p in Places)
                {
                    var addinsKey = p.Office + app + "\\Addins";
                    List<string> ids;
                    // Any failure while listing the Addins key, such as a missing key, skips only
                    // this place.
                    try { ids = reg.SubKeyNames(p.Root, addinsKey).ToList(); } catch (Exception) { continue; }
                    foreach (var progId in ids)
                    {
                        var sub = addinsKey + "\\" + progId;
                        // A missing LoadBehavior reads as 0, which IsOn treats as off.
                        var a = new OfficeAddin
                        {
                            App = app, ProgId = progId, Root = p.Root, Key = sub, ClickToRun = p.C2R, Is32 = p.Is32,
                            Name = reg.GetString(p.Root, sub, "FriendlyName") ?? progId,
                            Description = reg.GetString(p.Root, sub, "Description"),
                            LoadBehavior = reg.GetInt(p.Root, sub, "LoadBehavior").GetValueOrDefault(),
                        };
                        if (a.Name.StartsWith("@")) a.Name = progId;

                        // A Manifest value marks a VSTO add-in. Without one, the file is looked up
                        // through the COM class registration.
                        var manifest = reg.GetString(p.Root, sub, "Manifest");
                        if (!string.IsNullOrEmpty(manifest))
                        {
                            a.Kind = "VSTO";
                            a.File = ManifestPath(manifest);
                        }
                        else
                        {
                            a.Kind = "COM";
                            a.File = ComDll(reg, p, progId);
                        }

                        // A disabled record counts when it contains the ProgID or the file path
                        // anywhere, compared without case.
                        a.DisabledByOffice = disabledRecords.Any(d => d.IndexOf(progId, StringComparison.OrdinalIgnoreCase) >= 0
                                                                   || (!string.IsNullOrEmpty(a.File) && d.IndexOf(a.File, StringComparison.OrdinalIgnoreCase) >= 0));
                        a.ManagedByPolicy = Policy(reg, app, progId);
                        a.LoadMs          = LoadTime(reg, app, progId);

                        // Web paths are neither checked on disk nor rated.
                        bool network = !string.IsNullOrEmpty(a.File) && a.File.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                        if (!network && !string.IsNullOrEmpty(a.File) && !FileExists(a.File))
                            a.File = InOfficeFolders(a.File) ?? a.File;   // the exact folder moved but the file is plainly here

                        // A file still missing after the folder search gets the missing trust
                        // result without calling the trust function. Web paths keep a null Trust.
                        if (!network && (string.IsNullOrEmpty(a.File) || !FileExists(a.File)))
                            a.Trust = TrustDisplay.MissingResult();
                        else if (trust != null && !network)
                        {
                            // For VSTO the assembly from VstoAssembly is rated, falling back to
                            // the .vsto file. An exception from the trust function leaves Trust
                            // null.
                            try { a.Trust = trust(a.Kind == "VSTO" ? VstoAssembly(a.File) ?? a.File : a.File); }
                            catch (Exception) { }
                        }
                        all.Add(a);
                    }
                }
            }
            return Merge(all);
        }

        /// <summary>The file behind a COM add-in's ProgID, found through its CLSID in the class roots of its place.</summary>
        static string ComDll(IRegistryTree reg, Place p, string progId)
        {
            // Roots come in ClassRoots order, so the place's own Classes root is asked first.
            var roots = ClassRoots(p);
            string clsid = null;
            foreach (var r in roots)
            {
                // The first root holding a CLSID for the ProgID decides. A ProgID without one is
                // followed through its CurVer name.
                clsid = reg.GetString(r.Item1, r.Item2 + "\\" + progId + "\\CLSID", "");
                if (string.IsNullOrWhiteSpace(clsid))
                {
                    var curVer = reg.GetString(r.Item1, r.Item2 + "\\" + progId + "\\CurVer", "");
                    if (!string.IsNullOrWhiteSpace(curVer))
                        clsid = reg.GetString(r.Item1, r.Item2 + "\\" + curVer.Trim() + "\\CLSID", "");
                }
                if (!string.IsNullOrWhiteSpace(clsid)) break;
            }
            if (string.IsNullOrWhiteSpace(clsid)) return null;
            clsid = clsid.Trim();

            // InprocServer32 is searched in every root before LocalServer32, each under CLSID and
            // under Wow6432Node\CLSID. The first server key with a value decides.
            foreach (var server in new[] { "InprocServer32", "LocalServer32" })
                foreach (var r in roots)
                    foreach (var prefix in new[] { r.Item2 + "\\CLSID\\", r.Item2 + "\\Wow6432Node\\CLSID\\" })
                    {
                        var key = prefix + clsid + "\\" + server;
                        var dll = reg.GetString(r.Item1, key, "");
                        var codeBase = reg.GetString(r.Item1, key, "CodeBase");
                        // A managed add-in is hosted by mscoree.dll; its own assembly is the CodeBase.
                        if (!string.IsNullOrEmpty(codeBase) && (dll ?? "").Trim().Trim('"').EndsWith("mscoree.dll", StringComparison.OrdinalIgnoreCase))
                            return ManifestPath(codeBase);
                        if (string.IsNullOrWhiteSpace(dll)) continue;
                        var expanded = Environment.ExpandEnvironmentVariables(dll.Trim());
                        // Local servers, quoted values and bare names go through
                        // SystemPaths.Resolve. When that gives null, the path extracted from the
                        // command line is used without its quotes. Any other value is returned
                        // expanded but unchecked.
                        if (server == "LocalServer32" || expanded.StartsWith("\"") || SystemPaths.IsBareName(expanded))
                            return SystemPaths.Resolve(expanded, null, server == "LocalServer32")
                                   ?? TrustRatingService.ExtractFilePath(expanded)?.Trim('"');
                        return expanded;
                    }
            return null;
        }

        /// <summary>
        /// Builds the Classes roots ComDll searches, in order, dropping duplicates by hive and
        /// case-insensitive key. The place's own root comes first, then Click-to-Run roots for
        /// Click-to-Run places, then the user root, then both machine roots with the one matching
        /// the place's bitness first, and last the Click-to-Run roots. Example: the 32-bit machine
        /// place gives WOW6432Node\Classes, HKCU\Software\Classes, SOFTWARE\Classes, then the two
        /// Click-to-Run roots.
        /// </summary>
        static List<Tuple<string, string>> ClassRoots(Place p)
        {
            var roots = new List<Tuple<string, string>> { Tuple.Create(p.Root, p.Classes) };
            Action<string, string> add = (root, key) =>
            {
                if (!roots.Any(x => x.Item1 == root && string.Equals(x.Item2, key, StringComparison.OrdinalIgnoreCase)))
                    roots.Add(Tuple.Create(root, key));
            };
            if (p.C2R)
            {
                add("HKLM", C2R + @"Classes");
                add("HKLM", C2R + @"Wow6432Node\Classes");
            }
            add("HKCU", @"Software\Classes");
            if (p.Is32)
            {
                add("HKLM", @"SOFTWARE\WOW6432Node\Classes");
                add("HKLM", @"SOFTWARE\Classes");
            }
            else
            {
                add("HKLM", @"SOFTWARE\Classes");
                add("HKLM", @"SOFTWARE\WOW6432Node\Classes");
            }
            add("HKLM", C2R + @"Classes");
            add("HKLM", C2R + @"Wow6432Node\Classes");
            return roots;
        }

        /// <summary>
        /// Folds registrations of the same add-in for the same app into one entry and keeps the
        /// order in which entries were first seen. Null input gives an empty list, and null entries
        /// are skipped.
        /// </summary>
        public static List<OfficeAddin> Merge(IEnumerable<OfficeAddin> addins)
        {
            var result = new List<OfficeAddin>();
            foreach (var a in addins ?? Enumerable.Empty<OfficeAddin>())
            {
                if (a == null) continue;
                // A copy has the same ProgID, compared without case. Failing that, it has the same
                // trimmed name while at least one of the two has no file.
                var existing = result.FirstOrDefault(x => x.App == a.App && string.Equals(x.ProgId, a.ProgId, StringComparison.OrdinalIgnoreCase))
                               ?? result.FirstOrDefault(x => x.App == a.App
                                                             && string.Equals((x.Name ?? "").Trim(), (a.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                                                             && (string.IsNullOrEmpty(x.File) || string.IsNullOrEmpty(a.File)));
                if (existing == null) { result.Add(a); continue; }

                // The higher Score wins, and on a tie the entry already listed stays.
                OfficeAddin winner = Score(a) > Score(existing) ? a : existing;
                OfficeAddin loser = ReferenceEquals(winner, a) ? existing : a;

                // The loser's key and the keys it had gathered move into OtherKeys, so SetOn
                // switches every copy together.
                winner.OtherKeys.Add(Tuple.Create(loser.Root, loser.Key));
                winner.OtherKeys.AddRange(loser.OtherKeys);
                // A copy that Office disabled or that policy manages marks the merged entry the
                // same way.
                winner.DisabledByOffice |= loser.DisabledByOffice;
                winner.ManagedByPolicy  |= loser.ManagedByPolicy;
                if (!winner.LoadMs.HasValue) winner.LoadMs = loser.LoadMs;
                // If any copy is enabled, the merged entry shows that copy's LoadBehavior.
                if (!winner.Enabled && loser.Enabled) winner.LoadBehavior = loser.LoadBehavior;
                if (string.IsNullOrEmpty(winner.Description)) winner.Description = loser.Description;

                // A new winner takes the old entry's place in the list.
                if (!ReferenceEquals(winner, existing)) result[result.IndexOf(existing)] = winner;
            }
            return result;
        }

        /// <summary>
        /// Ranks which copy Merge keeps. A recorded file whose trust result IsMissing does not flag
        /// scores 4. A Safe or System level adds 2, and any other level except Unknown adds 1.
        /// Example: such a file rated Safe scores 4 + 2 = 6.
        /// </summary>
        static int Score(OfficeAddin a)
        {
            int s = 0;
            if (!string.IsNullOrEmpty(a.File) && !TrustDisplay.IsMissing(a.Trust)) s += 4;
            if (a.Trust != null && (a.Trust.Level == TrustLevel.Safe || a.Trust.Level == TrustLevel.System)) s += 2;
            else if (a.Trust != null && a.Trust.Level != TrustLevel.Unknown) s += 1;
            return s;
        }

        /// <summary>
        /// Whether any add-in has a load time recorded by Office. If none has, the load times are not worth showing.
        /// </summary>
        public static bool ShowLoadTimes(IEnumerable<OfficeAddin> addins)
        {
            return (addins ?? Enumerable.Empty<OfficeAddin>()).Any(a => a != null && a.LoadMs.HasValue);
        }

        /// <summary>
        /// Office's own list of add-ins it disabled after failures. It is read from the user hive for Office 16 and
        /// Office 15. Only read, never written.
        /// </summary>
        static List<string> DisabledItems(IRegistryTree reg, string app)
        {
            var items = new List<string>();
            foreach (var v in new[] { "16.0", "15.0" })
            {
                var key = "Software\\Microsoft\\Office\\" + v + "\\" + app + "\\Resiliency\\DisabledItems";
                foreach (var name in reg.ValueNames("HKCU", key))
                    if (reg.TryGet("HKCU", key, name, out var raw, out _))
                        items.Add(raw is byte[] b ? Encoding.Unicode.GetString(b) : Convert.ToString(raw));
            }
            return items;
        }

        /// <summary>
        /// Returns true when an Office 16 or 15 policy AddinList in the user or machine hive has a
        /// value named after the ProgID, whatever that value holds. SetOn then refuses to switch
        /// the add-in.
        /// </summary>
        static bool Policy(IRegistryTree reg, string app, string progId)
        {
            foreach (var scope in new[] { "HKCU", "HKLM" })
                foreach (var v in new[] { "16.0", "15.0" })
                    if (reg.Has(scope, "Software\\Policies\\Microsoft\\Office\\" + v + "\\" + app + "\\Resiliency\\AddinList", progId)) return true;
            return false;
        }

        /// <summary>
        /// Office's recorded load time for this add-in in milliseconds. It is the average of the samples kept under
        /// AddInLoadTimes with the ProgID as the value name. Null when Office has recorded none.
        /// </summary>
        public static double? LoadTime(IRegistryTree reg, string app, string progId)
        {
            // Office 16 is read before 15, and the first binary value found is parsed even if it
            // yields null.
            foreach (var v in new[] { "16.0", "15.0" })
                if (reg.TryGet("HKCU", "Software\\Microsoft\\Office\\" + v + "\\" + app + "\\AddInLoadTimes", progId, out var raw, out _)
                    && raw is byte[] b) return ParseLoadTimes(b);
            return null;
        }

        /// <summary>
        /// Parses a 32-bit sample count followed by that many 32-bit samples in milliseconds.
        /// Example: count 2 with samples 100 and 300 takes 12 bytes and gives 200. Fewer than 8
        /// bytes gives null.
        /// </summary>
        public static double? ParseLoadTimes(byte[] b)
        {
            if (b == null || b.Length < 8) return null;
            var count = BitConverter.ToInt32(b, 0);
            // A count outside 1..10, or one larger than the value can hold, is taken as garbage.
            if (count <= 0 || count > 10 || b.Length < 4 + 4 * count) return null;
            // Only samples from 1 to 599999 ms are averaged. If none remain, the result is null.
            var samples = Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(b, 4 + 4 * i)).Where(x => x > 0 && x < 600000).ToList();
            return samples.Count == 0 ? default(double?) : samples.Average();
        }

        // ---- changing ----
        public static string SetOn(Services.Rescue.IRegistryAccess reg, OfficeAddin a, bool on, Services.Rescue.RescueCenter rescue)
        {
            if (a == null) return "";
            if (a.ManagedByPolicy) return Loc.T("Engine.Office.Managed");
            if (a.DisabledByOffice && on)
                return Loc.F("Engine.Office.DisabledByOffice", a.App);

            // The main key and every merged duplicate whose value still has to change are switched together.
            var lb0 = reg.GetInt(a.Root, a.Key, "LoadBehavior") ?? a.LoadBehavior;
            var lb = Switched(lb0, on);
            var keys = new List<Tuple<string, string, int>>();
            if (lb != lb0) keys.Add(Tuple.Create(a.Root, a.Key, lb));
            foreach (var o in a.OtherKeys)
            {
                var v = reg.GetInt(o.Item1, o.Item2, "LoadBehavior");
                if (v.HasValue && Switched(v.Value, on) != v.Value) keys.Add(Tuple.Create(o.Item1, o.Item2, Switched(v.Value, on)));
            }
            // When nothing differs, no record is opened and only the cached value is refreshed.
            if (keys.Count == 0) { a.LoadBehavior = lb0; return null; }
            var t = rescue?.Begin("Startup", Services.Rescue.RescueTitle.Of(
                on ? "Engine.Rescue.Startup.On.Office" : "Engine.Rescue.Startup.Off.Office", a.App, a.Name));
            t?.How(Services.Rescue.RescueTitle.Of(on ? "Engine.Rescue.How.OfficeOn" : "Engine.Rescue.How.OfficeOff", a.App));
            // Each value is backed up just before it is written. On any exception the record is
            // discarded and the exception's message is returned.
            try { foreach (var k in keys) { t?.BackupRegistryValue(k.Item1, k.Item2, "LoadBehavior"); reg.Set(k.Item1, k.Item2, "LoadBehavior", k.Item3, RegistryValueKind.DWord); } }
            catch (Exception e) { t?.Discard(); return Loc.F("Engine.Office.ChangeFailed", e.Message); }
            if (t != null) { t.Wrote(); t.Commit(); }
            a.LoadBehavior = lb;
            return null;
        }

        // File access goes through SystemPaths.ForReading and can be replaced, for example in tests.
        public static Func<string, string> ReadText { get; set; } = f =>
        {
            // Any failure gives null, which VstoAssembly reads as empty text.
            try { return File.ReadAllText(Services.TrustRating.SystemPaths.ForReading(f)); }
            catch (Exception) { return null; }
        };

        public static Func<string, bool> FileExists { get; set; } = f =>
        {
            // Any failure counts as a missing file.
            try { return File.Exists(Services.TrustRating.SystemPaths.ForReading(f)); }
            catch (Exception) { return false; }
        };

        // The usual Office 16 folders under the 64-bit and the 32-bit Program Files, including Click-to-Run's VFS folders.
        public static Func<IEnumerable<string>> OfficeFolders { get; set; } = () =>
        {
            var folders = new List<string>();
            // ProgramW6432 names the 64-bit Program Files; when it is unset, that root is skipped.
            // Within each root the ADDINS folders come before the application folders.
            foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrEmpty(root)) continue;
                foreach (var tail in new[]
                {
                    @"Microsoft Office\root\Office16\ADDINS",
                    @"Microsoft Office\Office16\ADDINS",
                    @"Microsoft Office\root\Office16",
                    @"Microsoft Office\Office16",
                    @"Microsoft Office\root\VFS\ProgramFilesCommonX64\Microsoft Shared\Office16",
                    @"Microsoft Office\root\VFS\ProgramFilesCommonX86\Microsoft Shared\Office16"
                })
                    folders.Add(Path.Combine(root, tail));
            }
            return folders;
        };

        /// <summary>
        /// Describes one registry place to scan: the hive name, the Office key prefix ending in a
        /// backslash, the Classes root for COM lookups, and whether it is a Click-to-Run or 32-bit
        /// view.
        /// </summary>
        sealed class Place
        {
            public string Root;
            public string Office;
            public string Classes;
            public bool C2R;
            public bool Is32;
        }
    }
}
