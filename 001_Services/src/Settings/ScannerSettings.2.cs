/*
 * Holds the scan choices as one options object per area (registry, Windows files, Explorer, each
 * browser, software updates, registry defragmentation) and fills their boolean switches from
 * values stored under one current-user registry key. The constructor builds every section object
 * first, so Load can assign into them directly; Load has to run after construction and before the
 * flags are read if the stored values are to take effect. Each flag comes from GetSettingValue,
 * which treats a missing value as enabled and writes it back, except for saved-password switches.
 * The registry section can then push change notifications to listeners, and a recursive registry
 * copy helper sits alongside.
 */
using Services.Interfaces;
using System;
using System.Linq;
using Microsoft.Win32;
using Services.ScanSettings;

namespace Services.Settings
{
    public class ScannerSettings : IScannerSettings
    {
        /// <summary>
        /// Passed on to each RegistryRepairUtils that GetSettingValue creates; nothing else in the
        /// class uses it.
        /// </summary>
        private readonly ILog _logger;

        /// <summary>
        /// Creates a concrete object behind every settings property so none is null when Load
        /// assigns flags; each section keeps the defaults its own constructor sets until Load
        /// replaces them.
        /// </summary>
        public ScannerSettings (ILog logger)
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
            Brave = new BraveScanOptions();
            SoftwareUpdates = new SoftwareUpdatesScanOptions();
            RegistryDefragmentation = new RegistryDefragmentationScanOptions();
        }
        public IRegistryScanOptions RegistryErrors
        {
            get; set;
        }

        public IWindowsFilesScanOptions WindowsFiles
        {
            get;set;
        }

        public IWindowsExplorerScanOptions WindowsExplorer
        {
            get;set;
        }

        public IInternetExplorerScanOptions InternetExplorer
        {
            get; set;
        }

        public IFirefoxScanOptions Firefox
        {
            get; set;
        }

        public IChromeScanOptions Chrome
        {
            get; set;
        }

        public IOperaScanOptions Opera
        {
            get;set;
        }

        public IEdgeScanOptions Edge
        {
            get;set;
        }

        public IBraveScanOptions Brave
        {
            get; set;
        }

        /// <summary>
        /// Created here but not touched by Load, so it keeps whatever state its constructor gives
        /// it.
        /// </summary>
        public IProgressStatus progressStatus
        {
            get; set;
        }

        public ISoftwareUpdatesScanOptions SoftwareUpdates
        {
            get; set;
        }

        public IRegistryDefragmentationScanOptions RegistryDefragmentation
        {
            get; set;
        }

