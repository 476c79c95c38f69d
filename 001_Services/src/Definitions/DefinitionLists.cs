/*
 * Builds the domain, extension-id, publisher, marker, tracking-cookie and self-updating-program
 * lists by combining caller-supplied seeds with entries from lists.json. Current reloads the JSON
 * only when the file's write time or length changes and only if DataTrust accepts the file, and it
 * clears every memoised list whenever it reloads. Cached and SelfUpdatingPrograms then build each
 * list once per load under the same lock. Most getters pass additions and removals extracted by
 * Strings through Merge with a validating normaliser. Tracking cookies go through
 * TrackingCookiePolicy instead, whose protected-domain and public-suffix checks also serve cookie
 * matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Services.SoftwareUpdater;
using Services.Utils;
using Newtonsoft.Json.Linq;

namespace Services.Definitions
{
    /// <summary>
    /// Content lists shipped in the definition feed (lists.json) next to
    /// definitions.sqlite: notification allow/known-spam domains, sideloaded
    /// malware's source domains, adware extension ids, bundlers' publishers.
    /// Most getters return the shipped seed plus the feed's additions minus
    /// its removals. With no trusted lists.json the seed runs alone.
    /// </summary>
    public static class DefinitionLists
    {
        /// <summary>Every entry must be a whitespace-free plain host with a
        /// dot.</summary>
        private static readonly Regex DomainRe = new Regex(
            @"^(?=.{4,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$",
            RegexOptions.Compiled);
        /// <summary>
        /// Three id shapes are accepted, with case ignored: 32 letters from a to p, a braced
        /// 36-character run of hex digits and hyphens, or a bounded name@domain style id.
        /// </summary>
        private static readonly Regex ExtIdRe = new Regex(
            @"^([a-p]{32}|\{[0-9a-f-]{36}\}|[a-z0-9._+-]{1,80}@[a-z0-9.-]{1,80})$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Load lists.json once per feed-file stamp, not on every
        /// getter; the stamp IS the cache invalidation, so merged sets are
        /// cached too and rebuilt when the file changes.</summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// The value -1 never equals a computed stamp, so the first Current call, and any call
        /// after Invalidate, reloads the file.
        /// </summary>
        private static long _stamp = -1;
        private static JObject _json = new JObject();
        private static readonly Dictionary<string, HashSet<string>> _merged
            = new Dictionary<string, HashSet<string>>();
        public static string File = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraleRel", "Definitions", "lists.json");
        public static void Invalidate()
        {
            // Every memoised list is cleared too, so the next getter rebuilds from a freshly read
            // file.
            lock (_gate) { _stamp = -1; _merged.Clear(); _selfUpdating = null; }
        }

        private static string _loadedFrom;

        private static JObject Current()
        {
            long stamp = 0;
            string path = File;
            try
            {
                var f = new FileInfo(path);
                // Write-time ticks XOR length changes when either one changes. A missing file or a
                // failed stat stamps 0, which loads an empty JSON object.
                stamp = f.Exists ? (f.LastWriteTimeUtc.Ticks ^ f.Length) : 0;
            }
            catch (Exception) { }
            lock (_gate)
            {
                // The path is compared as well because File is a public settable field; pointing
                // it elsewhere forces a reload.
                if (stamp == _stamp && path == _loadedFrom) return _json;
                var j = new JObject();
                try
                {
                    // A file that DataTrust.IsTrusted rejects, or one that fails to parse, yields
                    // an empty object, so every getter falls back to its seed alone.
                    if (stamp != 0 && DataTrust.IsTrusted(path))
                        j = JObject.Parse(System.IO.File.ReadAllText(path));
                }
                catch (Exception)
                {
                    j = new JObject();
                }
                _json = j;
                _stamp = stamp;
                _loadedFrom = path;
                // Every memoised list was built from the old JSON, so all of them are dropped at
                // the moment it is replaced.
                _merged.Clear();
                _selfUpdating = null;
                return j;
            }
        }

        /// <summary>Reads a string[] field; objects contribute their id field
        /// too.</summary>
        private static IEnumerable<string> Strings(JToken t, string idField = "id")
        {
            var arr = t as JArray;
            // A missing field, or a field of any other type, contributes nothing. Within an array,
            // non-string items and objects without a string id are skipped.
            if (arr == null) yield break;
            foreach (var it in arr)
            {
                if (it.Type == JTokenType.String) yield return (string)it;
                else if (it is JObject o && o[idField] != null
                    && o[idField].Type == JTokenType.String)
                    yield return (string)o[idField];
            }
        }

        /// <summary>The contract's one merge: seed + entries added,
        /// - entries removed, all through the same normalisation as the
        /// seed.</summary>
        public static HashSet<string> Merge(string cacheKey,
            IEnumerable<string> seed, IEnumerable<string> added,
            IEnumerable<string> removed, Func<string, string> normalize)
        {
            // The set is case-insensitive, so the same entry in different case counts once.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in seed)
            {
                var n = normalize(raw ?? "");
                if (n != null) set.Add(n);
            }
            foreach (var raw in added)
            {
                var n = normalize(raw ?? "");
                if (n != null) set.Add(n);
            }
            // Removals are applied last, so a removal drops an entry whether it came from the seed
            // or the feed. Example with the domain normaliser: seed [a.com], added [B.com],
            // removed [a.com] gives {b.com}. Entries the normaliser rejects (null) are dropped
            // silently on every side.
            foreach (var raw in removed)
            {
                var n = normalize(raw ?? "");
                if (n != null) set.Remove(n);
            }
            return set;
        }

        private static string Key(string name, IEnumerable<string> seed)
            => name + ":" + string.Join("\x01", seed ?? Array.Empty<string>());

        /// <summary>The shared wiring every getter uses: a merged set built
        /// once and memoised per feed-file stamp.</summary>
        private static HashSet<string> Cached(string key,
            Func<JObject, HashSet<string>> build)
        {
            var j = Current();
            lock (_gate)
            {
                HashSet<string> h;
                // A set built once is returned as the same instance to every caller until the file
                // changes.
                if (_merged.TryGetValue(key, out h)) return h;
                j = _json;
                h = build(j);
                _merged[key] = h;
                return h;
            }
        }

        public static string NormalizeDomain(string s)
        {
            var d = (s ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            // Example: " *.Ads.Example.com. " becomes ads.example.com. A single label, an
            // all-numeric final label, or a host under four characters fails DomainRe and returns
            // null.
            if (d.StartsWith("*.")) d = d.Substring(2);
            return DomainRe.IsMatch(d) ? d : null;
        }

        public static string NormalizeExtensionId(string s)
        {
            // Ids keep their original case; only surrounding whitespace is trimmed before ExtIdRe,
            // which ignores case.
            var id = (s ?? "").Trim();
            return ExtIdRe.IsMatch(id) ? id : null;
        }

        /// <summary>Marker substrings name provenance (a reverse-DNS
        /// publisher namespace); only their length is bounded here.</summary>
        public static string NormalizeMarker(string s)
        {
            var m = (s ?? "").Trim();
            if (m.Length < 6 || m.Length > 128) return null;
            return m;
        }

        /// <summary>Publishers match as substrings of what Windows actually
        /// reports (often punctuated, e.g. "W3i, L.L.C."), so only bounds
        /// are checked here, no dot requirement.</summary>
        public static string NormalizePublisher(string s)
        {
            var p = (s ?? "").Trim();
            // Example: a 3-character name returns null, while a name of 4 to 128 characters comes
            // back trimmed.
            return p.Length >= 4 && p.Length <= 128 ? p : null;
        }

        public static HashSet<string> NotificationSafeDomains(
            IEnumerable<string> seed)
            => Cached("notificationSafeDomains", j => Merge(
                "notificationSafeDomains", seed,
                Strings(j["notificationSafeDomains"]),
                Strings(j["notificationSafeDomainsRemoved"]),
                NormalizeDomain));

        public static HashSet<string> NotificationSpamDomains(
            IEnumerable<string> seed)
            => Cached("notificationSpamDomains", j => Merge(
                "notificationSpamDomains", seed,
                Strings(j["notificationSpamDomains"]),
                Strings(j["notificationSpamDomainsRemoved"]),
                NormalizeDomain));

        public static HashSet<string> HijackerDomains(
            IEnumerable<string> seed)
            => Cached(Key("hijackerDomains", seed), j => Merge(
                "hijackerDomains", seed,
                Strings(j["hijackerDomains"]),
                Strings(j["hijackerDomainsRemoved"]),
                NormalizeDomain));

        public static HashSet<string> AdwareExtensionIds(
            IEnumerable<string> seed)
            => Cached(Key("knownAdwareExtensions", seed), j => Merge(
                "knownAdwareExtensions", seed,
                Strings(j["knownAdwareExtensions"]),
                Strings(j["knownAdwareExtensionsRemoved"]),
                NormalizeExtensionId));

        public static HashSet<string> BundlerPublishers(
            IEnumerable<string> seed)
            // bundlers is an array or { publishers: [...], removedPublishers: [...] }
            => Cached(Key("bundlerPublishers", seed), j =>
            {
                // bundlers may be an array of publishers or an object. Removals are gathered both
                // from the top-level bundlerPublishersRemoved field and from the object's
                // removedPublishers.
                var bundlers = j["bundlers"];
                var added = bundlers is JArray
                    ? Strings(bundlers)
                    : Strings((bundlers as JObject)?["publishers"]);
                var removed = Strings(j["bundlerPublishersRemoved"]).Concat(
                    Strings((bundlers as JObject)?["removedPublishers"]));
                return Merge("bundlerPublishers", seed, added, removed,
                    NormalizePublisher);
            });

        /// <summary>Tracking-cookie eviction list: a cleaner must not wash
        /// the forms, logins and preferences the user browses with. A
        /// downloaded trackingCookies array replaces the shipped seed; the
        /// seed runs only while lists.json carries no such array. Removals
        /// apply either way, and every entry goes through
        /// TrackingCookiePolicy's normalisation and protected-domain
        /// refusals.</summary>
        public static HashSet<string> TrackingCookies(
            Func<IEnumerable<string>> builtIn)
            => Cached("trackingCookies", j =>
            {
                // Null means lists.json has no trackingCookies array. Only then is the built-in
                // seed invoked, and a seed provider that throws simply leaves the seed empty.
                var downloaded = TrackingCookiePolicy.Downloaded(j["trackingCookies"]);
                var seed = Enumerable.Empty<string>();
                if (downloaded == null)
                {
                    try { seed = builtIn?.Invoke() ?? seed; } catch (Exception) { }
                }
                // An empty downloaded array is not null, so it still suppresses the seed and
                // produces an empty eviction set.
                return TrackingCookiePolicy.Build(downloaded, seed,
                    Strings(j["trackingCookiesRemoved"]));
            });

        /// <summary>True once lists.json actually carries a trackingCookies
        /// array.</summary>
        public static bool HasDownloadedTrackingCookies
            => Current()["trackingCookies"] is JArray;

        /// <summary>The self-updating programs list: seed merged with the
        /// downloaded list and its removals; if the merge fails the seed
        /// runs alone.</summary>
        private static List<SelfUpdatingProgram> _selfUpdating;

        public static List<SelfUpdatingProgram> SelfUpdatingPrograms(
            IEnumerable<SelfUpdatingProgram> seed)
        {
            // Calling Current first clears _selfUpdating when the file has changed, so the cached
            // list below is never older than the loaded JSON.
            var j = Current(); // invalidation stamp, like every getter
            lock (_gate)
            {
                if (_selfUpdating != null) return _selfUpdating;
                j = _json;
                List<SelfUpdatingProgram> merged;
                try
                {
                    merged = SelfUpdatingList.Merge(seed,
                        j["selfUpdatingPrograms"], j["selfUpdatingProgramsRemoved"]);
                }
                catch (Exception)
                {
                    // If SelfUpdatingList.Merge throws, a copy of the seed is used instead; a null
                    // seed gives an empty list, and this fallback is cached just like a successful
                    // merge.
                    merged = (seed ?? Enumerable.Empty<SelfUpdatingProgram>()).ToList();
                }
                return _selfUpdating = merged;
            }
        }

        /// <summary>Provenance markers (publisher-namespace substrings that
        /// name a bundler's MSI packages) from the downloaded feed merged
        /// with the shipped markers, under the same trust in lists.json.</summary>
        public static HashSet<string> BundlerMarkers(
            IEnumerable<string> seed)
            // bundlers: { markers: [...], removedMarkers: [...] }
            => Cached(Key("bundlerMarkers", seed), j =>
            {
                // Markers are read only from the object form of bundlers. When bundlers is an
                // array this is null, and only the seed and the top-level removals apply.
                var bundlers = j["bundlers"] as JObject;
                var removed = Strings(j["bundlerMarkersRemoved"])
                    .Concat(Strings(bundlers?["removedMarkers"]));
                return Merge("bundlerMarkers", seed,
                    Strings(bundlers?["markers"]), removed, NormalizeMarker);
            });
    }
    /// <summary>
    /// Tracking-cookie eviction policy: a cleaner must not wash the forms,
    /// logins and preferences the user actually browses with, so only hosts
    /// that are really trackers get evicted. Hosts arrive dotted, exactly as
    /// the browsers store them, so leading dots are equivalent. Normalised
    /// here and enforced twice: as list entries (a protected host never
    /// lands in the set) and per cookie host (a list entry can never sweep
    /// a protected domain's cookies).
    /// </summary>
    public static class TrackingCookiePolicy
    {
        public static string Normalize(string host)
        {
            // A leading BOM or a UTF-8 decode of one rides in on the manifest
            // JSON and must not disqualify an otherwise valid entry.
            var h = (host ?? "").Replace("\uFEFF", "").Replace("ï»¿", "")
                .Trim().ToLowerInvariant().TrimStart('.').TrimEnd('.');
            // Example: ".Ads.Example.COM." normalises to ads.example.com. Unlike DomainRe, HostRe
            // also admits underscores in labels, and anything it rejects returns null.
            return HostRe.IsMatch(h) ? h : null;
        }

        /// <summary>The eviction record set out of lists.json's trackingCookies
        /// value: bare domain strings, and records whose category is ad,
        /// analytics or absent. Records of any other category are skipped,
        /// never promoted into the evictable set. No trackingCookies array
        /// returns null, so the shipped seed runs alone; an empty array is
        /// still an active feed (no trackers), distinct from an absent one.</summary>
        public static List<string> Downloaded(JToken list)
        {
            // Anything other than a JSON array, including a missing field, returns null rather
            // than an empty list.
            if (!(list is JArray arr)) return null;
            var domains = new List<string>();
            foreach (var it in arr)
            {
                // Bare strings are taken as they are; normalisation and the protected-domain
                // refusal happen later in Build.
                if (it.Type == JTokenType.String) { domains.Add((string)it); continue; }
                if (!(it is JObject rec)) continue;
                var category = ((string)rec["category"] ?? "").Trim().ToLowerInvariant();
                if (category.Length > 0 && category != "ad" && category != "analytics")
                    continue;
                // domain is preferred over host; a record with neither, or with an empty value,
                // adds nothing.
                var domain = (string)rec["domain"] ?? (string)rec["host"];
                if (!string.IsNullOrEmpty(domain)) domains.Add(domain);
            }
            return domains;
        }

        /// <summary>The merged eviction set: the downloaded entries, or the
        /// shipped seed when nothing was downloaded, minus the removals;
        /// every entry run through Normalize, the protected-domain refusal
        /// and the public-suffix floor.</summary>
        public static HashSet<string> Build(List<string> downloaded,
            IEnumerable<string> builtIn, IEnumerable<string> removed)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // downloaded wins over builtIn even when it is empty; only a null downloaded list lets
            // the seed through.
            var source = (System.Collections.Generic.IEnumerable<string>)downloaded ?? builtIn ?? Enumerable.Empty<string>();
            foreach (var raw in source)
            {
                var h = Normalize(raw);
                // Example: a subdomain of any NeverClean entry is refused by IsProtected, and
                // co.uk is refused by IsPublicSuffix, so neither enters the set even when the feed
                // lists them.
                if (h == null || IsProtected(h) || IsPublicSuffix(h)) continue;
                set.Add(h);
            }
            foreach (var raw in removed ?? Enumerable.Empty<string>())
            {
                var h = Normalize(raw);
                // Removals are normalised the same way, so a dotted or upper-case removal still
                // matches its entry.
                if (h != null) set.Remove(h);
            }
            return set;
        }

        /// <summary>The companies and hosts a cookie cleaner must never
        /// touch.</summary>
        public static readonly string[] NeverClean = {
            "google.com", "google.co.uk", "google.de", "google.fr",
            "google.ca", "google.com.au", "googleusercontent.com", "gmail.com",
            "youtube.com", "microsoft.com", "microsoftonline.com", "live.com",
            "outlook.com", "office.com", "office365.com", "bing.com", "msn.com",
            "skype.com", "xbox.com", "apple.com", "icloud.com", "facebook.com",
            "instagram.com", "whatsapp.com", "messenger.com", "amazon.com",
            "amazon.co.uk", "amazon.de", "yahoo.com", "aol.com", "linkedin.com",
            "twitter.com", "x.com", "github.com", "paypal.com", "ebay.com",
            "netflix.com", "reddit.com", "wikipedia.org", "dropbox.com", "zoom.us",
            "spotify.com", "tiktok.com", "pinterest.com", "proton.me",
            "protonmail.com", "spyzooka.com", "fennolin.com", "stripe.com",
            // Shared service infrastructure: stock hosts standing behind
            // first-party services, never tracker domains in their own right.
            "gstatic.com", "ggpht.com", "googleapis.com", "fbcdn.net",
            "live.net", "office.net", "windows.net", "akamaihd.net",
            "cloudfront.net", "amazonaws.com", "azureedge.net"
        };

        /// <summary>
        /// Same shape as DomainRe except that labels may also contain underscores: total length 4
        /// to 253 and an alphabetic final label of 2 to 63 characters.
        /// </summary>
        private static readonly Regex HostRe = new Regex(
            @"^(?=.{4,253}$)([a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?\.)+[a-z]{2,63}$",
            RegexOptions.Compiled);

        /// <summary>True when the host is a protected domain or anywhere in
        /// its tree, so mobile.yahoo.com is protected by yahoo.com; an
        /// unrelated lookalike is not.</summary>
        public static bool IsProtected(string host)
        {
            var h = (host ?? "").Trim().ToLowerInvariant().TrimStart('.').TrimEnd('.');
            if (h.Length == 0) return true; // never evict on an unreadable row
            // The dotted suffix test counts a host as protected only at a label boundary:
            // sub.example.com falls under example.com, but xexample.com does not.
            return NeverClean.Any(d => h == d || h.EndsWith("." + d, StringComparison.Ordinal));
        }

        /// <summary>Entries match by tree walk: the exact host, then each
        /// parent down to two labels, so doubleclick.net clears
        /// live.doubleclick.net. The public-suffix floor keeps a walk from
        /// matching at a sub-zone like co.uk; a protected host never
        /// matches.</summary>
        public static bool Matches(string host, HashSet<string> list)
        {
            var h = Normalize(host);
            // A protected host never matches, and neither does any host against a null or empty
            // list.
            if (h == null || IsProtected(h) || list == null || list.Count == 0)
                return false;
            // Example: for a.b.example.co.uk the walk checks a.b.example.co.uk, b.example.co.uk
            // and example.co.uk. It then skips co.uk as a public suffix and stops, because Parent
            // would leave only the single label uk.
            for (var d = h; d != null; d = Parent(d))
                if (!IsPublicSuffix(d) && list.Contains(d)) return true;
            return false;
        }

        private static string Parent(string d)
        {
            int dot = d.IndexOf('.');
            var parent = dot < 0 ? null : d.Substring(dot + 1);
            // Returns null once the remainder has no dot, so a bare top-level label such as com is
            // never produced or looked up.
            return parent != null && parent.Contains(".") ? parent : null;
        }

        /// <summary>A bare two-label host naming a generic sub-zone under a
        /// two-letter ccTLD (co.uk, com.au): never a whole family walk.
        /// Matchers carry this small guard (the entry side publishes no
        /// public-suffix list).</summary>
        public static bool IsPublicSuffix(string d)
        {
            var p = d.Split('.');
            // Example: co.uk and com.au are public suffixes. example.uk is not (its first label is
            // not in the set), co.com is not (its second label has three letters), and no
            // three-label host is.
            return p.Length == 2 && p[1].Length == 2
                && new[] { "co", "com", "net", "org", "gov", "ac", "edu",
                    "ne", "or", "go" }.Contains(p[0]);
        }
    }
}
