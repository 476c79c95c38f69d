/*
 * Reviews Windows security settings and turns them into a list of SecurityCheckItem results, each
 * with a category, a status, a severity and sometimes a repair action. Each of the three areas
 * follows the same path: a reader gathers raw state from WMI, the firewall COM policy object or
 * the HKLM registry, and a separate Evaluate method maps that state to items without touching the
 * system. The readers turn every failure into null, and the evaluators treat null as "couldn't
 * tell" and give it Info severity instead of guessing. RunAll chains the three Check methods, and
 * the repair methods act on the Repair kinds that the evaluators assign.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using Services.Interfaces;
using Services.Localization;
using Services.Utils;

namespace Services.SecurityChecks
{
    /// <summary>
    /// Checks security state du Windows :
    /// - Antivirus states (SecurityCenter2 AntivirusProduct / WMI).
    /// - Windows Firewall (3 profiles : Domain/Private/Public). Readings via the COM
    ///   INetFwPolicy2 interface (fallback to registry if it isn't available).
    /// - Security holes : UAC, Windows Update auto-update, last update, RDP,
    ///   AutoPlay, Guest account.
    /// Pure and testable part of EVERY check (the evaluation functions) is separate from
    /// the WMI/registry/global readings.
    /// </summary>
    public static class SecurityCheckService
    {
        // Category labels.
        public const string AntivirusCategory = "Antivirus";
        /// <summary>
        /// These labels fill each item's Category, and AntivirusCategory also serves as the Id of
        /// the summary antivirus items.
        /// </summary>
        public const string FirewallCategory = "Firewall";
        public const string SecurityHolesCategory = "Security Holes";

        /// <summary>The 3 firewall profiles : Domain=1, Private=2, Public=4.</summary>
        public static readonly int[] FirewallProfiles = { 1, 2, 4 };

        #region Antivirus

        /// <summary>A Security Center product (antivirus or firewall).</summary>
        public class AntivirusProduct
        {
            public string Name;
            public bool Enabled;
            public bool UpToDate;
            /// <summary>
            /// The raw productState is kept next to the flags decoded from it, so the bits stay
            /// available after decoding.
            /// </summary>
            public uint ProductState;
        }

        /// <summary>
        /// SecurityCenter2 AntivirusProduct productState : the significant bits are
        /// - REMEDIATION (bit 4) : 0 = up-to-date.
        /// - SCANNER     (bit 12) : 1 = enabled.
        /// </summary>
        public static void DecodeProductState(uint state, out bool enabled, out bool upToDate)
        {
            // Bit 12 decides Enabled. For example, state 4096 (only bit 12 set) decodes as enabled
            // and up to date, and 4112 (bits 12 and 4 set) decodes as enabled but out of date.
            enabled = (state >> 12 & 1) == 1;
            // A cleared bit 4 means up to date, so a state of 0 decodes as disabled but up to
            // date.
            upToDate = (state >> 4 & 1) == 0;
        }

        /// <summary>SecurityCenter2 AntivirusProduct list (null if the Security Center isn't available).</summary>
        public static List<AntivirusProduct> GetAntivirusProducts()
        {
            // The null or empty distinction from GetSecurityCenterProducts is passed through
            // unchanged, because EvaluateAntivirus depends on it.
            return GetSecurityCenterProducts("AntiVirusProduct");
        }

        /// <summary>
        /// Shared by the antivirus and firewall readers. It returns null when the query gives no
        /// result set or throws, and an empty list when Security Center answered but listed no
        /// products.
        /// </summary>
        private static List<AntivirusProduct> GetSecurityCenterProducts(string wmiClass)
        {
            try
            {
                var result = new List<AntivirusProduct>();
                List<Dictionary<string, object>> rows = Wmi.Query(
                    @"root\SecurityCenter2",
                    "SELECT displayName, productState FROM " + wmiClass);
                // A null row set is read as Security Center being absent. An empty set is not, and
                // it goes on to produce an empty list.
                if (rows == null)
                {
                    return null;  // Security Center not available.
                }

                foreach (Dictionary<string, object> row in rows)
                {
                    // A missing productState becomes 0, and DecodeProductState turns 0 into
                    // disabled and up to date.
                    var state = Convert.ToUInt32(Wmi.Val(row, "productState") ?? 0);
                    bool enabled, upToDate;
                    DecodeProductState(state, out enabled, out upToDate);
                    // A product with no string displayName still gets an item, named by the
                    // Av.Unnamed key.
                    result.Add(new AntivirusProduct
                    {
                        Name = Wmi.Val(row, "displayName") as string ?? Loc.T("Engine.Security.Av.Unnamed"),
                        ProductState = state,
                        Enabled = enabled,
                        UpToDate = upToDate
                    });
                }

                return result;
            }
            catch (Exception)
            {
                // Any WMI or conversion exception is treated the same as Security Center being
                // unavailable, so callers see null and never the exception.
                return null;
            }
        }

        /// <summary>Computes the antivirus items (reads SecurityCenter2, then evaluates).</summary>
        public static List<SecurityCheckItem> CheckAntivirus()
        {
            // Reading and evaluating are kept apart so that EvaluateAntivirus can be called with a
            // hand-built product list.
            return EvaluateAntivirus(GetAntivirusProducts());
        }

        /// <summary>
        /// Pur : evaluates an antivirus product list (null = Security Center not
        /// available). An enabled AV that isn't up to date produces a warning.
        /// </summary>
        public static List<SecurityCheckItem> EvaluateAntivirus(List<AntivirusProduct> products)
        {
            // The three outcomes are: one Info item when the list is null, one Critical item when
            // it is empty, and otherwise one item per product plus an optional summary item.
            var items = new List<SecurityCheckItem>();

            // With null there is no data at all, so the result is Info and carries no Repair.
            if (products == null)
            {
                items.Add(new SecurityCheckItem
                {
                    Category = AntivirusCategory,
                    Id = AntivirusCategory,
                    Name = Loc.T("Engine.Security.Av.Name"),
                    CurrentStatus = Loc.T("Engine.Security.Av.NoSecurityCenter"),
                    RecommendedStatus = Loc.T("Engine.Security.Av.Recommended"),
                    Severity = SecuritySeverity.Info
                });
                return items;
            }

            // Security Center answered but lists no antivirus, so this is Critical with a repair
            // that opens Windows Security.
            if (products.Count == 0)
            {
                items.Add(new SecurityCheckItem
                {
                    Category = AntivirusCategory,
                    Id = AntivirusCategory,
                    Name = Loc.T("Engine.Security.Av.Name"),
                    CurrentStatus = Loc.T("Engine.Security.Av.None"),
                    RecommendedStatus = Loc.T("Engine.Security.Av.Recommended"),
                    Severity = SecuritySeverity.Critical,
                    Repair = SecurityRepair.OpenWindowsSecurity
                });
                return items;
            }

            // Windows Defender notes the OTHER products' state : when another AV is active,
            // it switches to passive mode and flags it disabled even though it IS protected.
            bool anyEnabled = products.Any(p => p.Enabled);

            // Each product is judged by its own flags first. The fleet-wide anyEnabled flag only
            // matters for products that are off.
            foreach (AntivirusProduct product in products)
            {
                var item = new SecurityCheckItem
                {
                    Category = AntivirusCategory,
                    Name = product.Name,
                    RecommendedStatus = Loc.T("Engine.Security.Av.OnUpToDate")
                };
                // The branch order matters. Enabled and up to date gives Ok. Enabled but stale
                // gives Warning. Off while another product is on gives Ok. Off with nothing
                // enabled gives Critical or Warning.
                if (product.Enabled && product.UpToDate)
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Av.OnUpToDate");
                    item.Severity = SecuritySeverity.Ok;
                }
                else if (product.Enabled)
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Av.OnOutOfDate");
                    item.Severity = SecuritySeverity.Warning;
                    item.Repair = SecurityRepair.OpenWindowsSecurity;
                }
                else if (anyEnabled)
                {
                    // A disabled product is acceptable while some other listed product is enabled.
                    item.CurrentStatus = Loc.T("Engine.Security.Av.OffOtherOn");
                    item.Severity = SecuritySeverity.Ok;
                }
                else
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Status.Off");
                    // When the only product is off, its own item is Critical. When several
                    // products are all off, each one is a Warning and the summary item added below
                    // carries the Critical severity.
                    item.Severity = products.Count == 1 ? SecuritySeverity.Critical : SecuritySeverity.Warning;
                    item.Repair = SecurityRepair.OpenWindowsSecurity;
                }

                items.Add(item);
            }

            // This fires only when two or more products exist and none is enabled. It is inserted
            // at index 0 so the overall verdict comes before the per-product items.
            if (!anyEnabled && products.Count > 1)
            {
                items.Insert(0, new SecurityCheckItem
                {
                    Category = AntivirusCategory,
                    Id = AntivirusCategory,
                    Name = Loc.T("Engine.Security.Av.Name"),
                    CurrentStatus = Loc.T("Engine.Security.Av.NoneOn"),
                    RecommendedStatus = Loc.T("Engine.Security.Av.Recommended"),
                    Severity = SecuritySeverity.Critical,
                    Repair = SecurityRepair.OpenWindowsSecurity
                });
            }

            return items;
        }

        #endregion

        #region Firewall

        /// <summary>Name of the firewall profile (INetFwPolicy2 WindowsFirewall index).</summary>
        public static string ProfileName(int profile)
        {
            // These fixed English names go into item Ids and log messages, so they stay the same
            // whatever the user's language. Unknown values become "Profile N".
            switch (profile)
            {
                case 1:
                    return "Domain network";
                case 2:
                    return "Private network";
                case 4:
                    return "Public network";
                default:
                    return "Profile " + profile;
            }
        }

        /// <summary>User-facing text of a firewall profile (shown in the items).</summary>
        public static string ProfileText(int profile)
        {
            // This is the user-facing counterpart of ProfileName, and it goes into item Name.
            // Unknown profiles use the formatted Fw.Profile key with the number.
            switch (profile)
            {
                case 1:
                    return Loc.T("Engine.Security.Fw.Domain");
                case 2:
                    return Loc.T("Engine.Security.Fw.Private");
                case 4:
                    return Loc.T("Engine.Security.Fw.Public");
                default:
                    return Loc.F("Engine.Security.Fw.Profile", profile);
            }
        }

        /// <summary>
        /// State (enabled/not) of the 3 Windows Firewall profiles, via the COM interface
        /// INetFwPolicy2 ; fallback to the registry if the COM isn't available.
        /// null = couldn't tell (neither COM nor registry).
        /// </summary>
        public static Dictionary<int, bool?> GetWindowsFirewallState()
        {
            // Every profile in FirewallProfiles always gets an entry, even if its value is null,
            // so callers can look up all three.
            var state = new Dictionary<int, bool?>();
            object policy = null;
            try
            {
                // If the ProgID lookup or the object creation fails, policy stays null and every
                // profile falls back to the registry.
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (type != null)
                {
                    policy = Activator.CreateInstance(type);
                }
            }
            catch (Exception) { }

            // Each profile is resolved on its own, so one profile can come from COM while another
            // comes from the registry.
            foreach (int profile in FirewallProfiles)
            {
                bool? enabled = null;
                if (policy != null)
                {
                    try
                    {
                        // FirewallEnabled is an indexed COM property read through dynamic binding.
                        // A binding or cast failure leaves this profile undetermined and does not
                        // stop the loop.
                        enabled = (bool)((dynamic)policy).FirewallEnabled[profile];
                    }
                    catch (Exception)
                    {
                        enabled = null;
                    }
                }

                // The registry is consulted whenever COM gave no answer, whether the policy object
                // was missing or the read threw.
                if (enabled == null)
                {
                    enabled = ReadFirewallFromRegistry(profile);
                }

                state[profile] = enabled;
            }

            try
            {
                if (policy != null)
                {
                    // The COM object is released only after all three profiles have been read,
                    // because the loop reuses one policy instance.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);
                }
            }
            catch (Exception) { }
            return state;
        }

        /// <summary>Firewall profile state, via the registry (fallback). null = couldn't tell.</summary>
        private static bool? ReadFirewallFromRegistry(int profile)
        {
            // Profile 1 maps to DomainProfile and 2 to StandardProfile. Every other value,
            // including 4, maps to PublicProfile.
            string subKey = profile == 1
                ? "DomainProfile"
                : profile == 2 ? "StandardProfile" : "PublicProfile";
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same key as the system. A missing subkey gives a null root.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + subKey))
                {
                    object value = root?.GetValue("EnableFirewall");
                    // Only a stored value of 1 counts as enabled. Any other number gives false,
                    // and a missing value gives null.
                    return value == null ? (bool?)null : Convert.ToInt32(value) == 1;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Names of the enabled firewalls NOT from Windows (Security Center FirewallProduct),
        /// empty if none. null = Security Center not available.
        /// </summary>
        public static List<string> GetOtherActiveFirewalls()
        {
            // This reuses the antivirus reader on the FirewallProduct class, so the same
            // productState bit 12 decides whether a third-party firewall counts as enabled.
            List<AntivirusProduct> products = GetSecurityCenterProducts("FirewallProduct");
            if (products == null)
            {
                return null;
            }

            // Disabled third-party firewalls are dropped. An empty list means Security Center
            // answered and none are active.
            return products.Where(p => p.Enabled).Select(p => p.Name).ToList();
        }

        /// <summary>Computes the firewall items (reads the states, then evaluates).</summary>
        public static List<SecurityCheckItem> CheckFirewall()
        {
            // The Windows state and the third-party list are both read before EvaluateFirewall
            // combines them.
            return EvaluateFirewall(GetWindowsFirewallState(), GetOtherActiveFirewalls());
        }

        /// <summary>
        /// Pur : evaluates the charges of the Windows Firewall (null = couldn't tell).
        /// When another (antivirus) firewall is active, a Windows disabling isn't a
        /// security problem -> OK with note.
        /// </summary>
        public static List<SecurityCheckItem> EvaluateFirewall(Dictionary<int, bool?> windowsFirewall, List<string> otherActiveFirewalls)
        {
            var items = new List<SecurityCheckItem>();
            // A null list and an empty list both leave other as null. Otherwise the names are
            // joined, for example "A, B", for the status text.
            string other = otherActiveFirewalls != null && otherActiveFirewalls.Count > 0
                ? string.Join(", ", otherActiveFirewalls)
                : null;

            foreach (int profile in FirewallProfiles)
            {
                bool? enabled = null;
                // A null dictionary or a missing profile key both leave enabled null, which then
                // reports "could not check".
                windowsFirewall?.TryGetValue(profile, out enabled);

                // The Id is built from the fixed English ProfileName, so it does not change with
                // the language, and FirewallProfile records which profile the repair should
                // enable.
                var item = new SecurityCheckItem
                {
                    Category = FirewallCategory,
                    Id = "Windows Firewall - " + ProfileName(profile),
                    Name = Loc.F("Engine.Security.Fw.Name", ProfileText(profile)),
                    RecommendedStatus = Loc.T("Engine.Security.Status.On"),
                    FirewallProfile = profile
                };

                // The checks run in this order: on, unknown, off with another firewall active,
                // then off with nothing covering.
                if (enabled == true)
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Status.On");
                    item.Severity = SecuritySeverity.Ok;
                }
                else if (enabled == null)
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Status.CouldNotCheck");
                    item.Severity = SecuritySeverity.Info;
                }
                else if (other != null)
                {
                    item.CurrentStatus = Loc.F("Engine.Security.Fw.OffOther", other);
                    item.Severity = SecuritySeverity.Ok;
                }
                else
                {
                    item.CurrentStatus = Loc.T("Engine.Security.Status.Off");
                    // Public profile disabled on its own : the most critical.
                    item.Severity = profile == 4 ? SecuritySeverity.Critical : SecuritySeverity.Warning;
                    // Only a profile that is off with no other active firewall gets a repair
                    // action.
                    item.Repair = SecurityRepair.EnableFirewallProfile;
                }

                items.Add(item);
            }

            return items;
        }

        #endregion

        #region Repair actions

        /// <summary>
        /// Opens the Windows Security virus protection page (for the AV repairs).
        /// Best-effort : false if not possible.
        /// </summary>
        public static bool OpenWindowsSecurity()
        {
            // The windowsdefender URI is tried first and the ms-settings page second. The first
            // launch that does not throw wins.
            foreach (string uri in new[] { "windowsdefender://threat/", "ms-settings:windowsdefender" })
            {
                try
                {
                    // Shell execution lets Windows resolve the protocol handler. If no handler is
                    // registered, Process.Start throws and the loop moves on to the next URI.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    return true;
                }
                catch (Exception) { continue; }
            }
            // Both launches threw, so the caller learns that nothing was opened.
            return false;
        }

        /// <summary>
        /// Enables a Windows Firewall profile via INetFwPolicy2 ;
        /// true if the state is enabled afterwards.
        /// </summary>
        public static bool EnableFirewallProfile(int profile, ILog logger = null)
        {
            // Only the three listed profile values are accepted. Anything else throws before any
            // COM object is created.
            if (!FirewallProfiles.Contains(profile))
            {
                throw new ArgumentOutOfRangeException("profile");
            }

            object policy = null;
            try
            {
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                // If the ProgID is not registered, type is null and CreateInstance throws. The
                // catch below turns that into false.
                policy = Activator.CreateInstance(type);
                ((dynamic)policy).FirewallEnabled[profile] = true;
                // Writing true is not taken as proof of success. The value is read back, so the
                // method returns the actual resulting state.
                bool enabled = (bool)((dynamic)policy).FirewallEnabled[profile];
                logger?.Info("[SecurityChecks] firewall " + ProfileName(profile) + " enabled: " + enabled);
                return enabled;
            }
            catch (Exception ex)
            {
                logger?.Error("[SecurityChecks] couldn't enable firewall " + ProfileName(profile) + ": " + ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    if (policy != null)
                    {
                        // This runs on both success and failure. Release errors are swallowed so
                        // they cannot replace the return value or the logged error.
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);
                    }
                }
                catch (Exception) { }
            }
        }

        #endregion

        #region Security holes

        /// <summary>
        /// Raw reading of the security holes : a `null` value means
        /// unavailable (kept aside, not a forced default).
        /// </summary>
        public class SecurityHolesState
        {
            /// <summary>
            /// Every field is nullable so the evaluator can tell "not readable" apart from a real
            /// value such as 0.
            /// </summary>
            public int? EnableLUA;
            public int? ConsentPromptBehaviorAdmin;
            public int? AUOptions;
            public DateTime? LastUpdateInstalled;
            public int? fDenyTSConnections;
            public int? NoDriveTypeAutoRun;
            public bool? GuestDisabled;
        }

        /// <summary>
        /// Pure et testable : interprete un etat brut des trous de securite en
        /// items evalues. "now" est passe en parametre (delai de maj) pour
        /// rendre le calcul deterministe en test.
        /// </summary>
        public static List<SecurityCheckItem> EvaluateSecurityHoles(SecurityHolesState s, DateTime now)
        {
            // Items are always added in this order: UAC, Windows Update, last update, Remote
            // Desktop, AutoPlay, Guest, one item each.
            var items = new List<SecurityCheckItem>();

            // This helper builds an item, appends it to items and returns it. Every check below
            // goes through it, so they all share the same category.
            Func<string, string, string, string, SecuritySeverity, SecurityCheckItem>
                add = (id, nameKey, current, recommended, severity) =>
                {
                    var it = new SecurityCheckItem
                    {
                        Category = SecurityHolesCategory,
                        Id = id,
                        Name = Loc.T(nameKey),
                        CurrentStatus = current,
                        RecommendedStatus = recommended,
                        Severity = severity
                    };
                    items.Add(it);
                    return it;
                };

            // UAC.
            string on = Loc.T("Engine.Security.Status.On");
            string off = Loc.T("Engine.Security.Status.Off");
            // A null EnableLUA compares as false and falls through to the later branches. Only an
            // explicit 0 reports UAC as off.
            if (s.EnableLUA == 0)
            {
                add("User Account Control (UAC)", "Engine.Security.Uac.Name", off, on, SecuritySeverity.Critical);
            }
            else if (s.ConsentPromptBehaviorAdmin == 0)
            {
                // UAC is on but ConsentPromptBehaviorAdmin is 0, which is reported as the
                // never-notifies case with Warning severity.
                add("User Account Control (UAC)", "Engine.Security.Uac.Name",
                    Loc.T("Engine.Security.Uac.NeverNotifies"), Loc.T("Engine.Security.Uac.Recommended"), SecuritySeverity.Warning);
            }
            else
            {
                // This covers every other combination, including both values unreadable, and it is
                // treated as UAC on with Ok severity.
                add("User Account Control (UAC)", "Engine.Security.Uac.Name", on, on, SecuritySeverity.Ok);
            }

            // Windows Update (AUOptions = automatic download/install).
            if (s.AUOptions == 1 || s.AUOptions == 2)
            {
                // Only AUOptions 1 (mapped to Wu.Off) and 2 (mapped to Wu.NotifyOnly) give a
                // Warning. Every other value, and null, is reported as Ok.
                add("Windows Update", "Engine.Security.Wu.Name",
                    s.AUOptions == 1 ? Loc.T("Engine.Security.Wu.Off") : Loc.T("Engine.Security.Wu.NotifyOnly"),
                    Loc.T("Engine.Security.Wu.Recommended"), SecuritySeverity.Warning);
            }
            else
            {
                // A missing value is shown with the AutomaticDefault text, which keeps it apart
                // from an explicitly set automatic value.
                string wuValue = s.AUOptions.HasValue ? Loc.T("Engine.Security.Wu.Automatic") : Loc.T("Engine.Security.Wu.AutomaticDefault");
                add("Windows Update", "Engine.Security.Wu.Name", wuValue,
                    Loc.T("Engine.Security.Wu.Automatic"), SecuritySeverity.Ok);
            }

            // Last Windows update.
            if (s.LastUpdateInstalled.HasValue)
            {
                // Whole calendar days are counted by comparing dates without their times. For
                // example, an update 31 calendar days before now gives 31, which is over 30 and so
                // a Warning, while 30 days still counts as Ok.
                int days = (int)(now.Date - s.LastUpdateInstalled.Value.Date).TotalDays;
                add("Last Windows update", "Engine.Security.LastUpdate.Name",
                    days == 0 ? Loc.T("Engine.Security.LastUpdate.Today") : Loc.P("Engine.Security.LastUpdate.DaysAgo", days),
                    Loc.T("Engine.Security.LastUpdate.Recommended"), days > 30 ? SecuritySeverity.Warning : SecuritySeverity.Ok);
            }
            else
            {
                // No usable install date was found, so this is reported as Info and not as out of
                // date.
                add("Last Windows update", "Engine.Security.LastUpdate.Name",
                    Loc.T("Engine.Security.Status.CouldNotCheck"),
                    Loc.T("Engine.Security.LastUpdate.Recommended"), SecuritySeverity.Info);
            }

            // RDP.
            if (s.fDenyTSConnections == 0)
            {
                // Only an explicit 0 in fDenyTSConnections counts as Remote Desktop allowed. A
                // null value, or any non-zero value, is reported as off.
                add("Remote Desktop", "Engine.Security.Rdp.Name", Loc.T("Engine.Security.Rdp.On"),
                    Loc.T("Engine.Security.Rdp.Recommended"), SecuritySeverity.Warning);
            }
            else
            {
                add("Remote Desktop", "Engine.Security.Rdp.Name", off, off, SecuritySeverity.Ok);
            }

            // AutoPlay.
            if (!s.NoDriveTypeAutoRun.HasValue || s.NoDriveTypeAutoRun < 255)
            {
                // Both a missing value and any value below 255 give a Warning. The status text
                // shows whether the value was missing or set too low.
                add("AutoPlay for drives", "Engine.Security.AutoPlay.Name",
                    s.NoDriveTypeAutoRun.HasValue ? Loc.T("Engine.Security.AutoPlay.OnSome") : Loc.T("Engine.Security.AutoPlay.OnDefault"),
                    Loc.T("Engine.Security.AutoPlay.Recommended"), SecuritySeverity.Warning);
            }
            else
            {
                // Only a value of 255 or more reaches this Ok branch.
                add("AutoPlay for drives", "Engine.Security.AutoPlay.Name", off,
                    Loc.T("Engine.Security.AutoPlay.Recommended"), SecuritySeverity.Ok);
            }

            // Guest.
            if (s.GuestDisabled == false)
            {
                // GuestDisabled has three states. False gives a Warning, true gives Ok, and null
                // gives Info.
                add("Guest account", "Engine.Security.Guest.Name", Loc.T("Engine.Security.Guest.Enabled"),
                    Loc.T("Engine.Security.Guest.Disabled"), SecuritySeverity.Warning);
            }
            else if (s.GuestDisabled == true)
            {
                // A disabled Guest account already matches the recommendation.
                add("Guest account", "Engine.Security.Guest.Name", Loc.T("Engine.Security.Guest.Disabled"),
                    Loc.T("Engine.Security.Guest.Disabled"), SecuritySeverity.Ok);
            }
            else
            {
                // No local account with a SID ending in -501 reported a boolean Disabled value.
                add("Guest account", "Engine.Security.Guest.Name", Loc.T("Engine.Security.Status.CouldNotCheck"),
                    Loc.T("Engine.Security.Guest.Disabled"), SecuritySeverity.Info);
            }

            return items;
        }

        /// <summary>
        /// Reads an HKLM value from the 64-bit view as an int. A missing key or value, or a value
        /// that Convert.ToInt32 rejects and throws on, gives null.
        /// </summary>
        private static int? ReadHklmInt(string path, string name)
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(path))
                {
                    object value = key?.GetValue(name);
                    // Convert.ToInt32 handles a DWORD directly and parses a numeric string.
                    // Anything else throws and ends up in the catch.
                    return value == null ? (int?)null : Convert.ToInt32(value);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Raw reading of the state (registry + WMI).</summary>
        public static SecurityHolesState ReadSecurityHolesState()
        {
            // Each registry read is independent, so one unreadable value leaves only its own field
            // null. For AUOptions, the Group Policy key is read first, and the Auto Update key is
            // used only when the policy gives null.
            var s = new SecurityHolesState
            {
                // UAC.
                EnableLUA = ReadHklmInt(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA"),
                ConsentPromptBehaviorAdmin = ReadHklmInt(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin")
            };

            // Windows Update.
            s.AUOptions = ReadHklmInt(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AUOptions")
                ?? ReadHklmInt(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update", "AUOptions");

            // RDP & AutoPlay.
            s.fDenyTSConnections = ReadHklmInt(
                @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
            // Only a value under the Policies Explorer key is read here. Its absence is left as
            // null for the evaluator to report.
            s.NoDriveTypeAutoRun = ReadHklmInt(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun");

            // Last Windows update : installation date (InstalledOn of Win32_QuickFixEngineering).
            try
            {
                // MinValue serves as a marker for "no date found yet". The check after the loop
                // relies on it to leave LastUpdateInstalled null.
                DateTime latest = DateTime.MinValue;
                List<Dictionary<string, object>> quickFixes =
                    Wmi.Query(@"root\cimv2", "SELECT InstalledOn FROM Win32_QuickFixEngineering")
                    ?? new List<Dictionary<string, object>>();
                // A null query result was replaced by an empty list above, so the loop simply
                // finds no dates.
                foreach (Dictionary<string, object> qfe in quickFixes)
                {
                    string raw = Wmi.Val(qfe, "InstalledOn") as string;
                    if (string.IsNullOrEmpty(raw))
                    {
                        continue;
                    }

                    DateTime date;
                    // The invariant culture is tried first and the current culture second. An
                    // entry that neither can parse is skipped.
                    if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out date)
                        && !DateTime.TryParse(raw, out date))
                    {
                        continue;
                    }

                    // Only the newest date is kept. Dates more than one day ahead of the current
                    // time are ignored.
                    if (date > latest && date <= DateTime.Now.AddDays(1))  // We ignore aberrant future dates.
                    {
                        latest = date;
                    }
                }

                // If every entry was empty, unparseable or too far in the future,
                // LastUpdateInstalled stays null.
                if (latest > DateTime.MinValue)
                {
                    s.LastUpdateInstalled = latest;
                }
            }
            catch (Exception) { }

            // Guest account : local user of RID ...-501 ("Guest").
            try
            {
                // Only local accounts of this machine are queried. Apostrophes are removed from
                // the machine name so that it stays inside the quoted string of the WQL condition.
                List<Dictionary<string, object>> users =
                    Wmi.Query(@"root\cimv2",
                        "SELECT SID, Disabled FROM Win32_UserAccount WHERE LocalAccount=True AND Domain='" +
                        Environment.MachineName.Replace("'", "") + "'")
                    ?? new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> user in users)
                {
                    var sid = Wmi.Val(user, "SID") as string ?? "";
                    // The account is recognized by the -501 ending of its SID, not by its name.
                    if (sid.EndsWith("-501"))
                    {
                        object disabled = Wmi.Val(user, "Disabled");
                        // A Disabled value that is not a boolean leaves GuestDisabled null and
                        // does not default it.
                        if (disabled is bool)
                        {
                            s.GuestDisabled = (bool)disabled;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Any WMI failure above has already been swallowed, so the fields it would have filled
            // stay null.
            return s;
        }

        /// <summary>Computes the security holes items (reads the state, then evaluates).</summary>
        public static List<SecurityCheckItem> CheckSecurityHoles()
        {
            // The current local time is supplied here, so the day count of the last update depends
            // on the moment of the call.
            return EvaluateSecurityHoles(ReadSecurityHolesState(), DateTime.Now);
        }

        #endregion

        /// <summary>
        /// Computes all the charges (antivirus, firewall, security holes).
        /// </summary>
        /// <returns>The checks of the 3 categories, concatenated.</returns>
        public static List<SecurityCheckItem> RunAll()
        {
            // The items are concatenated in the order antivirus, firewall, security holes, and
            // each Check method does its own reading at call time.
            var items = new List<SecurityCheckItem>();
            items.AddRange(CheckAntivirus());
            items.AddRange(CheckFirewall());
            items.AddRange(CheckSecurityHoles());
            return items;
        }
    }
}
