/*
 * Keeps footprint matching away from what must never be reported, however broad a definition's
 * wildcards are: the Windows folder and the well-known root folders themselves, Microsoft's,
 * the browsers' and DraleRel's own folders, Windows and DraleRel files and services, the
 * registry's container keys and the values Windows needs to start, and Microsoft's and
 * DraleRel's scheduled tasks. Each guard answers true for "protected: skip it". Folder and file
 * checks resolve the roots through the same variable expander and trust seam the engine uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Admin;
using Services.TrustRating;

namespace Services.Footprints
{
    /// <summary>
    /// What a footprint may never point at. A definition can only ever add detections of
    /// third-party leftovers; these checks are the line it can't cross.
    /// </summary>
    public static class FootprintGuards
    {
        /// <summary>The path variables whose folders are protected as they are (not their contents).</summary>
        private static readonly string[] RootVariables =
        {
            "programfiles", "programfiles(x86)", "programw6432", "commonprogramfiles", "commonprogramfiles(x86)",
            "programdata", "appdata", "localappdata", "userprofile", "public", "windir", "temp", "systemdrive",
        };

        /// <summary>Folders directly under one of those roots that are protected with everything in them.</summary>
        private static readonly string[] VendorFolders =
        {
            "Microsoft", "Microsoft Office", "Microsoft OneDrive", "Microsoft Visual Studio", "Microsoft.NET",
            "Windows Defender", "Windows Defender Advanced Threat Protection", "Windows Security", "Windows NT",
            "Windows Mail", "Windows Media Player", "Windows Photo Viewer", "Windows Sidebar", "WindowsApps",
            "WindowsPowerShell", "Internet Explorer", "Packages",
            "Google", "Mozilla", "Mozilla Firefox", "BraveSoftware", "Opera", "Opera Software",
            "DraleRel", "SpyZooka", "FennoLin",
        };

        /// <summary>
        /// Folders directly under one of those roots that hold every vendor's own folder: the
        /// folder itself is protected, a vendor's folder inside it is not.
        /// </summary>
        private static readonly string[] SharedFolders = { "Common Files", "Programs", "Temp" };

        /// <summary>Publisher names whose signed files are never reported.</summary>
        private static readonly string[] ProtectedPublishers = { "Microsoft", OwnFiles.Publisher };

        /// <summary>
        /// Keys (without the hive) that are containers for everyone's entries: the key itself and
        /// every key above it are protected, what third parties put inside is not.
        /// </summary>
        private static readonly string[] ContainerKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellServiceObjectDelayLoad",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options",
            @"SOFTWARE\Microsoft\Internet Explorer\Toolbar",
            @"SOFTWARE\Microsoft\Internet Explorer\SearchScopes",
            @"SOFTWARE\Microsoft\Internet Explorer\Main",
            @"SOFTWARE\Microsoft\Edge\Extensions",
            @"SOFTWARE\Google\Chrome\Extensions",
            @"SOFTWARE\Mozilla\Firefox\Extensions",
            @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist",
            @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist",
            @"SOFTWARE\Classes\CLSID",
            @"SOFTWARE\Classes\Interface",
            @"SOFTWARE\Classes\TypeLib",
            @"SOFTWARE\Classes\AppID",
            @"SOFTWARE\Classes\Protocols\Handler",
            @"SOFTWARE\Classes\Protocols\Filter",
            @"SYSTEM\CurrentControlSet\Services",
        };

        /// <summary>
        /// Keys that are protected with everything under them: DraleRel's own, under every name it
        /// has had.
        /// </summary>
        private static readonly string[] OwnKeys = { @"SOFTWARE\DraleRel", @"SOFTWARE\SpyZooka", @"SOFTWARE\FennoLin", @"SOFTWARE\Belvarex" };

        /// <summary>Keys under HKEY_CLASSES_ROOT (or SOFTWARE\Classes) whose own values Windows needs.</summary>
        private static readonly string[] ClassKeys =
        {
            "*", "exefile", "batfile", "cmdfile", "comfile", "lnkfile", "htmlfile", "Directory", "Drive",
            "Folder", "AllFilesystemObjects", "http", "https", "ftp", "mailto",
        };

        /// <summary>Values (key without hive, value name) that Windows needs to start or to sign in.</summary>
        private static readonly Tuple<string, string>[] SystemValues =
        {
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Shell"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Userinit"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "System"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "VMApplet"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Taskman"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", "LoadAppInit_DLLs"),
            Tuple.Create(@"SYSTEM\CurrentControlSet\Control\Session Manager", "BootExecute"),
            Tuple.Create(@"SYSTEM\CurrentControlSet\Control\Session Manager", "SetupExecute"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "SecurityHealth"),
            Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "WindowsDefender"),
        };

        /// <summary>Product names that mark a value or task as DraleRel's own.</summary>
        private static readonly string[] OwnNames = { "DraleRel", "SpyZooka", "FennoLin" };

        /// <summary>Task folders and name beginnings that belong to Windows or to the browsers' updaters.</summary>
        private static readonly string[] ProtectedTaskPrefixes =
        {
            @"Microsoft\", "MicrosoftEdgeUpdateTask", "GoogleUpdateTask", "OneDrive ", "Mozilla\\", "BraveSoftwareUpdateTask",
            "Opera scheduled", "Adobe Acrobat Update Task",
        };

        /// <summary>
        /// True for a root folder itself (Program Files, AppData, the Windows folder, a drive
        /// root), anything inside the Windows folder, and Microsoft's, the browsers' and DraleRel's
        /// folders directly under a root, with their contents. A path that can't be read is
        /// protected.
        /// </summary>
        public static bool IsProtectedFolder(string path, Func<string, string> expand)
        {
            var p = Normal(path);
            if (p == null) return true;
            // A drive root, or anything as short.
            if (p.Length <= 3) return true;
            var roots = Roots(expand);
            if (roots.Any(r => Same(p, r))) return true;
            var windows = Normal(Expand(expand, "windir"));
            if (windows != null && Under(p, windows)) return true;
            // The folder that holds the user profiles (C:\Users).
            var profile = Normal(Expand(expand, "userprofile"));
            var cut = profile == null ? -1 : profile.LastIndexOf('\\');
            if (cut > 2 && Same(p, profile.Substring(0, cut))) return true;
            foreach (var r in roots)
            {
                foreach (var v in VendorFolders)
                {
                    var f = r + "\\" + v;
                    if (Same(p, f) || Under(p, f)) return true;
                }
                if (SharedFolders.Any(v => Same(p, r + "\\" + v))) return true;
            }
            return false;
        }

        /// <summary>
        /// True for a file in the Windows folder, one rated System, and one validly signed by
        /// Microsoft or DraleRel. A rating that throws protects the file.
        /// </summary>
        public static bool IsProtectedFile(string path, Func<string, TrustResult> trust)
        {
            var p = Normal(path);
            if (p == null) return true;
            var windows = Normal(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (windows != null && Under(p, windows)) return true;
            return Trusted(p, trust);
        }

        /// <summary>
        /// True for a hive's top level, the container keys and every key above them, DraleRel's
        /// own keys with their contents, and the file-type and shell keys of the classes root.
        /// </summary>
        public static bool IsProtectedKey(string root, string key)
        {
            var k = (key ?? "").Trim('\\');
            // A hive, or a key directly under it (SOFTWARE, SYSTEM, a user's SID, a classes root
            // entry such as .exe), is never a footprint.
            if (k.Length == 0 || k.IndexOf('\\') < 0) return true;
            var logical = Logical(k);
            if (OwnKeys.Any(o => Same(logical, o) || Under(logical, o))) return true;
            if (ContainerKeys.Any(c => Same(logical, c) || Under(c, logical))) return true;
            // The top two levels under SOFTWARE\Microsoft and SOFTWARE\Policies: Windows itself,
            // Internet Explorer, Office and so on.
            var parts = logical.Split('\\');
            if (parts.Length <= 3 && parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
                && (parts[1].Equals("Microsoft", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("Policies", StringComparison.OrdinalIgnoreCase)))
                return true;
            // Everything under SYSTEM except a single service's own key and what is below it.
            if (parts[0].Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
                return !(Under(logical, @"SYSTEM\CurrentControlSet\Services") || Under(logical, @"SYSTEM\ControlSet001\Services"));
            // The classes Windows keeps its own file types and shell entries in.
            var cls = ClassPart(root, k);
            if (cls != null)
            {
                var first = cls.Split('\\')[0];
                if (first.StartsWith(".") || ClassKeys.Any(c => c.Equals(first, StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        /// <summary>
        /// True for the values Windows needs to start and sign in, the default value of a
        /// protected key or of a shell open command, and any value named after DraleRel.
        /// </summary>
        public static bool IsProtectedValue(string root, string key, string valueName)
        {
            var k = Logical((key ?? "").Trim('\\'));
            var name = valueName ?? "";
            if (SystemValues.Any(v => Same(k, v.Item1) && v.Item2.Equals(name, StringComparison.OrdinalIgnoreCase))) return true;
            if (OwnNames.Any(o => name.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            if (name.Length == 0)
            {
                if (IsProtectedKey(root, key)) return true;
                if (k.EndsWith(@"\shell\open\command", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>True for Windows' own tasks, the browsers' updaters and DraleRel's tasks.</summary>
        public static bool IsProtectedTask(string name)
        {
            var n = (name ?? "").Trim('\\');
            if (n.Length == 0) return true;
            if (ProtectedTaskPrefixes.Any(p => n.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return true;
            var leaf = n.Split('\\').Last();
            if (AdminPolicy.CanDelete(leaf)) return true;
            return OwnNames.Any(o => leaf.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// True for a service run from the Windows folder (svchost and the drivers included), one
        /// whose program is rated System or signed by Microsoft or DraleRel, and one with no
        /// program to judge.
        /// </summary>
        public static bool IsProtectedService(string exe, Func<string, TrustResult> trust)
        {
            var p = Normal(exe);
            if (p == null) return true;
            var windows = Normal(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (windows != null && Under(p, windows)) return true;
            return Trusted(p, trust);
        }

        private static bool Trusted(string path, Func<string, TrustResult> trust)
        {
            TrustResult t;
            try { t = trust?.Invoke(path); }
            catch (Exception) { return true; }
            if (t == null) return false;
            if (t.Level == TrustLevel.System) return true;
            return t.Level == TrustLevel.Safe && !string.IsNullOrEmpty(t.Publisher)
                && ProtectedPublishers.Any(x => t.Publisher.StartsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The expanded root folders, normalised, unknown ones left out.</summary>
        private static List<string> Roots(Func<string, string> expand)
        {
            return RootVariables.Select(v => Normal(Expand(expand, v))).Where(r => r != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Expand(Func<string, string> expand, string name)
        {
            try { return (expand ?? FootprintEngine.DefaultExpand)(name); }
            catch (Exception) { return null; }
        }

        /// <summary>A full path without a trailing backslash; null for empty or unreadable paths.</summary>
        private static string Normal(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                var full = Path.GetFullPath(path.Trim().Trim('"'));
                // The root of a drive keeps its backslash, as "C:\".
                return full.Length > 3 ? full.TrimEnd('\\') : full;
            }
            catch (Exception) { return null; }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when a lies strictly below b, in either a folder or a key path.</summary>
        private static bool Under(string a, string b)
        {
            return a.Length > b.Length + 1 && a.StartsWith(b.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A physical 32-bit key (SOFTWARE\WOW6432Node\...) as its logical one.</summary>
        private static string Logical(string key)
        {
            const string wow = @"SOFTWARE\WOW6432Node\";
            return key.StartsWith(wow, StringComparison.OrdinalIgnoreCase) ? @"SOFTWARE\" + key.Substring(wow.Length) : key;
        }

        /// <summary>The part of a key below the classes root, from HKCR or from a hive's SOFTWARE\Classes; null otherwise.</summary>
        private static string ClassPart(string root, string key)
        {
            if (string.Equals(root, "HKCR", StringComparison.OrdinalIgnoreCase) || string.Equals(root, "HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase))
                return key;
            var logical = Logical(key);
            const string classes = @"SOFTWARE\Classes\";
            return logical.StartsWith(classes, StringComparison.OrdinalIgnoreCase) ? logical.Substring(classes.Length) : null;
        }
    }
}
