/*
 * Remote feature switches and settings, kept in features.json in the protected data folder. Every
 * switch is on unless features.json turns it off or a safe-mode start forces it off, so a missing,
 * unreadable or untrusted file leaves every feature on. IsOn answers from a copy that is re-checked
 * against the file's write time and length at most every CheckEvery; IsOnNow checks the file
 * first. Setting hands back one entry of the "settings" object. Refresh, run by the service on its
 * scheduled wakes, pulls features.json from the servers and stores it when it reads cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Admin;
using Services.Definitions;

namespace Services.Utils
{
    /// <summary>
    /// Kill switches for the features, switched off remotely through features.json:
    /// <c>{"flags": {"blocker": false, ...}, "settings": {"scanLimits": {...}, "blockMode": "ask"}}</c>.
    /// A flag that the file doesn't name is on.
    /// </summary>
    public static class FeatureFlags
    {
        /// <summary>Appended to each server base to fetch the file.</summary>
        private const string FeaturesPath = "/features.json";

        /// <summary>How long IsOn trusts its copy before looking at the file's stamp again.</summary>
        private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(30);

        /// <summary>The largest answer Refresh accepts; features.json is a few kilobytes.</summary>
        private const int MaxBytes = 256 * 1024;

        private static readonly object _gate = new object();
        /// <summary>
        /// -1 never equals a computed stamp, so the first read loads the file.
        /// </summary>
        private static long _stamp = -1;
        private static string _loadedFrom;
        private static DateTime _checkedUtc = DateTime.MinValue;
        private static Dictionary<string, bool> _flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static JObject _settings = new JObject();
        /// <summary>
        /// Set by a safe-mode start; these read as off whatever the file says.
        /// </summary>
        private static HashSet<string> _forcedOff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where the file lives: the protected folder, which only DraleRel writes to.</summary>
        private static string FlagsFile { get { return DataTrust.ProtectedFile("features.json"); } }

        /// <summary>True unless the flag is switched off in features.json or forced off by safe mode.</summary>
        public static bool IsOn(string name)
        {
            return IsOn(name, false);
        }

        /// <summary>
        /// Same answer as IsOn, but the file is looked at now rather than within the last half
        /// minute; for switches whose change must apply at once.
        /// </summary>
        public static bool IsOnNow(string name)
        {
            return IsOn(name, true);
        }

        /// <summary>One entry of the "settings" object, or null when the file has none by that name.</summary>
        public static JToken Setting(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (_gate)
            {
                Load(false);
                // A copy, so a caller can't change what the next caller reads.
                var t = _settings[name];
                return t == null ? null : t.DeepClone();
            }
        }

        /// <summary>
        /// Whether the Spyware Blocker asks about known spyware instead of blocking it: only when the
        /// "blockMode" setting says "ask". Anything else, or no setting, means block.
        /// </summary>
        public static bool BlockModeAsk()
        {
            var mode = Setting("blockMode");
            return mode != null && mode.Type == JTokenType.String
                && string.Equals(((string)mode).Trim(), "ask", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forces these flags off until the next call; null or an empty list lifts them. Used by
        /// the safe-mode start.
        /// </summary>
        public static void SetForcedOff(IEnumerable<string> names)
        {
            var set = new HashSet<string>((names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
            lock (_gate) { _forcedOff = set; }
        }

        /// <summary>
        /// Pulls features.json from the first server that answers and stores it in the protected
        /// folder. An answer that is not a JSON object is dropped and the stored file stays as it
        /// is; so does everything when no server answers. Never throws.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                string[] bases = null;
                try { bases = Constants.ApiServerBases(); } catch (Exception) { }
                foreach (var b in bases ?? new string[0])
                {
                    if (string.IsNullOrWhiteSpace(b)) continue;
                    var body = Get(b.TrimEnd('/') + FeaturesPath);
                    if (body == null) continue;
                    JObject j;
                    try { j = JObject.Parse(body); }
                    catch (Exception) { continue; }
                    // Written in the indented form, so the stored file stays readable in a support
                    // session.
                    DataFiles.WriteAllText(FlagsFile, j.ToString(Formatting.Indented));
                    lock (_gate) { _stamp = -1; }
                    return;
                }
            }
            catch (Exception) { }
        }

        private static bool IsOn(string name, bool now)
        {
            if (string.IsNullOrEmpty(name)) return true;
            lock (_gate)
            {
                if (_forcedOff.Contains(name)) return false;
                Load(now);
                bool on;
                // Only an explicit false switches a feature off.
                return !_flags.TryGetValue(name, out on) || on;
            }
        }

        /// <summary>
        /// Called under _gate. Re-reads the file when its stamp changed; within CheckEvery of the
        /// last look the stamp isn't even read, unless now is set.
        /// </summary>
        private static void Load(bool now)
        {
            var path = FlagsFile;
            var utc = DateTime.UtcNow;
            if (!now && path == _loadedFrom && _stamp != -1 && utc - _checkedUtc < CheckEvery && utc >= _checkedUtc) return;
            _checkedUtc = utc;
            long stamp = 0;
            try
            {
                var f = new FileInfo(path);
                // A missing file or a failed look stamps 0, which reads as no file: all on.
                stamp = f.Exists ? (f.LastWriteTimeUtc.Ticks ^ f.Length) : 0;
            }
            catch (Exception) { }
            if (stamp == _stamp && path == _loadedFrom) return;

            var flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var settings = new JObject();
            try
            {
                // A file that isn't ours, or that doesn't parse, switches nothing off.
                if (stamp != 0 && DataTrust.IsTrusted(path))
                {
                    var j = JObject.Parse(File.ReadAllText(path));
                    if (j["flags"] is JObject fo)
                        foreach (var p in fo.Properties())
                            // Only real booleans count; "false" as text or 0 leaves the flag on.
                            if (p.Value.Type == JTokenType.Boolean) flags[p.Name] = (bool)p.Value;
                    if (j["settings"] is JObject so) settings = so;
                }
            }
            catch (Exception)
            {
                flags.Clear();
                settings = new JObject();
            }
            _flags = flags;
            _settings = settings;
            _stamp = stamp;
            _loadedFrom = path;
        }

        /// <summary>The body of a 200 answer, or null for anything else.</summary>
        private static string Get(string url)
        {
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 10000; req.ReadWriteTimeout = 10000; req.UserAgent = Constants.UserAgent;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[8192];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            if (ms.Length > MaxBytes) return null;
                        }
                        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception ex) { (ex as WebException)?.Response?.Dispose(); return null; }
        }
    }
}
