/*
 * Classifies a file under a user profile as a kind of secret by trying the data file's rules in
 * order, and attaches the processes allowed to read that kind. It also turns observed reads into
 * short panel text: a read becomes an app-specific phrase when its path names a known app, and
 * otherwise the wording for its kind. Duplicates are dropped and overflow is counted. Rule strings
 * are matched against the lowercased path relative to the profile. Readers lists processes whose
 * reads are expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.SecretsGuard
{
    /// <summary>A secret this machine has, and who is allowed to read it.
    /// Kind is the word for it (wallet, vpn, passwords, cloud, devtoken,
    /// messaging, stealer) and Owners are the process names allowed to read
    /// it.</summary>
    public class SecretTarget
    {
        public string            Kind   { get; set; }
        public HashSet<string>   Owners { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static class SecretTargets
    {
        /// <summary>Reads turned into the list the panel shows: one entry per
        /// distinct description, at most max of them and a count of the
        /// rest.</summary>
        public static string ReadList(System.Collections.Generic.IEnumerable<SecretRead> read, SecretsGuardData data = null, int max = 4)
        {
            // When no data is given and none loads, data stays null and Describe falls back to the
            // wording for each kind.
            data = data ?? SecretsGuardData.Current;
            var detail = new System.Collections.Generic.List<string>();
            foreach (var r in read ?? System.Linq.Enumerable.Empty<SecretRead>())
            {
                string d = Describe(r, data);
                // Descriptions are deduplicated by their text and kept in first-seen order.
                if (!string.IsNullOrEmpty(d) && !detail.Contains(d)) detail.Add(d);
            }
            if (detail.Count <= max) return string.Join(", ", detail);
            // With six distinct descriptions and max 4, the first four are joined and the
            // remaining count of 2 is passed to the "Secure.Secrets.AndMore" entry.
            return string.Join(", ", detail.Take(max)) + " " + Loc.P("Secure.Secrets.AndMore", detail.Count - max);
        }

        /// <summary>What one read was aimed at: the app named by its path
        /// when one is known, otherwise the kind of secret.</summary>
        public static string Describe(SecretRead r, SecretsGuardData data)
        {
            if (r == null) return null;
            // The kind's first letter is capitalized into the key, so "wallet" becomes
            // "Secure.Secrets.Kind.Wallet". A null or empty kind gives "Secure.Secrets.Kind.".
            Func<string, string> kind = k => Loc.T("Secure.Secrets.Kind." + (string.IsNullOrEmpty(k) ? "" : char.ToUpperInvariant(k[0]) + k.Substring(1)));
            // A decoy read is described as a decoy whatever its path.
            if (r.Decoy) return kind("decoy");
            string path = (r.Path ?? "").ToLowerInvariant();
            // The first Apps entry whose Contains appears in the path wins, ignoring case, so the
            // order in the data file matters.
            string app  = data?.Apps?.FirstOrDefault(a => !string.IsNullOrEmpty(a.Contains) && path.Contains(a.Contains.ToLowerInvariant()))?.Name;
            if (app == null) return kind(r.Kind);

            // Naming an app needs saying what in its profile: the data file's
            // text for this file when there is one, otherwise the words per
            // kind below.
            string thing = null;
            // What keeps the default ordinal comparer and the path is lowercased, so its keys must
            // be lowercase file names to be found.
            if (data.What != null) data.What.TryGetValue(Path.GetFileName(path), out thing);
            if (thing == null) switch (r.Kind)
            {
                case "wallet":    thing = "wallet"; break;
                case "passwords": thing = "vault"; break;
                case "cloud":     thing = "keys"; break;
                case "devtoken":  thing = "token"; break;
                // Other kinds fall back to the generic wording even when an app was recognized.
                default:          return kind(r.Kind);
            }
            // A thing of "vault" gives "Secure.Secrets.Named.Vault".
            string key = "Secure.Secrets.Named." + char.ToUpperInvariant(thing[0]) + thing.Substring(1);
            string named = Loc.F(key, app);
            // If the returned text equals the key itself, the kind wording is used instead.
            return named == key ? kind(r.Kind) : named;   // never ship a missing sentence
        }

        /// <summary>The kind of secret a path under the user profile is, by
        /// the loaded rules in their order, with their exceptions. Null when
        /// no rules are loaded or none matches.</summary>
        public static SecretTarget Classify(string path, string profile, SecretsGuardData data = null)
        {
            data = data ?? SecretsGuardData.Current;
            if (data == null || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(profile)) return null;
            profile = profile.TrimEnd('\\');
            if (!path.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase)) return null;

            string rel  = path.Substring(profile.Length + 1).ToLowerInvariant();
            string file = Path.GetFileName(rel);
            // A path ending in a separator has no file name and is never a secret.
            if (file.Length == 0) return null;

            foreach (var r in data.Rules)
            {
                if (!Matches(r, rel, file)) continue;

                // A null Kind is looked up as "". A kind with no entry gets an empty owner set.
                data.Owners.TryGetValue(r.Kind ?? "", out var owners);
                // The owners are copied, so changes to the returned set leave the loaded data
                // untouched.
                return new SecretTarget { Kind = r.Kind, Owners = new HashSet<string>(owners ?? new List<string>(), StringComparer.OrdinalIgnoreCase) };
            }
            return null;
        }

        /// <summary>Processes whose reads are expected: the OS work that walks
        /// every file on the machine (Defender, the indexers, Explorer) plus
        /// this app's own executables.</summary>
        public static readonly HashSet<string> Readers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "msmpeng.exe", "mpdefendercoreservice.exe", "nissrv.exe", "mpcmdrun.exe",
            "searchindexer.exe", "searchprotocolhost.exe", "searchfilterhost.exe",
            "explorer.exe", "prevhost.exe", "dllhost.exe", "onedrive.exe", "filecoauth.exe",
            "smartscreen.exe", "dralerel.exe", "dralereluninstaller.exe", "dralerelupdater.exe", "mssense.exe", "sensendr.exe", "senseir.exe", "compattelrunner.exe",
        };
        /// <summary>
        /// Without Exact, every non-empty test must hold. Names and NamePrefix form one test that
        /// passes on either. Under needs a matching start of the relative path, Suffix a matching
        /// end of the file name, and Contains a substring anywhere in the relative path. For
        /// example, Under ["appdata\\x\\"] with Suffix [".dat"] matches "appdata\x\a.dat" but not
        /// "appdata\y\a.dat".
        /// </summary>
        static bool Matches(SecretsGuardData.Rule r, string rel, string file)
        {
            bool spec =
                r.Exact.Count > 0 ? r.Exact.Contains(rel) :
                (r.Under.Count == 0 || r.Under.Any(u => rel.StartsWith(u, StringComparison.Ordinal))) &&
                (r.Names.Count == 0 && r.NamePrefix == null || r.Names.Contains(file) || r.NamePrefix != null && file.StartsWith(r.NamePrefix, StringComparison.Ordinal)) &&
                (r.Suffix.Count == 0 || r.Suffix.Any(s => file.EndsWith(s, StringComparison.Ordinal))) &&
                (r.Contains.Count == 0 || r.Contains.Any(c => rel.Contains(c)));
            if (!spec) return false;

            // Exceptions last: a file is only a secret if it matches none of these.
            return !r.NotNames.Contains(file)
                && !r.NotSuffix.Any(s => file.EndsWith(s, StringComparison.Ordinal))
                && !r.NotUnder.Any(u => rel.StartsWith(u, StringComparison.Ordinal))
                && !r.NotContains.Any(c => rel.Contains(c));
        }
    }
}
