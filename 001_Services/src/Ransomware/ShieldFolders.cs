/*
 * Works out which personal folders to protect for every Windows account on the machine. Accounts
 * come from the registry profile list, filtered to real user SIDs and ordinary profile paths, with
 * raw shell-folder values read from each mounted hive. ForProfiles expands those values against
 * that account's own profile path, falls back to the default folder name, and keeps only folders
 * that exist; Clean then normalises and dedups. AllUsers merges the calling user's special
 * folders, when the process runs as a real user, with the folders of every other account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Services.Ransomware {
    /// <summary>
    /// A Windows account's registry hive, read from HKEY_USERS\&lt;sid&gt; on Registry64 (the service runs as SYSTEM).
    /// Mounted only while someone is signed in, but registered for every account that has ever logged on.
    /// </summary>
    public class ProfileInfo {
        public string Sid { get; set; }
        /// <summary>ProfileImagePath.</summary>
        public string Path { get; set; }
        /// <summary>True when the account's hive is mounted under HKEY_USERS.</summary>
        public bool Loaded { get; set; }
        /// <summary>Raw User Shell Folders values, environment variables left unexpanded.</summary>
        public IDictionary<string, string> ShellFolders { get; set; }
    }

    /// <summary>
    /// The personal folders a ransom attack goes for, per Windows account.
    /// Accounts are read from the registry rather than from the process's own environment,
    /// which under SYSTEM points at the system profile.
    /// </summary>
    public static class ShieldFolders {
        /// <summary>
        /// Accepts only SIDs beginning S-1-5-21 or S-1-12-1, so built-in service identities such as
        /// S-1-5-18 are rejected.
        /// </summary>
        private static readonly Regex RealUserSid = new Regex(@"^S-1-(5-21|12-1)-[\d-]+$", RegexOptions.IgnoreCase);
        private static readonly Regex SkipProfileName = new Regex(@"^(defaultuser\d*|default|public|all users|temp(\.\w+)?)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each row holds the primary value name, an alternate value name tried second, and the
        /// default folder name under the profile.
        /// </summary>
        private static readonly string[][] Kinds = {
            new[] { "Personal", "{F42EE2D3-909F-4907-8871-4C22FC0BF756}", "Documents" },
            new[] { "My Pictures", "{0DDD015D-B06C-45D5-8C4C-F59713854639}", "Pictures" },
            new[] { "Desktop", "{754AC886-DF64-4CBA-86B5-F7FBF4FBCEF5}", "Desktop" },
            new[] { "My Video", "{35286A68-3C57-41A1-BBB1-0EAE73D76C95}", "Videos" },
            new[] { "My Music", "{A0C69A99-21C8-4671-8703-7934162FCF1D}", "Music" },
        };

        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string UserShellFoldersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

        public static bool IsRealUser(ProfileInfo p) {
            if (p == null || string.IsNullOrWhiteSpace(p.Sid) || !RealUserSid.IsMatch(p.Sid.Trim())) {
                return false;
            }
            string path = (p.Path ?? "").Trim();
            // Rejects paths under 4 characters (such as a bare C:\ root), UNC paths, relative
            // paths and paths with unexpanded variables.
            if (path.Length < 4 || path.StartsWith(@"\\") || !Path.IsPathRooted(path) || path.IndexOf('%') >= 0) {
                return false;
            }
            // Example: C:\Users\Public and C:\Users\TEMP.X fail here, while C:\Users\ann passes.
            return !SkipProfileName.IsMatch(Path.GetFileName(path.TrimEnd('\\')));
        }

        /// <summary>null when the value is not an absolute local path.</summary>
        public static string Expand(string raw, string profilePath) {
            if (string.IsNullOrWhiteSpace(raw)) {
                return null;
            }
            string profile = (profilePath ?? "").TrimEnd('\\');
            string v = raw.Trim();
            // $ is doubled because Regex.Replace reads it as a substitution marker in the
            // replacement text.
            v = Regex.Replace(v, @"%USERPROFILE%", profile.Replace("$", "$$"), RegexOptions.IgnoreCase);
            // %HOMEDRIVE% or %HOMEPATH% standing alone is not replaced and so ends in the null
            // below.
            v = Regex.Replace(v, @"%HOMEDRIVE%%HOMEPATH%", profile.Replace("$", "$$"), RegexOptions.IgnoreCase);
            v = Regex.Replace(v, @"%SystemDrive%", (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").Replace("$", "$$"), RegexOptions.IgnoreCase);
            // Any % left is a variable this method does not resolve, so the value is rejected
            // rather than resolved against the service's own environment.
            if (v.IndexOf('%') >= 0) {
                return null;
            }
            if (v.StartsWith(@"\\") || !Path.IsPathRooted(v) || v.Length < 4) {
                return null;
            }
            try {
                // Example: %USERPROFILE%\Documents with profile C:\Users\ann\ gives
                // C:\Users\ann\Documents; GetFullPath also collapses . and .. segments.
                return Path.GetFullPath(v).TrimEnd('\\');
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Folders for the given accounts, from their shell-folder values or, failing those,
        /// the default folder under the profile.
        /// </summary>
        public static List<string> ForProfiles(IEnumerable<ProfileInfo> profiles, Func<string, bool> dirExists) {
            var list = new List<string>();
            // Accounts with a mounted hive come first, so their folders lead the list that Clean
            // keeps in first-seen order.
            foreach (ProfileInfo p in (profiles ?? new ProfileInfo[0]).Where(IsRealUser).OrderByDescending(x => x.Loaded)) {
                string profilePath = p.Path.Trim().TrimEnd('\\');
                foreach (string[] kind in Kinds) {
                    string chosen = null;
                    if (p.ShellFolders != null) {
                        // The primary name is tried before the alternate, and the first that
                        // expands to an existing folder wins.
                        foreach (string name in new[] { kind[0], kind[1] }) {
                            // Value names are matched case-insensitively.
                            string key = p.ShellFolders.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                            string raw;
                            if (key != null && (raw = p.ShellFolders[key]) != null) {
                                string c = Expand(raw, profilePath);
                                if (c != null && Safe(dirExists, c)) {
                                    chosen = c;
                                    break;
                                }
                            }
                        }
                    }
                    if (chosen == null) {
                        // No usable shell-folder value: fall back to the default folder under the profile.
                        string fallback = Path.Combine(profilePath, kind[2]);
                        // A kind whose shell value and default folder both fail is left out for
                        // that account.
                        if (Safe(dirExists, fallback)) {
                            chosen = fallback;
                        }
                    }
                    if (chosen != null) {
                        list.Add(chosen);
                    }
                }
            }
            return Clean(list);
        }

        /// <summary>Normalise, dedup and drop what RansomwareShield.CanProtect rejects.</summary>
        public static List<string> Clean(IEnumerable<string> folders) {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            // Null input gives an empty list; blank or malformed entries are skipped.
            foreach (string raw in folders ?? new string[0]) {
                if (string.IsNullOrWhiteSpace(raw)) {
                    continue;
                }
                string f;
                try {
                    f = Path.GetFullPath(raw.Trim()).TrimEnd('\\');
                } catch (Exception) {
                    continue;
                }
                if (RansomwareShield.CanProtect(f) && seen.Add(f)) {
                    list.Add(f);
                }
            }
            return list;
        }

        /// <summary>
        /// An existence test that throws counts as missing, so one unreadable folder does not abort
        /// the scan.
        /// </summary>
        private static bool Safe(Func<string, bool> exists, string path) {
            try {
                return exists(path);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Registry reads throw on the first bad value; everything is caught so one damaged profile row
        /// cannot erase the whole watch list.
        /// </summary>
        public static List<ProfileInfo> ReadProfiles() {
            var list = new List<ProfileInfo>();
            try {
                // Registry64 gives the native registry view even from a 32-bit process.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                using (RegistryKey profileList = hklm.OpenSubKey(ProfileListKey)) {
                    if (profileList == null) {
                        return list;
                    }
                    foreach (string sid in profileList.GetSubKeyNames()) {
                        try {
                            string path;
                            using (RegistryKey key = profileList.OpenSubKey(sid)) {
                                path = key?.GetValue("ProfileImagePath") as string;
                            }
                            if (path != null) {
                                // Only ProfileImagePath is expanded with this process's variables;
                                // shell-folder values are read unexpanded below.
                                path = Environment.ExpandEnvironmentVariables(path);
                            }
                            var p = new ProfileInfo { Sid = sid, Path = path };
                            if (!IsRealUser(p)) {
                                continue;
                            }
                            try {
                                using (RegistryKey shell = hku.OpenSubKey(sid + "\\" + UserShellFoldersKey)) {
                                    if (shell != null) {
                                        // A readable User Shell Folders key shows the hive is
                                        // mounted; non-string values are stored as null and later
                                        // skipped.
                                        p.Loaded = true;
                                        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                        foreach (string name in shell.GetValueNames()) {
                                            values[name] = shell.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                        }
                                        p.ShellFolders = values;
                                    } else {
                                        using (RegistryKey hive = hku.OpenSubKey(sid)) {
                                            // Without that key, the account still counts as loaded
                                            // if its hive root exists.
                                            p.Loaded = hive != null;
                                        }
                                    }
                                }
                            } catch (Exception) {
                                // An error here still marks the account loaded, with no shell
                                // values, so its default folders are used.
                                p.Loaded = true;
                            }
                            list.Add(p);
                        } catch (Exception) { }
                    }
                }
            } catch (Exception) { }
            return list;
        }

        /// <summary>True when the process token belongs to a real user account.</summary>
        public static bool RunningAsUser() {
            try {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
                    // SYSTEM and other service identities fail the SID pattern, so this is false
                    // when the service runs as itself.
                    return id.User != null && RealUserSid.IsMatch(id.User.Value);
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>The signed-in user's own folders, when the process runs as that user.</summary>
        public static List<string> CurrentUser() {
            if (!RunningAsUser()) {
                return new List<string>();
            }
            Environment.SpecialFolder[] kinds = {
                Environment.SpecialFolder.Personal, Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic
            };
            return Clean(kinds.Select(f => {
                // A lookup that throws becomes null, which Clean skips.
                try { return Environment.GetFolderPath(f); } catch (Exception) { return null; }
            }));
        }

        public static List<string> AllUsers() {
            List<string> own = CurrentUser();
            string mySid = null;
            // The own SID is looked up only when own folders were found; otherwise no account is
            // excluded below.
            if (own.Count > 0) {
                try {
                    using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
                        mySid = id.User?.Value;
                    }
                } catch (Exception) { }
            }
            IEnumerable<ProfileInfo> others = ReadProfiles().Where(p => mySid == null || !string.Equals(p.Sid, mySid, StringComparison.OrdinalIgnoreCase));
            // Own folders come first, and the final Clean drops duplicates between the two
            // sources.
            return Clean(own.Concat(ForProfiles(others, Directory.Exists)));
        }
    }
}