        /// <summary>
        /// Reads each switch by its own value name and assigns it to the matching section property.
        /// The strings must stay exactly as stored, since a changed name silently starts a fresh
        /// value that defaults to enabled, or to disabled for names containing SavedPasswords.
        /// </summary>
        public void Load()
        {
            this.WindowsExplorer.IsOtherExplorerMRUsEnabled = GetSettingValue("IsOtherExplorerMRUsEnabled");
            this.WindowsExplorer.IsRecentDocumentsEnabled = GetSettingValue("IsRecentDocumentsEnabled");
            this.WindowsExplorer.IsThumbnailCacheEnabled = GetSettingValue("IsThumbnailCacheEnabled");
            this.WindowsExplorer.IsDesktopShortcutsEnabled = GetSettingValue("IsDesktopShortcutsEnabled");
            this.WindowsExplorer.IsStartMenuShortcutsEnabled = GetSettingValue("IsStartMenuShortcutsEnabled");
            this.WindowsFiles.IsCheckDiskFilesEnabled = GetSettingValue("IsCheckDiskFilesEnabled");
            this.WindowsFiles.IsClipboardEnabled = GetSettingValue("IsClipboardEnabled");
            this.WindowsFiles.IsMemoryDumpFilesEnabled = GetSettingValue("IsMemoryDumpFilesEnabled");
            this.WindowsFiles.IsTemporaryFilesEnabled = GetSettingValue("IsTemporaryFilesEnabled");
            this.WindowsFiles.IsRecycleBinEnabled = GetSettingValue("IsRecycleBinEnabled");
            this.WindowsFiles.IsWindowsLogFilesEnabled = GetSettingValue("IsWindowsLogFilesEnabled");

            this.RegistryErrors.IsApplicationPathsEnabled = GetSettingValue("IsApplicationPathsEnabled");
            this.RegistryErrors.IsApplicationUninstallEnabled = GetSettingValue("IsApplicationUninstallEnabled");
            this.RegistryErrors.IsCOM_ActiveX_OLE_Enabled = GetSettingValue("IsCOM_ActiveX_OLE_Enabled");
            this.RegistryErrors.IsFileAssociationsEnabled = GetSettingValue("IsFileAssociationsEnabled");
            this.RegistryErrors.IsFile_Folder_PathReferencesEnabled = GetSettingValue("IsFile_Folder_PathReferencesEnabled");
            this.RegistryErrors.IsFontEnabled = GetSettingValue("IsFontEnabled");
            this.RegistryErrors.IsHelpFilesEnabled = GetSettingValue("IsHelpFilesEnabled");
            this.RegistryErrors.IsProgramShortcutsEnabled = GetSettingValue("IsProgramShortcutsEnabled");
            this.RegistryErrors.IsSharedDllEntriesEnabled = GetSettingValue("IsSharedDllEntriesEnabled");
            this.RegistryErrors.IsSoundAndAudioEnabled = GetSettingValue("IsSoundAndAudioEnabled");
            this.RegistryErrors.IsTypeLibrariesEnabled = GetSettingValue("IsTypeLibrariesEnabled");
            this.RegistryErrors.IsWindowsStartupItemsEnabled = GetSettingValue("IsWindowsStartupItemsEnabled");

            // Only the registry section raises change notifications here, once all twelve of its
            // flags are set, so listeners refresh a single time; the other sections are assigned
            // without a notification from this method.
            this.RegistryErrors.RaisPropertyChanged();

            // The Opera, Chrome, Brave and Firefox names containing SavedPasswords default to
            // false when no value exists; the Edge and Internet Explorer sections have no such
            // switch.
            this.Opera.IsOperaDownloadHistoryEnabled = GetSettingValue("IsOperaDownloadHistoryEnabled");
            this.Opera.IsOperaInternetCacheEnabled = GetSettingValue("IsOperaInternetCacheEnabled");
            this.Opera.IsOperaTrackingCookiesEnabled = GetSettingValue("IsOperaTrackingCookiesEnabled");
            this.Opera.IsOperaURLHistoryEnabled = GetSettingValue("IsOperaURLHistoryEnabled");
            this.Opera.IsOperaSavedPasswordsEnabled = GetSettingValue("IsOperaSavedPasswordsEnabled");

            this.Chrome.IsChromeDownloadHistoryEnabled = GetSettingValue("IsChromeDownloadHistoryEnabled");
            this.Chrome.IsChromeInternetCacheEnabled = GetSettingValue("IsChromeInternetCacheEnabled");
            this.Chrome.IsChromeTrackingCookiesEnabled = GetSettingValue("IsChromeTrackingCookiesEnabled");
            this.Chrome.IsChromeURLHistoryEnabled = GetSettingValue("IsChromeURLHistoryEnabled");
            this.Chrome.IsChromeSavedPasswordsEnabled = GetSettingValue("IsChromeSavedPasswordsEnabled");

            this.Brave.IsBraveDownloadHistoryEnabled = GetSettingValue("IsBraveDownloadHistoryEnabled");
            this.Brave.IsBraveInternetCacheEnabled = GetSettingValue("IsBraveInternetCacheEnabled");
            this.Brave.IsBraveTrackingCookiesEnabled = GetSettingValue("IsBraveTrackingCookiesEnabled");
            this.Brave.IsBraveURLHistoryEnabled = GetSettingValue("IsBraveURLHistoryEnabled");
            this.Brave.IsBraveSavedPasswordsEnabled = GetSettingValue("IsBraveSavedPasswordsEnabled");

            this.Edge.IsEdgeDownloadHistoryEnabled = GetSettingValue("IsEdgeDownloadHistoryEnabled");
            this.Edge.IsEdgeInternetCacheEnabled = GetSettingValue("IsEdgeInternetCacheEnabled");
            this.Edge.IsEdgeInternetHistoryEnabled = GetSettingValue("IsEdgeInternetHistoryEnabled");
            this.Edge.IsEdgeSessionDataEnabled = GetSettingValue("IsEdgeSessionDataEnabled");
            this.Edge.IsEdgeTrackingCookiesEnabled = GetSettingValue("IsEdgeTrackingCookiesEnabled");

            this.Firefox.IsFirefoxDownloadHistoryEnabled = GetSettingValue("IsFirefoxDownloadHistoryEnabled");
            this.Firefox.IsFirefoxInternetCacheEnabled = GetSettingValue("IsFirefoxInternetCacheEnabled");
            this.Firefox.IsFirefoxTrackingCookiesEnabled = GetSettingValue("IsFirefoxTrackingCookiesEnabled");
            this.Firefox.IsFirefoxURLHistoryEnabled = GetSettingValue("IsFirefoxURLHistoryEnabled");
            this.Firefox.IsFirefoxSavedPasswordsEnabled = GetSettingValue("IsFirefoxSavedPasswordsEnabled");

            this.InternetExplorer.IsIEHistoryDataEnabled = GetSettingValue("IsIEHistoryDataEnabled");
            this.InternetExplorer.IsIERecentlyTypedURLsEnabled = GetSettingValue("IsIERecentlyTypedURLsEnabled");
            this.InternetExplorer.IsIETemporaryFilesEnabled = GetSettingValue("IsIETemporaryFilesEnabled");
            this.InternetExplorer.IsIETrackingCookiesEnabled = GetSettingValue("IsIETrackingCookiesEnabled");

            this.SoftwareUpdates.IsSoftwareUpdatesScanEnabled = GetSettingValue("IsSoftwareUpdatesScanEnabled");
            this.RegistryDefragmentation.IsRegistryDefragmentationScanEnabled = GetSettingValue("IsRegistryDefragmentationScanEnabled");

        }

