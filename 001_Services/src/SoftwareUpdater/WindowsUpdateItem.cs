/*
 * Holds the outcome of one Windows Update scan: the updates still waiting and the state the scan
 * ended in, plus figures a banner can read. WindowsUpdateScan owns a list of WindowsUpdateItem,
 * and its security figures are recomputed from that list on every read, so they follow later edits
 * to Waiting. The two factory methods build scans with no items. A not-checked scan whose reason
 * is StillChecking marks a scan that is still under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.SoftwareUpdater
{
    /// <summary>
    /// One Windows Update waiting on this PC.
    /// </summary>
    public sealed class WindowsUpdateItem
    {
        public string UpdateId { get; set; }
        public string Title { get; set; }

        /// <summary>KB numbers, e.g. "5036616". Normally exactly one, but an update
        /// may carry several.</summary>
        public List<string> KbIds { get; set; } = new List<string>();

        /// <summary>MSRC severity – "Critical", "Important", "Moderate", "Low", or blank.</summary>
        public string MsrcSeverity { get; set; }

        public bool BrowseOnly { get; set; }
        public bool IsDownloaded { get; set; }
        public bool RebootRequired { get; set; }
        public int Type { get; set; } = 1;
        public List<string> CategoryIds { get; set; } = new List<string>();

        /// <summary>When Microsoft published it.</summary>
        public DateTime? Released { get; set; }

        /// <summary>
        /// Not stored: each read asks WindowsUpdates.IsSecurity about this item, so a change to its
        /// fields shows up at once.
        /// </summary>
        public bool IsSecurity { get { return WindowsUpdates.IsSecurity(this); } }

        /// <summary>First KB, for display. Null when the update carried none.</summary>
        public string Kb
        {
            get
            {
                // Blank entries are skipped, and any leading K or B letters in either case are
                // stripped before one prefix is added, so "5036616", " kb5036616" and "KB5036616"
                // all read "KB5036616".
                return KbIds.Where(k => !string.IsNullOrWhiteSpace(k))
                    .Select(k => "KB" + k.Trim().TrimStart('K', 'B', 'k', 'b'))
                    .FirstOrDefault();
            }
        }
    }

    /// <summary>What the customer's Windows still wants.</summary>
    public sealed class WindowsUpdateScan
    {
        /// <summary>
        /// The scan hasn't come back yet. A banner must treat this as nothing
        /// known, not as "compliant".
        /// </summary>
        public const string StillChecking = "StillChecking";

        public WindowsUpdateState State { get; set; }

        public string Reason { get; set; }

        /// <summary>A restart Windows already has queued.</summary>
        public int PendingRestart { get; set; }

        public List<WindowsUpdateItem> Waiting { get; set; } = new List<WindowsUpdateItem>();
        public DateTime CheckedUtc { get; set; }

        public int SecurityCount { get { return Waiting.Count(w => w.IsSecurity); } }
        public DateTime? OldestSecurityReleased
        {
            get
            {
                // With no dated security update, DefaultIfEmpty supplies default(DateTime) so that
                // Min does not throw; that placeholder is then turned into null.
                var oldest = Waiting.Where(w => w.IsSecurity && w.Released.HasValue)
                    .Select(w => w.Released.Value).DefaultIfEmpty().Min();
                return oldest == default(DateTime) ? (DateTime?)null : oldest;
            }
        }

        /// <summary>Never scanned, or the scan did not happen. Not compliant.</summary>
        public static WindowsUpdateScan NotChecked(string reason)
        {
            // CheckedUtc records when this object was built, since no scan took place.
            return new WindowsUpdateScan { State = WindowsUpdateState.NotChecked, Reason = reason, CheckedUtc = DateTime.UtcNow };
        }

        /// <summary>The scan hasn't come back yet.</summary>
        public bool IsStillChecking { get { return State == WindowsUpdateState.NotChecked && Reason == StillChecking; } }

        public static WindowsUpdateScan Off() { return new WindowsUpdateScan { State = WindowsUpdateState.Off, CheckedUtc = DateTime.UtcNow }; }
    }
}
