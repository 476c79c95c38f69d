/*
 * Scans Windows registry keys, INI files under the Windows folder and the user's startup folder
 * for settings that a system report flags, and removes or resets the entries a caller selects.
 * getAdvancedReportItems runs each get* scanner in a fixed order and merges their SystemItem
 * lists, and each scanner tags its items with a SystemItemType. fixSelectedReportItems later
 * switches on that type to choose a registry delete, a registry write or a reset routine, so a
 * scanner and its repair case must agree on what the item's key and value fields hold. Registry
 * reads go through RegistryRepairUtils.OpenSubKeyByString with full root-prefixed paths, and most
 * methods catch every exception and return what they had gathered. The shared state is the logger
 * handed to each helper object and the static tables of zone names and accepted handler, filter
 * and Winlogon names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Interfaces;
using Services.Definitions;
using Services.Models;

namespace Services
{
    /// <summary>
    /// Holds no scan results between calls: every public method builds fresh helper objects from
    /// the stored logger and returns a new list or item, so methods can be called alone or in any
    /// order.
    /// </summary>
    public class AdvancedSystemReportServiceUtils
    {
        /// <summary>
        /// Set once by the constructor and passed on to every helper utility the methods create,
        /// including the services helper and the repair helper.
        /// </summary>
        private ILog _logger;

        /// <summary>
        /// Indexed by the zone number read from ProtocolDefaults values, so position matters: 0 is
        /// "My Computer" up to 4 "Restricted". getIEDefaultProtocols uses index 5 as the label for
        /// any zone number outside 1 to 3.
        /// </summary>
        public static readonly string[] Zones = { "My Computer", "Intranet", "Trusted", "Internet", "Restricted", "Unknown" };
        /// <summary>
        /// Parallel to Protocols: the name at index i is matched, ignoring case, against
        /// ProtocolDefaults value names, and Protocols[i] gives the zone it is compared with. Both
        /// arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] ProtocolName = { "FILE", "HTTP", "HTTPS", "FTP", "@IVT", "SHELL" };
        /// <summary>
        /// Each number is an index into Zones. For example index 0 ("FILE") holds 3, so a FILE
        /// entry is reported unless its zone is 3 and the message ends "should be in Internet
        /// zone"; "SHELL" holds 0, which reads as "My Computer".
        /// </summary>
        public static readonly int[] Protocols = { 3, 3, 3, 3, 1, 0 };
        /// <summary>
        /// Matched by substring, ignoring case, against each subkey under Protocols\Handler, so an
        /// entry here also covers longer names that contain it; "http" alone already covers any
        /// name such as "https" or "myhttpx". Subkeys with no match become ProtocolHandler items.
        /// </summary>
        public static readonly string[] LegitimateHandlers = { "about", "cdl", "dvd", "file", "ftp", "gopher", "http", "https", "ipp", "its", "javascript", "local", "mailto", "mhtml", "mk", "ms-its", "ms-itss", "msdaipp", "mso-offdap", "wia", "mso-offdap11", "res", "sysimage", "tv", "vbscript", "livecall", "msnim", "wlmailhtml", "ms-help" };
        /// <summary>
        /// Compared by case-insensitive substring against the subkey names under Winlogon\Notify; a
        /// subkey containing any of these strings is skipped, every other subkey is reported as a
        /// WinLogonNotify item.
        /// </summary>
        public static readonly string[] LegitimateWinlogons = { "crypt32chain", "cryptnet", "cscdll", "ScCertProp", "Schedule", "sclgntfy", "SensLogn", "termsrv", "wlballoon" };
        /// <summary>
        /// Same substring rule for the subkeys under Protocols\Filter: a name containing any of
        /// these texts, ignoring case, is skipped; the rest become ProtocolFilter items.
        /// </summary>
        public static readonly string[] LegitimateFilters = { "application/octet-stream", "application/x-complus", "application/x-msdownload", "class install handler", "deflate", "gzip", "lzdhtml", "text/webviewhtml", "text/xml" };
    
        // *******************  Constructor *****************************
        public AdvancedSystemReportServiceUtils(ILog logger)
        {
            // The logger is kept as given; a null logger is not checked here and is simply passed
            // on to the helpers.
            _logger = logger;
        }

        /// <summary>
        /// Runs all scanners and returns their combined findings. The order of calls fixes the
        /// order of items in the returned list, which is the order a caller will see and later pass
        /// back to fixSelectedReportItems.
        /// </summary>
        public List<SystemItem> getAdvancedReportItems()
        {
            // Collects items across every scanner; it is returned even if a later scanner throws,
            // so callers can receive a partial report.
            List<SystemItem> found_list = new List<SystemItem>();
            // An exception from any step ends the whole scan at that step; items from the scanners
            // already run stay in the list, but the null removal further down is then skipped.
            try
            {
                // Internet Explorer
                found_list.AddRange(getIEBroserDefaultStartSettings());

                // system shell
                found_list.Add(getSystemShell());

                // Windows startup items
                found_list.AddRange(getWindowsStartupItems());

                // Startup item that affects IE
                found_list.AddRange(getIEBrowserStartupItems());

                // Win-INI items
                found_list.AddRange(getWinIniStartupItems());

                // WinLogon items
                found_list.AddRange(getWinLogonStartSettings());

                // TCP/IP
                found_list.AddRange(getTcpipParameters());

                // Reads the Winlogon\Userinit key through the startup-item helper;
                // getControlINISetting on the next line can return null, which is why null entries
                // are purged at the end.
                found_list.AddRange(getWinLogonUserInitItems());
                found_list.Add(getControlINISetting());

                // Policies\Microsoft\Internet Explorer\Restrictions values become
                // IERestrictionItems, then the DisableRegistryTools policy is checked against "0".
                found_list.AddRange(getIERestrictionItems());
                found_list.AddRange(getDisabledRegistryTools());

                // IE MenuExt
                found_list.AddRange(getIEExtraMenuItems());

                // Advanced setting
                found_list.AddRange(getOptionsGroupItems());

                found_list.AddRange(getDefaultURLPrefix());

                found_list.AddRange(getIEWebSettings());

                // Trusted domains
                found_list.AddRange(getIETrustedDomainsList("HKEY_LOCAL_MACHINE"));
                // The same trusted-domain scan is run under both roots; the root text decides
                // whether descriptions start with "HKLM" or "HKCU".
                found_list.AddRange(getIETrustedDomainsList("HKEY_CURRENT_USER"));

                // Trusted IP ranges are scanned per root in the same way, using that root's
                // ProtocolDefaults value names as the names to test in each range.
                found_list.AddRange(getTrustedIPranges("HKEY_LOCAL_MACHINE"));
                found_list.AddRange(getTrustedIPranges("HKEY_CURRENT_USER"));

                // Protocol zone defaults are checked against the Protocols table once for the
                // machine root and once for the user root.
                found_list.AddRange(getIEDefaultProtocols("HKEY_LOCAL_MACHINE"));
                found_list.AddRange(getIEDefaultProtocols("HKEY_CURRENT_USER"));

                // Distribution units are read from both the native and the Wow6432Node view of the
                // Code Store Database; the repair later deletes the CLSID subkey from whichever
                // path the item was found under.
                found_list.AddRange(getDownloadedProgramFiles("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Code Store Database\\Distribution Units"));
                found_list.AddRange(getDownloadedProgramFiles("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Microsoft\\Code Store Database\\Distribution Units"));
                // Handlers and filters are listed only when their subkey name contains none of the
                // strings in LegitimateHandlers or LegitimateFilters; style sheets are reported
                // only when "Use My Stylesheet" reads "1".
                found_list.AddRange(getProtocolHandlerItems());
                found_list.AddRange(getProtocolFilterItems());
                found_list.AddRange(getIEstylesheets());

                // AppInit_DLLs is reported when non-empty, Winlogon Notify subkeys when not
                // matched by LegitimateWinlogons.
                found_list.AddRange(getAppInitDLLsItems());
                found_list.AddRange(getWinLogonNotifyItems());

                // Shell service objects and shared task scheduler entries are reported only when
                // their CLSID resolves to an InprocServer32 default value.
                found_list.AddRange(getshellServiceObjects());

                found_list.AddRange(getSharedTaskSchedulerItems());
            
                // Winsock namespace catalog entries are listed with LibraryPath, %SystemRoot%
                // expanded to the Windows folder.
                found_list.AddRange(getWinsockLSPItems());

                // Check running service
                WindowsServicesUtils servicesUtil = new WindowsServicesUtils(this._logger);
                // Service entries come from WindowsServicesUtils and are later removed through the
                // same class's Uninstall when fixed.
                found_list.AddRange(servicesUtil.getEnabledWindowsServices());

                // getSystemShell and getControlINISetting return null when nothing is found and
                // are added with Add rather than AddRange, so their nulls are dropped here before
                // the list leaves the method.
                found_list.RemoveAll((item) => { return item == null; });
            }
            catch (Exception) { }

            // Never null: an empty list means either nothing was found or the first scanner threw.
            return found_list;
        }

        /// <summary>
        /// Applies one repair per item, chosen by item.Type, and returns how many items were
        /// handled before an exception stopped the loop. Items whose type has no case still count
        /// as handled, since the counter is bumped after the switch whatever it did.
        /// </summary>
        public int fixSelectedReportItems(IEnumerable<SystemItem> itemsToFix)
        {
            // Counts items reached, not repairs confirmed; the repair helpers return nothing that
            // is checked here.
            int successCount = 0;

            // One exception, whether from a repair helper or from a null item in itemsToFix,
            // aborts all remaining items; the count returned then equals the number processed
            // before the failure.
            try
            {
                // A single repair helper serves the whole batch; helpers that need the Windows
                // folder or the services API are created per case below.
                AdvancedSystemReportServiceRepairUtils repairUtils = new AdvancedSystemReportServiceRepairUtils(this._logger);
                // Items are fixed in enumeration order; a null itemsToFix throws here and yields
                // 0.
                foreach (SystemItem itemToFix in itemsToFix)
                {
                    // The case labels must match the SystemItemType each scanner assigns; a type
                    // added to a scanner without a case here is silently counted as fixed.
                    switch (itemToFix.Type)
                    {
                        case SystemItemType.RegistryStartupItem:
                            {
                                // Removes the named value from the Run key it was read from, which
                                // drops that startup entry.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.StartupFolderItem:
                            {
                                // The file to delete is built by joining the item's key and value
                                // with a backslash, so both must be set by the folder scanner for
                                // the path to be whole.
                                repairUtils.deleteFile(itemToFix.Key + "\\" + itemToFix.Value);
                                break;
                            }
                        case SystemItemType.IEBHOItem:
                            {
                                // Matches the only BHO path getIEBrowserStartupItems scans, the
                                // Wow6432Node one; the item's key names the BHO subkey to delete
                                // under it.
                                string bhoKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects";
                                repairUtils.deleteRegistryKey(bhoKey, itemToFix.Key);
                                break;
                            }
                        case SystemItemType.IEExtensionItem:
                            {
                                string extensionKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\Extensions";
                                // Extensions are scanned in both registry views, and the delete is
                                // tried in both, so an extension found in either view is removed
                                // from each place it exists.
                                repairUtils.deleteRegistryKey(extensionKey, itemToFix.Key);

                                // The second delete runs even after the first; whether a missing
                                // subkey throws depends on deleteRegistryKey, and a throw would
                                // end the whole batch.
                                extensionKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Extensions";
                                repairUtils.deleteRegistryKey(extensionKey, itemToFix.Key);
                                break;
                            }
                        case SystemItemType.IEToolbarItem:
                            {
                                string toolbarKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Toolbar";
                                // Toolbar entries are values, not subkeys, so a value named by the
                                // item's key is deleted from the Wow6432Node Toolbar key.
                                repairUtils.deleteRegistryValue(toolbarKey, itemToFix.Key);
                                break;
                            }
                        case SystemItemType.IEConfigItem:
                            {
                                // IE start, search and related settings are cleared by writing an
                                // empty string to the same value that was reported.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                                break;
                            }

                        case SystemItemType.SystemInIShell:
                            {
                                // Resets the shell entry in system.ini as a whole; the item's own
                                // fields are not used for this case.
                                repairUtils.resetSystemINIShell();
                                break;
                            }

                        case SystemItemType.WinIniRun:
                            {
                                // The win.ini run and load entries have separate reset routines,
                                // chosen by the item type set in getWinIniStartupItems.
                                repairUtils.resetWinIniRunKey();
                                break;
                            }
                        case SystemItemType.WinIniLoad:
                            {
                                repairUtils.resetWinIniLoadKey();
                                break;
                            }

                        case SystemItemType.WinLogon:
                            {
                                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, scanUtils.GetWindowsFolder().ToUpper() + "\\" + "system32\\userinit.exe");
                                break;
                            }
                        case SystemItemType.REGSystemIni:
                            {
                                // Restores the IniFileMapping shell entry to the same "SYS:..."
                                // text that getWinLogonStartSettings treats as normal.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "SYS:Microsoft\\Windows NT\\CurrentVersion\\Winlogon");
                                break;
                            }
                        case SystemItemType.REGWinIni:
                            {
                                // Clears the mapped win.ini run or load value by writing an empty
                                // string.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                                break;
                            }
                        case SystemItemType.TCPIPParameters:
                            {
                                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                                // Writes the Windows folder plus "\\System32\\drivers\\etc"
                                // without changing case; getTcpipParameters compares that path
                                // case-insensitively, so either form passes the next scan.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, scanUtils.GetWindowsFolder() + "\\System32\\" + "drivers\\etc");
                                break;
                            }
                        case SystemItemType.RegistryRunOnceStartupItem:
                            {
                                // RunOnce, RunOnceEx, RunServicesOnce, RunServices and Policies
                                // Run entries are all removed the same way: delete the value that
                                // was found.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.RegistryRunOnceExStartupItem:
                            {
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.RegistryRunServicesOnceStartupItem:
                            {
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.RegistryRunServicesStartupItem:
                            {
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.RegistryPoliciesRunStartupItem:
                            {
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.WinLogonUserInitItems:
                            {
                                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                                // Same write as the WinLogon case, for entries found under the
                                // Winlogon\Userinit key.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, scanUtils.GetWindowsFolder().ToUpper() + "\\" + "system32\\userinit.exe");
                                break;
                            }
                        case SystemItemType.ControlIniSetting:
                            {
                                // control.ini is reset as a whole, so the stored value from
                                // getControlINISetting is only used for display.
                                repairUtils.resetControlINI();
                                break;
                            }
                        case SystemItemType.IERestrictionItems:
                            {
                                // Deleting the policy value lifts that Internet Explorer
                                // restriction.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.DisabledRegistryTools:
                            {
                                // Writes "0" as a string; getDisabledRegistryTools reports any
                                // content lacking "0", so after this write the value no longer
                                // appears.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "0");
                                break;
                            }

                        case SystemItemType.IEExtraMenuItem:
                            {
                                // MenuExt, AdvancedOptions, trusted domain, handler, filter,
                                // distribution unit and Notify items name a subkey, so those
                                // repairs delete a whole key rather than a value.
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.OptionsGroupItem:
                            {
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.DefaultURLPrefix:
                            {
                                // An empty value name addresses the key's default value, the same
                                // one getDefaultURLPrefix reads with "".
                                repairUtils.writeRegistryValue(itemToFix.Key, "", "http://");
                                break;
                            }


                        case SystemItemType.IEWebSetting:
                            {
                                // Items from IEReset.inf all share one reset routine, so fixing
                                // any one of the four strings resets them all.
                                repairUtils.resetIEWebSettings();
                                break;
                            }

                        case SystemItemType.IETrustedDomain:
                            {
                                // Deletes the domain subkey, with all its host subkeys, from the
                                // ZoneMap\Domains key stored on the item.
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.IETrustedZone:
                            {
                                // For ranges, only the protocol value that placed the range in
                                // zone 2 is removed; the range key and its ":Range" value are
                                // left.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.IEDefaultProtocols:
                            {
                                // Deleting the ProtocolDefaults value leaves the protocol without
                                // a per-root setting.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }
                        case SystemItemType.ProtocolHandler:
                            {
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.DownloadedProgramFiles:
                            {
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }


                        case SystemItemType.ProtocolFilter:
                            {
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.IEStyleSheet:
                            {
                                // Writes "0" to the "Use My Stylesheet" value named on the item,
                                // which makes getIEstylesheets stop reporting it.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "0");
                                break;
                            }

                        case SystemItemType.AppInitDlls:
                            {
                                // Empties AppInit_DLLs instead of deleting the value.
                                repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                                break;
                            }

                        case SystemItemType.WinLogonNotify:
                            {
                                repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.ShellServiceObject:
                            {
                                // Shell service objects and shared task scheduler entries are
                                // values holding CLSIDs, so the value is deleted while the CLSID
                                // registration stays.
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }

                        case SystemItemType.SharedTaskSchedulerObject:
                            {
                                repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                                break;
                            }


                        case SystemItemType.WindowsService:
                            {
                                // The service is uninstalled by the name kept in the item's key.
                                WindowsServicesUtils servicesUtil = new WindowsServicesUtils(this._logger);
                                servicesUtil.Uninstall(itemToFix.Key);
                                break;
                            }
  
                    }
                    // Reached only when the switch finished without throwing; types with no case
                    // fall through to here too.
                    successCount++;
                }
            }
            catch (Exception) { }

            // Between 0 and the number of items supplied.
            return successCount;
        }

        /// <summary>
        /// Reads the Run-family keys in both roots plus the user's Startup folder and formats each
        /// group with its own type. Unlike most scanners it has no try block, so an exception here
        /// propagates to getAdvancedReportItems and ends the whole report.
        /// </summary>
        public List<SystemItem> getWindowsStartupItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            // One helper instance reads every key below; _item_list is reassigned per key, and
            // each group is formatted before the next read.
            WindwsStartupOptimizerUtils optimizerUtils = new WindwsStartupOptimizerUtils(this._logger);

            List<StartupItem> _item_list;

            // User and machine Run entries share the RegistryStartupItem type; their descriptions
            // tell them apart by the HKCU or HKLM prefix.
            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryStartupItem));

            // The Wow6432Node view exists only on 64-bit Windows, so that Run key is read only
            // there.
            if (Environment.Is64BitOperatingSystem)
            {
                _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run");
                found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryStartupItem));
            }

            // RunOnce and RunOnceEx get their own types so the description category, "RunOnce" or
            // "RunOnceEx", matches the key name.
            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunOnceStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunOnceStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunOnceExStartupItem));

            // RunServicesOnce and RunServices are read in both roots like Run.
            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunServicesOnceStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunServicesOnceStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\RunServices");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunServicesStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\RunServices");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryRunServicesStartupItem));

            // Policies Explorer Run keys in both roots use the category "Policies\\Explorer\\Run"
            // for their descriptions.
            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryPoliciesRunStartupItem));

            _item_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.RegistryPoliciesRunStartupItem));

            GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
            // The startup folder is the AppData folder plus the Start Menu Startup path; files
            // found there become StartupFolderItem items whose key and value are joined to form
            // the path that the repair deletes.
            _item_list = optimizerUtils.getFileStartupItems(scanUtils.GetUserAppDataFolder() + "\\Microsoft\\Windows\\Start Menu\\Programs\\Startup");
            found_list.AddRange(getFormattedSystemItemList(_item_list, SystemItemType.StartupFolderItem));

            return found_list;
        }


        /// <summary>
        /// Builds the display text for a Startup folder file. With name "a.lnk" and value
        /// "C:\\x\\a.lnk" the result is "Local user startup:  a.lnk = C:\\x\\a.lnk [ filesize: N
        /// bytes ]", with two spaces after the colon. Any exception makes it return "", and
        /// getFormattedSystemItemList then drops the item.
        /// </summary>
        public string getFriendlyFolderStartupItem(string name, string key, string value)
        {
            string temp_str = "";
            try
            {


                temp_str = "Local user startup: ";

                temp_str = temp_str + " " + name + " =";


                temp_str = temp_str + " " + value + " ";

                RegistryFileUtils fileItem = new RegistryFileUtils(this._logger);
                // The size comes from RegistryFileUtils.CustomFileSize on the value text, so value
                // must be a path that helper can resolve; a throw there blanks the whole
                // description.
                temp_str = temp_str + "[ filesize: " + fileItem.CustomFileSize(value).ToString() + " bytes ]";
            }
            catch (Exception) { temp_str = ""; }


            return temp_str;

        }

        /// <summary>
        /// Builds "HKLM\\...\\Run: [App] C:\\a.exe [ filesize: N bytes ]" for name "App", value
        /// "C:\\a.exe" and a machine Run key. The root prefix is set only when key contains both
        /// the root name and category; otherwise the text starts at "[". A null key throws and
        /// returns "".
        /// </summary>
        public string getFriendlyRegistryStartupItem(string category, string name, string key, string value)
        {

            string temp_str = "";
            try
            {

                // Both checks run; a key containing both root names would end with the HKCU prefix
                // because the second assignment wins.
                if (key.Contains("HKEY_LOCAL_MACHINE") && key.Contains(category))
                {
                    temp_str = "HKLM\\...\\" + category + ": ";
                }
                if (key.Contains("HKEY_CURRENT_USER") && key.Contains(category))
                {
                    temp_str = "HKCU\\...\\" + category + ": ";
                }



                // The name is always bracketed, even when no prefix was set.
                temp_str = temp_str + "[" + name + "]";


                temp_str = temp_str + " " + value + " ";

                RegistryFileUtils fileItem = new RegistryFileUtils(this._logger);
                // Same size lookup as the folder formatter; a failure drops the item through the
                // empty result.
                temp_str = temp_str + "[ filesize: " + fileItem.CustomFileSize(value).ToString() + " bytes ]";
            }
            catch (Exception) { temp_str = ""; }


            return temp_str;

        }

        /// <summary>
        /// Builds text like "BHO:  Foo- {key} C:\\foo.dll [ filesize: N bytes ]" for item type
        /// "BHO", name "Foo", the key text and value "C:\\foo.dll"; the file size is read from
        /// value. An exception gives "" and the item is dropped.
        /// </summary>
        public string getFriendlyIEStartupItem(string itemtype, string name, string key, string value)
        {
            string temp_str = "";
            try
            {
                temp_str = itemtype + ": ";

                temp_str = temp_str + " " + name + "-";

                temp_str = temp_str + " " + key + " ";

                temp_str = temp_str + value + " ";

                RegistryFileUtils fileItem = new RegistryFileUtils(this._logger);
                temp_str = temp_str + "[ filesize: " + fileItem.CustomFileSize(value).ToString() + " bytes ]";
            }
            catch (Exception) { temp_str = ""; }


            // Either the full text or "", never null.
            return temp_str;
        }

        /// <summary>
        /// Turns raw startup entries into SystemItems for one type. Types without a case here get
        /// an empty description and so produce no items at all.
        /// </summary>
        public List<SystemItem> getFormattedSystemItemList(List<StartupItem> _startupList, SystemItemType itemType)
        {
            // Returned even when the loop fails part way, holding the items formatted before the
            // failure.
            List<SystemItem> _final_list = new List<SystemItem>();
            // A null _startupList throws at the foreach and is caught, so the method returns an
            // empty list for it.
            try
            {




                // Each StartupItem supplies Name, Path and File; Path is used as the registry key
                // text that the Run formatter checks for root and category.
                foreach (StartupItem _item in _startupList)
                {
                    string description = "";
                    switch (itemType)
                    {
                        case SystemItemType.IEBHOItem:
                            {
                                // BHO, extension and toolbar items share the IE formatter and
                                // differ only in the label passed.
                                description = getFriendlyIEStartupItem("BHO", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryStartupItem:
                            {
                                // The category text must appear in the scanned key for the HKLM or
                                // HKCU prefix to be added; "Run" appears in every Run-family key,
                                // so category choice here also decides the label.
                                description = getFriendlyRegistryStartupItem("Run", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.IEExtensionItem:
                            {
                                description = getFriendlyIEStartupItem("Extension", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.IEToolbarItem:
                            {
                                description = getFriendlyIEStartupItem("IE Toolbar", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.StartupFolderItem:
                            {
                                description = getFriendlyFolderStartupItem(_item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryPoliciesRunStartupItem:
                            {
                                description = getFriendlyRegistryStartupItem("Policies\\Explorer\\Run", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryRunOnceExStartupItem:
                            {
                                description = getFriendlyRegistryStartupItem("RunOnceEx", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryRunOnceStartupItem:
                            {
                                description = getFriendlyRegistryStartupItem("RunOnce", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryRunServicesOnceStartupItem:
                            {
                                description = getFriendlyRegistryStartupItem("RunServicesOnce", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.RegistryRunServicesStartupItem:
                            {
                                description = getFriendlyRegistryStartupItem("RunServices", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.IERestrictionItems:
                            {
                                // No key scanned for this type contains the text "...Restrictions
                                // present", so the prefix check fails and these descriptions begin
                                // directly with "[name]".
                                description = getFriendlyRegistryStartupItem("Microsoft\\Internet Explorer\\Restrictions present", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        case SystemItemType.WinLogonUserInitItems:
                            {
                                // The Winlogon\\Userinit key contains this category, so these
                                // items get an "HKLM\\...\\Winlogon\\Userinit: " prefix.
                                description = getFriendlyRegistryStartupItem("Winlogon\\Userinit", _item.Name, _item.Path, _item.File);
                                break;
                            }
                        default:
                            {
                                description = "";
                                break;
                            }
                    }

                    // A blank description comes either from a type without a case or from a
                    // formatter that threw; both cases skip the item.
                    if (description != "")
                    {
                        // Path, Name and File are stored unchanged; the repair cases later read
                        // the item's key and value to address the registry value or file.
                        SystemItem temp_Item = new SystemItem(description, _item.Path, _item.Name, _item.File, itemType);
                        _final_list.Add(temp_Item);
                    }
                }
            }

            catch (Exception) { }
            return _final_list;
        }

        /// <summary>
        /// Lists enabled BHOs, extensions from both registry views and toolbars. Like
        /// getWindowsStartupItems it has no try block, so a helper exception ends the whole report.
        /// </summary>
        public List<SystemItem> getIEBrowserStartupItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            StartupOptimizerIEUtils optimizerUtils = new StartupOptimizerIEUtils(this._logger);

            List<StartupItem> startup_list;

            // Only the Wow6432Node BHO key is read, the same key the IEBHOItem repair deletes
            // from.
            startup_list = optimizerUtils.getEnabledIEBHOItems("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects");
            found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.IEBHOItem));

            // Both extension paths are read and merged, so an extension registered in both views
            // can appear twice.
            startup_list = optimizerUtils.getEnabledIEExtensionItems("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Extensions");
            found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.IEExtensionItem));

            startup_list = optimizerUtils.getEnabledIEExtensionItems("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\Extensions");
            found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.IEExtensionItem));

            // The helper chooses the toolbar key itself; the IEToolbarItem repair deletes from the
            // Wow6432Node Toolbar key.
            startup_list = optimizerUtils.getEnabledIEToolbarItems();
            found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.IEToolbarItem));

            return found_list;
        }


        /// <summary>
        /// Returns an item whenever the named value exists, whatever it holds; null when the key or
        /// value is missing or reading fails. For "Start Page" under HKCU Internet Explorer\\Main
        /// holding "about:blank" the description is "HKCU\\Software\\Microsoft\\Internet
        /// Explorer\\Main, Start Page = about:blank".
        /// </summary>
        public SystemItem getGenericRegistryItem(string path, string value, SystemItemType type)
        {
            SystemItem infectedItem = null;

            try
            {
                RegistryRepairUtils repairUtils = new RegistryRepairUtils(this._logger);
                // Opened read-only; a null key means the path is absent and yields null below.
                Microsoft.Win32.RegistryKey key = repairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    // An empty string value name reads the key's default value.
                    object content = key.GetValue(value);
                    if (content != null)
                    {
                        string stringkey = path;
                        // Only the two long root names are shortened for display; other roots stay
                        // as written. The full path still goes into the item.
                        stringkey = stringkey.Replace("HKEY_CURRENT_USER", "HKCU");
                        stringkey = stringkey.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                        stringkey = stringkey + ", " + value + " = " + content.ToString();
                        infectedItem = new SystemItem(stringkey, path, value, content.ToString(), type);
                    }

                    // Returns here whether or not the value existed; the later return is reached
                    // only when the key is missing or an exception was caught.
                    return infectedItem;
                }


            }
            catch (Exception) { }

            return infectedItem;
        }

        /// <summary>
        /// Like the three-argument overload, but the value is reported only when its text does not
        /// contain desired_content, ignoring case. With desired "0", content 1 is reported while
        /// content 10 is not, because "10" contains "0".
        /// </summary>
        public SystemItem getGenericRegistryItem(string path, string value, string desired_content, SystemItemType type)
        {
            SystemItem infectedItem = null;

            try
            {
                RegistryRepairUtils repairUtils = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key = repairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    object content = key.GetValue(value);
                    // A missing value is never reported; a null desired_content throws here and
                    // the catch returns null.
                    if ((content != null) && (!content.ToString().ToLower().Contains(desired_content.ToLower().ToString())))
                    {
                        string stringkey = path;
                        stringkey = stringkey.Replace("HKEY_CURRENT_USER", "HKCU");
                        stringkey = stringkey.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                        stringkey = stringkey + ", " + value + " = " + content.ToString();
                        infectedItem = new SystemItem(stringkey, path, value, content.ToString(), type);
                    }
                    return infectedItem;
                }


            }
            catch (Exception) { }

            return infectedItem;
        }


        /// <summary>
        /// Returns one item per direct subkey of path, with empty content; an absent key gives an
        /// empty list. A subkey "Foo" under HKCU ...\\MenuExt is described as
        /// "HKCU\\Software\\Microsoft\\Internet Explorer\\MenuExt\\Foo".
        /// </summary>
        public List<SystemItem> getGenericRegistrySectionsItem(string path, SystemItemType type)
        {
            List<SystemItem> infectedItemList = new List<SystemItem>();

            try
            {
                RegistryRepairUtils repairUtils = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key = repairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    // Only direct subkeys are listed; deeper levels are not visited.
                    string[] subkeynames = key.GetSubKeyNames();
                    foreach (string subkey in subkeynames)
                    {
                        string stringkey = path;
                        stringkey = stringkey.Replace("HKEY_CURRENT_USER", "HKCU");
                        stringkey = stringkey.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                        stringkey = stringkey + "\\" + subkey;
                        // The subkey name is stored as the item's value so the repair can delete
                        // that subkey under path.
                        infectedItemList.Add(new SystemItem(stringkey, path, subkey, "", type));
                    }

                    return infectedItemList;
                }


            }
            catch (Exception) { }

            return infectedItemList;
        }


        /// <summary>
        /// Each pair names a key and value that getIEBroserDefaultStartSettings reports whenever
        /// the value exists; content is not compared, so any existing Start Page or Search Page is
        /// listed.
        /// </summary>
        private GenericRegistryItem[] registryItems = {  
               new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", value = "Start Page"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", value = "Search Page"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\SearchURL", value = "Window Title"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", value = "Search Bar"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", value = "Window Title"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", value = "URLSearchHooks"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Search", value = "CustomizeSearch"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", value = "ProxyOverride"},
         	   new GenericRegistryItem(){ key = "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Connection Wizard", value = "ShellNext"},
         	   new GenericRegistryItem(){ key = "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer\\Main", value = "Start Page"},
         	   new GenericRegistryItem(){ key = "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer\\Main", value = "Default_Page_URL"},
         	   new GenericRegistryItem(){ key = "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer\\Main", value = "Search Page"},
         	   new GenericRegistryItem(){ key = "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer\\Search", value = "CustomizeSearch"},
         	   new GenericRegistryItem(){ key = "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer\\Search", value = "SearchAssistant"},
 	    };


        /// <summary>
        /// A key-path and value-name pair used only by registryItems.
        /// </summary>
        public class GenericRegistryItem
        {
            public string key { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Checks every entry of registryItems with the three-argument lookup and keeps the
        /// non-null results, all typed IEConfigItem so their repair writes an empty string.
        /// </summary>
        public List<SystemItem> getIEBroserDefaultStartSettings()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);

            try
            {
                foreach (GenericRegistryItem registryItem in this.registryItems)
                {

                    // Missing values return null and are skipped; a throw inside the lookup is
                    // caught there, so the loop goes on to the next entry.
                    SystemItem targetItem = getGenericRegistryItem(registryItem.key, registryItem.value, SystemItemType.IEConfigItem);
                    if (targetItem != null)
                    {
                        found_list.Add(targetItem);
                    }
                }
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Reports the shell entry of system.ini in the Windows folder whenever it is present and
        /// non-empty; its content is not compared with any expected shell. Returns null when the
        /// file or entry is missing.
        /// </summary>
        public SystemItem getSystemShell()
        {
            SystemItem foundItem = null;
            try
            {
                string shell_val = "";

                string ini_path;

                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                // GetWindowsFolder supplies the folder; the same folder is used when the repair
                // resets system.ini.
                ini_path = scanUtils.GetWindowsFolder() + "\\system.ini";

                if (System.IO.File.Exists(ini_path) == true)
                {
                    IniFile sysini = new IniFile(ini_path);

                    // KeyExists is checked first so a missing entry leaves shell_val empty rather
                    // than relying on Read.
                    if (sysini.KeyExists("shell", "boot"))
                    {
                        shell_val = sysini.Read("shell", "boot");
                    }

                    if (shell_val != "")
                    {
                        // The shell text is kept on the item; the SystemInIShell repair resets the
                        // file and ignores it.
                        foundItem = new SystemItem("system.ini: Shell=" + shell_val, ini_path, shell_val, "", SystemItemType.SystemInIShell);
                    }
                }

                return foundItem;
            }
            catch (Exception) { }
            return foundItem;

        }

        /// <summary>
        /// Reports the run and load entries of win.ini's windows section, each only when non-empty,
        /// so the list holds zero, one or two items.
        /// </summary>
        public List<SystemItem> getWinIniStartupItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();
            try
            {
                string run_val = "";
                string load_val = "";
                string ini_path;

                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                ini_path = scanUtils.GetWindowsFolder() + "\\win.ini";

                if (System.IO.File.Exists(ini_path) == true)
                {
                    IniFile sysini = new IniFile(ini_path);

                    if (sysini.KeyExists("run", "windows"))
                    {
                        // Read only if present, so an absent entry stays "" and is not reported.
                        run_val = sysini.Read("run", "windows");
                    }

                    if (sysini.KeyExists("load", "windows"))
                    {
                        load_val = sysini.Read("load", "windows");
                    }

                    if (run_val != "")
                    {
                        // The two items get different types so fixSelectedReportItems can reset
                        // run and load separately.
                        found_list.Add(new SystemItem("WIN.INI,Run = " + run_val, ini_path, run_val, "", SystemItemType.WinIniRun));
                    }
                    if (load_val != "")
                    {
                        found_list.Add(new SystemItem("WIN.INI,Load = " + load_val, ini_path, load_val, "", SystemItemType.WinIniLoad));
                    }

                }

                return found_list;
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Reads IniFileMapping entries for system.ini shell and win.ini run and load, plus
        /// Winlogon UserInit, keeping those that differ from the expected text. Any exception stops
        /// the remaining checks and returns what was found so far.
        /// </summary>
        public List<SystemItem> getWinLogonStartSettings()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
            SystemItem targetItem;

            try
            {
                // The shell mapping is kept only when the item's Path, uppercased, does not
                // contain the "SYS:...\\Winlogon" text that the REGSystemIni repair writes back.
                targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\IniFileMapping\\system.ini\\boot", "shell", SystemItemType.REGSystemIni);
                if (targetItem != null)
                {
                    if (targetItem.Path.ToUpper().Contains("SYS:Microsoft\\Windows NT\\CurrentVersion\\Winlogon".ToUpper()) == false)
                    {
                        found_list.Add(targetItem);
                    }
                }

                // Any existing run or load mapping is reported, with no content check.
                targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\IniFileMapping\\win.ini\\windows", "run", SystemItemType.REGWinIni);
                if (targetItem != null)
                {
                    found_list.Add(targetItem);
                }

                targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\IniFileMapping\\win.ini\\windows", "load", SystemItemType.REGWinIni);
                if (targetItem != null)
                {
                    found_list.Add(targetItem);
                }
                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", "UserInit", SystemItemType.WinLogon);
                if (targetItem != null)
                {
                    // The needle is fully uppercase because the folder and the literal are each
                    // uppercased; for "C:\\Windows" it is "C:\\WINDOWS\\SYSTEM32\\USERINIT.EXE",
                    // the text the WinLogon repair writes, compared against the uppercased Path.
                    if (targetItem.Path.ToUpper().IndexOf(scanUtils.GetWindowsFolder().ToUpper() + "\\" + "system32\\userinit.exe".ToUpper()) == -1)
                    {
                        found_list.Add(targetItem);
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Reports Tcpip DatabasePath when its Path does not contain the Windows folder plus
        /// "\\System32\\drivers\\etc", compared case-insensitively; at most one item.
        /// </summary>
        public List<SystemItem> getTcpipParameters()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);

            try
            {
                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                SystemItem targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "DatabasePath", SystemItemType.TCPIPParameters);

                if (targetItem != null)
                {
                    // Both sides are uppercased so "c:\\windows\\system32\\drivers\\etc" matches a
                    // folder of "C:\\Windows".
                    if (targetItem.Path.ToUpper().Contains((scanUtils.GetWindowsFolder() + "\\System32\\" + "drivers\\etc").ToUpper()) == false)
                    {
                        found_list.Add(targetItem);
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Reads the Winlogon\\Userinit path with the startup-item helper and formats the results
        /// as WinLogonUserInitItems, whose repair rewrites them to the default userinit path.
        /// </summary>
        public List<SystemItem> getWinLogonUserInitItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
            List<StartupItem> startup_list;

            try
            {
                WindwsStartupOptimizerUtils optimizerUtils = new WindwsStartupOptimizerUtils(this._logger);
                startup_list = optimizerUtils.getRegistryStartupItems("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Userinit");
                found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.WinLogonUserInitItems));

            }
            catch (Exception) { }

            return found_list;
        }


        /// <summary>
        /// Reports control.ini unless the "don't load" entry for inetcpl.cpl reads exactly "no". A
        /// missing file gives null.
        /// </summary>
        public SystemItem getControlINISetting()
        {
            SystemItem found = null;
            try
            {
                string inet_val = "";

                string ini_path;

                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                ini_path = scanUtils.GetWindowsFolder() + "\\control.ini";

                if (System.IO.File.Exists(ini_path) == true)
                {
                    IniFile sysini = new IniFile(ini_path);

                    if (sysini.KeyExists("inetcpl.cpl", "don't load"))
                    {
                        inet_val = sysini.Read("inetcpl.cpl", "don't load");
                    }

                    if (inet_val != "no")
                    {
                        found = new SystemItem("CONTROL.INI,INetCpl.cpl = " + inet_val, ini_path, inet_val, "", SystemItemType.ControlIniSetting);
                    }
                }


                return found;
            }
            catch (Exception) { }
            return found;

        }


        /// <summary>
        /// Every value under the user's Internet Explorer Restrictions policy key becomes an item;
        /// the repair deletes each one.
        /// </summary>
        public List<SystemItem> getIERestrictionItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
            List<StartupItem> startup_list;

            try
            {
                WindwsStartupOptimizerUtils optimizerUtils = new WindwsStartupOptimizerUtils(this._logger);
                startup_list = optimizerUtils.getRegistryStartupItems("HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Internet Explorer\\Restrictions");
                found_list.AddRange(getFormattedSystemItemList(startup_list, SystemItemType.IERestrictionItems));
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Reports DisableRegistryTools when its content lacks "0"; an absent value gives nothing.
        /// </summary>
        public List<SystemItem> getDisabledRegistryTools()
        {
            List<SystemItem> found_list = new List<SystemItem>();
            SystemItem targetItem;

            try
            {
                targetItem = getGenericRegistryItem("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableRegistryTools", "0", SystemItemType.DisabledRegistryTools);
                if (targetItem != null)
                {
                    found_list.Add(targetItem);
                }
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Lists each MenuExt subkey of the current user; the repair deletes the subkey.
        /// </summary>
        public List<SystemItem> getIEExtraMenuItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {
                List<SystemItem> targetItemList = getGenericRegistrySectionsItem("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\MenuExt", SystemItemType.IEExtraMenuItem);
                // The helper already returns an empty list on failure, so this check only skips an
                // empty AddRange.
                if (targetItemList.Count > 0)
                {
                    found_list.AddRange(targetItemList);
                }
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Lists AdvancedOptions groups whose names contain none of the ten listed words, and for
        /// each reads its "Text" value for the description; groups without Text are skipped.
        /// </summary>
        public List<SystemItem> getOptionsGroupItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();
            try
            {
                List<SystemItem> targetItemList = getGenericRegistrySectionsItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\AdvancedOptions", SystemItemType.OptionsGroupItem);

                // Runs backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = targetItemList.Count() - 1; i >= 0; i--)
                {

                    // Substring match on uppercased names, so "MyHttpTweak" is removed because it
                    // contains "HTTP", just as "HTTP" itself is.
                    if (
                        (targetItemList[i].Value.ToUpper().Contains(("Accessibility").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Browse").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Crypto").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Http").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Java_Sun").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Java_VM").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Multimedia").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Print").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("Searching").ToUpper()) ||
                         targetItemList[i].Value.ToUpper().Contains(("International").ToUpper()))
                       )
                    {
                        targetItemList.RemoveAt(i);
                    }
                }

                foreach (SystemItem item in targetItemList)
                {
                    // The group's subkey path is the AdvancedOptions path plus the name; only its
                    // Text value is read.
                    SystemItem targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\AdvancedOptions" + "\\" + item.Value, "Text", SystemItemType.OptionsGroupItem);

                    if (targetItem != null)
                    {
                        // With group "Foo" and Text "Bar" the description is "Options Group: [ Foo
                        // ] Bar".
                        string stringkey = "Options Group: [ " + item.Value + " ] " + targetItem.Content;
                        string stringpath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\AdvancedOptions";
                        string stringvalue = item.Value;


                        // The stored path is the parent AdvancedOptions key and the value is the
                        // group name, so the OptionsGroupItem repair deletes the group subkey.
                        found_list.Add(new SystemItem(stringkey, stringpath, stringvalue, targetItem.Content, SystemItemType.OptionsGroupItem));

                    }

                }
            }
            catch (Exception) { }
            return found_list;
        }


        public List<SystemItem> getDefaultURLPrefix()
        {
            List<SystemItem> found_list = new List<SystemItem>();
            SystemItem targetItem;

            try
            {
                targetItem = getGenericRegistryItem("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\URL\\DefaultPrefix", "", "http://", SystemItemType.DefaultURLPrefix);
                if (targetItem != null)
                {
                    found_list.Add(targetItem);
                }

            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Reads four entries of the strings section of Inf\\IEReset.inf and reports each whose
        /// text is not exactly the expected one. The comparison is case-sensitive, and a missing
        /// file yields an empty list.
        /// </summary>
        public List<SystemItem> getIEWebSettings()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {
                string ie_val = "";

                string ini_path;

                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                ini_path = scanUtils.GetWindowsFolder() + "\\Inf\\IEReset.inf";

                if (System.IO.File.Exists(ini_path) == true)
                {
                    IniFile sysini = new IniFile(ini_path);

                    // Each of the four reads follows the same pattern: clear, read if present,
                    // compare with the exact expected text.
                    if (sysini.KeyExists("START_PAGE_URL", "strings"))
                    {
                        ie_val = sysini.Read("START_PAGE_URL", "strings");

                    }

                    // A missing key leaves ie_val empty, which is then reported.
                    if (ie_val != "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome")
                    {
                        // The item stores "strings" and the entry name rather than the current
                        // text, so the repair can address that entry; the repair used is a full
                        // reset.
                        found_list.Add(new SystemItem("IERESET.INF,START_PAGE_URL = " + ie_val, ini_path, "strings", "START_PAGE_URL", SystemItemType.IEWebSetting));
                    }

                    // Cleared before each read so a missing entry is not compared using the
                    // previous entry's text.
                    ie_val = "";
                    if (sysini.KeyExists("SEARCH_PAGE_URL", "strings"))
                    {
                        ie_val = sysini.Read("SEARCH_PAGE_URL", "strings");

                    }

                    if (ie_val != "http://www.microsoft.com/isapi/redir.dll?prd=ie&ar=iesearch")
                    {
                        found_list.Add(new SystemItem("IERESET.INF,SEARCH_PAGE_URL = " + ie_val, ini_path, "strings", "SEARCH_PAGE_URL", SystemItemType.IEWebSetting));
                    }

                    ie_val = "";
                    if (sysini.KeyExists("SAFESITE_VALUE", "strings"))
                    {
                        ie_val = sysini.Read("SAFESITE_VALUE", "strings");

                    }

                    // This entry is compared against a host name, not a URL.
                    if (ie_val != "ie.search.msn.com")
                    {
                        found_list.Add(new SystemItem("IERESET.INF,SAFESITE_VALUE = " + ie_val, ini_path, "strings", "SAFESITE_VALUE", SystemItemType.IEWebSetting));
                    }

                    ie_val = "";
                    if (sysini.KeyExists("MS_START_PAGE_URL", "strings"))
                    {
                        ie_val = sysini.Read("MS_START_PAGE_URL", "strings");

                    }

                    if (ie_val != "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome")
                    {
                        found_list.Add(new SystemItem("IERESET.INF,MS_START_PAGE_URL = " + ie_val, ini_path, "strings", "MS_START_PAGE_URL", SystemItemType.IEWebSetting));
                    }
                }


                return found_list;
            }
            catch (Exception) { }
            return found_list;

        }



        /// <summary>
        /// Lists domains under the ZoneMap Domains key of rootkey, other than those containing
        /// "msn.com" or "microsoft.com", that have a host subkey whose first value holds zone 2,
        /// the index of "Trusted" in Zones. At most one item is produced per domain.
        /// </summary>
        public List<SystemItem> getIETrustedDomainsList(string rootkey)
        {
            List<SystemItem> found_list = new List<SystemItem>();

            // Start empty so an absent Domains key leaves nothing to loop over.
            string[] trusteddomains = new string[] { };
            string[] protocoldefaults = new string[] { };

            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                // rootkey is prefixed as given, so callers pass the full root name such as
                // "HKEY_CURRENT_USER".
                key = repairutil.OpenSubKeyByString(rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains", false);
                if (key != null)
                {
                    trusteddomains = key.GetSubKeyNames();
                }

                key = repairutil.OpenSubKeyByString(rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", false);
                if (key != null)
                {
                    protocoldefaults = key.GetValueNames();
                }

                //Remove trusted domains i know are used by OS and IE
                List<string> list = new List<string>(trusteddomains);
                // Backward iteration keeps indices valid while removing; the match is a substring,
                // so "live.msn.com" is removed too.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Contains("msn.com") || list[i].Contains("microsoft.com"))
                    {
                        list.RemoveAt(i);
                    }
                }

                //Remove defaultprotocols entry i know are used by OS and IE
                List<string> list2 = new List<string>(protocoldefaults);
                for (int i = list2.Count - 1; i >= 0; i--)
                {
                    if (list2[i].Contains("res"))
                    {
                        list2.RemoveAt(i);
                    }
                }

                //find out if there is any zone in the domains of this user
                bool zonefound = false;
                // Each remaining domain is opened and its host subkeys checked in turn.
                foreach (string trustdomain in list)
                {
                    // Reset for each domain so a match in one domain does not stop the search in
                    // the next.
                    zonefound = false;
                    key = repairutil.OpenSubKeyByString(rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains" + "\\" + trustdomain, false);

                    if (key != null)
                    {

                        // Host subkeys such as "www" carry the zone values; a domain with no host
                        // subkeys is never reported.
                        string[] entrylist = key.GetSubKeyNames();

                        if (entrylist != null)
                        {

                            foreach (string entry in entrylist)
                            {
                                Microsoft.Win32.RegistryKey key2;
                                key2 = repairutil.OpenSubKeyByString(rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains" + "\\" + trustdomain + "\\" + entry, false);

                                if (key2 != null)
                                {
                                    // The value names looked up here are the value names of key2.
                                    // Only the first name is ever examined, because both branches
                                    // leave the loop.
                                    foreach (string temp_entry in key2.GetValueNames())
                                    {
                                        object zone = key2.GetValue(temp_entry);
                                        // A value that is not an int makes the cast throw; the
                                        // outer catch then ends the scan for this root, keeping
                                        // items already found.
                                        if ((zone == null) || ((int)zone != 2))
                                        {
                                            break;
                                        }
                                        zonefound = true;
                                        if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                        {

                                            // Path and domain are stored so the IETrustedDomain
                                            // repair deletes the whole domain subkey.
                                            found_list.Add(new SystemItem("HKLM,IE Trusted Zone: " + trustdomain, rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains", trustdomain, "", SystemItemType.IETrustedDomain));
                                        }
                                        else
                                        {
                                            found_list.Add(new SystemItem("HKCU,IE Trusted Zone: " + trustdomain, rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains", trustdomain, "", SystemItemType.IETrustedDomain));

                                        }
                                        break;
                                    }
                                }
                                // Stops checking the other host subkeys once the domain has been
                                // reported.
                                if (zonefound == true)
                                {
                                    break;
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// For each subkey under ZoneMap Ranges of rootkey, looks for a value whose name is one of
        /// that root's ProtocolDefaults value names and whose int content is 2. At most one item
        /// per range; the description uses ":Range" or "(not defined)".
        /// </summary>
        public List<SystemItem> getTrustedIPranges(string rootkey)
        {
            List<SystemItem> found_list = new List<SystemItem>();
            try
            {
                string[] protocoldefaults = new string[] { };
                string[] trustIPranges = new string[] { };

                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                // The ProtocolDefaults value names, such as "http" or "file", are used as the
                // value names to look up in each range key.
                key = repairutil.OpenSubKeyByString(rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", false);

                if (key != null)
                {
                    protocoldefaults = key.GetValueNames();
                }

                key = repairutil.OpenSubKeyByString(rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges", false);
                if (key != null)
                {
                    trustIPranges = key.GetSubKeyNames();
                }

                foreach (string iprange in trustIPranges)
                {
                    key = repairutil.OpenSubKeyByString(rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges" + "\\" + iprange, false);
                    if (key != null)
                    {
                        object name = key.GetValue(":Range");
                        if (name == null)
                        {
                            // A range without ":Range" is still checked and shown with this
                            // placeholder.
                            name = "(not defined)";
                        }

                        foreach (string entry in protocoldefaults)
                        {
                            object zone = key.GetValue(entry);
                            // A non-int value throws on the cast and ends the whole method through
                            // the outer catch.
                            if ((zone != null) && ((int)zone == 2))
                            {
                                if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                {
                                    // The path includes the range subkey and the value name is the
                                    // protocol, so the IETrustedZone repair deletes only that
                                    // protocol value.
                                    found_list.Add(new SystemItem("HKLM,IE Trusted Zone: " + name, rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges\\" + iprange, entry, zone.ToString(), SystemItemType.IETrustedZone));
                                }
                                else
                                {
                                    found_list.Add(new SystemItem("HKCU,IE Trusted Zone: " + name, rootkey + "\\" + "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Ranges\\" + iprange, entry, zone.ToString(), SystemItemType.IETrustedZone));
                                }
                                // One item per range even when several protocols are set to 2.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Compares each ProtocolDefaults value of rootkey whose name matches ProtocolName,
        /// ignoring case, with the expected zone in Protocols and reports mismatches. For HTTP set
        /// to 2 under HKLM: Protocols[1] is 3, 2 lies in 1 to 3, so the text reads "HKLM, HTTP is
        /// in  Trusted zone, should be in Internet zone." with the entry written in its stored
        /// case.
        /// </summary>
        public List<SystemItem> getIEDefaultProtocols(string rootkey)
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {
                string[] protocoldefaults = new string[] { };

                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString(rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", false);

                if (key != null)
                {
                    // Value names are kept as stored; matching below ignores case.
                    protocoldefaults = key.GetValueNames();
                }

                foreach (string entry in protocoldefaults)
                {
                    // Every entry of ProtocolName is compared, and the entry must equal the known
                    // name, ignoring case, so each value matches at most one protocol.
                    for (int i = 0; i < ProtocolName.Length; i++)
                    {
                        if (ProtocolName[i].ToUpper() == entry.ToUpper())
                        {
                            object zone = key.GetValue(entry);
                            // The cast requires an int value; any other type throws and the outer
                            // catch ends the scan for this root.
                            if ((zone != null) && (zone.ToString().Length > 0) && (Protocols[i] != (int)zone))
                            {
                                // Zone numbers 1 to 3 are named from Zones; any other mismatched
                                // number, such as 0 for FILE or 4, is labelled Zones[5],
                                // "Unknown".
                                if (((int)zone > 0) && ((int)zone < 4))
                                {
                                    if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                    {
                                        // The expected zone, for example "3", is stored as
                                        // content; the repair deletes the value rather than
                                        // writing this number.
                                        found_list.Add(new SystemItem("HKLM, " + entry + " is in  " + Zones[(int)zone] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", entry, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                    }
                                    else
                                    {
                                        found_list.Add(new SystemItem("HKCU, " + entry + " is in  " + Zones[(int)zone] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", entry, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));

                                    }
                                }
                                else if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                {
                                    found_list.Add(new SystemItem("HKLM, " + entry + " is in  " + Zones[5] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", entry, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                }
                                else
                                {
                                    found_list.Add(new SystemItem("HKCU, " + entry + " is in  " + Zones[5] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + "\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\ProtocolDefaults", entry, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }


        /// <summary>
        /// Returns the default value of HKEY_CLASSES_ROOT\\CLSID\\{clsid}; "name not found" when
        /// that value is an empty string, and "" when the key or value is missing or reading
        /// throws.
        /// </summary>
        public string GetName(string clsid)
        {
            string name = "";
            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_CLASSES_ROOT\\CLSID\\" + clsid, false);

                if (key != null)
                {
                    object o = key.GetValue("");
                    if (o != null)
                    {
                        if (o.ToString() == "")
                        {
                            name = "name not found";
                        }
                        else
                        {
                            name = o.ToString();
                        }
                    }
                }
            }
            catch (Exception) { }

            return name;
        }

        /// <summary>
        /// Lists each CLSID subkey under mainpath that has DownloadInformation with a CODEBASE
        /// value, described as "DownloadedProgramFiles: {clsid} (name) - codebase".
        /// </summary>
        public List<SystemItem> getDownloadedProgramFiles(string mainpath)
        {
            List<SystemItem> found_list = new List<SystemItem>();
            //HKLM\\Software\\Microsoft\\Code Store Database\\Distribution Units\\{CLSID}
            //CODEBASE (String Value) = URL where file is downloaded.

            try
            {
                string[] subkeys = new string[] { };


                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                // mainpath is a full root-prefixed path, so both the native and Wow6432Node views
                // can be passed by the caller.
                key = repairutil.OpenSubKeyByString(mainpath, false);

                if (key != null)
                {
                    subkeys = key.GetSubKeyNames();

                    foreach (string clsid in subkeys)
                    {
                        // Per-entry try: a subkey without DownloadInformation or CODEBASE throws
                        // on the null and is skipped alone, leaving the others listed.
                        try
                        {
                            Microsoft.Win32.RegistryKey categoriesKey = key.OpenSubKey(clsid + "\\" + "DownloadInformation");
                            // The CLSID is stored as the value so the repair deletes that
                            // distribution unit subkey under mainpath.
                            found_list.Add(new SystemItem("DownloadedProgramFiles: " + clsid + " (" + GetName(clsid) + ") - " + categoriesKey.GetValue("CODEBASE").ToString(), mainpath, clsid, "", SystemItemType.DownloadedProgramFiles));

                        }
                        catch (Exception) { }

                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Lists subkeys of Protocols\\Handler whose names contain none of LegitimateHandlers, with
        /// their CLSID and the InprocServer32 default value looked up under Classes\\CLSID and,
        /// when that key is absent, under Wow6432Node.
        /// </summary>
        public List<SystemItem> getProtocolHandlerItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {
                bool legitimate = false;

                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\Protocols\\Handler", false);

                if (key != null)
                {
                    string[] subkeynames = key.GetSubKeyNames();

                    foreach (string subkey in subkeynames)
                    {
                        // Reset per subkey so one match does not carry over to the next name.
                        legitimate = false;

                        foreach (string handler in LegitimateHandlers)
                        {
                            // Case-insensitive substring match; short entries such as "mk" or "tv"
                            // skip any handler name that contains them.
                            if (subkey.ToLower().Contains(handler.ToLower()))
                            {
                                legitimate = true;
                                break;
                            }
                        }

                        if (legitimate == false)
                        {
                            object foundclsid = "";
                            Microsoft.Win32.RegistryKey subkeyItem = key.OpenSubKey(subkey, false);
                            if (subkeyItem != null)
                            {
                                // A subkey without a CLSID value gets the placeholder text, which
                                // then also forms part of the CLSID path looked up below.
                                foundclsid = subkeyItem.GetValue("CLSID");
                                if (foundclsid == null)
                                {
                                    foundclsid = "(no CLSID)";
                                }
                            }

                            object foundinprocServer32 = "(no File)";

                            Microsoft.Win32.RegistryKey clsidRegistryKey = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + foundclsid + "\\InprocServer32", false);
                            if (clsidRegistryKey != null)
                            {
                                // A key that exists but has no default value is shown as
                                // "(no File)".
                                foundinprocServer32 = clsidRegistryKey.GetValue("") ?? "(no File)";
                            }

                            // The Wow6432Node path is tried only when the native key does not
                            // exist, not when it exists without a default value.
                            if (clsidRegistryKey == null)
                            {
                                clsidRegistryKey = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\Wow6432Node\\CLSID\\" + foundclsid + "\\InprocServer32", false);
                                if (clsidRegistryKey != null)
                                {
                                    foundinprocServer32 = clsidRegistryKey.GetValue("") ?? "(no File)";
                                }

                            }


                            // The handler subkey name is the value the ProtocolHandler repair
                            // deletes; the server path is stored as content.
                            found_list.Add(new SystemItem("Protocol handler: " + subkey + " - " + foundclsid.ToString() + " - " + foundinprocServer32, "HKEY_LOCAL_MACHINE\\Software\\Classes\\Protocols\\Handler", subkey, foundinprocServer32.ToString(), SystemItemType.ProtocolHandler));

                        }
                    }

                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Same as getProtocolHandlerItems for Protocols\\Filter subkeys, checked against
        /// LegitimateFilters, with the description using " -" before the CLSID.
        /// </summary>
        public List<SystemItem> getProtocolFilterItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {

                bool legitimate = false;

                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\Protocols\\Filter", false);

                if (key != null)
                {
                    string[] subkeynames = key.GetSubKeyNames();

                    foreach (string subkey in subkeynames)
                    {
                        legitimate = false;

                        foreach (string handler in LegitimateFilters)
                        {
                            // Case-insensitive substring match, as for handlers.
                            if (subkey.ToLower().Contains(handler.ToLower()))
                            {
                                legitimate = true;
                                break;
                            }
                        }

                        if (legitimate == false)
                        {
                            object foundclsid = "";

                            object foundinprocServer32 = "(no File)";

                            Microsoft.Win32.RegistryKey subkeyItem = key.OpenSubKey(subkey, false);
                            if (subkeyItem != null)
                            {
                                foundclsid = subkeyItem.GetValue("CLSID");
                                if (foundclsid == null)
                                {
                                    foundclsid = "(no CLSID)";
                                }
                            }

                            Microsoft.Win32.RegistryKey clsidRegistryKey = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\CLSID\\" + foundclsid + "\\InprocServer32", false);
                            if (clsidRegistryKey != null)
                            {
                                foundinprocServer32 = clsidRegistryKey.GetValue("") ?? "(no File)";
                            }

                            if (clsidRegistryKey == null)
                            {
                                clsidRegistryKey = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Classes\\Wow6432Node\\CLSID\\" + foundclsid + "\\InprocServer32", false);
                                if (clsidRegistryKey != null)
                                {
                                    foundinprocServer32 = clsidRegistryKey.GetValue("") ?? "(no File)";
                                }

                            }


                            // The filter subkey name is what the ProtocolFilter repair deletes
                            // under Protocols\\Filter.
                            found_list.Add(new SystemItem("Protocol filter: " + subkey + " -" + foundclsid.ToString() + " - " + foundinprocServer32, "HKEY_LOCAL_MACHINE\\Software\\Classes\\Protocols\\Filter", subkey, foundinprocServer32.ToString(), SystemItemType.ProtocolFilter));

                        }
                    }

                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Reports one item when the user's "Use My Stylesheet" reads "1" and "User Stylesheet"
        /// exists; the text shows the sheet path, or "(no file)" when CustomFileExists says it is
        /// not there.
        /// </summary>
        public List<SystemItem> getIEstylesheets()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            bool usestyle = false;

            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Styles", false);

                if (key != null)
                {
                    object o = key.GetValue("Use My Stylesheet");
                    // A DWORD of 1 converts to "1"; any other content, including an absent value,
                    // leaves usestyle false.
                    if ((o != null) && (o.ToString() == "1"))
                    {
                        usestyle = true;
                    }
                    // The key is closed after the first read and reopened to read the sheet path.
                    key.Close();

                    if (usestyle)
                    {
                        key = repairutil.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Styles", false);
                        if (key != null)
                        {
                            object o2 = key.GetValue("User Stylesheet");
                            if (o2 != null)
                            {
                                RegistryFileUtils fileItem = new RegistryFileUtils(this._logger);
                                if (fileItem.CustomFileExists(o2.ToString()))
                                {
                                    // Both branches store "Use My Stylesheet" as the value, so the
                                    // repair always turns the option off rather than touching the
                                    // sheet path.
                                    found_list.Add(new SystemItem("User stylesheet: " + o2.ToString(), "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Styles", "Use My Stylesheet", "", SystemItemType.IEStyleSheet));
                                }
                                else
                                {
                                    found_list.Add(new SystemItem("User stylesheet: (no file) ", "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Styles", "Use My Stylesheet", "", SystemItemType.IEStyleSheet));
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }
        /// <summary>
        /// Reports AppInit_DLLs when it holds a non-empty string; at most one item.
        /// </summary>
        public List<SystemItem> getAppInitDLLsItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows", false);

                if (key != null)
                {
                    object o = key.GetValue("AppInit_DLLs");

                    if ((o != null) && (o.ToString() != ""))
                    {
                        found_list.Add(new SystemItem("AppInit_DLLs: " + o.ToString(), "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows", "AppInit_DLLs", o.ToString(), SystemItemType.AppInitDlls));
                    }
                }
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Lists Winlogon Notify subkeys whose names contain none of LegitimateWinlogons, described
        /// with their DLLName and " (file missing)" when CustomFileExists returns false for it.
        /// </summary>
        public List<SystemItem> getWinLogonNotifyItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();

            // Reset inside the loop for each subkey before the name is checked.
            bool legitimate = false;
            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify", false);
                if (key != null)
                {
                    string[] subkeynames = key.GetSubKeyNames();
                    foreach (string subkey in subkeynames)
                    {
                        legitimate = false;

                        foreach (string winlogon in LegitimateWinlogons)
                        {
                            // Case-insensitive substring match against the name list.
                            if (subkey.ToLower().Contains(winlogon.ToLower()))
                            {
                                legitimate = true;
                                break;
                            }
                        }

                        if (legitimate == false)
                        {
                            object foundInprocServer32 = "";


                            Microsoft.Win32.RegistryKey subkeyItem;
                            subkeyItem = key.OpenSubKey(subkey);
                            if (subkeyItem != null)
                            {
                                foundInprocServer32 = subkeyItem.GetValue("DLLName") ?? "";
                                // If DLLName is absent, an empty string is used and shown as
                                // "(no file)".
                                if (foundInprocServer32.ToString() == "")
                                {
                                    foundInprocServer32 = "(no file)";
                                }

                                RegistryFileUtils fileItem = new RegistryFileUtils(this._logger);
                                // The existence check runs on the final text, including the "(no
                                // file)" placeholder when DLLName was absent.
                                if (!fileItem.CustomFileExists(foundInprocServer32.ToString()))
                                {
                                    // Adding a string to an object variable concatenates, so the
                                    // text becomes for example "x.dll (file missing)".
                                    foundInprocServer32 += " (file missing)";
                                }

                                // The subkey name is what the WinLogonNotify repair deletes under
                                // Notify.
                                found_list.Add(new SystemItem("Winlogon Notify:  " + subkey + " - " + foundInprocServer32.ToString(), "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\Notify", subkey, "", SystemItemType.WinLogonNotify));

                            }

                        }
                    }
                }
            }
            catch (Exception) { }
            return found_list;
        }

        /// <summary>
        /// Lists values of the Wow6432Node ShellServiceObjectDelayLoad key whose content is a CLSID
        /// with an InprocServer32 default value, looked up first under SOFTWARE\\Classes\\CLSID and
        /// then, when that key is absent, under SOFTWARE\\Wow6432Node\\Classes\\CLSID.
        /// </summary>
        public List<SystemItem> getshellServiceObjects()
        {
            List<SystemItem> found_list = new List<SystemItem>();


            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\ShellServiceObjectDelayLoad", false);

                if (key != null)
                {
                    string[] values = key.GetValueNames();

                    foreach (string value in values)
                    {
                        object o = key.GetValue(value);
                        // Empty or missing contents are skipped; the content is used as the CLSID
                        // text inside the lookup path.
                        if ((o != null) && (o.ToString() != ""))
                        {
                            Microsoft.Win32.RegistryKey key2 = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\CLSID\\" + o.ToString() + "\\InprocServer32", false);
                            if (key2 != null)
                            {
                                object o2 = key2.GetValue("");
                                if (o2 != null)
                                {
                                    // The Key stored for repair is the Wow6432Node
                                    // ShellServiceObjectDelayLoad path, where the values were
                                    // read.
                                    found_list.Add(new SystemItem("ShellServiceObjectDelayLoad: " + o.ToString() + " - " + o2.ToString(), "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\ShellServiceObjectDelayLoad", value, o2.ToString(), SystemItemType.ShellServiceObject));
                                }

                            }

                            // The fallback runs only when the first key is missing, so a CLSID
                            // found under Classes without a default value yields nothing.
                            if (key2 == null)
                            {
                                key2 = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Classes\\CLSID\\" + o.ToString() + "\\InprocServer32", false);
                                if (key2 != null)
                                {
                                    object o2 = key2.GetValue("");
                                    if (o2 != null)
                                    {
                                        found_list.Add(new SystemItem("ShellServiceObjectDelayLoad: " + o.ToString() + " - " + o2.ToString(), "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\ShellServiceObjectDelayLoad", value, o2.ToString(), SystemItemType.ShellServiceObject));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Same pattern as getshellServiceObjects for SharedTaskScheduler values under the native
        /// SOFTWARE path: each CLSID is resolved to its InprocServer32 default value, natively or
        /// under Wow6432Node.
        /// </summary>
        public List<SystemItem> getSharedTaskSchedulerItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();


            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\SharedTaskScheduler", false);

                if (key != null)
                {
                    string[] values = key.GetValueNames();

                    foreach (string value in values)
                    {
                        object o = key.GetValue(value);
                        // Values with empty content are skipped before any CLSID lookup.
                        if ((o != null) && (o.ToString() != ""))
                        {
                            Microsoft.Win32.RegistryKey key2 = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\CLSID\\" + o.ToString() + "\\InprocServer32", false);
                            if (key2 != null)
                            {
                                object o2 = key2.GetValue("");
                                if (o2 != null)
                                {
                                    found_list.Add(new SystemItem("SharedTaskScheduler: " + o.ToString() + " - " + o2.ToString(), "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\SharedTaskScheduler", value, o2.ToString(), SystemItemType.SharedTaskSchedulerObject));
                                }

                            }

                            // Tried only when the native InprocServer32 key does not exist.
                            if (key2 == null)
                            {
                                key2 = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Classes\\CLSID\\" + o.ToString() + "\\InprocServer32", false);
                                if (key2 != null)
                                {
                                    object o2 = key2.GetValue("");
                                    if (o2 != null)
                                    {
                                        found_list.Add(new SystemItem("SharedTaskScheduler: " + o.ToString() + " - " + o2.ToString(), "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\SharedTaskScheduler", value, o2.ToString(), SystemItemType.SharedTaskSchedulerObject));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return found_list;
        }

        /// <summary>
        /// Lists each NameSpace_Catalog5 entry with its LibraryPath, replacing "%SystemRoot%" with
        /// the Windows folder. The subkey name is stored so the item can be addressed later.
        /// </summary>
        public List<SystemItem> getWinsockLSPItems()
        {
            List<SystemItem> found_list = new List<SystemItem>();


            try
            {
                RegistryRepairUtils repairutil = new RegistryRepairUtils(this._logger);
                Microsoft.Win32.RegistryKey key;

                key = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\WinSock2\\Parameters\\NameSpace_Catalog5\\Catalog_Entries", false);

                if (key != null)
                {
                    string[] subkeys = key.GetSubKeyNames();

                    foreach (string subkey in subkeys)
                    {
                        // Registry subkey names are non-empty in practice, so this check passes
                        // for each entry.
                        if (subkey.ToString() != "")
                        {
                            Microsoft.Win32.RegistryKey catalogkey = repairutil.OpenSubKeyByString("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\WinSock2\\Parameters\\NameSpace_Catalog5\\Catalog_Entries\\\\" + subkey, false);
                            if (catalogkey != null)
                            {
                                // An entry without LibraryPath gives null, whose ToString throws;
                                // the outer catch then returns the entries gathered before it.
                                string filepath = catalogkey.GetValue("LibraryPath").ToString();

                                GenericFileScanUtils scanUtils = new GenericFileScanUtils(this._logger);
                                string windowsFolder;
                                windowsFolder = scanUtils.GetWindowsFolder();

                                // Only this exact, case-sensitive token is replaced; for
                                // "%SystemRoot%\\system32\\x.dll" and a folder of "C:\\Windows"
                                // the result is "C:\\Windows\\system32\\x.dll", while other
                                // variables stay unexpanded.
                                filepath = filepath.Replace("%SystemRoot%", windowsFolder);

                                // The expanded path is both shown and stored as content; no file
                                // existence check is made.
                                found_list.Add(new SystemItem("Winsock LSP : " + filepath.ToString(), "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\WinSock2\\Parameters\\NameSpace_Catalog5\\Catalog_Entries\\\\", subkey, filepath.ToString(), SystemItemType.WinsockLSP));

                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return found_list;
        }
    }


}
