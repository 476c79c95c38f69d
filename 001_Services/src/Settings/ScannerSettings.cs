/*
 * Keeps the on/off choice for every cleanup and repair check in a set of option objects, filling
 * them from string values under HKEY_CURRENT_USER\Software\DraleRel. Load reads each named flag
 * through GetSettingValue. That method falls back to Recommended and writes "1" back for a missing
 * flag that is recommended on. Recommended asks CleanItems.DefaultFor first and uses
 * RecommendedOld's exclusion rules when that gives no answer. The static helpers reach flags by
 * property name through reflection over OptionObjects, and ApplyRecommended combines them to reset
 * every flag in memory.
 */
using Microsoft.Win32;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Services.Settings
{
    /// <summary>
    /// Holds one option object per scan area. Flags read before Load hold whatever each option
    /// class's constructor sets; Load then overwrites the listed flags from the registry.
    /// </summary>
    public class ScannerSettings : IScannerSettings
    {
        /// <summary>
        /// Handed to each RegistryRepairUtils that GetSettingValue creates; it is not used anywhere
        /// else in this class.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// Property name of the registry defragmentation flag. RecommendedOld reports it as not
        /// recommended, and Load always forces the flag to false instead of reading it.
        /// </summary>
        public const string DefragOption = "IsRegistryDefragmentationScanEnabled";

        /// <summary>
        /// Creates every option object so no property starts null; nothing is read from the
        /// registry until Load is called.
        /// </summary>
        public ScannerSettings(ILog logger)
        {
            _logger = logger;

            RegistryErrors = new RegistryScanSections();
            WindowsFiles = new WindowsFilesScanSections();
            WindowsExplorer = new WindowsExplorerScanOptions();
            InternetExplorer = new InternetExplorerScanOptions();
            Firefox = new FirefoxScanOptions();
            Chrome = new ChromeScanOptions();
            Opera = new OperaScanOptions();
            Edge = new EdgeScanOptions();
            progressStatus = new ScanProgressStatus();
            Brave = new ScanSettings.BraveScanOptions();
            SoftwareUpdates = new ScanSettings.SoftwareUpdatesScanOptions();
            RegistryDefragmentation = new ScanSettings.RegistryDefragmentationScanOptions();
            Cookies = new CookieScanOptions();

        }

        public IRegistryScanOptions RegistryErrors { get; set; }
        public IWindowsFilesScanOptions WindowsFiles { get; set; }
        public IWindowsExplorerScanOptions WindowsExplorer { get; set; }
        public IInternetExplorerScanOptions InternetExplorer { get; set; }
        public IFirefoxScanOptions Firefox { get; set; }
        public IChromeScanOptions Chrome { get; set; }
        public IOperaScanOptions Opera { get; set; }
        public IEdgeScanOptions Edge { get; set; }
        public IBraveScanOptions Brave { get; set; }
        /// <summary>
        /// Left out of OptionObjects, so the reflection helpers never read or set its properties.
        /// </summary>
        public IProgressStatus progressStatus { get; set; }
        public ISoftwareUpdatesScanOptions SoftwareUpdates { get; set; }
        public IRegistryDefragmentationScanOptions RegistryDefragmentation { get; set; }
        public ICookieScanOptions Cookies { get; set; }
        /// <summary>
        /// The order matters: GetOption and SetOption stop at the first object with a matching
        /// property. Null entries are skipped because every property has a public setter and may
        /// have been set to null.
        /// </summary>
        private IEnumerable<object> OptionObjects()
        {
            return new object[]
            {
                RegistryErrors,
                WindowsFiles,
                WindowsExplorer,
                InternetExplorer,
                Firefox,
                Chrome,
                Opera,
                Edge,
                Brave,
                SoftwareUpdates,
                RegistryDefragmentation,
                Cookies,
            }.Where(o => o != null);
        }

        /// <summary>
        /// Flag names that RecommendedOld reports as off, compared case-insensitively, so
        /// "isrecentdocumentsenabled" matches as well.
        /// </summary>
        private static readonly HashSet<string> OffSince54 =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "IsOtherExplorerMRUsEnabled",
                "IsRecentDocumentsEnabled",
                "IsDesktopShortcutsEnabled",
                "IsStartMenuShortcutsEnabled",
                "IsEdgeSessionDataEnabled",
            };

        /// <summary>
        /// Collects, in OptionObjects order, the names of writable bool properties starting with
        /// "Is". Names are not deduplicated, so a name found on two objects appears twice. The cast
        /// requires s to be a ScannerSettings; any other IScannerSettings throws
        /// InvalidCastException.
        /// </summary>
        public static IEnumerable<string> OptionNames(IScannerSettings s)
        {
            return ((ScannerSettings)s).OptionObjects()
                .SelectMany(o => o.GetType().GetProperties()
                    .Where(p => p.PropertyType == typeof(bool)
                                && p.CanWrite
                                && p.Name.StartsWith("Is"))
                    .Select(p => p.Name));
        }

        /// <summary>
        /// Returns the value from the first object that has a public bool property with exactly
        /// this name, matched case-sensitively unlike OffSince54. Returns null when no object has
        /// one. A read-only property still counts here.
        /// </summary>
        public static bool? GetOption(IScannerSettings s, string name)
        {
            foreach (var o in ((ScannerSettings)s).OptionObjects())
            {
                var p = o.GetType().GetProperty(name);
                if (p != null && p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(o);
            }
            return null;
        }

        /// <summary>
        /// Sets the first writable bool property with this name and returns true. Returns false
        /// when no object has one, so an unknown name changes nothing. For example, SetOption(s,
        /// "IsFontEnabled", false) clears RegistryErrors.IsFontEnabled and returns true.
        /// </summary>
        public static bool SetOption(IScannerSettings s, string name, bool value)
        {
            foreach (var o in ((ScannerSettings)s).OptionObjects())
            {
                var p = o.GetType().GetProperty(name);
                if (p != null && p.PropertyType == typeof(bool) && p.CanWrite)
                {
                    p.SetValue(o, value);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A non-null answer from CleanItems.DefaultFor wins, even when it is false; only a null
        /// answer falls through to RecommendedOld.
        /// </summary>
        public static bool Recommended(string name)
        {
            bool? canonical = Services.Cleaning.CleanItems.DefaultFor(name);
            return canonical ?? RecommendedOld(name);
        }

        /// <summary>
        /// Every name is recommended unless excluded. The exclusions are names in OffSince54, any
        /// name containing "SavedPasswords" in any case, and IsEmptyRegistryKeysEnabled,
        /// IsAllCookiesEnabled, IsEdgeServiceWorkerEnabled and DefragOption, compared exactly. For
        /// example, "IsChromeSavedPasswordsEnabled" gives false and "IsRecycleBinEnabled" gives
        /// true.
        /// </summary>
        private static bool RecommendedOld(string name)
        {
            return !OffSince54.Contains(name ?? "")
                && name.IndexOf("SavedPasswords", StringComparison.OrdinalIgnoreCase) < 0
                && name != "IsEmptyRegistryKeysEnabled"
                && name != "IsAllCookiesEnabled"
                && name != "IsEdgeServiceWorkerEnabled"
                && name != DefragOption;
        }

        /// <summary>
        /// Takes a snapshot of the names with ToList before any setter runs, then sets each flag to
        /// Recommended(name). It goes through SetOption only and never calls GetSettingValue, so
        /// the registry is not read here.
        /// </summary>
        public static void ApplyRecommended(IScannerSettings target)
        {
            foreach (var name in OptionNames(target).ToList())
                SetOption(target, name, Recommended(name));
        }

        /// <summary>
        /// Reads every flag by its literal name, so a new option needs both a property and a line
        /// here. Flags not listed keep their current in-memory value.
        /// </summary>
        public void Load()
        {
            WindowsExplorer.IsOtherExplorerMRUsEnabled = GetSettingValue("IsOtherExplorerMRUsEnabled");
            WindowsExplorer.IsRecentDocumentsEnabled = GetSettingValue("IsRecentDocumentsEnabled");
            WindowsExplorer.IsThumbnailCacheEnabled = GetSettingValue("IsThumbnailCacheEnabled");
            WindowsExplorer.IsDesktopShortcutsEnabled = GetSettingValue("IsDesktopShortcutsEnabled");
            WindowsExplorer.IsStartMenuShortcutsEnabled = GetSettingValue("IsStartMenuShortcutsEnabled");
            WindowsFiles.IsCheckDiskFilesEnabled = GetSettingValue("IsCheckDiskFilesEnabled");
            WindowsFiles.IsClipboardEnabled = GetSettingValue("IsClipboardEnabled");
            WindowsFiles.IsMemoryDumpFilesEnabled = GetSettingValue("IsMemoryDumpFilesEnabled");
            WindowsFiles.IsTemporaryFilesEnabled = GetSettingValue("IsTemporaryFilesEnabled");
            WindowsFiles.IsRecycleBinEnabled = GetSettingValue("IsRecycleBinEnabled");
            WindowsFiles.IsWindowsLogFilesEnabled = GetSettingValue("IsWindowsLogFilesEnabled");
            WindowsFiles.IsApplicationCacheEnabled = GetSettingValue("IsApplicationCacheEnabled");
            Chrome.IsVivaldiInternetCacheEnabled = GetSettingValue("IsVivaldiInternetCacheEnabled");
            Cookies.IsAllCookiesEnabled = GetSettingValue("IsAllCookiesEnabled");
            RegistryErrors.IsApplicationPathsEnabled = GetSettingValue("IsApplicationPathsEnabled");
            RegistryErrors.IsApplicationUninstallEnabled = GetSettingValue("IsApplicationUninstallEnabled");
            RegistryErrors.IsCOM_ActiveX_OLE_Enabled = GetSettingValue("IsCOM_ActiveX_OLE_Enabled");
            RegistryErrors.IsFileAssociationsEnabled = GetSettingValue("IsFileAssociationsEnabled");
            RegistryErrors.IsFile_Folder_PathReferencesEnabled = GetSettingValue("IsFile_Folder_PathReferencesEnabled");
            RegistryErrors.IsFontEnabled = GetSettingValue("IsFontEnabled");
            RegistryErrors.IsHelpFilesEnabled = GetSettingValue("IsHelpFilesEnabled");
            RegistryErrors.IsProgramShortcutsEnabled = GetSettingValue("IsProgramShortcutsEnabled");
            RegistryErrors.IsSharedDllEntriesEnabled = GetSettingValue("IsSharedDllEntriesEnabled");
            RegistryErrors.IsSoundAndAudioEnabled = GetSettingValue("IsSoundAndAudioEnabled");
            RegistryErrors.IsTypeLibrariesEnabled = GetSettingValue("IsTypeLibrariesEnabled");
            RegistryErrors.IsWindowsStartupItemsEnabled = GetSettingValue("IsWindowsStartupItemsEnabled");
            // Auto-properties raise no change notification, so RegistryErrors listeners hear about
            // the new values only through this call, made after all its flags are assigned. The
            // other option objects get no such call here.
            RegistryErrors.RaisPropertyChanged();
            Opera.IsOperaDownloadHistoryEnabled = GetSettingValue("IsOperaDownloadHistoryEnabled");
            Opera.IsOperaInternetCacheEnabled = GetSettingValue("IsOperaInternetCacheEnabled");
            Opera.IsOperaTrackingCookiesEnabled = GetSettingValue("IsOperaTrackingCookiesEnabled");
            Opera.IsOperaURLHistoryEnabled = GetSettingValue("IsOperaURLHistoryEnabled");
            Opera.IsOperaSavedPasswordsEnabled = GetSettingValue("IsOperaSavedPasswordsEnabled");
            Chrome.IsChromeDownloadHistoryEnabled = GetSettingValue("IsChromeDownloadHistoryEnabled");
            Chrome.IsChromeInternetCacheEnabled = GetSettingValue("IsChromeInternetCacheEnabled");
            Chrome.IsChromeTrackingCookiesEnabled = GetSettingValue("IsChromeTrackingCookiesEnabled");
            Chrome.IsChromeURLHistoryEnabled = GetSettingValue("IsChromeURLHistoryEnabled");
            Chrome.IsChromeSavedPasswordsEnabled = GetSettingValue("IsChromeSavedPasswordsEnabled");
            Brave.IsBraveDownloadHistoryEnabled = GetSettingValue("IsBraveDownloadHistoryEnabled");
            Brave.IsBraveInternetCacheEnabled = GetSettingValue("IsBraveInternetCacheEnabled");
            Brave.IsBraveTrackingCookiesEnabled = GetSettingValue("IsBraveTrackingCookiesEnabled");
            Brave.IsBraveURLHistoryEnabled = GetSettingValue("IsBraveURLHistoryEnabled");
            Brave.IsBraveSavedPasswordsEnabled = GetSettingValue("IsBraveSavedPasswordsEnabled");
            Edge.IsEdgeDownloadHistoryEnabled = GetSettingValue("IsEdgeDownloadHistoryEnabled");
            Edge.IsEdgeInternetCacheEnabled = GetSettingValue("IsEdgeInternetCacheEnabled");
            Edge.IsEdgeInternetHistoryEnabled = GetSettingValue("IsEdgeInternetHistoryEnabled");
            Edge.IsEdgeSessionDataEnabled = GetSettingValue("IsEdgeSessionDataEnabled");
            Edge.IsEdgeTrackingCookiesEnabled = GetSettingValue("IsEdgeTrackingCookiesEnabled");
            Edge.IsEdgeServiceWorkerEnabled = GetSettingValue("IsEdgeServiceWorkerEnabled");
            Firefox.IsFirefoxDownloadHistoryEnabled = GetSettingValue("IsFirefoxDownloadHistoryEnabled");
            Firefox.IsFirefoxInternetCacheEnabled = GetSettingValue("IsFirefoxInternetCacheEnabled");
            Firefox.IsFirefoxTrackingCookiesEnabled = GetSettingValue("IsFirefoxTrackingCookiesEnabled");
            Firefox.IsFirefoxURLHistoryEnabled = GetSettingValue("IsFirefoxURLHistoryEnabled");
            Firefox.IsFirefoxSavedPasswordsEnabled = GetSettingValue("IsFirefoxSavedPasswordsEnabled");
            InternetExplorer.IsIEHistoryDataEnabled = GetSettingValue("IsIEHistoryDataEnabled");
            InternetExplorer.IsIERecentlyTypedURLsEnabled = GetSettingValue("IsIERecentlyTypedURLsEnabled");
            InternetExplorer.IsIETemporaryFilesEnabled = GetSettingValue("IsIETemporaryFilesEnabled");
            InternetExplorer.IsIETrackingCookiesEnabled = GetSettingValue("IsIETrackingCookiesEnabled");
            SoftwareUpdates.IsSoftwareUpdatesScanEnabled = GetSettingValue("IsSoftwareUpdatesScanEnabled");
            // This flag is never read from the registry; every Load turns it off.
            RegistryDefragmentation.IsRegistryDefragmentationScanEnabled = false;
        }

        /// <summary>
        /// Starts from Recommended(settingName) and replaces it with the stored value when one
        /// exists. Any value whose text contains "1" means true, so "1" and "10" give true and "0"
        /// gives false.
        /// </summary>
        private bool GetSettingValue(string settingName)
        {
            bool settingValue = Recommended(settingName);

            try
            {
                RegistryRepairUtils regUtils = new RegistryRepairUtils(_logger);
                // Opened for writing because a missing recommended flag is written back below. If
                // the key does not exist, the recommended value is returned and nothing is
                // created.
                using (RegistryKey subKey = regUtils.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\DraleRel", true))
                if (subKey != null)
                {
                    object value = subKey.GetValue(settingName);
                    if (value != null)
                    {                        
                        if (value.ToString().Contains("1"))
                        {
                            settingValue = true;
                        }
                        else
                        {
                            settingValue = false;
                        }
                    }
                    else
                    {                        
                        // A missing saved-password flag always yields false and is never stored,
                        // whatever Recommended says.
                        if (settingName.Contains("SavedPasswords"))
                            return false;

                        // Don't write a value that conflicts with canonical "Not recommended"
                        // — otherwise next launch would silently re-enable it.
                        if (!settingValue)
                            return false;

                        // Stores the recommended true as "1" so later loads find an explicit
                        // value. For example, if Recommended gives true for a missing
                        // IsRecycleBinEnabled, "1" is written and true returned.
                        subKey.SetValue(settingName, "1");
                    }                    

                }                
            }
            catch (Exception)
            {
                
            }            
            // Any exception while opening, reading or writing is swallowed, so the caller gets the
            // value reached so far, which is usually the recommended one.
            return settingValue;
        }
    }

    /// <summary>
    /// Plain holder for the twelve registry-error check flags. Setting a property raises nothing,
    /// so callers use RaisPropertyChanged after bulk changes.
    /// </summary>
    public class RegistryScanSections : IRegistryScanOptions, INotifyPropertyChanged
    {
        /// <summary>
        /// The default instance enables every registry check.
        /// </summary>
        public RegistryScanSections()
        {
            IsCOM_ActiveX_OLE_Enabled = true;
            IsApplicationUninstallEnabled = true;
            IsFontEnabled = true;
            IsSharedDllEntriesEnabled = true;
            IsApplicationPathsEnabled = true;
            IsSoundAndAudioEnabled = true;
            IsHelpFilesEnabled = true;
            IsWindowsStartupItemsEnabled = true;
            IsFile_Folder_PathReferencesEnabled = true;
            IsProgramShortcutsEnabled = true;            
            IsFileAssociationsEnabled = true;
            IsTypeLibrariesEnabled = true;
        }

        /// <summary>
        /// Sets all twelve flags to the same value, for example false for a fully unchecked
        /// section.
        /// </summary>
        public RegistryScanSections(bool defaultValue)
        {
            IsCOM_ActiveX_OLE_Enabled = defaultValue;
            IsApplicationUninstallEnabled = defaultValue;
            IsFontEnabled = defaultValue;
            IsSharedDllEntriesEnabled = defaultValue;
            IsApplicationPathsEnabled = defaultValue;
            IsSoundAndAudioEnabled = defaultValue;
            IsHelpFilesEnabled = defaultValue;
            IsWindowsStartupItemsEnabled = defaultValue;
            IsFile_Folder_PathReferencesEnabled = defaultValue;
            IsProgramShortcutsEnabled = defaultValue;           
            IsFileAssociationsEnabled = defaultValue;
            IsTypeLibrariesEnabled = defaultValue;

        }
        public bool IsCOM_ActiveX_OLE_Enabled { get; set; }

        public bool IsApplicationUninstallEnabled { get; set; }

        public bool IsFontEnabled { get; set; }

        public bool IsSharedDllEntriesEnabled { get; set; }

        public bool IsApplicationPathsEnabled { get; set; }

        public bool IsSoundAndAudioEnabled { get; set; }

        public bool IsHelpFilesEnabled { get; set; }

        public bool IsWindowsStartupItemsEnabled { get; set; }

        public bool IsFile_Folder_PathReferencesEnabled { get; set; }

        public bool IsProgramShortcutsEnabled { get; set; }

        public bool IsFileAssociationsEnabled { get; set; }

        public bool IsTypeLibrariesEnabled { get; set; }
        

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null check skips raising when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises one PropertyChanged per flag, identified by a string name, so renaming a property
        /// means renaming its string here too.
        /// </summary>
        public void RaisPropertyChanged()
        {
            OnPropertyChanged("IsCOM_ActiveX_OLE_Enabled");
            OnPropertyChanged("IsApplicationUninstallEnabled");
            OnPropertyChanged("IsFontEnabled");
            OnPropertyChanged("IsSharedDllEntriesEnabled");
            OnPropertyChanged("IsApplicationPathsEnabled");
            OnPropertyChanged("IsSoundAndAudioEnabled");
            OnPropertyChanged("IsHelpFilesEnabled");
            OnPropertyChanged("IsWindowsStartupItemsEnabled");
            OnPropertyChanged("IsFile_Folder_PathReferencesEnabled");
            OnPropertyChanged("IsProgramShortcutsEnabled");
            OnPropertyChanged("IsEmptyRegistryKeysEnabled");            
            OnPropertyChanged("IsFileAssociationsEnabled");
            OnPropertyChanged("IsTypeLibrariesEnabled");
        }
    }
}
