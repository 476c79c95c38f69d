/*
 * Plants marked decoy credential files in user profiles and later removes them. A manifest records
 * each path with the SHA-256 of what was written. Plan reads the configured decoys, Place writes
 * the missing ones and saves the manifest, and RemoveAll deletes only files whose hash still
 * matches. IsDecoyPath answers from a cached copy of the manifest paths, which is refreshed every
 * minute and forced to reload after Place or RemoveAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Services.SecretsGuard
{
    public static class SecretDecoys
    {
        /// <summary>
        /// Every planned decoy must contain this text, and Plan drops any that do not.
        /// </summary>
        public const string Marker = "dralerel-decoy";

        public static string ManifestFile = Utils.DataTrust.ProtectedFile("secrets-decoys.json");
        /// <summary>
        /// Cached manifest paths used by IsDecoyPath. _pathsAt records when they were loaded;
        /// setting it to DateTime.MinValue forces a reload on the next lookup.
        /// </summary>
        private static HashSet<string> _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _pathsAt;

        public class Decoy
        {
            public string Path { get; set; }
            public string Sha256 { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>
        /// The tuple items are the path relative to a profile, the folder that must already exist
        /// (null for none), the kind, and the content.
        /// </summary>
        public static List<Tuple<string, string, string, string>> Plan(SecretsGuardData data = null)
        {
            data = data ?? SecretsGuardData.Current;
            return (data?.Decoys ?? new List<SecretsGuardData.DecoyPlan>())
                .Where(d => !string.IsNullOrEmpty(d.Path) && !string.IsNullOrEmpty(d.Content) && d.Content.Contains(Marker))
                .Select(d => Tuple.Create(d.Path, d.NeedsFolder, d.Kind, d.Content))
                .ToList();
        }

        /// <summary>
        /// Returns the uppercase hex of the SHA-256 of the UTF-8 bytes, 64 characters long. Place
        /// stores it so RemoveAll can tell whether a decoy was changed.
        /// </summary>
        public static string Sha(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        /// <summary>
        /// A missing, untrusted or unreadable manifest yields an empty list, so a bad manifest
        /// never makes Load throw.
        /// </summary>
        public static List<Decoy> Load()
        {
            try
            {
                return File.Exists(ManifestFile) && Utils.DataTrust.IsTrusted(ManifestFile)
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<Decoy>>(File.ReadAllText(ManifestFile)) ?? new List<Decoy>()
                    : new List<Decoy>();
            }
            catch (Exception)
            {
                return new List<Decoy>();
            }
        }

        private static void Save(List<Decoy> l)
        {
            Utils.DataTrust.PrepareFolder(Path.GetDirectoryName(ManifestFile));
            Utils.DataTrust.RemoveIfPlanted(ManifestFile);
            File.WriteAllText(ManifestFile, Newtonsoft.Json.JsonConvert.SerializeObject(l, Newtonsoft.Json.Formatting.Indented));
        }

        public static bool IsDecoyPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // Reloads at most once a minute. On the first call _pathsAt is still default, so the
            // manifest is always loaded then.
            if (DateTime.UtcNow - _pathsAt > TimeSpan.FromMinutes(1))
            {
                _paths = new HashSet<string>(Load().Select(d => d.Path), StringComparer.OrdinalIgnoreCase);
                _pathsAt = DateTime.UtcNow;
            }
            return _paths.Contains(path);
        }

        /// <summary>
        /// Returns the total number of decoys in the manifest, not the number just written. A file
        /// already at the target is never overwritten, whether it is a decoy or the user's own
        /// file. An error for one target is logged and the other targets continue.
        /// </summary>
        public static int Place(IEnumerable<string> profiles, Action<string> log = null)
        {
            var l = Load();
            var before = l.Count;
            foreach (var profile in profiles ?? Enumerable.Empty<string>())
            {
                foreach (var plan in Plan())
                {
                    try
                    {
                        // A decoy that needs a folder is placed only if that folder already exists
                        // in the profile.
                        if (plan.Item2 != null && !Directory.Exists(Path.Combine(profile, plan.Item2)))
                            continue;
                        var target = Path.Combine(profile, plan.Item1);
                        if (l.Any(x => string.Equals(x.Path, target, StringComparison.OrdinalIgnoreCase)) && File.Exists(target))
                            continue;
                        if (File.Exists(target))
                            continue;
                        // Written as UTF-8 without a BOM, so the bytes on disk are the same bytes
                        // that Sha hashes.
                        var err = Utils.SafeDelete.WriteNew(target, new UTF8Encoding(false).GetBytes(plan.Item4), create: true);
                        if (err != null)
                        {
                            log?.Invoke("[Secrets Guard] decoy not placed: " + target + ": " + err);
                            continue;
                        }
                        // Drops any older entry for the same path, such as one whose file was
                        // deleted, so each path appears only once.
                        l.RemoveAll(x => string.Equals(x.Path, target, StringComparison.OrdinalIgnoreCase));
                        l.Add(new Decoy { Path = target, Sha256 = Sha(plan.Item4), Kind = plan.Item3 });
                        log?.Invoke("[Secrets Guard] decoy placed: " + target);
                    }
                    catch (Exception e)
                    {
                        log?.Invoke("[Secrets Guard] decoy not placed in " + profile + ": " + e.Message);
                    }
                }
            }
            // Saved even when nothing changed. Resetting _pathsAt makes IsDecoyPath see new paths
            // at once.
            Save(l);
            _pathsAt = DateTime.MinValue;
            if (l.Count != before)
                log?.Invoke("[Secrets Guard] decoys in place (" + l.Count + "): " + string.Join("; ", l.Select(d => d.Path)));
            return l.Count;
        }

        /// <summary>
        /// Returns the number of files deleted. Entries whose file is gone, or whose file changed
        /// since it was placed, are dropped from the manifest. Only entries that failed for another
        /// reason are kept for a later attempt.
        /// </summary>
        public static int RemoveAll(Action<string> log = null)
        {
            var removed = 0;
            var keep = new List<Decoy>();
            foreach (var d in Load())
            {
                try
                {
                    if (!File.Exists(d.Path))
                        continue;
                    // Delete gets the recorded hash. An error starting with "the file changed"
                    // leaves the file where it is, logs it, and drops its entry.
                    var err = Utils.SafeDelete.Delete(d.Path, d.Sha256, 0);
                    if (err == null)
                    {
                        removed++;
                        continue;
                    }
                    if (err.StartsWith("the file changed", StringComparison.Ordinal))
                    {
                        log?.Invoke("[Secrets Guard] left alone (changed since): " + d.Path);
                        continue;
                    }
                    throw new IOException(err);
                }
                catch (Exception e)
                {
                    keep.Add(d);
                    log?.Invoke("[Secrets Guard] decoy not removed: " + d.Path + " - " + e.Message);
                }
            }
            try
            {
                // If no entries are left, the manifest itself is deleted. A failure here is
                // ignored, and the old manifest stays.
                if (keep.Count == 0)
                {
                    if (File.Exists(ManifestFile))
                        File.Delete(ManifestFile);
                }
                else
                    Save(keep);
            }
            catch (Exception)
            {
            }
            _pathsAt = DateTime.MinValue;
            return removed;
        }
    }
}
