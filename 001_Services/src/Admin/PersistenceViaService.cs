/*
 * Sends machine-wide startup-entry removals from the unelevated client to the service and, on the
 * service side, turns each request back into an item from the service's own scan before removing
 * it. On the client, ServiceCanRemove decides whether to offer removal, and Remove sends only the
 * hash that Id builds. In the service, Handle looks that hash up in a cached scan, checks the item
 * again and removes it with a Rescue Center backup. The cached table and its timestamp are shared
 * static state guarded by Gate, and every outside effect goes through the replaceable delegates.
 * SpywareViaService decides which data rows still need admin rights in the interactive process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Services.NetworkSettings;
using Services.Persistence;
using Services.Rescue;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// Persistence entries removed THROUGH the service. Only the machine-wide
    /// ones: the per-user ones run as the person, and the tool runs as a
    /// service account that has no profile to clean.
    ///
    /// What crosses below is an ID, never a command line. We scan, keep
    /// the items we found, and change only one we found.
    /// </summary>
    public static class PersistenceViaService
    {
        /// <summary>Asked once per removal; swapped in tests.</summary>
        public static Func<bool> Active = delegate
        {
            // True only in an unelevated client process; inside the service, or in a process that
            // is already elevated, the channel is not used.
            return !AdminChannel.InService && !UacUtils.IsProcessElevated;
        };

        public static Func<AdminRequest, AdminResponse> Send = delegate(AdminRequest r)
        {
            return AdminChannel.Send(r);
        };

        /// <summary>Scans in the serviceable group, for real.</summary>
        public static Func<List<PersistenceItem>> ScanItems = delegate
        {
            return new PersistenceScanner().Scan();
        };

        /// <summary>One item, removed, for real, in the service's account.</summary>
        public static Func<PersistenceItem, RescueCenter, FixResult> RemoveItem = delegate(PersistenceItem i, RescueCenter rc)
        {
            return new PersistenceScanner().RemoveChecked(i, rc);
        };

        /// <summary>
        /// If this returns null, Handle fails without touching the entry.
        /// </summary>
        public static Func<RescueCenter> MakeRescue = delegate { return new RescueCenter(null); };

        public static Func<DateTime> Now = delegate { return DateTime.UtcNow; };

        /// <summary>
        /// A cached scan this old or older is replaced before any lookup.
        /// </summary>
        private static readonly TimeSpan Fresh    = TimeSpan.FromMinutes(10);
        /// <summary>
        /// An unknown ID triggers at most one extra scan per this interval, so repeated unknown IDs
        /// cannot force a scan on every request.
        /// </summary>
        private static readonly TimeSpan MinRescan = TimeSpan.FromSeconds(60);
        private static readonly object Gate = new object();

        /// <summary>
        /// The service-side scan keyed by Id. It is null until the first request or after
        /// ForgetResults, and it is read and replaced only under Gate.
        /// </summary>
        private static Dictionary<string, PersistenceItem> _results;
        private static DateTime _scannedAt;

        /// <summary>
        /// What names one entry, and nothing else: not its state, not its note.
        /// A clsid is part of the identity: two COM servers filed under one
        /// name are not the same entry.
        /// </summary>
        public static string Id(PersistenceItem i)
        {
            if (i == null)
                return null;
            // Each field is trimmed and upper-cased, so case or spacing changes keep the same ID,
            // and a null field becomes empty. The \x1F separator keeps neighbouring fields apart,
            // so ("AB","C") and ("A","BC") give different handles.
            string handle = string.Join("\x1F", new string[]
            {
                i.Category, i.RegRoot, i.RegKey, i.RegValue,
                i.TaskName, i.ServiceName, i.WmiPath, i.Command, i.FilePath
            }.Select(delegate(string s) { return (s ?? "").Trim().ToUpperInvariant(); }).ToArray());
            // These are appended only when set, so an item without a key tree or clsid hashes the
            // plain field list alone.
            if (i.RegKeyTree != null)
                handle += "\x1FKEY=" + i.RegKeyTree.Trim().ToUpperInvariant();
            if (i.Clsid != null)
                handle += "\x1FCLSID=" + i.Clsid.Trim().ToUpperInvariant();
            // The result is the SHA-256 digest as 64 lowercase hex characters, which is the form
            // Handle accepts.
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(handle)).Select(delegate(byte b) { return b.ToString("x2"); }).ToArray());
        }

        /// <summary>
        /// HKLM (and HKCR, which reads through to HKLM) needs the service; a
        /// per-user or per-file entry stays in the interactive part of the tool.
        /// </summary>
        public static bool IsMachineWide(PersistenceItem i)
        {
            if (i == null)
                return false;
            // An item with a registry key is decided by its root alone. For example, an HKCU value
            // is not machine-wide even if it also names a task.
            if (i.RegKey != null)
                return string.Equals(i.RegRoot, "HKLM", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(i.RegRoot, "HKCR", StringComparison.OrdinalIgnoreCase);

            if (PersistenceScanner.IsKeyRegistration(i))
                return true;
            if (PersistenceScanner.IsShellExtension(i))
                return true;

            // Scheduled tasks, services and WMI entries count as machine-wide.
            return i.TaskName != null || i.ServiceName != null || i.WmiPath != null;
        }

        /// <summary>The Remove button.</summary>
        public static bool ServiceCanRemove(PersistenceItem i)
        {
            // Active is consulted only after the item itself qualifies.
            return i != null && IsMachineWide(i) && PersistenceScanner.HasRemoval(i) && Active();
        }

        public static FixResult Remove(PersistenceItem item)
        {
            if (item == null || !IsMachineWide(item))
                return null;
            AdminResponse r;
            try
            {
                r = Send(new AdminRequest { Command = "RemovePersistence", Name = Id(item) });
            }
            catch (Exception)
            {
                r = null;
            }
            // A null result means the service did not handle the item: either the channel threw or
            // it gave no reply. A reply with Ok false becomes a Failed result that carries the
            // service's message.
            if (r == null)
                return null;
            return r.Ok ? FixResult.Ok() : FixResult.Not(CleanSkipReason.Failed, r.Message);
        }

        /// <summary>Backup and record made by the service itself, then the change.</summary>
        public static AdminResponse Handle(string id)
        {
            // Lowercased so an upper-case hex ID still matches the dictionary, which compares
            // ordinally.
            id = (id ?? "").Trim().ToLowerInvariant();
            // Anything other than exactly 64 hex digits is rejected before the lock or any scan.
            if (id.Length != 64 || id.Any(delegate(char c) { return !Uri.IsHexDigit(c); }))
                return AdminResponse.Denied("not an item ID");

            PersistenceItem item;
            lock (Gate)
            {
                // An item's ID is only valid for the scan that produced it.
                // Re-scan once if the scan is too old or the ID is not in it.
                bool scanned = false;
                // Example: with a scan taken at 0:00, a request at 0:10:00 or later rebuilds the
                // table first.
                if (_results == null || Now() - _scannedAt >= Fresh)
                {
                    Scan();
                    scanned = true;
                }
                // Example: with a scan at 0:00, an unknown ID at 0:00:30 is denied without
                // rescanning, while at 0:05 it causes one rescan. This branch is skipped when the
                // branch above has just scanned.
                if (!_results.TryGetValue(id, out item) && !scanned && Now() - _scannedAt >= MinRescan)
                {
                    Scan();
                    _results.TryGetValue(id, out item);
                }
                // On the way out, so one choice changes once: a second request
                // for the same ID is refused.
                if (item != null)
                    _results.Remove(id);
            }
            if (item == null)
                return AdminResponse.Denied("not in the service's own scan");

            // The resolved item again, on the service's own rules. Nothing
            // decides from what came over the pipe.
            if (!IsMachineWide(item))
                return AdminResponse.Denied("not a machine-wide entry");
            // The service's own rating decides; a client cannot ask for an entry the scan
            // considers harmless.
            if (!item.IsIssue)
                return AdminResponse.Denied("the service's own scan doesn't rate it as a problem");
            if (!PersistenceScanner.HasRemoval(item))
                return AdminResponse.Denied("no automatic removal for this entry");

            RescueCenter rc = MakeRescue();
            if (rc == null)
                return AdminResponse.Failed("no Rescue Center backup: left in place");
            // The Done flag of the result decides success; otherwise the result's text becomes the
            // failure message.
            FixResult r = RemoveItem(item, rc);
            return r.Done ? AdminResponse.Success("removed") : AdminResponse.Failed(r.ToString());
        }

        /// <summary>Tests.</summary>
        internal static void ForgetResults()
        {
            lock (Gate)
            {
                _results = null;
            }
        }

        private static Dictionary<string, PersistenceItem> Scan()
        {
            var dict = new Dictionary<string, PersistenceItem>(StringComparer.Ordinal);
            // A null scan gives an empty table, and for duplicate IDs the first item wins.
            foreach (PersistenceItem i in ScanItems() ?? new List<PersistenceItem>())
            {
                string id = Id(i);
                if (id != null && !dict.ContainsKey(id))
                    dict[id] = i;
            }
            // Replaces the whole table and timestamp together; only Handle calls this, inside the
            // lock.
            _results = dict;
            _scannedAt = Now();
            return dict;
        }
    }

    /// <summary>Network, system settings and administrative shares through the service.</summary>
    public static class SpywareViaService
    {
        public static Func<bool> Active = delegate
        {
            return !AdminChannel.InService && !UacUtils.IsProcessElevated;
        };

        public static Func<AdminRequest, AdminResponse> Send = delegate(AdminRequest r)
        {
            return AdminChannel.Send(r);
        };

        /// <summary>Tests; production asks the service.</summary>
        public static Func<bool> ServiceUp = delegate
        {
            // Any reply, even a failing one, counts as up; a null reply or an exception counts as
            // down.
            try
            {
                return AdminChannel.Send(new AdminRequest { Command = "Ping" }) != null;
            }
            catch (Exception)
            {
                return false;
            }
        };

        /// <summary>No finding kind goes through the service.</summary>
        public static bool IsServiceKind(NetFinding f)
        {
            return false;
        }

        /// <summary>The per-user entries stay in the interactive process.</summary>
        public static bool IsMachineWide(NetFinding f)
        {
            if (f == null)
                return false;
            // The kind is compared without regard to case, and a null or unknown kind counts as
            // per-user.
            switch ((f.FixKind ?? "").ToLowerInvariant())
            {
                case "dns":
                case "hosts":
                case "winhttp":
                    return true;
                // A certificate is machine-wide unless it is in the CurrentUser store, and only if
                // it has a thumbprint.
                case "cert":
                    return !string.Equals(f.StoreLocation, "CurrentUser", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(f.Thumbprint);
                case "policy":
                    string root = f.Root ?? "";
                    // A policy with no root counts as machine-wide only when it names a key.
                    if (root.Length == 0)
                        return !string.IsNullOrEmpty(f.Key);
                    // Both the short and the full hive spelling are accepted.
                    return root.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)
                        || root.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>The Fix button.</summary>
        public static bool ServiceCanFix(NetFinding f)
        {
            return IsServiceKind(f) && Active();
        }

        public static FixResult Fix(NetFinding f)
        {
            return null;
        }

        /// <summary>
        /// True when the data row needs admin rights and the service isn't
        /// going to provide them. Per-user rows are NOT admin-gated: they run
        /// as the person, by design. When the service is up, a machine-wide
        /// entry it can remove is not admin-gated either.
        /// </summary>
        public static bool NeedsAdmin(object data, bool serviceUp)
        {
            var item = data as PersistenceItem;
            if (item != null)
            {
                string root = (item.RegRoot ?? "").ToUpperInvariant();
                // Per-user registry rows never need admin, whatever the service state.
                if (root == "HKCU" || root.StartsWith("HKEY_CURRENT_USER", StringComparison.Ordinal))
                    return false;
                // With the service up, a removable machine-wide entry goes through
                // PersistenceViaService instead of elevation.
                if (serviceUp && PersistenceViaService.IsMachineWide(item)
                    && PersistenceScanner.HasRemoval(item))
                    return false;
                // Every other category not cleared above needs admin; the category is compared
                // exactly.
                if (item.Category != "Startup folders")
                    return true;
                try
                {
                    // A startup-folder entry needs admin only when it sits under the all-users
                    // Startup folder, and a failed folder lookup counts as needing admin.
                    string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                    return common.Length > 0 && (item.Location ?? "").StartsWith(common, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception) { return true; }
            }
            var net = data as NetFinding;
            if (net != null)
            {
                string kind = (net.FixKind ?? "").ToLowerInvariant();
                // Proxy and PAC findings never need admin.
                if (kind == "proxy" || kind == "pac")
                    return false;
                if (kind == "policy" && !IsMachineWide(net))
                    return false;
                if (kind == "cert" && !IsMachineWide(net))
                    return false;
                // IsServiceKind answers false for every finding, so a network row that reaches
                // this line needs admin whatever serviceUp says.
                return !serviceUp || !IsServiceKind(net);
            }
            return false;
        }
    }
}
