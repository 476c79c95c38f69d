/*
 * Holds the built-in scan rules as two JSON arrays embedded in the code, one for registry
 * locations and one for file locations, and turns them into RegistryScanRule and FileScanRule
 * objects with Newtonsoft.Json. Load parses both arrays into private fields, either when called
 * directly or through the Loaded factory. It has to run before either getter, because the fields
 * start out null. The getters filter on IsEnabled and return fresh arrays. The file getter also
 * appends cache rules built for the current machine by CacheLocations, and keeps the built-in
 * rules alone if that step throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows;
using Services.Utils;
using Services.Interfaces;
using Services.Models;

namespace Services
{
    /// <summary>
    /// Keeps the parsed rules in memory for the life of the instance and never rereads them on its
    /// own. A second Load call parses the same text again and overwrites whichever fields it
    /// manages to fill.
    /// </summary>
    internal class RulesEngine : IRulesEngine
    {

        /// <summary>
        /// Null until Load succeeds. It also stays null if the registry parse throws, because that
        /// exception is caught and dropped inside Load.
        /// </summary>
        private RegistryScanRule[] _registryRules;
        /// <summary>
        /// Null until Load succeeds. It also stays null if either parse throws, since the file
        /// array is parsed only after the registry array has parsed without error.
        /// </summary>
        private FileScanRule[] _fileRules;

        /// <summary>
        /// Leaves both rule fields null. A caller who builds the engine this way must call Load
        /// before using GetActiveRegistryRules or GetActiveFileRules.
        /// </summary>
        public RulesEngine()
        {
            
        }

        /// <summary>
        /// Factory that returns an engine whose rules are already parsed, so callers can use the
        /// getters at once without awaiting anything.
        /// </summary>
        public static RulesEngine Loaded()
        {
            var result = new RulesEngine();
            // Blocking on the task does no harm here. Load does all its work before it returns an
            // already completed task, so GetResult returns at once and never waits for another
            // thread.
            result.Load().GetAwaiter().GetResult();

            // The returned engine has its fields filled unless a parse failed. That failure is
            // hidden from this caller, because Load swallows it.
            return result;
        }

        /// <summary>
        /// Despite the Task return type, the parsing runs synchronously on the calling thread. The
        /// returned task is already complete, and it never carries a fault, because every exception
        /// from deserialization is caught inside the method.
        /// </summary>
        public System.Threading.Tasks.Task Load()
        {
            // Each object becomes one RegistryScanRule. A path may repeat with different Category
            // values; the CLSID key appears in seven entries, for example, and each one is a
            // separate rule. Newtonsoft.Json matches property names without regard to case by
            // default, so the lower-case path keys and the capitalized Path keys are read alike.
            // The string "true" and the bare literal true both end up as a true boolean. If any
            // value cannot be bound to the model, the whole array fails to parse and the field
            // stays null.
            var registry_extract = @"[
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidTypeLib""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\TypeLib"", ""Category"": ""NonExistentTypeLib""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidProgId""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidInterface""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidInprocServer""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidLocalServer""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidProxyStubClsid""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\CLSID"", ""Category"": ""InvalidAppID""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"", ""Category"": ""InvalidUninstallString""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts"", ""Category"": ""InvalidFontReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs"", ""Category"": ""InvalidDllReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths"", ""Category"": ""InvalidAppPath""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CURRENT_USER\\AppEvents\\EventLabels"", ""Category"": ""InvalidSoundReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\Help"", ""Category"": ""InvalidHelpFileReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run"", ""Category"": ""InvalidStartupReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"", ""Category"": ""InvalidStartupReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT\\"", ""Category"": ""InvalidFileReference""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CURRENT_USER"", ""Category"": ""EmptyKey""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_USERS"", ""Category"": ""EmptyKey""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CLASSES_ROOT"", ""Category"": ""InvalidFileExtension""},
                                { ""IsEnabled"": true, ""path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts"", ""Category"": ""InvalidFileExtension""},
                                { ""IsEnabled"": ""true"", ""Path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Doc Find Spec MRU"", ""Category"": ""OtherExplorerMRUs""},
                                { ""IsEnabled"": ""true"", ""Path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FindComputerMRU"", ""Category"": ""OtherExplorerMRUs""},
                                { ""IsEnabled"": ""true"", ""Path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\PrnPortsMRU"", ""Category"": ""OtherExplorerMRUs""}
                                ]";

            // Each object becomes one FileScanRule, and the entries are kept in the order written
            // here. Paths hold percent-wrapped tokens that this class never expands, so they are
            // passed on as written. Extensions comes in three forms: a single pattern such as
            // *.dmp, a pipe-wrapped list such as |*.log|*.bak|, or an exact file name. Some
            // entries leave Extensions empty or give a DetectQuery instead. Keys an entry omits,
            // such as AllowSubFoldersScan, keep the model's default. Several paths contain a {0}
            // format slot that is left unfilled here. Entries are not deduplicated, so one path
            // may be scanned under more than one category.
            var file_extract = @"[
                                {""IsEnabled"": ""true"", ""Path"": ""%CommonStartup%"", ""Extensions"": """", ""Category"": ""InvalidShortcut""},
                                {""IsEnabled"": ""true"", ""Path"": ""%Startup%"", ""Extensions"": """", ""Category"": ""InvalidShortcut""},
                                {""IsEnabled"": ""true"", ""Path"": ""RecycleBinFiles"", ""Extensions"": """", ""Category"": ""RecycleBinFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_TEMP_FOLDER%"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsTemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%OS_TEMP_FOLDER%"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsTemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Temp"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsTemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_FOLDER%"", ""Extensions"": ""|*.clp|"", ""Category"": ""ClipboardFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\minidump"", ""Extensions"": ""|*.dmp|"", ""Category"": ""WindowsMemoryDumpFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%"", ""Extensions"": ""*.dmp"", ""Category"": ""WindowsMemoryDumpFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\CrashDumps"", ""Extensions"": ""*.dmp"", ""Category"": ""WindowsMemoryDumpFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\LiveKernelReports"", ""Extensions"": ""|*.dmp|"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsMemoryDumpFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""C:\\"", ""Extensions"": ""File*.chk"", ""Category"": ""CheckDiskFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\system32\\wbem\\Logs"", ""Extensions"": ""|*.log|*.lo_|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},                                
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\SysWOW64\\wbem\\Logs"", ""Extensions"": ""|*.log|*.lo_|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Performance\\WinSAT"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%"", ""Extensions"": ""|*.log|*.bak|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},                                
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%"", ""Extensions"": ""|*.txt|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Logs"", ""Extensions"": ""|*.log|"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Debug"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Debug\\Usermode"", ""Extensions"": ""|*.log|*.bak|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%"", ""Extensions"": ""SchedLgU.txt"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\ServiceProfiles\\NetworkService\\AppData\\Local\\Temp"", ""Extensions"": ""*.log"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\security\\logs"", ""Extensions"": ""|*.log|*.old|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\SoftwareDistribution"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Panther"", ""Extensions"": ""|*.log|"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Logs"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\ServiceProfiles\\LocalService\\AppData\\Local\\Temp"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\ServiceProfiles\\LocalService\\AppData\\Local"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\ServiceProfiles\\NetworkService\\AppData\\Roaming"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},                            
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft"", ""Extensions"": ""*.log"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},                           
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\system32\\config\\systemprofile\\AppData\\Local\\Microsoft"", ""Extensions"": ""*.log"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Windows"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Windows\\Themes"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Microsoft.NET\\Framework64"", ""Extensions"": ""|*.log|"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\Microsoft.NET\\Framework"", ""Extensions"": ""|*.log|"", ""AllowSubFoldersScan"": ""true"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\WebCache"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Office\\Recent"", ""Extensions"": ""*.lnk"", ""Category"": ""RecentDocuments""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Windows\\Recent"", ""Extensions"": ""*.lnk"", ""Category"": ""RecentDocuments""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\Explorer\\ThumbCacheToDelete"", ""Extensions"": ""thm*.tmp"", ""Category"": ""ThumbnailCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\Explorer"", ""Extensions"": ""thumbcache_*.db"", ""Category"": ""ThumbnailCache""},
                                
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_DESKTOP%"", ""Extensions"": ""*.lnk"", ""Category"": ""DesktopShortcuts""},
                                {""IsEnabled"": ""true"", ""Path"": ""%START_MENU%"", ""Extensions"": ""*.lnk"", ""Category"": ""StartMenuShortcuts"", ""AllowSubFoldersScan"" : ""true"" },
                                

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Internet Explorer\\Recovery\\Last Active"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""IEHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_FOLDER%\\Local Settings\\History"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""IEHistory""},
                                {""IsEnabled"": ""true"", ""Path"": """", ""Extensions"": """", ""Category"": ""IERecentlyTypedURLs""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Windows\\Cookies"", ""Extensions"": ""*.txt"", ""Category"": ""IETrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\INetCookies"", ""Extensions"": ""*.*"", ""Category"": ""IETrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_FOLDER%\\Local Settings\\Temporary Internet Files"", ""Extensions"": ""*.*"", ""Category"": ""IETemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\Temporary Internet Files"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""IETemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Feeds Cache"", ""Extensions"": ""*.*"", ""Category"": ""IETemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_FOLDER%\\Local Settings\\Temporary Internet Files\\AntiPhishing"", ""Extensions"": ""*.*"", ""Category"": ""IETemporaryFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""FirefoxInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""cookies.sqlite"", ""Category"": ""FirefoxDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""places.sqlite"", ""Category"": ""FirefoxDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""places.sqlite"", ""Category"": ""FirefoxURLHistory""},
                               
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""logins.json"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""FirefoxSavedPasswords""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Media Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\GPUCache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\ShaderCache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default"", ""Extensions"": ""Cookies"", ""Category"": ""ChromeDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Network"", ""Extensions"": ""Cookies"", ""Category"": ""ChromeDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""Extensions"": """", ""Category"": ""ChromeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Archived History"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Visited Links"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from urls;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from visits;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from segments;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from keyword_search_terms;"", ""Category"": ""ChromeDBURLHistory""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default"", ""Extensions"": ""Login Data."", ""AllowSubFoldersScan"": ""false"", ""Category"": ""ChromeSavedPasswords""},

                                
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""BraveInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\GPUCache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""BraveInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"", ""DetectQuery"": ""select * from urls;"", ""Category"": ""BraveDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"", ""DetectQuery"": ""select * from visits;"", ""Category"": ""BraveDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"", ""DetectQuery"": ""select * from segments;"", ""Category"": ""BraveDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"", ""DetectQuery"": ""select * from keyword_search_terms;"", ""Category"": ""BraveDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"", ""Extensions"": """", ""Category"": ""BraveDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default"", ""Extensions"": ""Login Data."", ""AllowSubFoldersScan"": ""false"", ""Category"": ""BraveSavedPasswords""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default"", ""Extensions"": ""Cookies"", ""Category"": ""BraveDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Network"", ""Extensions"": ""Cookies"", ""Category"": ""BraveDBTrackingCookies""},


                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Opera\\Opera\\Cache"", ""Extensions"": ""*.*"", ""Category"": ""OperaInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Archived History"", ""Extensions"": """", ""AllowSubFoldersScan"": ""true"", ""Category"": ""OperaInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Visited Links"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History Provider Cache"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Network Action Predictor"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History"", ""DetectQuery"": ""select * from urls;"", ""Category"": ""OperaDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable"", ""Extensions"": ""Cookies"", ""Category"": ""OperaDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Network"", ""Extensions"": ""Cookies"", ""Category"": ""OperaDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History"", ""DetectQuery"": ""select * from downloads;"", ""Category"": ""OperaDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History"", ""DetectQuery"": ""select * from downloads_url_chains;"", ""Category"": ""OperaDownloadHistory""},    

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable"", ""Extensions"": ""Login Data."", ""AllowSubFoldersScan"": ""false"", ""Category"": ""OperaSavedPasswords""},

                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\Cache"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!{0}\\MicrosoftEdge\\Cache"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!{0}\\MicrosoftEdge\\INetCache"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!001\\MicrosoftEdge\\User\\Default\\AppCache"", ""Extensions"": ""container.dat"", ""Category"": ""EdgeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\History"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!{0}\\MicrosoftEdge\\History"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\Cookies"", ""Extensions"": ""*.*"", ""Category"": ""EdgeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!{0}\\MicrosoftEdge\\Cookies"", ""Extensions"": ""*.*"", ""Category"": ""EdgeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\User\\Default\\DownloadHistory"", ""Extensions"": ""*.*"", ""Category"": ""EdgeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\User\\Default\\Recovery\\Active"", ""Extensions"": ""*.*"", ""Category"": ""EdgeSessionData""}
                             ]";

            // Both parses share one try block. A failure in the registry array therefore skips the
            // file array as well, and the exception is discarded without a trace, so callers can
            // tell only from null fields that loading failed.
            try
            {
                // Must parse to a non-null array before GetActiveRegistryRules is called, because
                // that getter runs Where directly on this field.
                _registryRules = JsonConvert.DeserializeObject<RegistryScanRule[]>(registry_extract);
                // Runs only after the registry array has parsed, and must also succeed before
                // GetActiveFileRules filters this field.
                _fileRules = JsonConvert.DeserializeObject<FileScanRule[]>(file_extract);
            }
            catch (Exception ex)
            {

            }

            // All the work is already done at this point, so a completed task is all the caller
            // needs to await.
            return System.Threading.Tasks.Task.CompletedTask;

        }


        /// <summary>
        /// Returns a new array holding the enabled registry rules in their original order. Every
        /// entry in the embedded array is enabled, so after a successful Load all 24 entries come
        /// back. Changes the caller makes to the returned collection do not reach the stored field.
        /// </summary>
        public ICollection<RegistryScanRule> GetActiveRegistryRules()
        {
            // The field must be non-null here, which means Load must have run and parsed the
            // registry array without error.
            return _registryRules.Where(r => r.IsEnabled).ToArray();
        }

        /// <summary>
        /// Builds the file rule set in two stages. It starts with the enabled built-in rules, then
        /// appends the cache rules that CacheLocations derives for this machine. Because new rules
        /// are appended, the built-in rules always keep their original order at the front of the
        /// result.
        /// </summary>
        public ICollection<FileScanRule> GetActiveFileRules()
        {
            // Turned into a List rather than an array so that AddRange can extend it with the
            // machine-specific rules below.
            var result = _fileRules.Where(r => r.IsEnabled).ToList();

            // Any failure while building the extra rules, whether from the mapping table, the
            // roots lookup or Build itself, is caught here. The method still returns the built-in
            // rules, plus anything that was appended before the exception.
            try
            {
                // A new mapping table is created on every call and is not kept, so each call works
                // from a fresh table. It is given a LoggerNoLog instance as its logger.
                var customMapping = new CustomPathMappingTable(new Services.Infrastructure.LoggerNoLog());

                // The roots for the current machine, the enabled built-in rules, and the table's
                // getCustomPath method (passed as a delegate bound to that table) all go to Build.
                // Whatever Build yields is appended after the built-in rules. If Build yields
                // nothing, the result equals the enabled built-in rules.
                result.AddRange(CacheLocations.Build(CacheLocations.Roots.Current(), result, customMapping.getCustomPath));

            }
            catch (Exception ex)
            {

            }

            // Copies the list into a new array. Callers therefore get a snapshot of fixed size:
            // changing it does not affect later calls, and adding to it through ICollection throws
            // NotSupportedException.
            return result.ToArray();
        }
    }
}
