/*
 * Decides which startup entries to flag as unused and where Windows records their on/off state;
 * apart from reading the Windows folder path it changes nothing and queries nothing itself. Find
 * walks the candidates and drops disabled, missing or excluded ones. It then asks the caller's
 * decide function for a usage record and fills in the signer only for entries that pass. Each
 * survivor goes to Check, which repeats every test with the signer included and wraps the result
 * with Evidence text. ApprovedLocation and IsOffValue give the registry value to back up and the
 * test that it now reads as off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Usage;

namespace Services.ScanCategories
{
    /// <summary>Pure decision logic for "programs that open with Windows but are no longer used",
    /// kept free of WMI / registry / process enumeration so it is unit-testable.</summary>
    public static class UnusedStartupRules
    {
        // Files that must never be flagged -- Windows plumbing, security, and the tool's own files.
        static readonly HashSet<string> WindowsExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "onedrive.exe", "securityhealthsystray.exe", "msascuil.exe", "msedge.exe", "ctfmon.exe",
            "explorer.exe", "rundll32.exe", "sihost.exe", "windowsdefender.exe", "mpcmdrun.exe",
            "dralerel.exe", "dralerelupdater.exe", "dralereluninstaller.exe", "dralerelusage.exe"
        };

        // Publishers whose startup items always belong at Windows startup (drivers, sound, chipset,
        // printers, phone/network hardware and the like).
        static readonly string[] HardwareMakers =
        {
            "realtek", "nvidia", "advanced micro devices", "intel", "synaptics", "elan microelectronics",
            "alps", "conexant", "idt", "tempo semiconductor", "dolby", "waves audio", "dts", "a-volute",
            "nahimic", "cirrus logic", "qualcomm", "broadcom", "rivet networks", "killer networking",
            "logitech", "razer", "corsair", "steelseries", "wacom", "asustek", "micro-star",
            "hp inc", "hewlett-packard", "hewlett packard", "dell", "lenovo", "acer", "toshiba",
            "samsung electronics", "fujitsu", "sony", "huawei", "microsoft windows",
            "hp development company", "seiko epson", "epson", "canon", "brother industries", "xerox",
            "lexmark", "ricoh", "kyocera", "konica minolta", "sharp corporation",
        };

        /// <summary>Whether this startup item is one to never flag as unused: Windows itself,
        /// the security stack, hardware/driver support, the tool's own files, or an entry whose
        /// binary can't be identified.</summary>
        public static bool IsExcluded(string name, string exePath, string publisher, string signer)
        {
            // A blank path means the binary can't be identified, so the entry is excluded rather
            // than flagged.
            if (string.IsNullOrWhiteSpace(exePath)) return true;
            // Surrounding spaces and quotes are stripped first, so a quoted path such as
            // "C:\App\x.exe" still yields x.exe for the name lookup.
            var fileName = Path.GetFileName(exePath.Trim().Trim('"'));
            if (WindowsExes.Contains(fileName)) return true;

            // Anything that lives in the Windows folder is an OS component.
            var winRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            // The trailing backslash makes this a folder match: with the Windows folder at
            // C:\Windows, C:\Windows\ is a prefix of C:\Windows\System32\a.exe but not of
            // C:\WindowsApps\b.exe.
            if (exePath.Trim().Trim('"').StartsWith(winRoot, StringComparison.OrdinalIgnoreCase)) return true;

            // Publisher and signer get the same tests, and either one alone is enough to exclude;
            // Find calls this with a null signer first, and Check calls it again once the signer
            // is known.
            foreach (var pubRaw in new[] { publisher, signer })
            {
                // Lower-cased so that it can be matched by substring against the lists below,
                // which are all lower case.
                var pub = (pubRaw ?? "").Trim().ToLowerInvariant();
                if (pub.Length == 0) continue;
                if (pub == "microsoft windows" || pub == "microsoft windows publisher") return true;
                if (BackgroundApps.BackgroundAppsService.IsSecurityPublisher(pub)) return true;
                // This is a substring match, so "Intel Corporation" hits "intel". The name "amd"
                // is kept off the list and tested on the next line only as the whole name or a
                // leading word, because as a bare substring it would match unrelated names.
                if (HardwareMakers.Any(h => pub.Contains(h))) return true;
                if (pub == "amd" || pub.StartsWith("amd ") || pub.StartsWith("amd,")) return true;
                if (pub.Contains("dralerel") || pub.Contains("fennolin")) return true;
            }

            // Entry names that mean security or hardware support.
            var n = (name ?? "").ToLowerInvariant();
            // These name checks are substring checks too, so an entry called "Audio Driver Helper"
            // is excluded whatever its publisher.
            if (n.Contains("driver") || n.Contains("antivirus") || n.Contains("defender") || n.Contains("security")) return true;
            return false;
        }

        /// <summary>Whether this startup item is worth a warning: enabled, its file is there,
        /// its program's usage record says it has not been used in 60 days, it is not running
        /// right now, and it is not excluded.
        /// Returns the finding, or null.</summary>
        public static UnusedStartupFinding Check(StartupCandidate c, LastUsedResult lu)
        {
            // A missing argument means no finding rather than an error.
            if (c == null || lu == null) return null;
            if (!c.Enabled || !c.FileExists) return null;
            if (!lu.Unused60) return null;
            if (lu.Source == "running") return null;       // executable currently running = in use
            // Run last because it is the only test that looks at publisher and signer, and Find
            // may have just filled the signer in.
            if (IsExcluded(c.Name, c.ExePath, c.Publisher, c.Signer)) return null;
            return new UnusedStartupFinding { Item = c, LastUsed = lu, Evidence = Evidence(lu) };
        }

        /// <summary>The program's usage record behind a finding, worded from the source of the
        /// last-used date.</summary>
        public static string Evidence(LastUsedResult lu)
        {
            if (lu == null) return null;
            // Each known source gets its own wording; any other source, including null, falls to
            // the default, which uses the label unchanged.
            switch (lu.Source)
            {
                case "usage log":
                    return "Last used " + Lower(lu.Label) + " (DraleRel's usage history on this PC)";
                case "prefetch":
                    return "Last started " + Lower(lu.Label) + " (Windows' record of program starts); not used since";
                case "userassist":
                    return "Last opened " + Lower(lu.Label) + " (from Start, the taskbar or a shortcut); not used since";
                default:
                    return lu.Label + " (DraleRel's usage history on this PC)";
            }
        }

        /// <summary>
        /// Lower-cases only the first character so the label reads mid-sentence; null and empty
        /// come back as they are.
        /// </summary>
        static string Lower(string s) { return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1); }

        /// <summary>The StartupApproved registry location (hive, subpath, value name) that records
        /// whether a startup entry is on or off -- or null if the candidate has no mapped location.</summary>
        public static Tuple<string, string, string> ApprovedLocation(StartupCandidate c)
        {
            // The entry name is the value name in every case, so a nameless candidate has no
            // location.
            if (c == null || string.IsNullOrEmpty(c.Name)) return null;
            if (c.IsStartupFolder)
                return Tuple.Create("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", c.Name);

            var runKey = c.RunKey ?? "";
            // Splits the run key at its last backslash: the part before it is the parent key, and
            // the part after it (e.g. Run) names the StartupApproved subkey; a key with no
            // backslash, or one that starts with it, gives no location.
            var idx = runKey.LastIndexOf('\\');
            if (idx <= 0) return null;
            var runSub = runKey.Substring(0, idx);          // e.g. HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion
            var approvedSub = runSub + @"\Explorer\StartupApproved\" + runKey.Substring(idx + 1);
            // Worked case:
            // HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run becomes
            // ...\CurrentVersion\Explorer\StartupApproved\Run, then loses Wow6432Node\ and gains
            // the 32 suffix, ending in StartupApproved\Run32.
            if (approvedSub.IndexOf("Wow6432Node", StringComparison.OrdinalIgnoreCase) >= 0)
                approvedSub = System.Text.RegularExpressions.Regex.Replace(approvedSub, @"Wow6432Node\\", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + "32";

            var firstSep = approvedSub.IndexOf('\\');
            if (firstSep <= 0) return null;
            // Both the long and the short hive spellings map to HKCU or HKLM; any other hive
            // yields null, so the candidate counts as unmapped.
            var hiveName = approvedSub.Substring(0, firstSep).ToUpperInvariant();
            string hive =
                hiveName == "HKEY_CURRENT_USER" || hiveName == "HKCU" ? "HKCU" :
                hiveName == "HKEY_LOCAL_MACHINE" || hiveName == "HKLM" ? "HKLM" : null;
            return hive == null ? null : Tuple.Create(hive, approvedSub.Substring(firstSep + 1), c.Name);
        }

        /// <summary>Whether a StartupApproved value means "off" (the OS disables a startup entry by writing a value whose leading bytes are not 0x02).</summary>
        public static bool IsOffValue(object value)
        {
            var bytes = value as byte[];
            // Needs at least four bytes, read as a little-endian Int32, so 02 00 00 00 is on while
            // 03 00 00 00 reads as 3 and counts as off; a value that is not a byte array, or is
            // shorter, is never treated as off.
            return bytes != null && bytes.Length >= 4 && BitConverter.ToInt32(bytes, 0) != 0x02;   // 02 = enabled
        }

        /// <summary>The findings present in a list of candidates, longest unused first.</summary>
        public static List<UnusedStartupFinding> Find(IEnumerable<StartupCandidate> items, Func<StartupCandidate, LastUsedResult> decide, Func<string, string> signerOf = null)
        {
            var list = new List<UnusedStartupFinding>();
            // The key is run key plus entry name, using "folder" when there is no run key, so the
            // same entry listed twice yields one finding.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in items ?? Enumerable.Empty<StartupCandidate>())
            {
                if (c == null || !c.Enabled || !c.FileExists) continue;
                // This cheap exclusion uses only the publisher and comes before decide, so the
                // usage and signer lookups run only for entries that might qualify.
                if (IsExcluded(c.Name, c.ExePath, c.Publisher, null)) continue;
                var lu = decide(c);
                if (lu == null || !lu.Unused60) continue;
                // The signer lookup runs only for unused entries that have no signer yet, and a
                // throwing lookup leaves the signer null; the value is written back onto the
                // candidate object itself.
                if (signerOf != null && c.Signer == null)
                {
                    try { c.Signer = signerOf(c.ExePath); } catch (Exception) { }
                }
                var f = Check(c, lu);
                if (f == null) continue;
                if (!seen.Add((c.RunKey ?? "folder") + "|" + c.Name)) continue;
                list.Add(f);
            }
            // Oldest last-used date comes first; a missing date counts as DateTime.MinValue and so
            // sorts ahead of all dated findings, with ties broken by entry name.
            return list.OrderBy(f => f.LastUsed.At ?? DateTime.MinValue).ThenBy(f => f.Item.Name).ToList();
        }
    }
}
