/*
 * Builds a system report by running a fixed, ordered list of named scans over the registry, INI
 * files, IE settings, Winsock and services, and it repairs the report entries a caller selects.
 * Sections pairs each section name with a deferred scan. getAdvancedReportItems runs those scans
 * in order through ReadSection, which isolates failures so that a broken scan only empties its own
 * section. Every scan yields SystemItem objects tagged with a SystemItemType and carrying the
 * registry path or file, plus the value or subkey name that located the finding.
 * fixSelectedReportItems later switches on that type and passes the same Key and Value to the
 * repair helper, so the way a scan fills those fields decides what a repair touches.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Services.Definitions;
using Services.Models;

namespace Services
{
    public class AdvancedSystemReportServiceUtils
    {
        /// <summary>
        /// Logger passed to every helper object this class creates. ReadSection and
        /// getWinsockLSPItems call it through ?., so a null logger does not break those two paths.
        /// </summary>
        private Interfaces.ILog _logger;

        /// <summary>
        /// Pairs a full registry key path, hive name included, with the name of one value under
        /// that key. The registryItems table is built from these.
        /// </summary>
        public class GenericRegistryItem
        {
            public string key { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Only stores the logger. Every scan builds its own short-lived helpers, so an instance
        /// holds no scan state between calls and can run the report again.
        /// </summary>
        public AdvancedSystemReportServiceUtils(Interfaces.ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// IE page, search and proxy values checked by getIEBroserDefaultStartSettings. Any value
        /// found here is reported whatever its data, as IEConfigItem, and repairing it writes an
        /// empty string into that same value. A missing key or value adds nothing. The same key may
        /// appear with several value names, and each pair is checked on its own.
        /// </summary>
        private GenericRegistryItem[] registryItems = new GenericRegistryItem[]
        {
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", value = "Start Page" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", value = "Search Page" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\SearchURL", value = "Window Title" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", value = "Search Bar" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", value = "Window Title" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", value = "URLSearchHooks" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Search", value = "CustomizeSearch" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", value = "ProxyOverride" },
            new GenericRegistryItem{ key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Connection Wizard", value = "ShellNext" },
            new GenericRegistryItem{ key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Main", value = "Start Page" },
            new GenericRegistryItem{ key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Main", value = "Default_Page_URL" },
            new GenericRegistryItem{ key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Main", value = "Search Page" },
            new GenericRegistryItem{ key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Search", value = "CustomizeSearch" },
            new GenericRegistryItem{ key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Search", value = "SearchAssistant" },
        };

        /// <summary>
        /// Each pair holds a section name, which appears in error logs, and a lambda that runs its
        /// scan only when invoked, so enumerating this list reads nothing from the system. The
        /// order of the yields is the order of the final report. Sections that cover both hives
        /// concatenate the HKLM scan before the HKCU one. The single-item scans are wrapped in
        /// one-element arrays that may hold null, and ReadSection filters that null out.
        /// </summary>
        public IEnumerable<KeyValuePair<string, Func<IEnumerable<SystemItem>>>> Sections()
        {
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "startup", () => getWindowsStartupItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "shell", () => new[] { getSystemShell() });
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-start", () => getIEBroserDefaultStartSettings());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-startup", () => getIEBrowserStartupItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "win.ini", () => getWinIniStartupItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "winlogon", () => getWinLogonStartSettings());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "userinit", () => getWinLogonUserInitItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "tcpip", () => getTcpipParameters());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "control.ini", () => new[] { getControlINISetting() });
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-restrictions", () => getIERestrictionItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "regtools", () => getDisabledRegistryTools());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-menuext", () => getIEExtraMenuItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-options", () => getOptionsGroupItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "url-prefix", () => getDefaultURLPrefix());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-web", () => getIEWebSettings());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-trusted", () => getIETrustedDomainsList("HKEY_LOCAL_MACHINE")
                .Concat(getIETrustedDomainsList("HKEY_CURRENT_USER")));
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-ipranges", () => getTrustedIPranges("HKEY_LOCAL_MACHINE")
                .Concat(getTrustedIPranges("HKEY_CURRENT_USER")));
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-protocols", () => getIEDefaultProtocols("HKEY_LOCAL_MACHINE")
                .Concat(getIEDefaultProtocols("HKEY_CURRENT_USER")));
            // Distribution units are read from both the native and the Wow6432Node Code Store key.
            // Each item keeps its own mainpath, so a repair deletes from the key where the unit
            // was found.
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "downloaded", () => getDownloadedProgramFiles(
                    @"HKEY_LOCAL_MACHINE\Software\Microsoft\Code Store Database\Distribution Units")
                .Concat(getDownloadedProgramFiles(
                    @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Code Store Database\Distribution Units")));
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "protocol-handlers", () => getProtocolHandlerItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "protocol-filters", () => getProtocolFilterItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ie-stylesheets", () => getIEstylesheets());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "appinit", () => getAppInitDLLsItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "winlogon-notify", () => getWinLogonNotifyItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "ssodl", () => getshellServiceObjects());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "sharedtasks", () => getSharedTaskSchedulerItems());
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "winsock", () => getWinsockLSPItems());
            // A new services helper is created on each call, and its result is passed through as
            // it is.
            yield return new KeyValuePair<string, Func<IEnumerable<SystemItem>>>(
                "services", () => new WindowsServicesUtils(_logger).getEnabledWindowsServices());
        }

        /// <summary>
        /// Runs one section's scan and returns its items as a list. A null sequence becomes empty
        /// and null entries are dropped, which is how the "shell" and "control.ini" sections report
        /// nothing. Any exception is logged with the section name and turns into an empty list, so
        /// a failing scan never stops the other sections. This includes an exception raised while
        /// ToList enumerates a lazy sequence.
        /// </summary>
        public List<SystemItem> ReadSection(KeyValuePair<string, Func<IEnumerable<SystemItem>>> section)
        {
            try
            {
                return (section.Value() ?? Enumerable.Empty<SystemItem>())
                    .Where(i => i != null)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger?.Error("[SystemReport] section " + section.Key + " failed: " + ex.Message);
                return new List<SystemItem>();
            }
        }

        /// <summary>
        /// Runs every section from Sections in order and appends its items. A failed section
        /// contributes nothing rather than aborting the whole report.
        /// </summary>
        public List<SystemItem> getAdvancedReportItems()
        {
            List<SystemItem> items = new List<SystemItem>();
            foreach (var section in Sections())
            {
                items.AddRange(ReadSection(section));
            }
            return items;
        }

        /// <summary>
        /// Repairs each selected item according to its Type, using the Key and Value that the
        /// scanner stored on it. One repair helper is shared by the whole loop. The single try
        /// wraps the loop, so an exception from any repair ends the processing and the items after
        /// it in the sequence are left unchanged. That exception is not logged. Types with no case
        /// in the switch are passed over.
        /// </summary>
        public int fixSelectedReportItems(IEnumerable<SystemItem> itemsToFix)
        {
            int repairedItems = 0;
            try
            {
                AdvancedSystemReportServiceRepairUtils repairUtils = new AdvancedSystemReportServiceRepairUtils(_logger);
                foreach (SystemItem itemToFix in itemsToFix)
                {
                    switch (itemToFix.Type)
                    {
                        case SystemItemType.RegistryStartupItem:
                            // Registry startup values are removed by deleting the value named
                            // Value from the key recorded as Key. The RunOnce, RunOnceEx,
                            // RunServices, RunServicesOnce and Policies Run cases below do the
                            // same.
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.StartupFolderItem:
                            // The file path is rebuilt by joining Key and Value with one
                            // backslash. For example, Key "C:\X\Startup" and Value "app.lnk" give
                            // "C:\X\Startup\app.lnk".
                            repairUtils.deleteFile(itemToFix.Key + "\\" + itemToFix.Value);
                            break;
                        case SystemItemType.IEBHOItem:
                            // BHO entries are removed only under the Wow6432Node key, which is the
                            // location getIEBrowserStartupItems scans. Key names the subkey to
                            // delete.
                            string processKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects";
                            repairUtils.deleteRegistryKey(processKey, itemToFix.Key);
                            break;
                        case SystemItemType.IEExtensionItem:
                            // Extensions are scanned in both registry views, so the subkey named
                            // by Key is deleted from the native key first and then from the
                            // Wow6432Node key.
                            string _processKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer\\Extensions";
                            repairUtils.deleteRegistryKey(_processKey, itemToFix.Key);
                            _processKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Extensions";
                            repairUtils.deleteRegistryKey(_processKey, itemToFix.Key);
                            break;
                        case SystemItemType.IEToolbarItem:
                            // Toolbar entries are values, not subkeys, so Key is passed as the
                            // name of the value to delete under the Wow6432Node Toolbar key.
                            string br_processKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Toolbar";
                            repairUtils.deleteRegistryValue(br_processKey, itemToFix.Key);
                            break;
                        case SystemItemType.IEConfigItem:
                            // Clears the IE page or search value instead of deleting it, so the
                            // value name remains with empty data.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                            break;
                        case SystemItemType.SystemInIShell:
                            // The system.ini, win.ini and control.ini cases call parameterless
                            // reset methods. The item's Key and Value play no part in those
                            // repairs.
                            repairUtils.resetSystemINIShell();
                            break;
                        case SystemItemType.WinIniRun:
                            repairUtils.resetWinIniRunKey();
                            break;
                        case SystemItemType.WinIniLoad:
                            repairUtils.resetWinIniLoadKey();
                            break;
                        case SystemItemType.WinLogon:
                            GenericFileScanUtils genericFileScanUtilsA = new GenericFileScanUtils(_logger);
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, genericFileScanUtilsA.GetWindowsFolder().ToUpper() + "\\system32\\userinit.exe");
                            break;
                        case SystemItemType.REGSystemIni:
                            // Writes back the mapping text that getWinLogonStartSettings treats as
                            // unaltered for the system.ini boot shell mapping, so the entry drops
                            // out of the next report.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "SYS:Microsoft\\Windows NT\\CurrentVersion\\Winlogon");
                            break;
                        case SystemItemType.REGWinIni:
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                            break;
                        case SystemItemType.TCPIPParameters:
                            GenericFileScanUtils genericFileScanUtilsB = new GenericFileScanUtils(_logger);
                            // Writes the folder that getTcpipParameters expects, for example
                            // "C:\Windows\System32\drivers\etc". Unlike the userinit repairs, the
                            // Windows folder is not upper-cased here.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, genericFileScanUtilsB.GetWindowsFolder() + "\\System32\\drivers\\etc");
                            break;
                        case SystemItemType.RegistryRunOnceStartupItem:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.RegistryRunOnceExStartupItem:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.RegistryRunServicesOnceStartupItem:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.RegistryRunServicesStartupItem:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.RegistryPoliciesRunStartupItem:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.WinLogonUserInitItems:
                            GenericFileScanUtils genericFileScanUtilsC = new GenericFileScanUtils(_logger);
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, genericFileScanUtilsC.GetWindowsFolder().ToUpper() + "\\system32\\userinit.exe");
                            break;
                        case SystemItemType.ControlIniSetting:
                            repairUtils.resetControlINI();
                            break;
                        case SystemItemType.IERestrictionItems:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.DisabledRegistryTools:
                            // Writing "0" makes the data contain "0", which is the condition
                            // getDisabledRegistryTools needs before it stops reporting the value.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "0");
                            break;
                        case SystemItemType.IEExtraMenuItem:
                            // Menu extensions, option groups, trusted domains, protocol handlers
                            // and filters, downloaded program files and Winlogon Notify entries
                            // are stored as subkeys. These cases therefore delete the subkey named
                            // by Value under Key.
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.OptionsGroupItem:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.DefaultURLPrefix:
                            // The scanner reads the key's default value, so the value name passed
                            // here is empty and the data restored is the prefix that the scan
                            // looks for.
                            repairUtils.writeRegistryValue(itemToFix.Key, "", "http://");
                            break;
                        case SystemItemType.IEWebSetting:
                            repairUtils.resetIEWebSettings();
                            break;
                        case SystemItemType.IETrustedDomain:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.IETrustedZone:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.IEDefaultProtocols:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.ProtocolHandler:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.DownloadedProgramFiles:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.ProtocolFilter:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.IEStyleSheet:
                            // Sets Use My Stylesheet, which is the value the scanner stored as
                            // Value, to "0". getIEstylesheets reports only "1", so the entry no
                            // longer appears, and the User Stylesheet path is left in place.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "0");
                            break;
                        case SystemItemType.AppInitDlls:
                            // Empties AppInit_DLLs. getAppInitDLLsItems skips an empty value, so
                            // the entry drops out of the next report.
                            repairUtils.writeRegistryValue(itemToFix.Key, itemToFix.Value, "");
                            break;
                        case SystemItemType.WinLogonNotify:
                            repairUtils.deleteRegistryKey(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.ShellServiceObject:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.SharedTaskSchedulerObject:
                            repairUtils.deleteRegistryValue(itemToFix.Key, itemToFix.Value);
                            break;
                        case SystemItemType.WindowsService:
                            WindowsServicesUtils windowsServicesUtils = new WindowsServicesUtils(_logger);
                            // A service is identified by Key alone and removed through a new
                            // services helper.
                            windowsServicesUtils.Uninstall(itemToFix.Key);
                            break;
                    }
                    repairedItems++;
                }
            }
            catch (Exception)
            {

            }
            return repairedItems;
        }

        /// <summary>Gets startup applications that launch when Windows boots</summary>
        /// <returns>System items</returns>
        public List<SystemItem> getWindowsStartupItems()
        {
            // Collects startup entries from each Run-style key in a fixed order, then adds the
            // files in the user's Startup folder. Each entry is tagged with the type that decides
            // its text label and its repair. Every key is read through the startup helper and
            // formatted by getFormattedSystemItemList, which drops any entry whose label cannot be
            // built.
            List<SystemItem> systemItems = new List<SystemItem>();

            WindwsStartupOptimizerUtils windwsStartupOptimizerUtils = new WindwsStartupOptimizerUtils(_logger);

            //Windows Startup HKCU Registry Locations
            List<StartupItem> windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run");
            // The HKCU and HKLM Run entries share one type. The item's own Key keeps the hive
            // apart for the label and for the repair.
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryStartupItem));

            //Windows Startup HKLM Registry Locations
            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Run");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryStartupItem));

            // The Wow6432Node Run key is read only on a 64-bit OS. On a 32-bit system that path is
            // not queried at all.
            if (System.Environment.Is64BitOperatingSystem)
            {
                //Windows Startup HKLM Registry Locations
                windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run");
                systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryStartupItem));
            }

            // The RunOnce, RunServicesOnce, RunServices and Policies Run keys are read from both
            // hives, HKLM first. RunOnceEx is read from HKLM only.
            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\RunOnce");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunOnceStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\RunOnce");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunOnceStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\RunOnceEx");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunOnceExStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\RunServicesOnce");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunServicesOnceStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\RunServicesOnce");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunServicesOnceStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\RunServices");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunServicesStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\RunServices");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryRunServicesStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryPoliciesRunStartupItem));

            windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run");
            systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.RegistryPoliciesRunStartupItem));

            //Windows Startup Folders
            GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
            // The folder path is the user AppData folder supplied by the file helper with the
            // Start Menu Startup subpath appended. Each file in it becomes a StartupFolderItem.
            List<StartupItem> windowsStartupfolderItems = windwsStartupOptimizerUtils.getFileStartupItems(genericFileScanUtils.GetUserAppDataFolder() + "\\Microsoft\\Windows\\Start Menu\\Programs\\Startup");
            systemItems.AddRange(getFormattedSystemItemList(windowsStartupfolderItems, SystemItemType.StartupFolderItem));

            return systemItems;
        }

        /// <summary>
        /// Builds the label for a Startup-folder file in the form "Local user startup:  name =
        /// value [ filesize: N bytes ]". The key argument is not part of the text. If the size
        /// lookup throws, an empty string is returned, and getFormattedSystemItemList treats that
        /// as a signal to skip the entry.
        /// </summary>
        public string getFriendlyFolderStartupItem(string name, string key, string value)
        {
            string itemText = "";
            try
            {
                itemText = "Local user startup: ";
                itemText += " " + name + " =";
                itemText += " " + value + " ";
                RegistryFileUtils I_fileUtils = new RegistryFileUtils(_logger);
                itemText += "[ filesize: " + I_fileUtils.CustomFileSize(value).ToString() + " bytes ]"; ;
            }
            catch (Exception)
            {
                itemText = "";
            }
            return itemText;
        }

        /// <summary>
        /// Builds a label for a registry startup value. A short hive prefix is added when the key
        /// contains both the full hive name and the category. For example, category "Run", key
        /// "HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", name "Foo" and value
        /// "C:\foo.exe" give "HKCU\...\Run: [Foo] C:\foo.exe [ filesize: N bytes ]". If neither
        /// hive test matches, the text starts at the bracketed name. A null key or a size lookup
        /// that throws yields an empty string.
        /// </summary>
        public string getFriendlyRegistryStartupItem(string category, string name, string key, string value)
        {
            string itemText = "";
            try
            {
                if (key.Contains("HKEY_LOCAL_MACHINE") && key.Contains(category))
                {
                    itemText = "HKLM\\...\\" + category + ": ";
                }
                // This test comes after the HKLM one and overwrites its prefix. That matters only
                // for a key path that contains both hive names.
                if (key.Contains("HKEY_CURRENT_USER") && key.Contains(category))
                {
                    itemText = "HKCU\\...\\" + category + ": ";
                }
                itemText += "[" + name + "]";
                itemText += " " + value + " ";
                RegistryFileUtils I_fileUtils = new RegistryFileUtils(_logger);
                itemText += "[ filesize: " + I_fileUtils.CustomFileSize(value).ToString() + " bytes ]"; ;
            }

            catch (Exception)
            {
                itemText = "";
            }
            return itemText;
        }

        /// <summary>
        /// Builds an IE add-on label in the form "type:  name- key value [ filesize: N bytes ]",
        /// with the file size read from value. Any failure returns an empty string, so the caller
        /// drops the entry.
        /// </summary>
        public string getFriendlyIEStartupItem(string itemtype, string name, string key, string value)
        {
            string itemText = "";
            try
            {
                itemText = itemtype + ": ";
                itemText += " " + name + "-";
                itemText += " " + key + " ";
                itemText += value + " ";
                RegistryFileUtils I_fileUtils = new RegistryFileUtils(_logger);
                itemText += "[ filesize: " + I_fileUtils.CustomFileSize(value).ToString() + " bytes ]"; ;
            }
            catch (Exception)
            {
                itemText = "";
            }
            return itemText;
        }

        /// <summary>Gets a formatted system item list from an array of startup items</summary>
        /// <param name="_startupList">List of Startup Items</param>
        /// <param name="itemType">Type of system item</param>
        /// <returns>A list of syste items</returns>
        public List<SystemItem> getFormattedSystemItemList(List<StartupItem> _startupList, SystemItemType itemType)
        {
            // Turns raw startup entries into report items. The type selects the label builder and
            // its category text, and the entry's Path, Name and File are passed to the item in
            // that order. A type with no case in the switch gets an empty label, and every empty
            // label is skipped below, so only the types listed here produce items.
            List<SystemItem> systemItems = new List<SystemItem>();

            try
            {
                // A null list or a null entry throws and is caught, and the items built before
                // that point are returned.
                foreach(StartupItem _startupItem in _startupList)
                {
                    string itemText = "";
                    switch (itemType)
                    {
                        case SystemItemType.IEBHOItem:
                            itemText = getFriendlyIEStartupItem("BHO", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryStartupItem:
                            itemText = getFriendlyRegistryStartupItem("Run", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.IEExtensionItem:
                            itemText = getFriendlyIEStartupItem("Extension", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.IEToolbarItem:
                            itemText = getFriendlyIEStartupItem("IE Toolbar", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.StartupFolderItem:
                            itemText = getFriendlyFolderStartupItem(_startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryPoliciesRunStartupItem:
                            itemText = getFriendlyRegistryStartupItem(@"Policies\Explorer\Run", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryRunOnceExStartupItem:
                            itemText = getFriendlyRegistryStartupItem(@"RunOnceEx", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryRunOnceStartupItem:
                            itemText = getFriendlyRegistryStartupItem(@"RunOnce", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryRunServicesOnceStartupItem:
                            itemText = getFriendlyRegistryStartupItem(@"RunServicesOnce", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.RegistryRunServicesStartupItem:
                            itemText = getFriendlyRegistryStartupItem(@"RunServices", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.IERestrictionItems:
                            itemText = getFriendlyRegistryStartupItem(@"Microsoft\Internet Explorer\Restrictions present", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        case SystemItemType.WinLogonUserInitItems:
                            itemText = getFriendlyRegistryStartupItem(@"Winlogon\Userinit", _startupItem.Name, _startupItem.Path, _startupItem.File);
                            break;
                        default:
                            itemText = "";
                            break;
                    }

                    // An empty label marks an entry that could not be described, so no item is
                    // created for it.
                    if (itemText != "")
                    {
                        SystemItem systemItem = new SystemItem(itemText, _startupItem.Path, _startupItem.Name, _startupItem.File, itemType);
                        systemItems.Add(systemItem);
                    }
                }
            }
            catch (Exception)
            {

            }
            return systemItems;
        }

        /// <summary>Gets Internet Explorer add-ons that load with the browser</summary>
        /// <returns>System items</returns>
        public List<SystemItem> getIEBrowserStartupItems()
        {
            // Gathers IE add-ons: BHOs from the Wow6432Node key only, extensions from both the
            // Wow6432Node and the native keys, and toolbars from the location the IE helper reads
            // by default. These locations match the ones fixSelectedReportItems deletes from, so a
            // location added here needs a matching repair path.
            List<SystemItem> systemItems = new List<SystemItem>();

            StartupOptimizerIEUtils startupOptimizerIEUtils = new StartupOptimizerIEUtils(_logger);

            //IE Browser Startup HKLM Registry Locations
            List<StartupItem> ieBrowserStartupItems = startupOptimizerIEUtils.getEnabledIEBHOItems(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\explorer\Browser Helper Objects");
            systemItems.AddRange(getFormattedSystemItemList(ieBrowserStartupItems, SystemItemType.IEBHOItem));

            ieBrowserStartupItems = startupOptimizerIEUtils.getEnabledIEExtensionItems(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Extensions");
            systemItems.AddRange(getFormattedSystemItemList(ieBrowserStartupItems, SystemItemType.IEExtensionItem));

            ieBrowserStartupItems = startupOptimizerIEUtils.getEnabledIEExtensionItems(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Extensions");
            systemItems.AddRange(getFormattedSystemItemList(ieBrowserStartupItems, SystemItemType.IEExtensionItem));

            ieBrowserStartupItems = startupOptimizerIEUtils.getEnabledIEToolbarItems();
            systemItems.AddRange(getFormattedSystemItemList(ieBrowserStartupItems, SystemItemType.IEToolbarItem));

            return systemItems;
        }

        /// <summary>
        /// Reports one registry value whatever its data, and returns null when the key cannot be
        /// opened, the value is absent or anything throws. An empty value name reads the key's
        /// default value. The label shortens the hive names: for example, path
        /// "HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Main", value "Start Page" and
        /// data "x" give "HKLM\Software\Microsoft\Internet Explorer\Main, Start Page = x". The item
        /// keeps the full path, the value name and the data as text.
        /// </summary>
        public SystemItem getGenericRegistryItem(string path, string value, SystemItemType type)
        {
            SystemItem systemItem = null;
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    Object objvalue = key.GetValue(value);
                    if (objvalue != null)
                    {
                        string itemText = path;
                        itemText = itemText.Replace("HKEY_CURRENT_USER", "HKCU");
                        itemText = itemText.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                        itemText = itemText + ", " + value + " = " + objvalue.ToString();
                        systemItem = new SystemItem(itemText, path, value, objvalue.ToString(), type);
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItem;
        }

        /// <summary>
        /// Works like the overload above, but reports the value only when its text does not contain
        /// desired_content, compared without regard to case. For example, with DisableRegistryTools
        /// and desired "0", data 1 gives "1", which lacks "0", so the value is reported. Data 0
        /// returns null. Data such as 10 also contains "0", so it is not reported either.
        /// </summary>
        public SystemItem getGenericRegistryItem(string path, string value, string desired_content, SystemItemType type)
        {
            SystemItem systemItem = null;
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    Object objValue = key.GetValue(value);
                    if (objValue != null)
                    {
                        if (objValue.ToString().ToLower().Contains(desired_content.ToLower().ToString()) != true)
                        {
                            string itemText = path;
                            itemText = itemText.Replace("HKEY_CURRENT_USER", "HKCU");
                            itemText = itemText.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                            itemText = itemText + ", " + value + " = " + objValue.ToString();
                            systemItem = new SystemItem(itemText, path, value, objValue.ToString(), type);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItem;

        }

        /// <summary>
        /// Lists each direct subkey of path as an item whose Value is the subkey name and whose
        /// content is empty. No values are read. A missing key, or a failure while listing the
        /// subkeys, gives an empty list.
        /// </summary>
        public List<SystemItem> getGenericRegistrySectionsItem(string path, SystemItemType type)
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(path, false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (string subkey in keynames)
                    {
                        string itemText = path;
                        itemText = itemText.Replace("HKEY_CURRENT_USER", "HKCU");
                        itemText = itemText.Replace("HKEY_LOCAL_MACHINE", "HKLM");
                        itemText = itemText + "\\" + subkey;
                        systemItems.Add(new SystemItem(itemText, path, subkey, "", type));
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }


        /// <summary>
        /// Checks each entry of registryItems and keeps the ones that are present. This uses the
        /// overload without an expected value, so an entry is reported whenever it exists.
        /// </summary>
        public List<SystemItem> getIEBroserDefaultStartSettings()
        {
            List<SystemItem> systemItems = new List<SystemItem>();

            RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

            try
            {
                foreach (GenericRegistryItem registryItem in registryItems)
                {
                    SystemItem systemItem = getGenericRegistryItem(registryItem.key, registryItem.value, SystemItemType.IEConfigItem);
                    if (systemItem != null)
                    {
                        systemItems.Add(systemItem);
                    }
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Reads the "shell"/"boot" entry of system.ini in the Windows folder and reports it when
        /// it is not empty. A missing file or entry, or a read failure, returns null. The item
        /// shows the shell text, but its repair resets the file through resetSystemINIShell and
        /// does not use the item's fields.
        /// </summary>
        public SystemItem getSystemShell()
        {
            SystemItem systemItem = null;
            try
            {
                string shellItem = "";

                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                string systemINIFile = genericFileScanUtils.GetWindowsFolder() + "\\system.ini";
                if (File.Exists(systemINIFile))
                {
                    IniFile systemIniFile = new IniFile(systemINIFile);
                    if (systemIniFile.KeyExists("shell", "boot"))
                    {
                        shellItem = systemIniFile.Read("shell", "boot");
                    }
                    if (shellItem != "")
                    {
                        systemItem = new SystemItem("system.ini: Shell=" + shellItem, systemINIFile, shellItem, "", SystemItemType.SystemInIShell);
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItem;
        }

        /// <summary>
        /// Reports the run and load entries of the windows section of win.ini, each as its own item
        /// when not empty. A missing file gives an empty list. Each item's repair calls its own
        /// parameterless reset method.
        /// </summary>
        public List<SystemItem> getWinIniStartupItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string winIniItemRun = "";
                string winIniItemLoad = "";

                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                string winIniFile = genericFileScanUtils.GetWindowsFolder() + "\\win.ini";
                if (File.Exists(winIniFile))
                {
                    IniFile winIniFileUtils = new IniFile(winIniFile);
                    if (winIniFileUtils.KeyExists("run", "windows"))
                    {
                        winIniItemRun = winIniFileUtils.Read("run", "windows");
                    }
                    if (winIniFileUtils.KeyExists("load", "windows"))
                    {
                        winIniItemLoad = winIniFileUtils.Read("load", "windows");
                    }

                    if (winIniItemRun != "")
                    {
                        systemItems.Add(new SystemItem("WIN.INI,Run = " + winIniItemRun, winIniFile, winIniItemRun, "", SystemItemType.WinIniRun));
                    }
                    if (winIniItemLoad != "")
                    {
                        systemItems.Add(new SystemItem("WIN.INI,Load = " + winIniItemLoad, winIniFile, winIniItemLoad, "", SystemItemType.WinIniLoad));
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Checks the IniFileMapping values that map system.ini and win.ini entries into the
        /// registry, and then Winlogon's UserInit value. The shell mapping is reported unless the
        /// item's Path contains the SYS: Winlogon mapping text, compared without regard to case.
        /// The win.ini run and load mappings are reported whenever they exist.
        /// </summary>
        public List<SystemItem> getWinLogonStartSettings()
        {
            List<SystemItem> systemItems = new List<SystemItem>();

            RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

            try
            {
                SystemItem systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\IniFileMapping\system.ini\boot", "shell", SystemItemType.REGSystemIni);
                if (systemItem != null)
                {
                    if (systemItem.Path.ToUpper().Contains(@"SYS:Microsoft\Windows NT\CurrentVersion\Winlogon".ToUpper()) != true)
                    {
                        systemItems.Add(systemItem);
                    }
                }
                systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\IniFileMapping\win.ini\windows", "run", SystemItemType.REGWinIni);
                if (systemItem != null)
                {
                    systemItems.Add(systemItem);
                }
                systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\IniFileMapping\win.ini\windows", "load", SystemItemType.REGWinIni);
                if (systemItem != null)
                {
                    systemItems.Add(systemItem);
                }

                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Winlogon", "UserInit", SystemItemType.WinLogon);
                if (systemItem != null)
                {
                    if (systemItem.Path.ToUpper().IndexOf(genericFileScanUtils.GetWindowsFolder().ToUpper() + "\\system32\\userinit.exe".ToUpper()) == -1)
                    {
                        systemItems.Add(systemItem);
                    }
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Reports Tcpip DatabasePath unless the item's Path contains the Windows folder followed
        /// by \System32\drivers\etc, compared without regard to case. The repair writes exactly
        /// that folder path back.
        /// </summary>
        public List<SystemItem> getTcpipParameters()
        {
            List<SystemItem> systemItems = new List<SystemItem>();

            RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

            try
            {
                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);

                SystemItem systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DatabasePath", SystemItemType.TCPIPParameters);
                if (systemItem != null)
                {
                    if (systemItem.Path.ToUpper().Contains((genericFileScanUtils.GetWindowsFolder() + "\\System32\\drivers\\etc").ToUpper()) != true)
                    {
                        systemItems.Add(systemItem);
                    }
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Reads the entries under a Winlogon\Userinit key through the startup helper and passes
        /// them on as WinLogonUserInitItems. Any exception gives an empty list.
        /// </summary>
        public List<SystemItem> getWinLogonUserInitItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();

            RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

            try
            {
                WindwsStartupOptimizerUtils windwsStartupOptimizerUtils = new WindwsStartupOptimizerUtils(_logger);

                //Winlogon Userinit HKLM Registry Location
                List<StartupItem> windowsUserStartupItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Winlogon\Userinit");
                systemItems.AddRange(getFormattedSystemItemList(windowsUserStartupItems, SystemItemType.WinLogonUserInitItems));

            }
            catch (Exception)
            {
            }

            return systemItems;
        }


        /// <summary>
        /// Inspects control.ini in the Windows folder. An item is created whenever the file exists
        /// and the text read is not exactly "no". This includes the case where the entry is absent
        /// and the text stays empty. A missing file returns null, which ReadSection drops.
        /// </summary>
        public SystemItem getControlINISetting()
        {
            SystemItem systemItem = null;
            try
            {
                string controlItem = "";

                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                string controlINIFile = genericFileScanUtils.GetWindowsFolder() + "\\control.ini";

                if (File.Exists(controlINIFile))
                {
                    IniFile controlIniFile = new IniFile(controlINIFile);
                    if (controlIniFile.KeyExists("inetcpl.cpl", "don't load"))
                    {
                        controlItem = controlIniFile.Read("inetcpl.cpl", "don't load");
                    }
                    if (controlItem != "no")
                    {
                        systemItem = new SystemItem("CONTROL.INI,INetCpl.cpl = " + controlItem, controlINIFile, controlItem, "", SystemItemType.ControlIniSetting);
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItem;

        }

        /// <summary>
        /// Lists every value under the HKCU IE Restrictions policy key as a restriction item.
        /// Repairing one deletes that value.
        /// </summary>
        public List<SystemItem> getIERestrictionItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();

            RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

            try
            {
                WindwsStartupOptimizerUtils windwsStartupOptimizerUtils = new WindwsStartupOptimizerUtils(_logger);

                //IE Restriction Items HKCU Registry Location
                List<StartupItem> ieOptionItems = windwsStartupOptimizerUtils.getRegistryStartupItems(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions");
                systemItems.AddRange(getFormattedSystemItemList(ieOptionItems, SystemItemType.IERestrictionItems));
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Reports DisableRegistryTools under the HKCU System policy key when the value exists and
        /// its text lacks "0". An absent value reports nothing.
        /// </summary>
        public List<SystemItem> getDisabledRegistryTools()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                SystemItem systemItem = getGenericRegistryItem(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableRegistryTools", "0", SystemItemType.DisabledRegistryTools);
                if (systemItem != null)
                {
                    systemItems.Add(systemItem);
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Lists every subkey of HKCU MenuExt and reads each one's default value as the item
        /// content. The item's Key is the MenuExt path and its Value is the subkey name, which the
        /// repair deletes.
        /// </summary>
        public List<SystemItem> getIEExtraMenuItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                RegistryKey key = new RegistryRepairUtils(_logger).OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\MenuExt", false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (String subname in keynames)
                    {
                        string itemValue = "";

                        var subKeyString = subname;

                        // A subkey that cannot be opened, or whose default value is missing or not
                        // a string, still gets an item with empty content. "as string" yields null
                        // for non-string data, and ?? turns that null into "".
                        try
                        {
                            using (var subKey = key.OpenSubKey(subKeyString, false))
                            {
                                itemValue = subKey?.GetValue("") as string ?? "";
                            }
                        }
                        catch (Exception)
                        {

                        }

                        systemItems.Add(new SystemItem("HKCU\\Software\\Microsoft\\Internet Explorer\\MenuExt\\" + subname, @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\MenuExt", subname, itemValue, SystemItemType.IEExtraMenuItem));
                    }
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Finds AdvancedOptions groups that are not among the built-in ones. A subkey name is
        /// dropped when it contains any of the listed group names, compared without regard to case,
        /// so "BROWSE_EXTRA" is dropped because it contains "Browse".
        /// </summary>
        public List<SystemItem> getOptionsGroupItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                List<SystemItem> regItems = getGenericRegistrySectionsItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\AdvancedOptions", SystemItemType.OptionsGroupItem);
                // The list is walked from the end so that RemoveAt does not shift entries that are
                // still to be checked.
                for (int i = regItems.Count() - 1; i >= 0; i--)
                {
                    if (regItems[i].Value.ToUpper().Contains("Accessibility".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Browse".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Crypto".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Http".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Java_Sun".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Java_VM".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Multimedia".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Print".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("Searching".ToUpper()) ||
                        regItems[i].Value.ToUpper().Contains("International".ToUpper()))
                    {
                        regItems.RemoveAt(i);
                    }
                }
                // A remaining group is kept only if its subkey has a Text value. The item shows
                // that text and records the AdvancedOptions path and the group name, so the repair
                // deletes the whole group subkey.
                foreach (SystemItem item in regItems)
                {
                    SystemItem systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\AdvancedOptions\" + item.Value, "Text", SystemItemType.OptionsGroupItem);
                    if (systemItem != null)
                    {
                        string itemText = "Options Group: [ " + item.Value + " ] " + systemItem.Content;
                        string itemKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\AdvancedOptions";
                        string itemValue = item.Value;
                        systemItems.Add(new SystemItem(itemText, itemKey, itemValue, systemItem.Content, SystemItemType.OptionsGroupItem));
                    }
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        public List<SystemItem> getDefaultURLPrefix()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                SystemItem systemItem = getGenericRegistryItem(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\URL\DefaultPrefix", "", "http://", SystemItemType.DefaultURLPrefix);
                if (systemItem != null)
                {
                    systemItems.Add(systemItem);
                }
            }
            catch (Exception)
            {
            }

            return systemItems;
        }

        /// <summary>
        /// Compares four entries of IEReset.inf in the Windows Inf folder with fixed expected
        /// strings and reports each one that differs, with case counted. Each item records the file
        /// path, the text "strings" and the entry name, and its repair runs resetIEWebSettings
        /// without those fields.
        /// </summary>
        public List<SystemItem> getIEWebSettings()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string iesettingItem = "";

                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                string ieSettingFile = genericFileScanUtils.GetWindowsFolder() + "\\Inf\\IEReset.inf";
                if (File.Exists(ieSettingFile))
                {
                    IniFile ieSettingFileUtils = new IniFile(ieSettingFile);
                    if (ieSettingFileUtils.KeyExists("START_PAGE_URL", "strings"))
                    {
                        iesettingItem = ieSettingFileUtils.Read("START_PAGE_URL", "strings");
                    }
                    // A key missing from the file leaves the text empty, which differs from the
                    // expected string, so it is reported with an empty value.
                    if (iesettingItem != "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome")
                    {
                        systemItems.Add(new SystemItem("IERESET.INF,START_PAGE_URL = " + iesettingItem, ieSettingFile, "strings", "START_PAGE_URL", SystemItemType.IEWebSetting));
                    }
                    iesettingItem = "";
                    if (ieSettingFileUtils.KeyExists("SEARCH_PAGE_URL", "strings"))
                    {
                        iesettingItem = ieSettingFileUtils.Read("SEARCH_PAGE_URL", "strings");
                    }
                    if (iesettingItem != "http://www.microsoft.com/isapi/redir.dll?prd=ie&ar=iesearch")
                    {
                        systemItems.Add(new SystemItem("IERESET.INF,SEARCH_PAGE_URL = " + iesettingItem, ieSettingFile, "strings", "SEARCH_PAGE_URL", SystemItemType.IEWebSetting));
                    }
                    iesettingItem = "";
                    if (ieSettingFileUtils.KeyExists("SAFESITE_VALUE", "strings"))
                    {
                        iesettingItem = ieSettingFileUtils.Read("SAFESITE_VALUE", "strings");
                    }
                    if (iesettingItem != "ie.search.msn.com")
                    {
                        systemItems.Add(new SystemItem("IERESET.INF,SAFESITE_VALUE = " + iesettingItem, ieSettingFile, "strings", "SAFESITE_VALUE", SystemItemType.IEWebSetting));
                    }
                    iesettingItem = "";
                    if (ieSettingFileUtils.KeyExists("MS_START_PAGE_URL", "strings"))
                    {
                        iesettingItem = ieSettingFileUtils.Read("MS_START_PAGE_URL", "strings");
                    }
                    if (iesettingItem != "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome")
                    {
                        systemItems.Add(new SystemItem("IERESET.INF,MS_START_PAGE_URL = " + iesettingItem, ieSettingFile, "strings", "MS_START_PAGE_URL", SystemItemType.IEWebSetting));
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Finds domain entries under ZoneMap\Domains in the given hive that carry a zone value of
        /// 2, which Zones[2] names Trusted. rootkey must be a full hive name without a trailing
        /// backslash, because it is joined directly to the path and also tested for
        /// "HKEY_LOCAL_MACHINE" to choose between the HKLM and HKCU label.
        /// </summary>
        public List<SystemItem> getIETrustedDomainsList(string rootkey)
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            string[] domainSubKeys = new string[0];
            string[] protocolsSubKeys = new string[0];

            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

                RegistryKey key = registryRepairUtils.OpenSubKeyByString(rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains", false);
                if (key != null)
                {
                    domainSubKeys = key.GetSubKeyNames();
                }

                RegistryKey key2 = registryRepairUtils.OpenSubKeyByString(rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", false);
                if (key2 != null)
                {
                    protocolsSubKeys = key2.GetValueNames();
                }

                // Domain names containing "msn.com" or "microsoft.com" are removed, so
                // subkeys_to_ignore ends up holding the domains that are still to be checked. The
                // loop runs backwards so that RemoveAt leaves the unchecked indexes in place.
                List<string> subkeys_to_ignore = new List<string>(domainSubKeys);
                for (int idtk = subkeys_to_ignore.Count - 1; idtk >= 0; idtk--)
                {
                    if (subkeys_to_ignore[idtk].Contains("msn.com") || (subkeys_to_ignore[idtk].Contains("microsoft.com")))
                    {
                        subkeys_to_ignore.RemoveAt(idtk);
                    }
                }

                List<string> protocoltokeep = new List<string>(protocolsSubKeys);
                for (int idtk = protocoltokeep.Count - 1; idtk >= 0; idtk--)
                {
                    if (protocoltokeep[idtk].Contains("*"))
                    {
                        protocoltokeep.RemoveAt(idtk);
                    }
                }

                bool trusted;
                foreach (string subkey in subkeys_to_ignore)
                {
                    trusted = false;

                    // For each domain, its subkeys are opened in turn, and on each one its values
                    // are read in order.
                    RegistryKey key_sub = registryRepairUtils.OpenSubKeyByString(rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + subkey, false);
                    if (key_sub != null)
                    {
                        string[] keynames = key_sub.GetSubKeyNames();
                        foreach (string keyname in keynames)
                        {
                            RegistryKey key_sub_sub = registryRepairUtils.OpenSubKeyByString(rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + subkey + @"\" + keyname, false);
                            if (key_sub_sub != null)
                            {
                                foreach (string protocolname in key_sub_sub.GetValueNames())
                                {
                                    Object objvalue = key_sub_sub.GetValue(protocolname);
                                    // Only the first lookup on each subkey counts. A missing value
                                    // or one other than 2 ends that subkey's check. A 2 adds one
                                    // item and sets trusted, which ends the domain, so at most one
                                    // item is added per domain. A value that is not an integer
                                    // makes the cast throw, and the outer catch ends the whole
                                    // scan with the items found so far.
                                    if (objvalue == null || (int)objvalue != 2)
                                    {
                                        break;
                                    }
                                    trusted = true;
                                    if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                    {
                                        // The item's Key is the Domains key and its Value is the
                                        // domain. The repair deletes that domain as a subkey.
                                        systemItems.Add(new SystemItem("HKLM,IE Trusted Zone: " + subkey, rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains", subkey, "", SystemItemType.IETrustedDomain));
                                    }
                                    else
                                    {
                                        systemItems.Add(new SystemItem("HKCU,IE Trusted Zone: " + subkey, rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains", subkey, "", SystemItemType.IETrustedDomain));
                                    }
                                    break;
                                }
                            }
                            if ((trusted == true))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Reports ZoneMap\Ranges entries in the given hive that assign a protocol to zone 2. The
        /// protocol names come from the value names under ProtocolDefaults, so a protocol not
        /// listed there is never checked.
        /// </summary>
        public List<SystemItem> getTrustedIPranges(string rootkey)
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string[] protocolsSubKeys = new string[0];
                string[] subnames = new string[0];

                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

                RegistryKey key2 = registryRepairUtils.OpenSubKeyByString(rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", false);
                if (key2 != null)
                {
                    protocolsSubKeys = key2.GetValueNames();
                }
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges", false);
                if (key != null)
                {
                    subnames = key.GetSubKeyNames();
                }
                foreach (string subname in subnames)
                {
                    RegistryKey key_sub = registryRepairUtils.OpenSubKeyByString(rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\" + subname, false);
                    if (key_sub != null)
                    {
                        // The range's :Range value, or "(not defined)" when it is absent, becomes
                        // the label of every item found for this range.
                        Object objdesc = key_sub.GetValue(":Range");
                        if (objdesc == null)
                        {
                            objdesc = "(not defined)";
                        }
                        foreach (string protocolname in protocolsSubKeys)
                        {
                            Object objvalue = key_sub.GetValue(protocolname);
                            if (objvalue != null)
                            {
                                // For each range, the first protocol whose value is 2 adds one
                                // item and ends that range. A value that is not an integer throws
                                // at the cast, and the outer catch returns the items already
                                // found.
                                if ((int)objvalue == 2)
                                {
                                    if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                    {
                                        systemItems.Add(new SystemItem("HKLM,IE Trusted Zone: " + objdesc.ToString(), rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\" + subname, protocolname, objvalue.ToString(), SystemItemType.IETrustedZone));
                                    }
                                    else
                                    {
                                        systemItems.Add(new SystemItem("HKCU,IE Trusted Zone: " + objdesc.ToString(), rootkey + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\" + subname, protocolname, objvalue.ToString(), SystemItemType.IETrustedZone));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;

        }

        // Names of protocols displayed in report.
        public static readonly string[] ProtocolName = new string[6] { "FILE", "HTTP", "HTTPS", "FTP", "@IVT", "SHELL" };

        // Expected default zone assignment for each protocol above.
        public static readonly int[] Protocols = new int[6] {3, 3, 3, 3, 1, 0};

        // Array for Zone Value to Zone Name
        public static readonly string[] Zones = new string[6] { "My Computer", "Intranet", "Trusted", "Internet", "Restricted", "Unknown" };


        /// <summary>
        /// Compares each ProtocolDefaults value in the given hive with the expected zone in
        /// Protocols, using Zones to turn zone numbers into names. The three tables are aligned by
        /// index. A value name matches row i when it equals ProtocolName[i], compared without
        /// regard to case. For example, "ftp" = 1 matches row 3 with
        /// expected 3. Since 1 differs and lies in 1–3, the label reads "ftp is in  Intranet
        /// zone, should be in Internet zone."
        /// </summary>
        public List<SystemItem> getIEDefaultProtocols(string rootkey)
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string[] protocolsSubKeys = new string[0];
                string[] protocolsTokeep = new string[0];

                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);

                RegistryKey keyProtocols = registryRepairUtils.OpenSubKeyByString(rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", false);
                if (keyProtocols != null)
                {
                    protocolsSubKeys = keyProtocols.GetValueNames();
                }

                // With no ProtocolDefaults key, the array stays empty and this loop does nothing.
                // When the key exists, the value names read from it are the only ones checked.
                foreach (string protocolname in protocolsSubKeys)
                {
                    for (int i = 0; i < ProtocolName.Length; i++)
                    {
                        if (ProtocolName[i].ToUpper() == protocolname.ToUpper())
                        {
                            Object objvalue = keyProtocols.GetValue(protocolname);
                            if(objvalue == null)
                            {
                                continue;
                            }
                            // Only a value that differs from the expected zone is reported. The
                            // item's Value is the protocol name and its content is the expected
                            // zone number as text. A value that is not an integer throws at the
                            // cast and ends the scan through the outer catch.
                            switch (((int)objvalue != Protocols[i]) && (objvalue.ToString().Length > 0))
                            {
                                case true:
                                    // Values 1 to 3 are named from Zones. Any other value,
                                    // including 0 and 4, is shown as Zones[5], "Unknown".
                                    switch ((int)objvalue > 0 && (int)objvalue < 4)
                                    {
                                        case true:
                                            if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                            {
                                                systemItems.Add(new SystemItem("HKLM, " + protocolname + " is in  " + Zones[(int)objvalue] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", protocolname, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                            }
                                            else
                                            {
                                                systemItems.Add(new SystemItem("HKCU, " + protocolname + " is in  " + Zones[(int)objvalue] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", protocolname, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                            }
                                            break;
                                        case false:
                                            if (rootkey.Contains("HKEY_LOCAL_MACHINE"))
                                            {
                                                systemItems.Add(new SystemItem("HKLM, " + protocolname + " is in  " + Zones[5] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", protocolname, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                            }
                                            else
                                            {
                                                systemItems.Add(new SystemItem("HKCU, " + protocolname + " is in  " + Zones[5] + " zone, should be in " + Zones[Protocols[i]] + " zone.", rootkey + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\ProtocolDefaults", protocolname, Protocols[i].ToString(), SystemItemType.IEDefaultProtocols));
                                            }
                                            break;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        } // if protocolname before
                    } // for
                } // foreach
            }
            catch (Exception)
            {

            }
            return systemItems;
        }

        // Protocol handler names that are considered legitimate.
        public static readonly string[] LegitimateHandlers = new string[] { "about", "cdl", "dvd", "file", "ftp", "gopher", "http", "https", "ipp", "its", "javascript", "local", "mailto", "mhtml", "mk", "ms-its", "ms-itss", "msdaipp", "mso-offdap", "wia", "mso-offdap11", "res", "sysimage", "tv", "vbscript", "livecall", "msnim", "wlmailhtml", "ms-help" };

        // Protocol filter names that are considered legitimate.
        public static readonly string[] LegitimateFilters = new string[] { "application/octet-stream", "application/x-complus", "application/x-msdownload", "class install handler", "deflate", "gzip", "lzdhtml", "text/webviewhtml", "text/xml" };


        /// <summary>
        /// Returns the default value of HKEY_CLASSES_ROOT\CLSID\ plus clsid as a display name. A
        /// missing key or value gives an empty string. An empty value gives "name not found".
        /// Failures are absorbed and also leave the empty result.
        /// </summary>
        public string GetName(string clsid)
        {
            string name = "";
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_CLASSES_ROOT\CLSID\" + clsid, false);
                if (key != null)
                {
                    Object objvalue = key.GetValue("");
                    if (objvalue != null)
                    {
                        if (objvalue.ToString() == "" || objvalue == null)
                        {
                            name = "name not found";
                        }
                        else
                        {
                            name = objvalue.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return name;
        }

        /// <summary>
        /// Lists each distribution unit under mainpath with the CODEBASE value from its
        /// DownloadInformation subkey. The subkey name is also passed to GetName as a CLSID to
        /// obtain a display name. The item records mainpath and the unit name, which the repair
        /// deletes as a subkey.
        /// </summary>
        public List<SystemItem> getDownloadedProgramFiles(string mainpath)
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string[] subnames = new string[0];
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(mainpath, false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (String subname in keynames)
                    {
                        // A unit without that subkey or CODEBASE value throws inside this inner
                        // try and is skipped on its own, so one bad entry does not hide the rest.
                        try
                        {
                            RegistryKey key2 = null;
                            key2 = key.OpenSubKey(subname + "\\DownloadInformation");
                            systemItems.Add(new SystemItem("DownloadedProgramFiles: " + subname + " (" + GetName(subname) + ") - " + key2.GetValue("CODEBASE").ToString(), mainpath, subname, "", SystemItemType.DownloadedProgramFiles));
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Reports protocol handlers under HKLM Classes\Protocols\Handler whose names contain none
        /// of the LegitimateHandlers names, compared without regard to case. Because this is a
        /// substring test, a name such as "https-extra" counts as legitimate through "http". For
        /// every other handler, the CLSID value is read, then the InprocServer32 default value from
        /// the native CLSID branch, falling back to the Wow6432Node branch. That value is the file
        /// shown in the label and stored as content.
        /// </summary>
        public List<SystemItem> getProtocolHandlerItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string[] protocolsSubKeys = new string[0];

                bool legit = false;

                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\Protocols\Handler", false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (String subname in keynames)
                    {
                        legit = false;
                        foreach (String _lh in LegitimateHandlers)
                        {
                            if (subname.ToLower().Contains(_lh.ToLower()) == true)
                            {
                                legit = true;
                                break;
                            }
                        }
                        if (!legit)
                        {
                            // objclsid stays empty if the handler subkey cannot be opened, and
                            // becomes "(no CLSID)" if the subkey has no CLSID value. In both cases
                            // it is still joined into the lookup path below.
                            Object objclsid = "";
                            {
                                RegistryKey key2 = key.OpenSubKey(subname, false);
                                if (key2 != null)
                                {
                                    objclsid = key2.GetValue("CLSID");
                                    if (objclsid == null)
                                    {
                                        objclsid = "(no CLSID)";
                                    }
                                }
                            }
                            // objfile is "(no File)" when neither InprocServer32 key exists or
                            // the key has no default value.
                            Object objfile = "(no File)";
                            RegistryKey keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\CLSID\" + objclsid + @"\InprocServer32", false);
                            if (keyclsid != null)
                            {
                                objfile = keyclsid.GetValue("") ?? "(no File)";
                            }
                            if (keyclsid == null)
                            {
                                keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\Wow6432Node\CLSID\" + objclsid + @"\InprocServer32", false);
                                if (keyclsid != null)
                                {
                                    objfile = keyclsid.GetValue("") ?? "(no File)";
                                }
                            }
                            systemItems.Add(new SystemItem("Protocol handler: " + subname + " - " + objclsid + " - " + objfile, @"HKEY_LOCAL_MACHINE\Software\Classes\Protocols\Handler", subname, objfile.ToString(), SystemItemType.ProtocolHandler));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;

        }

        /// <summary>
        /// Same scan as getProtocolHandlerItems, applied to Protocols\Filter with
        /// LegitimateFilters. A name such as "text/xml-x" passes as legitimate by substring.
        /// </summary>
        public List<SystemItem> getProtocolFilterItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                string[] protocolsSubKeys = new string[0];

                bool legit = false;

                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\Protocols\Filter", false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (String subname in keynames)
                    {
                        legit = false;
                        foreach (String _lh in LegitimateFilters)
                        {
                            if (subname.ToLower().Contains(_lh.ToLower()) == true)
                            {
                                legit = true;
                                break;
                            }
                        }
                        if (!legit)
                        {
                            Object objclsid = "";
                            {
                                RegistryKey key2 = key.OpenSubKey(subname, false);
                                if (key2 != null)
                                {
                                    objclsid = key2.GetValue("CLSID");
                                    if (objclsid == null)
                                    {
                                        objclsid = "(no CLSID)";
                                    }
                                }
                            }
                            Object objfile = "(no File)";
                            RegistryKey keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\CLSID\" + objclsid + @"\InprocServer32", false);
                            if (keyclsid != null)
                            {
                                objfile = keyclsid.GetValue("") ?? "(no File)";
                            }
                            if (keyclsid == null)
                            {
                                keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Classes\Wow6432Node\CLSID\" + objclsid + @"\InprocServer32", false);
                                if (keyclsid != null)
                                {
                                    objfile = keyclsid.GetValue("") ?? "(no File)";
                                }
                            }
                            systemItems.Add(new SystemItem("Protocol filter: " + subname + " -" + objclsid + " - " + objfile, @"HKEY_LOCAL_MACHINE\Software\Classes\Protocols\Filter", subname, objfile.ToString(), SystemItemType.ProtocolFilter));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;

        }

        /// <summary>
        /// Reports an IE user stylesheet when Use My Stylesheet reads as "1". The key is closed and
        /// opened again before User Stylesheet is read, and nothing is reported if that value is
        /// missing. The label shows the file path when the file helper finds the file and "(no
        /// file)" otherwise. Both kinds of item name Use My Stylesheet as the value the repair sets
        /// to "0".
        /// </summary>
        public List<SystemItem> getIEstylesheets()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            bool stylepresent = false;
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Styles", false);
                if (key != null)
                {
                    Object objstyle = key.GetValue("Use My Stylesheet");
                    if ((objstyle != null) && objstyle.ToString() == "1")
                    {
                        stylepresent = true;
                    }
                    key.Close();
                    if (stylepresent)
                    {
                        key = registryRepairUtils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Styles", false);
                        if (key != null)
                        {
                            object objstylefile = key.GetValue("User Stylesheet");
                            if (objstylefile != null)
                            {
                                RegistryFileUtils I_fileutils = new RegistryFileUtils(_logger);
                                if (I_fileutils.CustomFileExists(objstylefile.ToString()))
                                {
                                    systemItems.Add(new SystemItem("User stylesheet: " + objstylefile.ToString(), @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Styles", "Use My Stylesheet", "", SystemItemType.IEStyleSheet));
                                }
                                else
                                {
                                    systemItems.Add(new SystemItem("User stylesheet: (no file) ", @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Styles", "Use My Stylesheet", "", SystemItemType.IEStyleSheet));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Reports AppInit_DLLs when the value is present and not empty. The item records the value
        /// name and its text so the repair can clear it.
        /// </summary>
        public List<SystemItem> getAppInitDLLsItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Windows", false);
                if (key != null)
                {
                    Object objkeyvalue = key.GetValue("AppInit_DLLs");
                    if (objkeyvalue != null && objkeyvalue.ToString() != "")
                    {
                        systemItems.Add(new SystemItem("AppInit_DLLs: " + objkeyvalue.ToString(), @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Windows", "AppInit_DLLs", objkeyvalue.ToString(), SystemItemType.AppInitDlls));
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        // Winlogon Notify subkey names that are considered legitimate.
        public static readonly string[] LegitimateWinlogons = new string[] { "crypt32chain", "cryptnet", "cscdll", "ScCertProp", "Schedule", "sclgntfy", "SensLogn", "termsrv", "wlballoon" };

        /// <summary>
        /// Reports Winlogon Notify subkeys whose names contain none of the LegitimateWinlogons
        /// names, compared without regard to case, so a name such as "termsrv2" passes as
        /// legitimate. The item keeps the Notify path and the subkey name for deletion.
        /// </summary>
        public List<SystemItem> getWinLogonNotifyItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            bool legit = false;
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Notify", false);
                if (key != null)
                {
                    String[] keynames = key.GetSubKeyNames();
                    foreach (String subname in keynames)
                    {
                        legit = false;
                        foreach (String _ln in LegitimateWinlogons)
                        {
                            if (subname.ToLower().Contains(_ln.ToLower()) == true)
                            {
                                legit = true;
                                break;
                            }
                        }
                        if (!legit)
                        {
                            Object objkeyvalue = "";
                            {
                                RegistryKey keyclsid = key.OpenSubKey(subname);
                                if (keyclsid != null)
                                {
                                    // The DLLName text is shown in the label. It is replaced by
                                    // "(no file)" when empty, and " (file missing)" is appended
                                    // when the file helper cannot find the file.
                                    objkeyvalue = keyclsid.GetValue("DLLName") ?? "";
                                    if (objkeyvalue.ToString() == "")
                                    {
                                        objkeyvalue = "(no file)";
                                    }
                                    RegistryFileUtils I_fileutils = new RegistryFileUtils(_logger);
                                    if (I_fileutils.CustomFileExists(objkeyvalue.ToString()) != true)
                                    {
                                        objkeyvalue = objkeyvalue + " (file missing)";
                                    }
                                    systemItems.Add(new SystemItem("Winlogon Notify:  " + subname + " - " + objkeyvalue.ToString(), @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Notify", subname, "", SystemItemType.WinLogonNotify));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Reads the values of the Wow6432Node ShellServiceObjectDelayLoad key. Each value's data
        /// is taken as a CLSID and resolved to its InprocServer32 file, first under the native
        /// Classes\CLSID branch and then under Wow6432Node. Entries with empty data or no
        /// resolvable file are skipped.
        /// </summary>
        public List<SystemItem> getshellServiceObjects()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad", false);
                if (key != null)
                {
                    String[] valuenames = key.GetValueNames();
                    foreach (String valuename in valuenames)
                    {
                        Object objvalue = key.GetValue(valuename);
                        if (objvalue != null)
                        {
                            if (objvalue.ToString() != "")
                            {
                                RegistryKey keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\" + objvalue + @"\InprocServer32", false);
                                if (keyclsid != null)
                                {
                                    Object objclsid = keyclsid.GetValue("");
                                    if (objclsid != null)
                                    {
                                        // Either branch records the Wow6432Node delay-load key
                                        // that the values were read from, and the repair deletes
                                        // valuename from that recorded key.
                                        systemItems.Add(new SystemItem("ShellServiceObjectDelayLoad: " + objvalue + " - " + objclsid, @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad", valuename, objclsid.ToString(), SystemItemType.ShellServiceObject));
                                    }
                                }
                                if (keyclsid == null)
                                {
                                    keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes\CLSID\" + objvalue + @"\InprocServer32", false);
                                    if (keyclsid != null)
                                    {
                                        Object objclsid = keyclsid.GetValue("");
                                        if (objclsid != null)
                                        {
                                            systemItems.Add(new SystemItem("ShellServiceObjectDelayLoad: " + objvalue + " - " + objclsid, @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad", valuename, objclsid.ToString(), SystemItemType.ShellServiceObject));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>
        /// Same lookup as getshellServiceObjects, applied to Explorer\SharedTaskScheduler, except
        /// that both CLSID branches record the same native key for the repair.
        /// </summary>
        public List<SystemItem> getSharedTaskSchedulerItems()
        {
            List<SystemItem> systemItems = new List<SystemItem>();
            try
            {
                RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(_logger);
                RegistryKey key = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SharedTaskScheduler", false);
                if (key != null)
                {
                    String[] valuenames = key.GetValueNames();
                    foreach (String valuename in valuenames)
                    {
                        Object objvalue = key.GetValue(valuename);
                        if (objvalue != null)
                        {
                            if (objvalue.ToString() != "")
                            {
                                RegistryKey keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\" + objvalue + @"\InprocServer32", false);
                                if (keyclsid != null)
                                {
                                    Object objclsid = keyclsid.GetValue("");
                                    if (objclsid != null)
                                    {
                                        systemItems.Add(new SystemItem("SharedTaskScheduler: " + objvalue + " - " + objclsid, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SharedTaskScheduler", valuename, objclsid.ToString(), SystemItemType.SharedTaskSchedulerObject));
                                    }
                                }
                                if (keyclsid == null)
                                {
                                    keyclsid = registryRepairUtils.OpenSubKeyByString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes\CLSID\" + objvalue + @"\InprocServer32", false);
                                    if (keyclsid != null)
                                    {
                                        Object objclsid = keyclsid.GetValue("");
                                        if (objclsid != null)
                                        {
                                            systemItems.Add(new SystemItem("SharedTaskScheduler: " + objvalue + " - " + objclsid, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SharedTaskScheduler", valuename, objclsid.ToString(), SystemItemType.SharedTaskSchedulerObject));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return systemItems;
        }

        /// <summary>Gets the Winsock catalog entries of this computer.</summary>
        public List<SystemItem> getWinsockLSPItems()
        {
            // The catalog reader is called directly. Any exception is logged and replaced by an
            // empty list, so the "winsock" section does not fail.
            try
            {
                return AdvancedTools.WinsockCatalog.ReadThisPc();
            }
            catch (Exception ex)
            {
                _logger?.Error("[SystemReport] winsock: " + ex.Message);
                return new List<SystemItem>();
            }
        }
    }
}
