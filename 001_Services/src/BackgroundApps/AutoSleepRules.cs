/*
 * Gives Auto the reason a candidate must stay awake, or null when it may sleep. A protected or
 * browser candidate is refused outright. Otherwise its name, description, publisher and exe name
 * are joined into one lower-case text, and that text is matched against word lists in a fixed
 * order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.BackgroundApps
{
    /// <summary>
    /// What Auto REFUSES to put to sleep, and why.
    ///
    /// A reason rather than a yes or no, because the dry run and the night's log both need to say WHICH rule held a process back.
    /// </summary>
    public static class AutoSleepRules
    {
        // ----- the reasons: what the log names -----
        public const string Audio = "audio";
        public const string Vpn = "vpn";
        public const string Backup = "backup";
        public const string Sync = "sync";
        public const string Protected = "protected";

        /// <summary>Why this must not be put to sleep, or null when it may.</summary>
        public static string NeverReason(BackgroundApp a)
        {
            // A null candidate is refused rather than allowed.
            if (a == null) return Protected;

            // Anything that must never be touched, and browsers.
            if (a.NeverTouch != null || a.IsBrowser) return Protected;

            // What the program is called plus what it says about itself: name, description,
            // publisher and exe name.
            var text = string.Join(" ", new[] { a.Name, a.Description, a.Publisher,
                Path.GetFileNameWithoutExtension(a.ExePath ?? "") }.Where(s => !string.IsNullOrEmpty(s)))
                .ToLowerInvariant();

            // "vpn" is tested as a plain substring, so "openvpnserv" matches. "tunnel" must stand
            // as a whole word, with no letter on either side. Digits do not count as letters here,
            // so "mega2" matches "mega" but "omega" does not.
            if (text.Contains(Vpn) || Has(text, new[] { "tunnel" }))
                return Vpn;

            // The first list that matches wins, so a description reading "backup and sync" gives
            // backup, never sync.
            if (Has(text, BackupWords)) return Backup;
            if (Has(text, SyncWords)) return Sync;
            if (Has(text, AudioWords)) return Audio;
            return null;
        }

        /// <summary>
        /// The lists are matched against lower-cased text, so every entry must be lower case to
        /// ever match.
        /// </summary>
        private static readonly string[] AudioWords = { "audio", "sound", "realtek", "dolby", "nahimic",
                                                        "waves maxx", "sonic studio", "voicemeeter", "equalizer", "dts" };
        private static readonly string[] BackupWords = { "backup", "back up", "acronis", "macrium", "veeam", "backblaze", "carbonite",
                                                         "crashplan", "idrive", "duplicati", "arq", "easeus todo", "aomei",
                                                         "paragon", "file history", "synology active" };
        private static readonly string[] SyncWords = { "cloud sync", "file sync", "sync client", "drive sync", "onedrive", "dropbox",
                                                       "google drive", "googledrivefs", "icloud", "box drive", "boxsync", "pcloud", "mega",
                                                       "megasync", "sync.com", "nextcloud", "owncloud", "syncthing", "resilio", "sharefile", "egnyte", "tresorit" };

        // Whole-word matches: a word must not be preceded or followed by a letter.
        private static bool Has(string text, string[] words)
            => words.Any(w => Regex.IsMatch(text, "(^|[^a-z])" + Regex.Escape(w) + "($|[^a-z])"));
    }
}
