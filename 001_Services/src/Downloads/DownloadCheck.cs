/*
 * Watches download folders for new .exe and .msi files and rates each one as fine, unknown,
 * bundler or spyware. Start creates a FileSystemWatcher per folder, and its Created and Renamed
 * events go to Consider. Consider uses the shared _seen set to drop repeat events for a path, then
 * on a pool thread waits for the file to be free, runs Check, and passes bundler or spyware
 * results to Notify. Check runs the known-spyware, bundler publisher and marker, trust and
 * lab-prevalence checks in that order and stops at the first one that decides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.TrustRating;
using Services.Utils;

namespace Services.Downloads
{
    public enum DownloadVerdict
    {
        /// <summary>
        /// Values are set explicitly, so the numbers don't follow declaration order: Unknown is 1,
        /// between Fine and Bundler.
        /// </summary>
        Fine = 0,
        Bundler = 2,
        Spyware = 3,
        Unknown = 1
    }

    public class DownloadResult
    {
        public string Path { get; set; }
        public DownloadVerdict Verdict { get; set; }
        public string Detail { get; set; }
        public string Message { get; set; }
    }

    public class BundlerList
    {
        /// <summary>
        /// Both default lists pass through DefinitionLists before use. Publishers are matched as
        /// substrings of a file's signing publisher, and markers as byte strings inside the file.
        /// </summary>
        public List<string> Publishers { get; set; } = new List<string>
        {
            "InstallCore", "Somoto", "Amonetize", "Firseria", "OutBrowse", "Solimba", "DomaIQ",
            "Linkury", "InstallMonetizer", "Download Valley"
        };

        public List<string> Markers { get; set; } = new List<string>
        {
            "OpenCandy", "InstallCore", "Amonetize", "OutBrowse", "InstallMonetizer", "DomaIQ",
            "Somoto", "Solimba", "Crossrider", "Linkury", "csi_offer", "OfferScreen"
        };
    }

    // New programs and installers in the download folders, checked as they appear: known spyware first, then bundler publishers and markers, then trust and what the lab has seen.
    public class DownloadCheck : IDisposable
    {
        private static readonly string[] Types = { ".exe", ".msi" };
        private readonly List<System.IO.FileSystemWatcher> _watchers = new List<System.IO.FileSystemWatcher>();
        /// <summary>
        /// Holds the paths being handled right now, ignoring case. Watcher event threads and pool
        /// threads both use it, so every access takes a lock on it.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public BundlerList Bundlers { get; set; } = new BundlerList();
        public Func<string, TrustResult> Trust { get; set; } = TrustRatingService.GetTrustRating;
        /// <summary>
        /// The default lookups find nothing, so unless they are replaced, Check relies on the
        /// publisher, marker and trust checks only.
        /// </summary>
        public Func<string, string> KnownSpyware { get; set; } = p => null;
        public Func<string, Services.Reputation.ReputationInfo> Prevalence { get; set; } = p => null;
        public Action<DownloadResult> Notify { get; set; } = r => { };

        public DownloadResult Check(string path)
        {
            var r = new DownloadResult { Path = path, Verdict = DownloadVerdict.Fine };
            // Known spyware is checked first.
            string known = null;
            try
            {
                // An exception from the lookup counts as not known, and the other checks still
                // run.
                known = KnownSpyware(path);
            }
            catch (Exception) { }
            if (known != null)
            {
                r.Verdict = DownloadVerdict.Spyware;
                r.Detail = known;
                r.Message = Services.Localization.Loc.T("Engine.Download.Spyware");
                return r;
            }
            var tr = Trust(path);
            string pub = tr?.Publisher ?? "";
            // A publisher match wins, and FindMarker reads the file only when no publisher
            // matched. A null trust result gives an empty publisher.
            string marker = DefinitionLists.BundlerPublishers(this.Bundlers.Publishers).FirstOrDefault(p => pub.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) ?? FindMarker(path);
            if (marker != null)
            {
                r.Verdict = DownloadVerdict.Bundler;
                r.Detail = marker;
                r.Message = Services.Localization.Loc.T("Engine.Download.Bundler");
                return r;
            }
            // Trust clears a file only after the bundler checks, so a Safe or System file with a
            // bundler publisher or marker is still reported as a bundler.
            if (tr != null && (tr.Level == TrustLevel.Safe || tr.Level == TrustLevel.System))
            {
                return r;
            }
            // Not known locally and not clean either: anything about it that the lab has seen before is better than silence.
            var lab = Prevalence(path);
            if (lab != null && (lab.Verdict == "malware" || lab.Verdict == "pup"))
            {
                // A lab verdict of "pup" maps to Bundler and "malware" to Spyware; any other
                // verdict, or no answer, leaves Unknown.
                r.Verdict = lab.Verdict == "pup" ? DownloadVerdict.Bundler : DownloadVerdict.Spyware;
                r.Detail = Services.Localization.Loc.F("Engine.Download.LabVerdict", lab.Verdict);
                r.Message = lab.Verdict == "pup" ? Services.Localization.Loc.T("Engine.Download.Bundler") : Services.Localization.Loc.T("Engine.Download.Spyware");
            }
            else
            {
                r.Verdict = DownloadVerdict.Unknown;
            }
            return r;
        }

        /// <summary>
        /// 24 * 1024 * 1024 = 25,165,824 bytes; only this many bytes from the start of a larger
        /// file are searched.
        /// </summary>
        public int MarkerScanBytes { get; set; } = 24 * 1024 * 1024;

        public string FindMarker(string path)
        {
            // Any error opening or reading the file gives null, the same as finding no marker.
            try
            {
                byte[] bytes;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The buffer is the file length or the cap, whichever is smaller. The loop
                    // repeats because Read may return fewer bytes than asked, and it stops early
                    // if the file ends sooner.
                    bytes = new byte[(int)Math.Min(fs.Length, MarkerScanBytes)];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = fs.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }
                }
                foreach (string m in DefinitionLists.BundlerMarkers(this.Bundlers.Markers))
                {
                    // Each marker is searched as ASCII and as UTF-16 little-endian, so a
                    // 9-character marker is looked for as 9 bytes and as 18. The first marker in
                    // list order that is found is returned.
                    if (IndexOf(bytes, Encoding.ASCII.GetBytes(m)) >= 0 || IndexOf(bytes, Encoding.Unicode.GetBytes(m)) >= 0)
                    {
                        return m;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static int IndexOf(byte[] hay, byte[] needle)
        {
            // An empty needle, or one longer than the data, never matches.
            if (needle.Length == 0 || hay.Length < needle.Length)
            {
                return -1;
            }
            var first = needle[0];
            // Tries every start offset where the whole needle fits and returns the first match;
            // for 10 bytes of data and a 3-byte needle, i runs from 0 to 7.
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                if (hay[i] != first)
                {
                    continue;
                }
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool Delete(string path, string threatName)
        {
            try
            {
                // Quarantine comes first; if it throws, the file isn't deleted and false is
                // returned.
                Services.Antispyware.QuarantineService.Default.Add(path, threatName, "downloadcheck");
                File.Delete(path);
                return true;
            }
            catch (Exception) { return false; }
        }

        // The default Downloads folder, plus the download folder set in each Chromium browser's Preferences file and in Firefox's prefs.js.
        public static List<string> DownloadFolders()
        {
            var list = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string rel in new[]
            {
                @"Google\Chrome\User Data\Default\Preferences",
                @"Microsoft\Edge\User Data\Default\Preferences",
                @"BraveSoftware\Brave-Browser\User Data\Default\Preferences"
            })
            {
                try
                {
                    string prefs = Path.Combine(lad, rel);
                    if (!File.Exists(prefs))
                    {
                        continue;
                    }
                    // Reads the Default profile's download.default_directory; an unset or empty
                    // value adds nothing.
                    string d = (string)JObject.Parse(File.ReadAllText(prefs)).SelectToken("download.default_directory");
                    if (!string.IsNullOrEmpty(d))
                    {
                        list.Add(d);
                    }
                }
                catch (Exception) { }
            }
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
                if (Directory.Exists(root))
                {
                    foreach (string d in Directory.GetDirectories(root))
                    {
                        string prefs = Path.Combine(d, "prefs.js");
                        if (File.Exists(prefs))
                        {
                            // Unlike the homepage read in the snapshot service, this searches
                            // every Firefox profile.
                            var m = Regex.Match(File.ReadAllText(prefs), @"user_pref\(""browser\.download\.dir"",\s*""(.+?)""\)");
                            if (m.Success)
                            {
                                // prefs.js stores backslashes escaped, so Unescape turns D:\\Dl
                                // into D:\Dl.
                                list.Add(Regex.Unescape(m.Groups[1].Value));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // Folders that don't exist are dropped, and duplicates are removed ignoring case, so a
            // browser pointing at the default folder doesn't get it watched twice.
            return list.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void Start(IEnumerable<string> folders = null)
        {
            // Any earlier watchers are dropped first.
            Stop();
            // Stop has already run, so with the flag off Start leaves no watchers at all.
            if (!FeatureFlags.IsOn("downloadcheck"))
            {
                return;
            }
            foreach (string folder in folders ?? DownloadFolders())
            {
                // Only the folder itself is watched, not its subfolders.
                var w = new FileSystemWatcher(folder)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                w.Created += (s, e) => Consider(e.FullPath);
                // A rename into an .exe or .msi name is handled like a new file.
                w.Renamed += (s, e) => Consider(e.FullPath);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
        }

        private void Consider(string path)
        {
            // The extension test ignores case, so SETUP.EXE counts.
            if (!Types.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant()))
            {
                return;
            }
            lock (_seen)
            {
                // A path already in _seen is being handled, so extra events for it, such as a
                // create followed by a rename, are dropped.
                if (!_seen.Add(path))
                {
                    return;
                }
            }
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // Makes up to 120 tries, one second apart, to open the file with FileShare.Read.
                // The open fails while another process still holds the file open for writing;
                // after about two minutes of failures, Check runs anyway.
                for (int i = 0; i < 120; i++)
                {
                    try
                    {
                        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            break;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // The file has vanished, so it is released from _seen and not checked.
                        lock (_seen)
                        {
                            _seen.Remove(path);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                var r = Check(path);
                // Fine and Unknown results aren't reported, and an exception from Notify is
                // swallowed.
                if (r.Verdict == DownloadVerdict.Bundler || r.Verdict == DownloadVerdict.Spyware)
                {
                    try
                    {
                        Notify(r);
                    }
                    catch (Exception) { }
                }
                lock (_seen)
                {
                    // The path is removed after the check, so a later event for the same path is
                    // checked again.
                    _seen.Remove(path);
                }
            });
        }

        public void Stop()
        {
            foreach (var w in _watchers)
            {
                try
                {
                    // A watcher that throws on Dispose doesn't stop the others from being
                    // disposed, and the list is cleared either way.
                    w.Dispose();
                }
                catch (Exception) { }
            }
            _watchers.Clear();
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
