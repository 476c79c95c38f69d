/*
 * Turns a raw list of pending Windows updates into an ordered scan result and log lines. Check
 * runs the injected IWindowsUpdateSearch under a time limit and a cancellation token, then hands
 * the items to Classify. Classify drops drivers, definition updates, browse-only items and
 * duplicates, counts restart-pending items separately and sorts the rest. IsSecurity and
 * ImportanceOf judge a single item from its MSRC severity and its category ids. LogLines renders a
 * finished scan as one line per waiting update plus a summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Services.Utils;

namespace Services.SoftwareUpdater
{
    /// <summary>Classification of pending, not-yet-installed Windows updates.
    /// The search itself is injected.</summary>
    public static class WindowsUpdates
    {
        // UpdateClassification GUIDs.
        public const string DefinitionUpdates = "e0789628-ce08-4437-be74-2495b842f43b";
        public const string SecurityUpdates = "0fa1201d-4330-4fa8-8ae9-b877473b6441";
        public const string CriticalUpdates = "e6cf1350-c01b-414d-a61f-263d14d133b4";
        public const string SettingsCheckUri = "ms-settings:windowsupdate-action";
        public const string SettingsUri = "ms-settings:windowsupdate";
        public const string Feature = "windowsupdates";

        /// <summary>
        /// Category ids are compared after trimming braces and spaces and ignoring case, so a
        /// braced, upper-case id still matches the bare constant; a null id becomes empty and never
        /// matches.
        /// </summary>
        private static bool Has(WindowsUpdateItem w, string category)
        {
            return w.CategoryIds.Any(c => string.Equals((c ?? "").Trim(new[] { '{', '}', ' ' }), category,
                                                        StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An item counts as security when its severity is Critical or Important, or when it
        /// carries the security or critical category. A null item is never security.
        /// </summary>
        public static bool IsSecurity(WindowsUpdateItem w)
        {
            if (w == null) return false;
            var sev = (w.MsrcSeverity ?? "").Trim();
            return string.Equals(sev, "Critical", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sev, "Important", StringComparison.OrdinalIgnoreCase)
                || Has(w, SecurityUpdates) || Has(w, CriticalUpdates);
        }
        public static bool IsDefinitionUpdate(WindowsUpdateItem w)
        {
            return w != null && Has(w, DefinitionUpdates);
        }
        public static UpdateImportance ImportanceOf(WindowsUpdateItem w)
        {
            return IsSecurity(w) ? UpdateImportance.High : UpdateImportance.Medium;
        }
        /// <summary>Pure classifier: raw IUpdate projections -> tier-ordered scan.</summary>
        public static WindowsUpdateScan Classify(IEnumerable<WindowsUpdateItem> raw, DateTime nowUtc)
        {
            var scan = new WindowsUpdateScan { State = WindowsUpdateState.Found, CheckedUtc = nowUtc };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in raw ?? Enumerable.Empty<WindowsUpdateItem>())
            {
                if (w == null || w.Type == 2) continue;          // Driver excluded
                if (IsDefinitionUpdate(w)) continue;             // definition updates excluded
                if (w.BrowseOnly) continue;                      // optional (browse-only) updates excluded
                // The key falls back from UpdateId to Title. With both null a fresh GUID is used,
                // so such items are never treated as duplicates.
                if (!seen.Add(w.UpdateId ?? w.Title ?? Guid.NewGuid().ToString())) continue;
                if (w.RebootRequired) scan.PendingRestart++;     // restart signal, not security tier
                else scan.Waiting.Add(w);
            }
            // Security first, then oldest first.
            scan.Waiting = scan.Waiting
                .OrderByDescending(w => w.IsSecurity)
                .ThenBy(w => w.Released ?? DateTime.MaxValue)
                .ToList();
            return scan;
        }
        /// <summary>Runs the injected search within the given bound and classifies the result.</summary>
        public static WindowsUpdateScan Check(IWindowsUpdateSearch client, TimeSpan limit,
                                              CancellationToken cancel, Action<string> log = null)
        {
            if (client == null) return WindowsUpdateScan.Off();
            try
            {
                List<WindowsUpdateItem> raw;
                // A false result from Bounded.Run becomes NotChecked, with reason Cancelled when
                // the token has fired and TimedOut otherwise.
                if (!Bounded.Run(() => client.Search(), limit, cancel, out raw, "wua"))
                    return WindowsUpdateScan.NotChecked(cancel.IsCancellationRequested ? "Cancelled" : "TimedOut");
                return Classify(raw, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // Only the HRESULT, as eight hex digits, and the exception type name are logged,
                // not the message.
                log?.Invoke("[WindowsUpdates] search failed: 0x" + ex.HResult.ToString("X8")
                            + " " + ex.GetType().Name);
                return WindowsUpdateScan.NotChecked("Failed");
            }
        }
        /// <summary>
        /// A null scan yields an empty list. Otherwise there is one line per waiting update in scan
        /// order, then one summary line. Missing values print as "-", and a missing reason prints
        /// as "None".
        /// </summary>
        public static List<string> LogLines(WindowsUpdateScan s)
        {
            var l = new List<string>();
            if (s == null) return l;
            foreach (var w in s.Waiting)
                l.Add("[WindowsUpdates] waiting kb=" + (w.Kb ?? "-") + " security=" + (w.IsSecurity ? 1 : 0)
                      + " severity=" + (string.IsNullOrEmpty(w.MsrcSeverity) ? "-" : w.MsrcSeverity)
                      + " released=" + (w.Released.HasValue ? w.Released.Value.ToString("yyyy-MM-dd") : "-")
                      + " id=" + (w.UpdateId ?? "-"));
            l.Add("[WindowsUpdates] result=" + s.State + " waiting=" + s.Waiting.Count
                  + " security=" + s.SecurityCount + " restart=" + s.PendingRestart
                  + " reason=" + (s.Reason ?? "None"));
            return l;
        }
    }
}
