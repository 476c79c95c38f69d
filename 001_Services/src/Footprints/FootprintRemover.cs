/*
 * Removes what one footprint detection found, hit by hit, and reports whether everything went.
 * Remove groups the hits by what they point at and works from what restarts a threat to what it
 * leaves behind: autostart entries (tasks and services), browser extensions, hijacked browser
 * settings and network settings first, then registry values and keys, then files and folders, so
 * nothing still running or starting holds on to the files. Every step goes through the
 * IFootprintRemovalOps seam. Autostart entries, extensions, browser settings and network settings
 * make their own rescue entries; registry values and keys go into one rescue transaction of this
 * remover's, begun only when the first one is removed. A whole key is deleted only after a copy of
 * it was exported into that transaction, so without a Rescue Center keys are left in place. Files
 * go through the quick check's file removal, which quarantines them first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Browsers;
using Services.BrowserExtensions;
using Services.Localization;
using Services.NetworkSettings;
using Services.Persistence;
using Services.QuickCheck;
using Services.Rescue;
using Services.Utils;

namespace Services.Footprints
{
    /// <summary>
    /// Takes away everything a <see cref="FootprintDetection"/> matched, keeping undo data, and
    /// says which parts were left.
    /// </summary>
    public sealed class FootprintRemover
    {
        /// <summary>
        /// Done is true only when every hit was removed or was already gone. Notes holds one line
        /// per hit that was left, naming it and why.
        /// </summary>
        public sealed class Result
        {
            public bool Done;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// A folder holding more files than this is left alone: a footprint folder is a program's
        /// own folder, not a tree of thousands of files.
        /// </summary>
        private const int MaxFolderFiles = FootprintEngine.MaxCandidates;

        /// <summary>
        /// Keys shallower than this ("SOFTWARE\Vendor" has two parts) are never deleted whole,
        /// whatever the definition says.
        /// </summary>
        private const int MinKeyDepth = 2;

        private readonly IFootprintRemovalOps _ops = new RealOps();

        public Result Remove(FootprintDetection detection, RescueCenter rescue)
        {
            var r = new Result();
            if (detection == null) return r;
            var hits = (detection.Hits ?? new List<FootprintHit>()).Where(h => h != null).ToList();
            string threat = detection.ThreatName;
            bool allGone = true;
            RescueTransaction tx = null;
            // Begun on first use, so a detection with no registry hits leaves no empty entry.
            Func<RescueTransaction> begin = () => tx ?? (tx = rescue?.Begin("Spyware removed", RescueTitle.Of("Engine.Rescue.FootprintRemoved", threat)));

            try
            {
                // ---- what starts or redirects: tasks and services, extensions, browser settings, network
                // Two rows of one task share its name, and the first removal takes the whole task.
                foreach (var g in hits.Where(h => h.Item != null).GroupBy(h => ItemKey(h.Item), StringComparer.OrdinalIgnoreCase))
                    allGone &= Step(r, g.First(), () => _ops.RemovePersistence(g.First().Item, rescue));

                foreach (var g in hits.Where(h => h.Item == null && h.Extension != null).GroupBy(h => h.Extension.Browser + "|" + h.Extension.Profile + "|" + h.Extension.Id, StringComparer.OrdinalIgnoreCase))
                    allGone &= Step(r, g.First(), () => _ops.RemoveExtension(g.First().Extension, rescue));

                foreach (var g in hits.Where(h => h.Item == null && h.Extension == null && h.Setting != null).GroupBy(h => h.Browser + "|" + h.Setting + "|" + h.Url, StringComparer.OrdinalIgnoreCase))
                    allGone &= Step(r, g.First(), () => _ops.RestoreHijack(g.First().Browser, g.First().Setting, g.First().Url, rescue));

                foreach (var g in hits.Where(h => h.Net != null).GroupBy(h => NetKey(h.Net), StringComparer.OrdinalIgnoreCase))
                    allGone &= Step(r, g.First(), () => _ops.FixNetwork(g.First().Net, rescue));

                // ---- registry: values, then whole keys
                var keyHits = hits.Where(h => h.RegKey != null && h.RegValue == null && h.Item == null && h.Net == null)
                                  .OrderBy(h => h.RegKey.Length).ToList();
                // A value inside a key that goes whole is saved and removed with that key.
                foreach (var h in hits.Where(h => h.RegKey != null && h.RegValue != null && h.Item == null && h.Net == null))
                {
                    if (keyHits.Any(k => KeyCovers(k, h.RegRoot, h.RegKey))) continue;
                    allGone &= Step(r, h, () => RemoveValue(h, begin));
                }
                var removedKeys = new List<FootprintHit>();
                foreach (var h in keyHits)
                {
                    // Shortest first, so a key inside one already deleted is already gone.
                    if (removedKeys.Any(k => KeyCovers(k, h.RegRoot, h.RegKey))) continue;
                    string why = null;
                    bool ok = Step(r, h, () => RemoveKey(h, begin, out why), () => why);
                    if (ok) removedKeys.Add(h);
                    allGone &= ok;
                }

                // ---- files and folders last, once nothing that starts them is left
                var folderHits = hits.Where(h => h.Path != null && h.Element != null && h.Element.Kind == FootprintKind.Folder)
                                     .OrderBy(h => h.Path.Length).ToList();
                foreach (var h in hits.Where(h => h.Path != null && !folderHits.Contains(h)).GroupBy(h => h.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    if (folderHits.Any(f => InFolder(h.Path, f.Path))) continue;
                    allGone &= Step(r, h, () => RemoveFile(h.Path, threat), () => Loc.T("Engine.Clean.AtRestartOrKept"));
                }
                var removedFolders = new List<string>();
                foreach (var h in folderHits)
                {
                    if (removedFolders.Any(f => string.Equals(f, h.Path, StringComparison.OrdinalIgnoreCase) || InFolder(h.Path, f))) continue;
                    string why = null;
                    bool ok = Step(r, h, () => RemoveFolder(h.Path, threat, out why), () => why);
                    if (ok) removedFolders.Add(h.Path);
                    allGone &= ok;
                }
            }
            finally
            {
                if (tx != null) { tx.Commit(); tx.Dispose(); }
            }

            r.Done = allGone;
            return r;
        }

        /// <summary>
        /// Runs one removal. False, or an exception, leaves a note naming the hit: the exception's
        /// own message, the step's reason, or "still there".
        /// </summary>
        private static bool Step(Result r, FootprintHit h, Func<bool> act, Func<string> whyNot = null)
        {
            string why;
            try
            {
                if (act()) return true;
                why = whyNot?.Invoke() ?? Loc.T("Engine.Clean.StillThere");
            }
            // Access, I/O and every other failure alike: the hit stays, and the message says why.
            catch (Exception ex) { why = ex.Message; }
            r.Notes.Add((string.IsNullOrEmpty(h.What) ? h.Path ?? h.RegKey ?? "" : h.What) + ": " + why);
            return false;
        }

        private static string ItemKey(PersistenceItem i) =>
            i.TaskName != null ? "task|" + i.TaskName.Trim('\\')
            : i.ServiceName != null ? "service|" + i.ServiceName
            : "item|" + i.Category + "|" + i.Location + "|" + i.RegValue;

        private static string NetKey(NetFinding f) =>
            string.Join("|", f.FixKind, f.Root, f.Key, f.Value, f.Adapter, f.Thumbprint, f.StoreLocation, f.HostsLine);

        // ------------------------------------------------------------ registry ---

        private bool RemoveValue(FootprintHit h, Func<RescueTransaction> begin)
        {
            // Gone since the scan counts as removed.
            if (!_ops.Registry.TryGet(h.RegRoot, h.RegKey, h.RegValue, out _, out _)) return true;
            var tx = begin();
            tx?.BackupRegistryValue(h.RegRoot, h.RegKey, h.RegValue);
            _ops.Registry.Delete(h.RegRoot, h.RegKey, h.RegValue);
            tx?.Wrote();
            return !_ops.Registry.TryGet(h.RegRoot, h.RegKey, h.RegValue, out _, out _);
        }

        /// <summary>
        /// Deletes a whole key only once a non-empty export of it sits in the rescue transaction's
        /// folder, with the import that puts it back recorded as the undo step.
        /// </summary>
        private bool RemoveKey(FootprintHit h, Func<RescueTransaction> begin, out string why)
        {
            why = null;
            var parts = h.RegKey.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // The export is run as reg.exe arguments in quotes, so a quote or ".." never gets that far.
            if (parts.Length < MinKeyDepth || h.RegKey.Contains("\"") || h.RegKey.Contains("..") || (h.RegRoot ?? "").Contains("\""))
            { why = Loc.T("Engine.Footprint.Remove.KeyTooBroad"); return false; }
            var tx = begin();
            if (tx == null) { why = Loc.T("Engine.Footprint.Remove.NoBackup"); return false; }

            Directory.CreateDirectory(tx.Folder);
            string file = Path.Combine(tx.Folder, "key" + Directory.GetFiles(tx.Folder, "key*.reg").Length + ".reg");
            bool exported;
            try { exported = _ops.ExportKey(h.RegRoot, h.RegKey, file); } catch (Exception) { exported = false; }
            if (!exported)
            {
                tx.Note(h.What + ": " + Loc.T("Engine.Footprint.Remove.NoBackup"));
                why = Loc.T("Engine.Footprint.Remove.NoBackup");
                return false;
            }
            // The export read the 64-bit view, and the hit's key is already the physical one.
            tx.UndoCommand("reg.exe", "import \"" + file + "\" /reg:64", "Registry key " + h.RegRoot + @"\" + h.RegKey);
            tx.Note(h.What);
            _ops.DeleteKey(h.RegRoot, h.RegKey);
            return true;
        }

        /// <summary>
        /// True when the key hit <paramref name="k"/> is the given key or one of its parents, in
        /// the same hive.
        /// </summary>
        private static bool KeyCovers(FootprintHit k, string root, string key) =>
            string.Equals(k.RegRoot, root, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(k.RegKey, key, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(k.RegKey.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase));

        // --------------------------------------------------------------- files ---

        /// <summary>Gone already, or gone after removal; false when it was kept or waits for a restart.</summary>
        private bool RemoveFile(string path, string threat)
        {
            if (!File.Exists(path)) return true;
            _ops.RemoveFile(path, threat);
            return !File.Exists(path);
        }

        /// <summary>
        /// Removes every file in the folder through the file removal, then the emptied folders
        /// from the deepest up. Links inside are not followed, and a folder that is itself a link
        /// loses only the link.
        /// </summary>
        private bool RemoveFolder(string path, string threat, out string why)
        {
            why = null;
            var root = new DirectoryInfo(path);
            if (!root.Exists) return true;
            if (FileWalk.IsReparsePoint(root)) { root.Delete(false); return !Directory.Exists(path); }

            var deadline = DateTime.UtcNow.AddSeconds(60);
            var files = FileWalk.Files(path, "*", true, "Footprints", CancellationToken.None, deadline, 32);
            if (files.Count > MaxFolderFiles) { why = Loc.F("Engine.Footprint.Remove.TooManyFiles", files.Count); return false; }

            bool allFiles = true;
            foreach (var f in files)
            {
                try { allFiles &= RemoveFile(f.FullName, threat); }
                catch (Exception) { allFiles = false; }
            }
            // Deepest first, so each folder is empty by the time it is reached; one that still
            // holds something stays.
            foreach (var d in FileWalk.Folders(path, CancellationToken.None, DateTime.UtcNow.AddSeconds(60)).OrderByDescending(d => d.FullName.Length))
            {
                try { d.Delete(false); } catch (Exception) { }
            }
            if (!Directory.Exists(path)) return true;
            why = allFiles ? Loc.T("Engine.Clean.StillThere") : Loc.T("Engine.Clean.AtRestartOrKept");
            return false;
        }

        /// <summary>Strictly inside: the folder itself doesn't count.</summary>
        private static bool InFolder(string path, string folder) =>
            path != null && folder != null && path.StartsWith(folder.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase);

        // ---------------------------------------------------------- real steps ---

        /// <summary>
        /// The removals the rest of the engine already has: the persistence scanner's checked
        /// removal and key export, the extension remover, the hijack fix, the network fix and the
        /// quick check's quarantine-first file removal.
        /// </summary>
        private sealed class RealOps : IFootprintRemovalOps
        {
            private readonly PersistenceScanner _persistence = new PersistenceScanner();

            public IRegistryAccess Registry { get; } = new RealRegistry();

            public bool RemovePersistence(PersistenceItem item, RescueCenter rc) => _persistence.RemoveChecked(item, rc).Done;

            public bool RemoveExtension(BrowserExtension extension, RescueCenter rc) =>
                new BrowserExtensionRemover { Rescue = rc }.Remove(extension)?.Done == true;

            public bool RestoreHijack(string browser, string setting, string value, RescueCenter rc)
            {
                // A setting already put back by an earlier hit of the same browser counts as done.
                var r = new BrowserHijackService().FixMatching(browser, value, rc);
                return r.Done || r.Reason == CleanSkipReason.AlreadyGone;
            }

            public bool FixNetwork(NetFinding finding, RescueCenter rc) => new NetworkSettingsCheck().FixChecked(finding, rc).Done;

            public void RemoveFile(string path, string threat) => QuickCheckService.RemoveFile(path, threat);

            public bool ExportKey(string root, string key, string file) => _persistence.ExportKey(root, key, file);

            public void DeleteKey(string root, string key) => _persistence.DeleteKey(root, key);
        }
    }
}
