/*
 * Decides whether a process must never be touched at all and names the rule that holds it back,
 * using its process name, exe path, publisher and description. NeverTouchReason runs the checks in
 * a fixed order and returns the first rule that matches. The individual checks can also be called
 * alone. Names are looked up in case-insensitive sets, and publisher lists are compiled once into
 * whole-word regexes. The only changeable state is the Windows folder prefix, which IsWindows
 * reads on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.BackgroundApps
{
    /// <summary>
    /// What SpyZooka is NEVER allowed to touch, and why: not put it to sleep, not silence it, not kill it.
    /// </summary>
    public static class TouchRules
    {
        /// <summary>
        /// These strings are what NeverTouchReason returns, so a caller can record which rule
        /// applied.
        /// </summary>
        public const string Security = "security";
        public const string Windows = "windows";
        public const string Driver = "driver";
        public const string SpyZooka = "spyzooka";
        public const string Foreground = "foreground";
        public const string Keep = "keep";
        public const string NoPath = "nopath";

        ///<summary>The Windows folder, always ending in a backslash.</summary>
        public static string WindowsFolder
        {
            get { return WinDir; }
            // The value is normalised to exactly one trailing backslash, so "C:\Windows" and
            // "C:\Windows\" both become "C:\Windows\". The trailing backslash stops the prefix
            // test from also matching a sibling such as "C:\WindowsApps".
            set { WinDir = (value ?? "").TrimEnd('\\') + "\\"; }
        }

        private static string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

        // Process names that are ours.
        private static readonly HashSet<string> Own =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DraleRel", "DraleRelUpdater", "DraleRelUninstaller", "DraleRelUsage",
                "DraleRelService", "SydeFen",
            };

        // Process names that belong to Windows.
        private static readonly HashSet<string> WindowsNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "explorer", "dwm", "csrss", "winlogon", "wininit", "lsass", "services", "smss",
                "svchost", "sihost", "ctfmon", "fontdrvhost", "RuntimeBroker",
                "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp",
                "SearchUI", "TextInputHost", "LockApp", "conhost", "taskhostw", "dllhost",
                "audiodg", "spoolsv", "System", "Registry", "Idle", "Memory Compression",
                "WUDFHost", "MoUsoCoreWorker", "TrustedInstaller", "TiWorker", "SystemSettings",
                "ApplicationFrameHost", "SecurityHealthSystray", "SecurityHealthService",
                "TabTip", "TabTip32", "InputPersonalization", "WidgetService", "Widgets",
                "PhoneExperienceHost", "CrossDeviceResume",
            };

        // Publishers of security software: antivirus, firewalls, VPNs and password managers.
        private static readonly string[] SecurityPublishers =
        {
            "symantec", "norton", "nortonlifelock", "gen digital", "mcafee", "kaspersky", "eset", "bitdefender",
            "avast", "avg", "sophos", "trend micro", "malwarebytes", "webroot", "f-secure", "panda security",
            "comodo", "zonealarm", "check point", "crowdstrike", "sentinelone", "emsisoft", "g data",
            "bullguard", "totalav", "windows defender", "microsoft defender", "eset spol", "k7 computing",
            "quick heal", "vipre", "adaware", "hitmanpro", "cylance", "carbon black", "trellix", "fireeye",
            "huorong", "qihoo", "ahnlab", "secureage", "zemana", "superantispyware", "iobit malware",
            "immunet", "clamav", "clamwin", "glasswire", "binisoft", "tinywall", "henry++", "safing",
            "netlimiter", "fortinet", "palo alto networks", "zscaler", "sonicwall", "watchguard",
            "nord security", "nordvpn", "tefincom", "expressvpn", "express vpn", "proton ag", "proton technologies",
            "private internet access", "kape technologies", "cyberghost", "surfshark", "mullvad", "windscribe",
            "pango", "anchorfree", "hotspot shield", "ipvanish", "tunnelbear", "openvpn", "wireguard",
            "tailscale", "zerotier", "pulse secure", "ivanti", "hide.me", "purevpn", "vyprvpn", "golden frog",
            "strongvpn", "privadovpn", "atlas vpn", "cloudflare", "agilebits", "1password",
            "bitwarden", "lastpass", "logmein", "dashlane", "keeper security", "siber systems", "roboform",
            "enpass", "sinew software", "nordpass", "sample developer", "keepassxc", "sticky password",
            "lamantine", "true key", "psono", "passbolt",
        };
        /// <summary>
        /// Each name must stand alone, with no letter or digit on either side and case ignored.
        /// "AMD Inc." matches "amd", but "amd64" does not.
        /// </summary>
        private static readonly Regex SecurityPublisherRx = WordRegex(SecurityPublishers);

        // Process names of security software.
        private static readonly HashSet<string> SecurityNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MsMpEng", "NisSrv", "elastic-endpoint", "elastic-agent", "MpDefenderCoreService",
                "MpCmdRun", "MsSense", "SenseCncProxy", "SenseNdr", "SenseIR",
                "smartscreen", "MSASCuiL", "MpCopyAccelerator",
                "nordvpn", "NordVPN", "nordvpn-service", "ExpressVPN", "expressvpnd",
                "ProtonVPN", "ProtonVPNService", "pia-client", "pia-service", "CyberGhost", "Surfshark",
                "mullvad-vpn", "mullvad-daemon", "Windscribe", "WindscribeService",
                "hsscp", "IPVanish", "TunnelBear", "openvpn", "openvpn-gui", "openvpnserv",
                "wireguard", "tailscale", "tailscaled", "tailscale-ipn",
                "zerotier_desktop_ui", "zerotier-one_x64", "vpnui", "vpnagent",
                "csc_ui", "acwebhelper", "PanGPA", "PanGPS", "FortiClient", "FortiTray", "fortisslvpndaemon",
                "ZSATray", "ZSAService", "Pulse", "PulseSecureService",
                "warp-svc", "Cloudflare WARP",
                "1Password", "1Password-BrowserSupport", "Bitwarden", "LastPass",
                "Dashlane", "KeeperPasswordManager", "keeper", "RoboForm", "robotaskbaricon",
                "Enpass", "NordPass", "KeePass", "KeePassXC", "stpass", "Psono", "passbolt",
                "GlassWire", "wfc", "TinyWall", "simplewall", "portmaster", "portmaster-start", "NLClientApp",
            };

        /// <summary>
        /// \b bounds each phrase, and "anti-?virus" accepts both "antivirus" and "anti-virus".
        /// </summary>
        private static readonly Regex SecurityDescriptionRx =
            new Regex(@"\b(anti-?virus|anti-?malware|anti-?spyware|firewall|vpn|password manager|password safe|password vault|internet security|endpoint protection|endpoint security)\b",
                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Publishers of hardware drivers and their helper programs.
        private static readonly string[] DriverPublishers =
        {
            "nvidia", "advanced micro devices", "amd", "intel", "realtek", "synaptics", "elan microelectronics",
            "elantech", "dolby", "conexant", "qualcomm", "broadcom", "rivet networks", "killer networking",
            "waves audio", "a-volute", "nahimic", "cirrus logic", "alps electric", "alps alpine",
            "creative technology", "logitech", "razer", "corsair", "steelseries", "wacom", "huion", "xp-pen",
            "focusrite", "via technologies", "asmedia", "marvell", "mediatek", "smsc", "fresco logic",
            "texas instruments", "displaylink", "tobii", "thrustmaster", "8bitdo",
        };
        private static readonly Regex DriverPublisherRx = WordRegex(DriverPublishers);
        /// <summary>
        /// Unlike the publisher lists, these are free phrases: any description containing "control
        /// panel" counts as a driver.
        /// </summary>
        private static readonly Regex DriverDescriptionRx =
            new Regex(@"\b(driver|audio service|hd audio|graphics service|control panel|touchpad|trackpad|hotkey|display container)\b",
                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Words matched whole: not preceded or followed by a letter or digit.
        private static Regex WordRegex(IEnumerable<string> words)
            => new Regex(@"(?<![a-z0-9])(" + string.Join("|", words.Select(Regex.Escape)) + @")(?![a-z0-9])",
                         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        //=== public API ======================================================

        public static bool IsSecuritySoftware(string processName, string exePath, string publisher, string description = null)
        {
            // The name check uses the process name with ".exe" removed, or else the exe file name,
            // so a call with only a path still matches.
            if (SecurityNames.Contains(Name(processName, exePath))) return true;
            if (!string.IsNullOrEmpty(publisher) && SecurityPublisherRx.IsMatch(publisher)) return true;
            if (!string.IsNullOrEmpty(description) && SecurityDescriptionRx.IsMatch(description)) return true;

            var p = exePath ?? "";
            // These two fixed folders count as security software whatever their name or publisher
            // says.
            if (p.IndexOf("\\Windows Defender\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("\\Windows Defender Advanced Threat Protection\\", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        public static bool IsSecurityPublisher(string publisher)
            => !string.IsNullOrEmpty(publisher) && SecurityPublisherRx.IsMatch(publisher);

        // Windows by process name, by living under the Windows folder, or by being signed as Windows.
        public static bool IsWindows(string processName, string exePath, string publisher)
        {
            if (WindowsNames.Contains(Name(processName, exePath))) return true;
            // StartsWith against the stored prefix, so anything under the Windows folder counts as
            // Windows, at any depth.
            if (!string.IsNullOrEmpty(exePath) && exePath.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)) return true;
            if ((exePath ?? "").IndexOf("\\Microsoft Shared\\Ink\\", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Only these two exact publisher strings count, after trimming and lower-casing. A
            // publisher of "Microsoft Corporation" does not count as Windows.
            var pub = (publisher ?? "").Trim().ToLowerInvariant();
            return pub == "microsoft windows" || pub == "microsoft windows publisher";
        }

        // A driver by publisher, by description, or by living in a driver folder.
        public static bool IsDriver(string processName, string exePath, string publisher, string description = null)
        {
            // Publisher, then description, then path: any one is enough, and a null or empty value
            // simply skips its test.
            if (!string.IsNullOrEmpty(publisher) && DriverPublisherRx.IsMatch(publisher)) return true;
            if (!string.IsNullOrEmpty(description) && DriverDescriptionRx.IsMatch(description)) return true;
            var p = exePath ?? "";
            // A plain substring test on the path, so these folder names match at any depth.
            return p.IndexOf("\\DriverStore\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   p.IndexOf("\\NVIDIA Corporation\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   p.IndexOf("\\Realtek\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsSpyZooka(string processName, string exePath)
        {
            if (Own.Contains(Name(processName, exePath))) return true;
            // Besides the own-process names, any exe path with a folder of that name counts as our
            // own.
            return (exePath ?? "").IndexOf("\\DraleRel\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Why a process must never be touched, or null when it may.
        /// </summary>
        public static string NeverTouchReason(string processName, string exePath, string publisher,
                                              string description = null, bool foreground = false,
                                              IEnumerable<string> keepList = null)
        {
            // With no exe path the process cannot be checked at all, so it is held back before
            // every other rule.
            if (string.IsNullOrEmpty(exePath)) return NoPath;

            if (IsSpyZooka(processName, exePath)) return SpyZooka;
            if (IsSecuritySoftware(processName, exePath, publisher, description)) return Security;

            if (IsWindows(processName, exePath, publisher)) return Windows;
            if (IsDriver(processName, exePath, publisher, description)) return Driver;

            // Foreground and the keep list come last, so a foreground security program reports
            // Security rather than Foreground. Only the first matching rule is ever returned.
            if (foreground) return Foreground;
            if (OnKeepList(keepList, exePath)) return Keep;

            return null;
        }

        /// <summary>
        /// True when the exe is on the keep list, either by file name (with or without extension) or by full path.
        /// </summary>
        public static bool OnKeepList(IEnumerable<string> keepList, string exePath)
        {
            // An absent keep list or path means nothing is kept.
            if (keepList == null || string.IsNullOrEmpty(exePath)) return false;

            var exe = Path.GetFileName(exePath);
            foreach (var raw in keepList)
            {
                // Blank entries are skipped instead of matching anything.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var entry = raw.Trim();

                // An entry without a folder is a file name.
                if (entry.IndexOf('\\') < 0 && entry.IndexOf('/') < 0)
                {
                    // An entry without a slash matches the file name with or without extension, so
                    // "Tool" and "Tool.exe" both keep "C:\Apps\Tool.exe", whatever its folder.
                    if (!string.Equals(entry, exe, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(entry, Path.GetFileNameWithoutExtension(exe), StringComparison.OrdinalIgnoreCase))
                        continue;
                    return true;
                }
                else
                if (string.Equals(Normalize(entry), Normalize(exePath), StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Any entry with a slash must match the full path after Normalize.
            return false;
        }

        private static string Normalize(string p)
        {
            // Strips surrounding quotes and the trailing backslash, and resolves relative entries
            // against the current directory. If the path cannot be resolved, it is compared as
            // trimmed text.
            try { return Path.GetFullPath(p.Trim().Trim('"')).TrimEnd('\\'); }
            catch (Exception) { return p.Trim(); }
        }

        // The process name without ".exe", or else the exe's file name without extension.
        private static string Name(string processName, string exePath)
        {
            // Only a trailing ".exe" is removed, so "Tool.exe" and "Tool" look up the same entry,
            // while "Tool.com" stays unchanged.
            if (!string.IsNullOrEmpty(processName))
                return processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? processName.Substring(0, processName.Length - 4) : processName;
            // A malformed path gives an empty name, which matches no name set.
            try { return Path.GetFileNameWithoutExtension(exePath ?? ""); }
            catch (Exception) { return ""; }
        }
    }
}