        /// <summary>
        /// Returns true unless a stored value exists whose text lacks the character 1. For example,
        /// a stored "1" or "10" gives true, "0" gives false, and an absent value is created as "1"
        /// and reported as true.
        /// </summary>
        private bool GetSettingValue(string settingName)
        {
            // Starts true so that a null key, a swallowed exception or a newly written default all
            // yield enabled.
            bool returnValue = true;
            try
            {
                // A new helper is built on every call, so Load creates it and opens the key once
                // per setting it reads.
                var registryRepairUtils = new RegistryRepairUtils(_logger);
                // Opened writable because a missing value is written back below; the using
                // disposes the key on every exit, including the early return.
                using (var regkey = registryRepairUtils.OpenSubKeyByString("HKEY_CURRENT_USER\\Software\\DraleRel", true))
                if (regkey != null)
                {
                        var value = regkey.GetValue(settingName);
                        if (value !=null)
                        {
                            // Matches by substring rather than equality, so any stored text
                            // containing a 1 counts as enabled.
                            if (value.ToString().Contains("1"))
                            {
                                returnValue = true;   
                            }
                            else
                            {
                                returnValue = false;
                            }
                        }
                        else
                        {
                            // Saved-password switches default to off and are not written, so each
                            // later call finds them still absent and again returns false until
                            // something stores a value.
                            if (settingName.Contains("SavedPasswords"))
                            {
                                return false;
                            }
                            // Persists the enabled default so later reads find an explicit value;
                            // returnValue is still true at this point.
                            regkey.SetValue(settingName, "1");
                        }
                }
            }
            catch (Exception)
            {
            }
            // Reached on every path except the saved-password early return, including after an
            // exception, which leaves the value true or whatever was set before the failure.
            return returnValue;
        }
    }

    /// <summary>
    /// Twelve registry-scan switches that reach bound listeners only when RaisPropertyChanged is
    /// called; the auto-properties raise nothing when set.
    /// </summary>
    public class RegistryScanSections : IRegistryScanOptions, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with every registry check on, which is also what Load falls back to when nothing
        /// is stored.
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
        /// Sets all twelve switches to one value, for example false to start with every registry
        /// check off.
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

        public bool IsCOM_ActiveX_OLE_Enabled
        {
            get; set;
        }

        public bool IsApplicationUninstallEnabled
        {
            get; set;
        }

        public bool IsFontEnabled
        {
            get; set;
        }

        public bool IsSharedDllEntriesEnabled
        {
            get; set;
        }

        public bool IsApplicationPathsEnabled
        {
            get;set;
        }

        public bool IsSoundAndAudioEnabled
        {
            get;set;
        }

        public bool IsHelpFilesEnabled
        {
            get;set;
        }

        public bool IsWindowsStartupItemsEnabled
        {
            get;set;
        }

        public bool IsFile_Folder_PathReferencesEnabled
        {
            get;set;
        }

        public bool IsProgramShortcutsEnabled
        {
            get;set;
        }

        public bool IsFileAssociationsEnabled
        {
            get;set;
        }

        public bool IsTypeLibrariesEnabled
        {
            get;set;
        }

        /// <summary>
        /// Raises one notification per name in sequence; listeners match these strings against
        /// property names, so each string has to match its property's name exactly.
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

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged; // INotifyPropertyChanged
           
            /// <summary>
            /// Does nothing when no handler is attached. A null name, the default here, is read by
            /// data-binding listeners as a change to all properties.
            /// </summary>
            protected void OnPropertyChanged(string propertyName = null)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

    }

    /// <summary>
    /// Holds the recursive registry copy as an extension method on RegistryKey.
    /// </summary>
    public static class Test
    {
        /// <summary>
        /// Copies every value of src into dst with its original registry kind, overwriting values
        /// of the same name there, then repeats for each subkey so the whole tree below src is
        /// mirrored; recursion depth follows the depth of that tree, and dst has to be opened
        /// writable for SetValue to succeed.
        /// </summary>
        public static void CopyTo(this RegistryKey src, RegistryKey dst)
        {
            // Passing the kind keeps types such as DWORD or multi-string intact instead of letting
            // SetValue infer one from the object.
            foreach (var name in src.GetValueNames())
                dst.SetValue(name, src.GetValue(name), src.GetValueKind(name));

            foreach (var sub in src.GetSubKeyNames())
            {
                // Source subkeys are opened read-only since they are only read, and each is
                // disposed once its branch has been copied.
                using (var srcSub = src.OpenSubKey(sub, false))
                {
                    // CreateSubKey opens the subkey if it already exists, so repeated copies merge
                    // into the existing tree. The handle it returns is disposed after the copy.
                    using (var dstSub = dst.CreateSubKey(sub))
                    CopyTo(srcSub, dstSub);
                }
            }
        }
    }
}
