/*
 * A scan finding as the fixers take it. PopulateRootErrorTypeNames names the root group of every
 * ErrorTypes value: "Registry" for registry and COM faults and the shortcut and file-extension
 * checks, "Windows" for Windows junk and Explorer traces, one name per browser for its privacy
 * items, "Spyware" for spyware files, "Applications" for application files and "Custom" for
 * custom files.
 */
using System.Collections.Generic;
using Services.Definitions;

namespace Services.Models
{
    /// <summary>
    /// Carries no instance data: its one member is static, so callers use
    /// ErrorModel.PopulateRootErrorTypeNames() without an instance. The map is many to one, 76
    /// entries onto 11 group names, so grouping findings by the returned name merges their kinds.
    /// For example, ChromeSavedPasswords and VivaldiInternetCache both yield "Chrome", and
    /// FileApplication and RecentFileApplication both yield "Applications".
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Builds a new table on each call, keyed by every ErrorTypes member, so the indexer never
        /// throws for a member of the enum.
        /// </summary>
        public static Dictionary<ErrorTypes, string> PopulateRootErrorTypeNames()
        {
            // The collection initializer calls Add for each pair, so listing one ErrorTypes member
            // twice throws ArgumentException on every call, not at build time. A member newly
            // added to ErrorTypes must also be listed here, or the indexer throws
            // KeyNotFoundException for it while TryGetValue returns false. Because the table is
            // new each time, a caller may change its copy without affecting others, but calling
            // this in a loop rebuilds all 76 entries each time. Group names are plain string
            // literals, so a group matches only by exact spelling, such as "Internet Explorer"
            // with its space.
            return new Dictionary<ErrorTypes, string>
            {
                { ErrorTypes.NonExistentTypeLib, "Registry" },
                { ErrorTypes.InvalidTypeLib, "Registry" },
                { ErrorTypes.InvalidProgId, "Registry" },
                { ErrorTypes.InvalidInterface, "Registry" },
                { ErrorTypes.InvalidInprocServer, "Registry" },
                { ErrorTypes.InvalidLocalServer, "Registry" },
                { ErrorTypes.InvalidProxyStubClsid, "Registry" },
                { ErrorTypes.InvalidAppID, "Registry" },
                { ErrorTypes.InvalidDllSurrogate, "Registry" },
                { ErrorTypes.InvalidFontReference, "Registry" },
                { ErrorTypes.InvalidUninstallString, "Registry" },
                { ErrorTypes.InvalidDllReference, "Registry" },
                { ErrorTypes.InvalidAppPath, "Registry" },
                { ErrorTypes.InvalidSoundReference, "Registry" },
                { ErrorTypes.InvalidHelpFileReference, "Registry" },
                { ErrorTypes.InvalidStartupReference, "Registry" },
                { ErrorTypes.InvalidFileReference, "Registry" },
                { ErrorTypes.InvalidShortcut, "Registry" },
                { ErrorTypes.EmptyKey, "Registry" },
                { ErrorTypes.InvalidFileExtension, "Registry" },
                { ErrorTypes.GenericActiveXCOMError, "Registry" },

                { ErrorTypes.DesktopShortcuts, "Windows" },
                { ErrorTypes.StartMenuShortcuts, "Windows" },
                { ErrorTypes.RecycleBinFiles, "Windows" },
                { ErrorTypes.WindowsTemporaryFiles, "Windows" },
                { ErrorTypes.ClipboardFiles, "Windows" },
                { ErrorTypes.WindowsMemoryDumpFiles, "Windows" },
                { ErrorTypes.CheckDiskFiles, "Windows" },
                { ErrorTypes.WindowsLogFiles, "Windows" },
                { ErrorTypes.RecentDocuments, "Windows" },
                { ErrorTypes.OtherExplorerMRUs, "Windows" },
                { ErrorTypes.ThumbnailCache, "Windows" },
                { ErrorTypes.ApplicationCache, "Windows" },

                { ErrorTypes.IETemporaryFiles, "Internet Explorer" },
                { ErrorTypes.IETrackingCookies, "Internet Explorer" },
                { ErrorTypes.IERecentlyTypedURLs, "Internet Explorer" },
                { ErrorTypes.IEHistory, "Internet Explorer" },

                { ErrorTypes.FirefoxInternetCache, "Firefox" },
                { ErrorTypes.FirefoxDBTrackingCookies, "Firefox" },
                { ErrorTypes.FirefoxFileTrackingCookies, "Firefox" },
                { ErrorTypes.FirefoxDownloadHistory, "Firefox" },
                { ErrorTypes.FirefoxURLHistory, "Firefox" },
                { ErrorTypes.FirefoxSavedPasswords, "Firefox" },

                // Vivaldi is cleaned with the Chrome options, so its cache counts under Chrome.
                { ErrorTypes.ChromeInternetCache, "Chrome" },
                { ErrorTypes.ChromeTrackingCookies, "Chrome" },
                { ErrorTypes.ChromeDBTrackingCookies, "Chrome" },
                { ErrorTypes.ChromeDownloadHistory, "Chrome" },
                { ErrorTypes.ChromeDBURLHistory, "Chrome" },
                { ErrorTypes.ChromeFileURLHistory, "Chrome" },
                { ErrorTypes.ChromeSavedPasswords, "Chrome" },
                { ErrorTypes.VivaldiInternetCache, "Chrome" },

                { ErrorTypes.OperaInternetCache, "Opera" },
                { ErrorTypes.OperaDBTrackingCookies, "Opera" },
                { ErrorTypes.OperaTrackingCookies, "Opera" },
                { ErrorTypes.OperaDownloadHistory, "Opera" },
                { ErrorTypes.OperaDBURLHistory, "Opera" },
                { ErrorTypes.OperaFileURLHistory, "Opera" },
                { ErrorTypes.OperaSavedPasswords, "Opera" },

                { ErrorTypes.EdgeInternetCache, "Edge" },
                { ErrorTypes.EdgeInternetHistory, "Edge" },
                { ErrorTypes.EdgeTrackingCookies, "Edge" },
                { ErrorTypes.EdgeDownloadHistory, "Edge" },
                { ErrorTypes.EdgeSessionData, "Edge" },
                { ErrorTypes.EdgeServiceWorkerStorage, "Edge" },
                { ErrorTypes.EdgeDBTrackingCookies, "Edge" },

                { ErrorTypes.BraveInternetCache, "Brave" },
                { ErrorTypes.BraveTrackingCookies, "Brave" },
                { ErrorTypes.BraveDBTrackingCookies, "Brave" },
                { ErrorTypes.BraveDownloadHistory, "Brave" },
                { ErrorTypes.BraveDBURLHistory, "Brave" },
                { ErrorTypes.BraveFileURLHistory, "Brave" },
                { ErrorTypes.BraveSavedPasswords, "Brave" },

                { ErrorTypes.FileSpyware, "Spyware" },
                { ErrorTypes.FileApplication, "Applications" },
                { ErrorTypes.RecentFileApplication, "Applications" },
                { ErrorTypes.CustomFile, "Custom" },
            };
        }
    }
}
