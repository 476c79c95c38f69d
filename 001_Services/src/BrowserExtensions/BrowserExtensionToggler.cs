/*
 * Turns browser extensions off and on through a per-user ExtensionInstallBlocklist value, and
 * decides which controls and messages a row shows. CantToggleReason checks a fixed order of cases
 * and gives the first that applies. SetOff uses it before it writes anything. Turning off adds one
 * HKCU value holding the id. Turning on deletes every HKCU value that holds it, then checks HKLM
 * for a machine entry that still blocks it. Each write goes through a rescue transaction made by
 * BeginRescue. The static IsManagedPc and PolicyRemoveNote choose the wording for a
 * force-installed extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services.Browsers;
using Services.Localization;
using Services.Rescue;

namespace Services.BrowserExtensions
{
    /// <summary>
    /// Turns a browser extension off or on through the browser's own policy: a per-user
    /// ExtensionInstallBlocklist value under the browser's policy key. Turning it back on deletes
    /// only the values this class would have written for that extension.
    /// </summary>
    public class BrowserExtensionToggler
    {
        /// <summary>
        /// Every blocklist read and write goes through this, so another IRegistryAccess can be set
        /// in its place.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();
        /// <summary>
        /// When null, BeginRescue returns null and switching runs without a rescue entry.
        /// </summary>
        public RescueCenter Rescue { get; set; }
        // Domain join information (netapi32), used by IsManagedPc.
        [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);
        /// <summary>
        /// Frees the name buffer that NetGetJoinInformation returns.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>The browser's policy key, or null when the browser can't be switched through policy.
        /// Comes from the catalog.</summary>
        public static string PolicyKey(string browser)
        {
            var b = Services.Browsers.BrowserCatalog.ByName(browser);
            // Null for a browser the catalog doesn't know or one with CanSwitch false, so the
            // toggler's key can differ from the remover's, which checks CanRemove.
            return b != null && b.CanSwitch ? b.PolicyKey : null;
        }

        /// <summary>The address of the browser's extensions page, "chrome://extensions" when unknown.</summary>
        public static string ExtensionsPage(string browser) => Services.Browsers.BrowserCatalog.ByName(browser)?.ExtensionsPage ?? "chrome://extensions";

        /// <summary>Which controls a row shows: Switch where the browser can be switched through policy,
        /// Remove where it can be removed or the browser is unknown.</summary>
        public static void Controls(BrowserDef b, out bool showSwitch, out bool showRemove)
        {
            showSwitch = b != null && b.CanSwitch;
            // An unknown browser (b null) shows Remove but not Switch.
            showRemove = b == null || b.CanRemove;
        }

        /// <summary>The reason this row can't be switched from here, or null when it can.</summary>
        public static string CantToggleReason(BrowserExtension e, bool blockedByUs)
        {
            // A null row gives "" rather than null, so callers read it as "can't switch".
            if (e == null) return "";
            var bd = Services.Browsers.BrowserCatalog.ByName(e.Browser);
            // Order matters: mail clients come first, then browsers switched on their own page, no
            // policy key, forced install, and turned off elsewhere. The first match wins.
            if (bd != null && bd.Mail) return Services.Localization.Loc.T("Engine.Ext.Toggle.Thunderbird");
            // Gecko browsers, and browsers that can't be switched, are switched on their own extensions page.
            if (bd != null && bd.ExtensionsPage != null)
                if (bd.Engine == BrowserEngine.Gecko || !bd.CanSwitch)
                    return Services.Localization.Loc.F("Engine.Ext.Toggle.InBrowserPage", e.Browser, bd.ExtensionsPage);
            // Reached for a browser without an extensions page whose policy key is missing.
            if (PolicyKey(e.Browser) == null) return Services.Localization.Loc.F("Engine.Ext.Toggle.InBrowser", e.Browser);
            if (e.ForcedByPolicy) return Services.Localization.Loc.T("Engine.Ext.Toggle.Forced");
            // Off, but not by our own blocklist entry: it was turned off elsewhere.
            if (!e.Enabled && !blockedByUs)
                return Services.Localization.Loc.F("Engine.Ext.Toggle.OffInBrowser", e.Browser, ExtensionsPage(e.Browser));
            // Null means the row can be switched here.
            return null;
        }

        /// <summary>The ids on this browser's install blocklist, from HKCU and HKLM, or HKCU only.</summary>
        public HashSet<string> BlockedIds(string browser, bool userOnly = false)
        {
            // The set ignores case, so "ABC" in HKCU and "abc" in HKLM count once.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pol = PolicyKey(browser); if (pol == null) return ids;
            foreach (var root in userOnly ? new[] { "HKCU" } : new[] { "HKCU", "HKLM" })
                foreach (var n in Registry.ValueNames(root, pol + @"\ExtensionInstallBlocklist"))
                {
                    // Values are trimmed, and non-string or blank values are skipped.
                    if (Registry.TryGet(root, pol + @"\ExtensionInstallBlocklist", n, out var v, out _) && v is string s && s.Trim().Length > 0) ids.Add(s.Trim());
                }
            return ids;
        }

        /// <summary>Turns this row's extension off or on through the browser's policy. Returns null on
        /// success, otherwise the reason it can't be switched from here.</summary>
        public string SetOff(BrowserExtension e, bool off) => SetOff(e, off, out _);

        /// <summary>Turns this row's extension off or on through the browser's policy. Returns null on
        /// success, otherwise the reason it can't be switched from here.</summary>
        /// <param name="blockedByMachinePolicy">Set when turning on removed the user's entries but a
        /// machine (HKLM) blocklist entry still holds the extension.</param>
        public string SetOff(BrowserExtension e, bool off, out bool blockedByMachinePolicy)
        {
            // Both outputs are reset first, so an early return never leaves a true from an earlier
            // call.
            blockedByMachinePolicy = false;
            LastBlockedByMachinePolicy = false;
            if (e == null) return "";
            var pol = PolicyKey(e.Browser);
            // Passing false means an extension that is already off is reported as off elsewhere.
            if (pol == null) return CantToggleReason(e, false);
            var blk = pol + @"\ExtensionInstallBlocklist";
            // Matches a value whose trimmed text equals the id, without case, under the given
            // hive.
            Func<string, string, bool> isThis = (root, n) => Registry.TryGet(root, blk, n, out var v, out _) && string.Equals(((v as string) ?? "").Trim(), e.Id, StringComparison.OrdinalIgnoreCase);
            // Only HKCU values count as this tool's own; HKLM entries are never deleted here.
            var ours = Registry.ValueNames("HKCU", blk).Where(n => isThis("HKCU", n)).ToList();
            if (off)
            {
                // Passing whether an own entry exists keeps a row that this tool turned off from
                // being reported as turned off in the browser.
                if (CantToggleReason(e, ours.Count > 0) is string why) return why;
                // Already off through an own entry, so no second value is added.
                if (ours.Count > 0) return null;                                           // already off
                // Smallest unused numeric value name.
                var allNames = Registry.ValueNames("HKCU", blk).ToList();
                // Example: with names "1" and "3", n stops at 2.
                int n = 1; while (allNames.Contains(n.ToString())) n++;
                // Back up before the write so the rescue entry can undo it.
                var tx = BeginRescue(e, true);
                tx?.BackupRegistryValue("HKCU", blk, n.ToString());
                Registry.Set("HKCU", blk, n.ToString(), e.Id, RegistryValueKind.String);
                // Wrote and Commit run only after the write succeeded; a throwing Set leaves the
                // transaction uncommitted.
                if (tx != null) { tx.Wrote(); tx.Commit(); }
                return null;
            }
            // With no own entry there is nothing to delete, so the result is whatever
            // CantToggleReason gives, which is null (success) for an enabled, switchable row.
            if (ours.Count == 0) return CantToggleReason(e, false);
            var txo = BeginRescue(e, false);
            // Every matching value is deleted, so duplicates with different names all go.
            foreach (var n in ours) { txo?.BackupRegistryValue("HKCU", blk, n); Registry.Delete("HKCU", blk, n); }
            if (txo != null) { txo.Wrote(); txo.Commit(); }
            // The user's entries are gone, but a machine policy may still block the extension.
            if (Enumerable.Any(Registry.ValueNames("HKLM", blk), n => isThis("HKLM", n))) { blockedByMachinePolicy = LastBlockedByMachinePolicy = true; return Services.Localization.Loc.F("Engine.Ext.Toggle.MachinePolicy", e.Browser); }
            // The extension is on and no machine entry holds it.
            return null;
        }

        /// <summary>Starts the rescue entry for turning the extension off or on; null without a rescue center.</summary>
        private RescueTransaction BeginRescue(BrowserExtension e, bool off)
        {
            if (Rescue == null) return null;
            // The How text names the browser this one shares its switch with, when it has one.
            var fam = BrowserCatalog.ByName(e.Browser)?.SharesSwitchWith ?? e.Browser;
            var t = Rescue.Begin("Startup", RescueTitle.Of(off ? "Engine.Rescue.Startup.Off.Extension" : "Engine.Rescue.Startup.On.Extension", e.Browser, e.Name ?? e.Id));
            t.How(RescueTitle.Of(off ? "Engine.Rescue.How.ExtensionOff" : "Engine.Rescue.How.ExtensionOn", fam));
            return t;
        }

        /// <summary>Set by the last SetOff when a machine policy (HKLM) still holds the extension's blocklist value.</summary>
        public bool LastBlockedByMachinePolicy { get; private set; }

        /// <summary>The note shown for an extension forced by policy, worded for a managed or a local PC; null otherwise.</summary>
        public static string PolicyRemoveNote(BrowserExtension e, bool managedPc)
        {
            // Null for a null row and for any extension not forced by policy, whatever managedPc
            // is.
            if (e == null || !e.ForcedByPolicy)
                return null;
            return managedPc
                ? Loc.T("Engine.Ext.PolicyNote.Managed")
                : Loc.T("Engine.Ext.PolicyNote.Local");
        }

        /// <summary>True when the PC is joined to a domain, or has an MDM enrollment with a UPN under
        /// HKLM\SOFTWARE\Microsoft\Enrollments.</summary>
        public static bool IsManagedPc()
        {
            // The buffer is freed only when the call returned 0. A status of 3 makes the PC count
            // as managed at once.
            try                                                                  // domain join status 3 = joined to a domain
            { if (NetGetJoinInformation(null, out var buf, out var st) == 0) { NetApiBufferFree(buf); if (st == 3) return true; } }
            catch (Exception) { }
            try
            {
                // Any enrollment subkey with a non-empty UPN value makes the PC count as managed;
                // a missing Enrollments key skips this check.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                    if (k != null) foreach (var n in k.GetSubKeyNames())
                            using (var sk = k.OpenSubKey(n)) { var upn = sk?.GetValue("UPN") as string; if (upn != null && upn.Length > 0) return true; }
            }
            catch (Exception) { }
            // Also reached when both checks threw.
            return false;
        }
    }
}
