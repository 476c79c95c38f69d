/*
 * Removes a browser extension by writing the browser's own policy registry values, and records
 * each change so it can be undone. Remove looks the browser up in the catalog. A browser without a
 * usable policy key gets only a message. Otherwise Remove opens a rescue transaction and sends the
 * work to RemoveChromium or RemoveFirefox by engine. Both back up each registry value before they
 * write or delete it, through the shared Registry and the transaction. The transaction is always
 * committed at the end, even when a step throws.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Browsers;
using Services.Localization;
using Services.Rescue;

namespace Services.BrowserExtensions
{
    /// <summary>
    /// Removes a browser extension through the browser's own policy configuration.
    /// Chromium browsers get the extension id added to their ExtensionInstallBlocklist, and any
    /// force-install or external-extension entries for it are deleted. Firefox gets
    /// installation_mode "blocked" in its ExtensionSettings policy.
    /// Browsers without a policy key get a message telling the user to remove the extension in the browser.
    /// </summary>
    public class BrowserExtensionRemover
    {
        /// <summary>
        /// When null, nothing is recorded: every transaction call below is null-conditional, so
        /// removal still runs without a rescue entry.
        /// </summary>
        public RescueCenter Rescue { get; set; }
        /// <summary>When set, the rescue entry is titled as a startup item instead of as an extension.</summary>
        public bool StartupTitle { get; set; }

        /// <summary>The browser's policy key, or null when the browser can't be handled through policy.</summary>
        public static string PolicyKey(string browser)
        {
            // Null for a browser the catalog doesn't know, or one whose CanRemove is false; Remove
            // treats null as "handle it in the browser".
            var b = Services.Browsers.BrowserCatalog.ByName(browser);
            return b != null && b.CanRemove ? b.PolicyKey : null;
        }

        /// <summary>Extra external-extension roots the browser reads. A browser that shares its switch with
        /// another one uses that browser's roots. The roots come from the catalog.</summary>
        private static string[] ExternalKeys(string browser)
        {
            var b = Services.Browsers.BrowserCatalog.ByName(browser);
            // Follows SharesSwitchWith only one step; if that name isn't in the catalog, b becomes
            // null and the result is an empty array.
            if (b?.SharesSwitchWith != null) b = Services.Browsers.BrowserCatalog.ByName(b.SharesSwitchWith);
            return b?.ExternalKeys ?? new string[0];
        }
        /// <summary>
        /// All reads and writes go through this, so another IRegistryAccess can be set in its
        /// place.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();

        /// <summary>
        /// Done stays false when nothing was written; Message is set in both cases.
        /// </summary>
        public class Result { public bool Done; public string Message; }

        public Result Remove(BrowserExtension e)
        {
            var pol = PolicyKey(e.Browser);
            var b = BrowserCatalog.ByName(e.Browser);
            // No policy key: tell the user to remove it in the browser, pointing at its extensions page when known.
            if (pol == null)
                return new Result { Message = b?.ExtensionsPage != null ? Services.Localization.Loc.F("Engine.Ext.RemoveInBrowser", e.Browser, b.ExtensionsPage) : Services.Localization.Loc.F("Engine.Ext.Toggle.InBrowser", e.Browser) };
            // A Gecko browser is titled as an add-on and anything else as an extension, and a
            // missing Name falls back to the Id.
            var tx = Rescue?.Begin("Browser extension", StartupTitle ? RescueTitle.Of(b?.Engine == BrowserEngine.Gecko ? "Engine.Rescue.Startup.Removed.Addon" : "Engine.Rescue.Startup.Removed.Extension", e.Browser, e.Name ?? e.Id) : RescueTitle.Of("Engine.Rescue.ExtensionRemoved", e.Name ?? e.Id, e.Browser));
            tx?.How(RescueTitle.Of(b?.Engine == BrowserEngine.Gecko ? "Engine.Rescue.How.AddonRemoved" : "Engine.Rescue.How.ExtensionRemoved", e.Browser));
            try
            {
                // Any engine other than Gecko, including an unknown browser entry, goes the
                // Chromium way.
                if (b?.Engine == BrowserEngine.Gecko) RemoveFirefox(e, pol, tx); else RemoveChromium(e, pol, tx);
                // Reached only when the removal didn't throw, so a failed removal commits its
                // backups without being marked as written.
                tx?.Wrote(); tx?.Note(Services.Localization.Loc.T("Engine.Ext.RemoveStep"));
                return new Result { Done = true, Message = Services.Localization.Loc.F("Engine.Ext.Removed", e.Browser) };
            }
            finally { tx?.Commit(); }
        }

        /// <summary>Chromium family: adds the id to the user's ExtensionInstallBlocklist, then drops the
        /// force-install entries and external-extension values that name it.</summary>
        private void RemoveChromium(BrowserExtension e, string pol, RescueTransaction tx)
        {
            var blocklist = pol + @"\ExtensionInstallBlocklist";
            // The names are copied to a list because they are searched twice, for the duplicate
            // check and for a free name.
            var existing = Registry.ValueNames("HKCU", blocklist).ToList();
            // Adds nothing when some value already holds this id, compared without case, so
            // running Remove twice doesn't make a second entry.
            if (!existing.Any(n => { object v; RegistryValueKind k; return Registry.TryGet("HKCU", blocklist, n, out v, out k) && string.Equals(v as string, e.Id, StringComparison.OrdinalIgnoreCase); }))
            {
                // Smallest unused numeric value name.
                int i = 1;
                while (existing.Contains(i.ToString())) i++;
                // Back up before the write so the rescue entry can undo it.
                tx?.BackupRegistryValue("HKCU", blocklist, i.ToString());
                // Example: with values named "1", "2" and "4", the loop stops at 3, and "3" gets
                // the id.
                Registry.Set("HKCU", blocklist, i.ToString(), e.Id, RegistryValueKind.String);
            }
            // ExtensionInstallForcelist values are "id;update-url": drop the entries that name this
            // extension, in both hives.
            foreach (var root in new[] { "HKCU", "HKLM" })
            {
                // The same key path is checked under HKCU first and then HKLM.
                string forcelist = pol + @"\ExtensionInstallForcelist";
                foreach (var name in Registry.ValueNames(root, forcelist).ToList())
                {
                    object v; RegistryValueKind k;
                    if (!Registry.TryGet(root, forcelist, name, out v, out k)) continue;
                    string entry = ((v as string) ?? "").Split(';')[0].Trim();
                    if (entry.Equals(e.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        tx?.BackupRegistryValue(root, forcelist, name);
                        // Only the matching values are deleted; other force-installed extensions
                        // stay listed.
                        Registry.Delete(root, forcelist, name);
                    }
                }
            }
            // External-extension entries for this id, in both hives.
            foreach (var ext in ExternalKeys(e.Browser))
            {
                string external = ext + @"\" + e.Id;
                // Every value under the subkey named after the id is backed up and deleted, first
                // in HKLM and then in HKCU.
                foreach (var name in Registry.ValueNames("HKLM", external).ToList())
                { tx?.BackupRegistryValue("HKLM", external, name); Registry.Delete("HKLM", external, name); }
                foreach (var name in Registry.ValueNames("HKCU", external).ToList())
                { tx?.BackupRegistryValue("HKCU", external, name); Registry.Delete("HKCU", external, name); }
            }
        }

        /// <summary>Firefox: sets installation_mode "blocked" wherever a per-extension ExtensionSettings
        /// key already holds a mode, and merges {"installation_mode":"blocked"} for the id into the
        /// user's ExtensionSettings JSON value.</summary>
        private void RemoveFirefox(BrowserExtension e, string pol, RescueTransaction tx)
        {
            // Only hives where the per-extension key already has an installation_mode are changed;
            // nothing new is created here.
            foreach (var hive in new[] { "HKLM", "HKCU" })
            {
                string key = pol + @"\ExtensionSettings\" + e.Id;
                if (Registry.TryGet(hive, key, "installation_mode", out var curMode, out _))
                { tx?.BackupRegistryValue(hive, key, "installation_mode"); Registry.Set(hive, key, "installation_mode", "blocked", RegistryValueKind.String); }
            }

            // Merge into the existing HKCU ExtensionSettings JSON rather than replacing other entries.
            // Malformed data is treated as empty.
            JObject ext;
            // If the value isn't a string, "{}" is parsed. If parsing throws, the object starts
            // empty, and the later write then holds only this id.
            try { ext = Registry.TryGet("HKCU", pol, "ExtensionSettings", out var v, out _) ? JObject.Parse((v as string) ?? "{}") : new JObject(); }
            catch (Exception) { ext = new JObject(); }
            // Any settings already stored for this id are replaced by the single blocked mode.
            ext[e.Id] = new JObject { ["installation_mode"] = "blocked" };
            tx?.BackupRegistryValue("HKCU", pol, "ExtensionSettings");
            // Written as compact JSON, e.g. {"some-id":{"installation_mode":"blocked"}} when
            // nothing else was stored.
            Registry.Set("HKCU", pol, "ExtensionSettings", ext.ToString(Newtonsoft.Json.Formatting.None), RegistryValueKind.String);
        }
    }
}
