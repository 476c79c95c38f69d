/*
 * Holds the secrets-guard.json contents as deserialized by Newtonsoft.Json: path rules, owner
 * lists per kind, decoy plans, patterns, app display names and display text per file. Current
 * reads the file from PathOf once, under a lock, and hands the same instance to every caller until
 * Reset clears it. A missing file, an unreadable one or bad JSON makes Current return null. Null
 * is not cached, so the next access tries the file again. Parse rebuilds Owners with a
 * case-insensitive comparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Services.SecretsGuard
{
    /// <summary>The secrets-guard.json data file: which paths are secrets (a
    /// rule is Exact, Under, Names/NamePrefix and optional
    /// NotNames/NotSuffix/NotUnder/NotContains, or Suffix/Contains), which
    /// apps own which kind (Owners) and what to plant (Decoys).
    ///
    /// Matching takes the first Rule that matches the path. A path that
    /// matches no rule is just not a secret.</summary>
    public class SecretsGuardData
    {
        public const string FileName = "secrets-guard.json";

        /// <summary>
        /// Maps a rule Kind to the process names allowed to read it. Case-insensitive lookup holds
        /// only for objects built by Parse.
        /// </summary>
        public Dictionary<string, List<string>> Owners { get; set; } = new Dictionary<string, List<string>>();
        public List<Rule>       Rules    { get; set; } = new List<Rule>();
        public List<DecoyPlan>  Decoys   { get; set; } = new List<DecoyPlan>();
        public List<Pattern>    Patterns { get; set; } = new List<Pattern>();
        public List<AppName>    Apps     { get; set; } = new List<AppName>();
        /// <summary>Display text per file name.</summary>
        public Dictionary<string, string> What     { get; set; } = new Dictionary<string, string>();

        #region Rule

        public class Rule
        {
            public string Kind { get; set; }
            /// <summary>
            /// When Exact is non-empty, it alone decides the positive match. Entries there and in
            /// Under, Names, NamePrefix, Suffix, Contains and all the Not lists are compared
            /// ordinally against a lowercased path or file name, so they must be written in
            /// lowercase.
            /// </summary>
            public List<string> Exact    { get; set; } = new List<string>();
            public List<string> Under    { get; set; } = new List<string>();
            public List<string> Names    { get; set; } = new List<string>();
            /// <summary>
            /// Null means no prefix test. An empty string would match every file.
            /// </summary>
            public string       NamePrefix { get; set; }
            public List<string> Suffix   { get; set; } = new List<string>();
            public List<string> Contains { get; set; } = new List<string>();
            // Exceptions: a file matching the rule that also matches one of
            // these is not a secret.
            public List<string> NotNames    { get; set; } = new List<string>();
            public List<string> NotSuffix   { get; set; } = new List<string>();
            public List<string> NotUnder    { get; set; } = new List<string>();
            public List<string> NotContains { get; set; } = new List<string>();
        }

        #endregion

        #region DecoyPlan

        public class DecoyPlan
        {
            public string Path       { get; set; }
            public string NeedsFolder { get; set; }
            public string Kind       { get; set; }
            public string Content    { get; set; }
        }

        #endregion

        #region Pattern

        public class Pattern
        {
            public string Kind  { get; set; }
            public string Regex { get; set; }
        }

        #endregion

        #region AppName

        /// <summary>Maps a path substring onto a display name: the first of
        /// these whose Contains appears in the path names the app instead of
        /// the kind ("wallet", "passwords"...).</summary>
        public class AppName
        {
            public string Contains { get; set; }
            public string Name     { get; set; }
        }

        #endregion

        #region file loading

        static SecretsGuardData _cached;
        static readonly object _gate = new object();

        /// <summary>Where to read it from: next to the application unless
        /// set otherwise.</summary>
        public static Func<string> PathOf =
            () => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

        public static SecretsGuardData Current
        {
            get
            {
                lock (_gate)
                {
                    // The first successful load is kept for the life of the process.
                    if (_cached != null) return _cached;
                    try
                    {
                        var path = PathOf();
                        if (File.Exists(path)) _cached = Parse(File.ReadAllText(path));
                    }
                    catch (Exception) { _cached = null; }
                    return _cached;
                }
            }
        }

        public static SecretsGuardData Parse(string json)
        {
            var d = JsonConvert.DeserializeObject<SecretsGuardData>(json);
            // JSON consisting of just null deserializes to null, which is passed through.
            if (d == null) return null;
            // Owners are matched case-insensitively.
            d.Owners = new Dictionary<string, List<string>>(d.Owners ?? new Dictionary<string, List<string>>(), StringComparer.OrdinalIgnoreCase);
            return d;
        }

        /// <summary>For callers that want a fresh read, e.g. after a test
        /// placed a different PathOf: the cache never invalidates itself.</summary>
        public static void Reset()
        {
            lock (_gate) _cached = null;
        }

        #endregion
    }
}
