/*
 * Puts a detection into one of the threat categories. A category that comes with the definition
 * wins when Parse knows it. Otherwise the name decides: first the categories that matches already
 * reported through Remember, then the definitions database's own category for that exact name,
 * then the name patterns below, and Unknown when nothing fits. Answers by name are cached until
 * ClearCache, which the definitions updater calls after every update. ToStored and Parse convert
 * between the enum and the lower-case text stored in the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Services.Reporsitories;

namespace Services.Definitions
{
    /// <summary>
    /// One place that decides what kind of threat a detection is, for the category switches, the
    /// stalkerware help and the password-stealer warning alike.
    /// </summary>
    public static class ThreatClassifier
    {
        /// <summary>
        /// Parts of detection names that mark monitoring software (stalkerware): the family names
        /// and the words engines put in front of them. Matched anywhere in the name, ignoring case.
        /// </summary>
        private static readonly string[] _monitoring =
        {
            "stalkerware", "monitor.", "monitoring", "spyphone", "keylogger", "keylog.",
            "mspy", "flexispy", "spyera", "cocospy", "spyic", "hoverwatch", "refog", "spytech",
            "spyrix", "kidlogger", "webwatcher", "realtimespy", "realtime-spy", "thetruthspy",
            "spyzie", "ikeymonitor", "xnspy", "kidsguard", "clevguard", "spybubble",
            "mobistealth", "netspy", "spyagent", "spyrecon", "actualspy", "revealer", "spyshelter",
            "perfectkeylogger", "bestxsoftware", "allinonekeylogger", "ardamax", "elitekeylogger",
        };

        /// <summary>
        /// Name parts for the other categories, tried in this order, so a name with both
        /// "ransom" and "trojan" in it is Ransomware. Monitoring is tried before all of them.
        /// </summary>
        private static readonly Tuple<ThreatCategory, string[]>[] _byName =
        {
            Tuple.Create(ThreatCategory.Ransomware, new[] { "ransom", "cryptolocker", "filecoder", "filecrypt" }),
            Tuple.Create(ThreatCategory.Stealer, new[] { "stealer", "passwordsteal", "psw.", "pws.", "fakebrowser", "infosteal", "credsteal", "cookiesteal" }),
            Tuple.Create(ThreatCategory.Hijacker, new[] { "hijack", "browsermodifier", "searchprotect", "homepage", "searchredirect" }),
            Tuple.Create(ThreatCategory.Adware, new[] { "adware", "adload", "adpopup", "adinject" }),
            Tuple.Create(ThreatCategory.Pup, new[] { "pup.", "pua.", "pup:", "pua:", "potentially unwanted", "unwanted", "bundler", "riskware", "toolbar" }),
            Tuple.Create(ThreatCategory.Trojan, new[] { "trojan", "backdoor", "rootkit", "dropper", "downloader", "worm", "rat.", "botnet", "miner", "coinminer" }),
            Tuple.Create(ThreatCategory.Spyware, new[] { "spyware", "spy." }),
        };

        /// <summary>Categories that scans reported with their definitions, by exact name.</summary>
        private static readonly ConcurrentDictionary<string, ThreatCategory> _remembered =
            new ConcurrentDictionary<string, ThreatCategory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Answers already worked out by name, misses included.</summary>
        private static readonly ConcurrentDictionary<string, ThreatCategory> _byNameCache =
            new ConcurrentDictionary<string, ThreatCategory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The monitoring name parts, as Stalkerware shows them.</summary>
        public static IReadOnlyList<string> MonitoringNamePatterns { get { return Array.AsReadOnly(_monitoring); } }

        /// <summary>
        /// The stored text of a category: its name in lower case. Null for Unknown, which is never
        /// stored.
        /// </summary>
        public static string ToStored(ThreatCategory c)
        {
            return c == ThreatCategory.Unknown || !Enum.IsDefined(typeof(ThreatCategory), c)
                ? null : c.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// A stored or shipped category text back to the enum, ignoring case and spaces, dashes
        /// and underscores, with the usual long forms accepted ("potentially unwanted program",
        /// "browser hijacker", "stalkerware", "password stealer"). Unknown for anything else,
        /// numbers included.
        /// </summary>
        public static ThreatCategory Parse(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return ThreatCategory.Unknown;
            var k = new string(category.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            switch (k)
            {
                case "spyware": return ThreatCategory.Spyware;
                case "adware": return ThreatCategory.Adware;
                case "pup":
                case "pua":
                case "potentiallyunwanted":
                case "potentiallyunwantedprogram":
                case "potentiallyunwantedapplication": return ThreatCategory.Pup;
                case "hijacker":
                case "browserhijacker": return ThreatCategory.Hijacker;
                case "stealer":
                case "infostealer":
                case "passwordstealer": return ThreatCategory.Stealer;
                case "monitoring":
                case "monitor":
                case "stalkerware": return ThreatCategory.Monitoring;
                case "trojan": return ThreatCategory.Trojan;
                case "ransomware": return ThreatCategory.Ransomware;
                case "other": return ThreatCategory.Other;
                default: return ThreatCategory.Unknown;
            }
        }

        /// <summary>The definition's own category when it has a known one, otherwise the name decides.</summary>
        public static ThreatCategory Classify(string name, string category)
        {
            var c = Parse(category);
            return c != ThreatCategory.Unknown ? c : ClassifyName(name);
        }

        /// <summary>
        /// The category of a detection known only by name (a history row, a blocker alert, a
        /// footprint). Unknown for a null or empty name.
        /// </summary>
        public static ThreatCategory ClassifyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return ThreatCategory.Unknown;
            var key = name.Trim();
            ThreatCategory c;
            if (_remembered.TryGetValue(key, out c)) return c;
            return _byNameCache.GetOrAdd(key, n =>
            {
                // The database's category for exactly this name, when it has one.
                string stored = null;
                try { stored = FileSpywareDefinitionRepository.DefaultCategoryLookup(n); } catch (Exception) { }
                var fromDb = Parse(stored);
                return fromDb != ThreatCategory.Unknown ? fromDb : FromPatterns(n);
            });
        }

        /// <summary>
        /// Records the category a match came with, so the same name classifies the same way
        /// without a database lookup. A category Parse doesn't know records nothing.
        /// </summary>
        public static void Remember(string name, string category)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var c = Parse(category);
            if (c == ThreatCategory.Unknown) return;
            _remembered[name.Trim()] = c;
        }

        /// <summary>Forgets every answer, so the next ones come from the updated database.</summary>
        public static void ClearCache()
        {
            _remembered.Clear();
            _byNameCache.Clear();
        }

        private static ThreatCategory FromPatterns(string name)
        {
            var n = name.ToLowerInvariant();
            if (_monitoring.Any(p => n.Contains(p))) return ThreatCategory.Monitoring;
            foreach (var rule in _byName)
                if (rule.Item2.Any(p => n.Contains(p))) return rule.Item1;
            return ThreatCategory.Unknown;
        }
    }
}
