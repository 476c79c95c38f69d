/*
 * Holds two fixed rule tables, one naming registry locations and one naming folders and file
 * patterns, with each rule tagged by a category and an enabled flag. Load parses both tables from
 * JSON text embedded in the code into arrays kept on the instance, and the two getters then filter
 * those arrays down to the enabled rules. Load must run before either getter, because until it
 * assigns the arrays they stay null. Load does no I/O and finishes synchronously, so its task is
 * already complete when returned. Paths and patterns are stored exactly as parsed: nothing here
 * expands placeholders, reads the registry or touches files.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Interfaces;
using Services.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace Services
{
    /// <summary>
    /// Implements IRulesEngine for callers that need the scan rule lists. An instance has no useful
    /// state until Load runs. After that, both getters read the arrays Load produced, and a second
    /// Load replaces them with freshly parsed copies of the same embedded tables. The class has no
    /// access modifier, so it is internal and only code in this assembly can construct it directly;
    /// other code reaches it through the interface. Nothing here caches the filtered results, so
    /// each getter call walks its full array again, and the cost grows with the number of parsed
    /// rules rather than the number enabled.
    /// </summary>
    class RulesEngine : IRulesEngine
    {
        /// <summary>
        /// Registry rules parsed by Load, in the order they appear in the JSON. The field stays
        /// null until Load succeeds for this table, which is why the registry getter depends on
        /// Load having run first. Several rules share one key path and differ only by category. For
        /// example, seven entries point at HKEY_CLASSES_ROOT\CLSID, with categories such as
        /// InvalidTypeLib, InvalidProgId and InvalidAppID. All seven are kept as separate elements
        /// because nothing here merges, sorts or removes duplicates. A consumer that scans per rule
        /// may therefore visit the same key more than once, once for each category.
        /// </summary>
        private RegistryScanRule[] _registryRules;
        /// <summary>
        /// File rules parsed by Load, likewise kept in JSON order and null until that parse
        /// succeeds. Repeated folders are kept as distinct rules. %WINDOWS_FOLDER%\Logs appears
        /// twice, once with AllowSubFoldersScan set and once without. Some History database paths
        /// appear four times, each with different DetectQuery text. Fields that an entry leaves
        /// out, such as Extensions or DetectQuery, are never assigned by the parser, so they keep
        /// whatever default the FileScanRule model gives them. Code reading these rules should not
        /// assume every field is present on every rule.
        /// </summary>
        private FileScanRule[] _fileRules;

        /// <summary>
        /// The constructor sets nothing, so both rule arrays start as null. Constructing an
        /// instance is not enough to use the getters: Load has to be called first. Otherwise
        /// GetActiveRegistryRules and GetActiveFileRules pass a null array into Enumerable.Where,
        /// which throws ArgumentNullException. Because the constructor is empty, creating an
        /// instance never parses JSON, and the parsing cost is paid only when Load is called. If
        /// parsing ever moved into the constructor, a bad table would make construction itself
        /// throw instead of leaving a null field behind.
        /// </summary>
        public RulesEngine()
        {

        }

        /// <summary>
        /// Builds both rule arrays from the two JSON literals declared below and stores them on the
        /// instance. The work is fully synchronous: the method returns Task.CompletedTask instead
        /// of starting anything asynchronous, so awaiting it continues at once. Calling it more
        /// than once re-parses the same text and replaces both arrays with new ones. Collections
        /// handed out earlier by the getters are separate arrays and are not changed by that
        /// replacement. Any exception during parsing is swallowed, so a caller cannot tell from the
        /// returned task whether the arrays were filled.
        /// </summary>
        public Task Load()
        {

            // Registry rules, written as a verbatim string. Each doubled quote becomes one quote,
            // while each doubled backslash stays doubled in the C# text and is turned into a
            // single backslash by the JSON parser. For example, the CLSID entry reaches the model
            // as HKEY_CLASSES_ROOT\CLSID, and the entry that ends in two backslashes becomes a key
            // path with one trailing backslash. The first entries use a lowercase path key and a
            // JSON boolean, while the last four use Path and the string "true". Json.NET matches
            // property names case-insensitively and converts that string to a bool, so both shapes
            // load alike.
            string registryScanRulesJson = @"[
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
                                { ""IsEnabled"": ""true"", ""Path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\PrnPortsMRU"", ""Category"": ""OtherExplorerMRUs""},
                                { ""IsEnabled"": ""true"", ""Path"": ""HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RunMRU"", ""Category"": ""OtherExplorerMRUs""}
                                ]";

            // File rules in the same verbatim-string JSON form. Paths hold tokens between percent
            // signs, such as %WINDOWS_FOLDER% or %USER_LOCAL_APPDATA_FOLDER%, and a few contain
            // the text {0}. All of these are stored exactly as written, since this class does no
            // expansion or formatting. Extensions takes several shapes: a single mask like *.*, a
            // pipe-delimited list like |*.log|*.bak|, an exact file name, or an empty string, and
            // it too is kept as raw text. At the start-menu entry the literal is split into two
            // verbatim strings joined by +, which yields the same text as a single string.
            string fileScanRulesJson = @"[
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
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\inf"", ""Extensions"": ""|setupapi.app.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%WINDOWS_FOLDER%\\inf"", ""Extensions"": ""|setupapi.dev.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\WebCache"", ""Extensions"": ""|*.log|"", ""DoLockedFilesCheck"": ""true"", ""Category"": ""WindowsLogFiles""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Office\\Recent"", ""Extensions"": ""*.lnk"", ""Category"": ""RecentDocuments""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Microsoft\\Windows\\Recent"", ""Extensions"": ""*.lnk"", ""Category"": ""RecentDocuments""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\Explorer\\ThumbCacheToDelete"", ""Extensions"": ""thm*.tmp"", ""Category"": ""ThumbnailCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Microsoft\\Windows\\Explorer"", ""Extensions"": ""thumbcache_*.db"", ""Category"": ""ThumbnailCache""},
                                
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_DESKTOP%"", ""Extensions"": ""*.lnk"", ""Category"": ""DesktopShortcuts""},
                                {""IsEnabled"": ""true"", ""Path"": ""%START_MENU%"", ""Extensions"": ""*.lnk"", ""Category"": ""StartMenuShortcuts""," +
                               @"""AllowSubFoldersScan"" : ""true"" },
                                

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
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""FirefoxFileTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""places.sqlite"", ""Category"": ""FirefoxDownloadHistory""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""places.sqlite"", ""Category"": ""FirefoxURLHistory""},
                               
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Mozilla\\Firefox\\Profiles"", ""Extensions"": ""logins.json"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""FirefoxSavedPasswords""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Media Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\GPUCache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Application Cache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\File System"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Service Worker"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\ShaderCache"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Local Storage"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Local Storage"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\IndexedDB"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\databases"", ""Extensions"": ""*.*"", ""AllowSubFoldersScan"": ""true"", ""Category"": ""ChromeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default"", ""Extensions"": ""Cookies"", ""Category"": ""ChromeDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Network"", ""Extensions"": ""Cookies"", ""Category"": ""ChromeDBTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""Extensions"": """", ""Category"": ""ChromeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Archived History"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Visited Links"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Current Tabs"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\Last Tabs"", ""Category"": ""ChromeFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from urls;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from visits;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from segments;"", ""Category"": ""ChromeDBURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default\\History"", ""DetectQuery"": ""select * from keyword_search_terms;"", ""Category"": ""ChromeDBURLHistory""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Google\\Chrome\\User Data\\Default"", ""Extensions"": ""Login Data."", ""AllowSubFoldersScan"": ""false"", ""Category"": ""ChromeSavedPasswords""},

                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Cache"",
                                    ""Extensions"": ""*.*"",
                                    ""AllowSubFoldersScan"": ""true"",
                                    ""Category"": ""BraveInternetCache""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\GPUCache"",
                                    ""Extensions"": ""*.*"",
                                    ""AllowSubFoldersScan"": ""true"",
                                    ""Category"": ""BraveInternetCache""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Local Storage"",
                                    ""Extensions"": ""*.*"",
                                    ""AllowSubFoldersScan"": ""true"",
                                    ""Category"": ""BraveInternetCache""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"",
                                    ""DetectQuery"": ""select * from urls;"",
                                    ""Category"": ""BraveDBURLHistory""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"",
                                    ""DetectQuery"": ""select * from visits;"",
                                    ""Category"": ""BraveDBURLHistory""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"",
                                    ""DetectQuery"": ""select * from segments;"",
                                    ""Category"": ""BraveDBURLHistory""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"",
                                    ""DetectQuery"": ""select * from keyword_search_terms;"",
                                    ""Category"": ""BraveDBURLHistory""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\History"",
                                    ""Extensions"": """",
                                    ""Category"": ""BraveDownloadHistory""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default"",
                                    ""Extensions"": ""Login Data."",
                                    ""AllowSubFoldersScan"": ""false"",
                                    ""Category"": ""BraveSavedPasswords""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default"",
                                    ""Extensions"": ""Cookies"",
                                    ""Category"": ""BraveDBTrackingCookies""
                                },
                                {
                                    ""IsEnabled"": ""true"",
                                    ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Network"",
                                    ""Extensions"": ""Cookies"",
                                    ""Category"": ""BraveDBTrackingCookies""
                                },


                                {""IsEnabled"": ""true"", ""Path"": ""%USER_LOCAL_APPDATA_FOLDER%\\Opera\\Opera\\Cache"", ""Extensions"": ""*.*"", ""Category"": ""OperaInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Archived History"", ""Extensions"": """", ""AllowSubFoldersScan"": ""true"", ""Category"": ""OperaInternetCache""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Visited Links"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History Provider Cache"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Network Action Predictor"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Current Tabs"", ""Extensions"": """", ""Category"": ""OperaFileURLHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\History"", ""DetectQuery"": ""select * from urls;"", ""Category"": ""OperaDBURLHistory""},

                                {""IsEnabled"": ""true"", ""Path"": ""%USER_ROAMING_APPDATA_FOLDER%\\Opera Software\\Opera Stable\\Local Storage"", ""Extensions"": ""*.localstorage"", ""Category"": ""OperaTrackingCookies""},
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
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Quick"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Resource"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Support"", ""Extensions"": ""*.*"", ""Category"": ""EdgeInternetHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\Cookies"", ""Extensions"": ""*.*"", ""Category"": ""EdgeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\#!{0}\\MicrosoftEdge\\Cookies"", ""Extensions"": ""*.*"", ""Category"": ""EdgeTrackingCookies""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\User\\Default\\DownloadHistory"", ""Extensions"": ""*.*"", ""Category"": ""EdgeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Quick"", ""Extensions"": ""*.*"", ""Category"": ""EdgeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Resource"", ""Extensions"": ""*.*"", ""Category"": ""EdgeDownloadHistory""},
                                {""IsEnabled"": ""true"", ""Path"": ""%EDGE_USER_LOCAL_APPDATA_FOLDER%\\Packages\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\AC\\MicrosoftEdge\\User\\Default\\Recovery\\Active"", ""Extensions"": ""*.*"", ""Category"": ""EdgeSessionData""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Quick"", ""Extensions"": ""*.*"", ""Category"": ""EdgeSessionData""},
                                {""IsEnabled"": ""true"", ""Path"": ""%PROGRAM_DATA_FOLDER%\\Microsoft\\Windows Defender\\Scans\\History\\Results\\Resource"", ""Extensions"": ""*.*"", ""Category"": ""EdgeSessionData""}
                             ]";
            // Both parses share one try block, so they run in order and the first failure stops
            // the rest: if the registry JSON throws, the file JSON is never parsed. If the
            // registry parse succeeds but the file parse throws, _registryRules holds the new
            // array while _fileRules keeps its earlier value, which is null on a first call. The
            // empty catch then lets Load return normally. A parse failure therefore surfaces only
            // later, when a getter is called, and the exception reaching the caller is the
            // getter's ArgumentNullException rather than the original parse error.
            try
            {
                // Json.NET builds one RegistryScanRule per JSON object, keeping array order, and
                // the result is assigned in a single step, so the field never holds a half-filled
                // array. A malformed entry anywhere in the text, or a value that cannot be
                // converted to the target property's type, makes the whole call throw instead of
                // skipping only that entry. JSON properties with no matching member on the model
                // are ignored under Json.NET's default settings, so an extra key in an entry does
                // not stop the load.
                _registryRules = JsonConvert.DeserializeObject<RegistryScanRule[]>(registryScanRulesJson);
                // Does the same for file rules, in the same way as the registry parse. Every file
                // entry carries IsEnabled as the string "true", which Json.NET converts to the
                // boolean that the filter reads. AllowSubFoldersScan and DoLockedFilesCheck, where
                // present, are written in the same quoted form. Entries may omit any of
                // Extensions, AllowSubFoldersScan, DoLockedFilesCheck or DetectQuery. An omitted
                // key is simply not assigned, so the rule keeps the model's default for that
                // member instead of causing a failure. This parse runs only if the registry parse
                // above completed without throwing.
                _fileRules = JsonConvert.DeserializeObject<FileScanRule[]>(fileScanRulesJson);
            }
            catch (Exception)
            {
            }

            // Returned whether or not parsing succeeded, because the catch above does not rethrow.
            // The task is already in the completed state, so await Load() continues without
            // yielding, and a caller checking the task for a fault never sees one from this
            // method. Any problem with the embedded JSON therefore appears only as a null array
            // when GetActiveRegistryRules or GetActiveFileRules is called afterwards. Callers that
            // rely on Load being asynchronous get no extra concurrency from it: all of the parsing
            // has happened on the calling thread before this line is reached.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the registry rules whose IsEnabled flag is true, in the same order as the JSON.
        /// The result is a new array on every call, exposed as ICollection. Because it is an array,
        /// Add, Remove and Clear on it throw NotSupportedException, so callers wanting a changeable
        /// list must copy it first. With the embedded table as written, all 25 registry entries are
        /// enabled, so every one of them is returned, duplicates of the same key path included.
        /// Load must have run and parsed the registry table before this is called.
        /// </summary>
        public System.Collections.Generic.ICollection<RegistryScanRule> GetActiveRegistryRules()
        {
            // Where keeps source order and skips disabled entries, and ToArray copies the
            // remaining entries into a fresh array so later calls never share a result. This line
            // needs Load to have assigned _registryRules first. If the field is still null, Where
            // throws ArgumentNullException before any filtering happens. For example, given three
            // parsed rules flagged true, false and true, the returned array holds the first and
            // third in that order and has length 2. An empty parsed array yields an empty result
            // rather than an error.
            return _registryRules.Where(r => r.IsEnabled).ToArray();
        }

        /// <summary>
        /// Returns the file rules whose IsEnabled flag is true, in JSON order, as a new array on
        /// each call. As an ICollection it is fixed-size, so Add and Remove throw
        /// NotSupportedException. Rules that share a folder stay separate. A caller that wants one
        /// category must filter by Category itself, because this method groups nothing and may
        /// return several rules with the same Path. Every file entry in the embedded table is
        /// enabled, so the full list comes back, in the order the JSON literal lists it.
        /// </summary>
        public System.Collections.Generic.ICollection<FileScanRule> GetActiveFileRules()
        {
            // Applies the same filter as the registry getter to _fileRules, with the same
            // precondition: Load must have set the field, otherwise Where throws
            // ArgumentNullException. Filtering runs again on every call instead of once at load
            // time, so two calls return equal contents in separate arrays. For example, with 40
            // parsed rules of which 3 were disabled, each call would return a new array of length
            // 37, ordered as in the JSON. If the registry table parsed but the file table failed,
            // this getter throws while the registry getter still works.
            return _fileRules.Where(r => r.IsEnabled).ToArray();
        }
    }
}
