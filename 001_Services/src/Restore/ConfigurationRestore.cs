/*
 * Holds plain data for restoring configuration: a per-setting plan with its choices and target,
 * the browser start and search settings, and a snapshot of hosts, proxy, DNS, browser and shortcut
 * state with its capture time and origin.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Services.Restore
{
    /// <summary>A setting to restore: its current value, the known choices and the value to restore to.</summary>
    public class RestorePlan
    {
        public string Area { get; set; }
        public string Current { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
        public string RestoreTo { get; set; }
        /// <summary>
        /// A question is asked only when no restore target is chosen. Area must be set in that
        /// case, since it is lower-cased into the localized text.
        /// </summary>
        public string Question => RestoreTo == null ? Services.Localization.Loc.F("Engine.Restore.Question", Area.ToLowerInvariant(), Current) : null;
        public bool OpensBrowserSettings { get; set; }
        public string SettingsUrl { get; set; }
    }

    public class BrowserSettings
    {
        public string Browser { get; set; }
        public string Homepage { get; set; }
        public string SearchEngine { get; set; }
        public string SearchUrl { get; set; }
        public string NewTabPage { get; set; }
        public List<string> StartupPages { get; set; } = new List<string>();
    }

    public class Snapshot
    {
        public DateTime WhenUtc { get; set; }
        public string Origin { get; set; }
        public bool Trusted { get; set; }
        public string Hosts { get; set; }
        public int? ProxyEnable { get; set; }
        public string ProxyServer { get; set; }
        public string AutoConfigUrl { get; set; }
        public Dictionary<string, string[]> Dns { get; set; } = new Dictionary<string, string[]>();
        public List<BrowserSettings> Browsers { get; set; } = new List<BrowserSettings>();
        /// <summary>
        /// Keys compare case-insensitively, so two keys differing only by case share one slot.
        /// </summary>
        public Dictionary<string, string> Shortcuts { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
