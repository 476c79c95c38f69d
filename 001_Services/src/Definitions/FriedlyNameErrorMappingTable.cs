/*
 * Maps each ErrorTypes value to the label shown for that issue type, covering registry and COM
 * issues, file references, spyware hits, and per-browser and Windows privacy-cleaning items.
 * getErrorFriendlyName is a stateless lookup in which several distinct enum values share one
 * label. Any value not listed falls back to its enum member name, so a new ErrorTypes member never
 * throws here but shows its raw identifier.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Services.Settings;
using Services.Utils;

namespace Services.Definitions
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of lookups.
    /// </summary>
    internal class FriedlyNameErrorMappingTable
    {
        /// <summary>
        /// Returns a label for every value: listed values get fixed English text and anything else
        /// gets its ToString name, which for a number outside the enum's members is the number
        /// itself.
        /// </summary>
        public string getErrorFriendlyName(ErrorTypes errorName)
        {
            string friendlyName = "";
            switch (errorName)
            {
                // The first group covers registry and COM registration problems: TypeLib
                // references, ProgIDs, interfaces, servers, proxy stubs, AppIDs and DLL
                // surrogates, each with a TypeLib or "ActiveX / COM" label.
                case ErrorTypes.NonExistentTypeLib:
                    friendlyName = "Missing TypeLib Reference";
                    break;
                case ErrorTypes.InvalidTypeLib:
                    friendlyName = "Invalid TypeLib Reference";
                    break;
                case ErrorTypes.InvalidProgId:
                    friendlyName = "ActiveX / COM ProgID Issue";
                    break;
                case ErrorTypes.InvalidInterface:
                    friendlyName = "ActiveX / COM Interface Issue";
                    break;
                case ErrorTypes.InvalidInprocServer:
                    friendlyName = "ActiveX / COM InprocServer Issue";
                    break;
                case ErrorTypes.InvalidLocalServer:
                    friendlyName = "ActiveX / COM LocalServer Issue";
                    break;
                case ErrorTypes.InvalidProxyStubClsid:
                    friendlyName = "ActiveX / COM ProxyStub Issue";
                    break;
                case ErrorTypes.InvalidAppID:
                    friendlyName = "ActiveX / COM AppID Issue";
                    break;
                case ErrorTypes.InvalidDllSurrogate:
                    friendlyName = "ActiveX / COM Dll Issue";
                    break;
                // Fonts, uninstall entries, shared DLLs, app paths, sounds, help files, startup
                // entries, file entries, empty keys, file extensions and shortcuts follow, each
                // with its own label.
                case ErrorTypes.InvalidFontReference:
                    friendlyName = "Font Entry Issue";
                    break;
                case ErrorTypes.InvalidUninstallString:
                    friendlyName = "Uninstall Entry Issue";
                    break;
                case ErrorTypes.InvalidDllReference:
                    friendlyName = "Missing Shared DLL";
                    break;
                case ErrorTypes.InvalidAppPath:
                    friendlyName = "Missing Application Path";
                    break;
                case ErrorTypes.InvalidSoundReference:
                    friendlyName = "Missing Sound Reference";
                    break;
                case ErrorTypes.InvalidHelpFileReference:
                    friendlyName = "Missing Help Reference";
                    break;
                case ErrorTypes.InvalidStartupReference:
                    friendlyName = "Missing Startup Entry";
                    break;
                case ErrorTypes.InvalidFileReference:
                    friendlyName = "Missing File Entry";
                    break;
                case ErrorTypes.EmptyKey:
                    friendlyName = "Empty Key Reference";
                    break;
                case ErrorTypes.InvalidFileExtension:
                    friendlyName = "Invalid File Extension";
                    break;
                case ErrorTypes.InvalidShortcut:
                    friendlyName = "Invalid Shortcut Reference";
                    break;
                // FileSpyware always shows as Spyware; a definition's threat category plays no
                // part in this label.
                case ErrorTypes.FileSpyware:
                    friendlyName = "Spyware";
                    break;
                // From here on the values are privacy and junk-file cleanup items rather than
                // registry problems.
                case ErrorTypes.CheckDiskFiles:
                    friendlyName = "Check Disk Files";
                    break;
                // Browser labels begin with the browser's name, so the same kind of item from
                // different browsers stays distinct.
                case ErrorTypes.ChromeDownloadHistory:
                    friendlyName = "Chrome Download History";
                    break;
                case ErrorTypes.ChromeInternetCache:
                    friendlyName = "Chrome Internet Cache";
                    break;
                case ErrorTypes.ChromeTrackingCookies:
                    friendlyName = "Chrome Tracking Cookies";
                    break;
                // The database-backed and file-backed URL history values share one label, so both
                // storage forms appear as one kind of item; the two Chrome tracking-cookie values
                // do the same.
                case ErrorTypes.ChromeDBURLHistory:
                    friendlyName = "Chrome URL History";
                    break;
                case ErrorTypes.ChromeFileURLHistory:
                    friendlyName = "Chrome URL History";
                    break;
                case ErrorTypes.ChromeDBTrackingCookies:
                    friendlyName = "Chrome Tracking Cookies";
                    break;
                case ErrorTypes.ClipboardFiles:
                    friendlyName = "Clipboard Files";
                    break;
                case ErrorTypes.EdgeDownloadHistory:
                    friendlyName = "Edge Download History";
                    break;
                case ErrorTypes.EdgeInternetCache:
                    friendlyName = "Edge Internet Cache";
                    break;
                case ErrorTypes.EdgeInternetHistory:
                    friendlyName = "Edge Internet History";
                    break;
                case ErrorTypes.EdgeSessionData:
                    friendlyName = "Edge Session Data";
                    break;
                case ErrorTypes.EdgeTrackingCookies:
                    friendlyName = "Edge Tracking Cookies";
                    break;
                case ErrorTypes.FirefoxDownloadHistory:
                    friendlyName = "Firefox Download History";
                    break;
                case ErrorTypes.FirefoxInternetCache:
                    friendlyName = "Firefox Internet Cache";
                    break;
                // Both Firefox cookie storage values map to one label, as do the two Opera cookie
                // values and the two Opera URL history values below.
                case ErrorTypes.FirefoxDBTrackingCookies:
                    friendlyName = "Firefox Tracking Cookies";
                    break;
                case ErrorTypes.FirefoxFileTrackingCookies:
                    friendlyName = "Firefox Tracking Cookies";
                    break;
                case ErrorTypes.FirefoxURLHistory:
                    friendlyName = "Firefox URL History";
                    break;
                // The Internet Explorer group covers history, typed URLs, temporary files and
                // tracking cookies, each under a label starting with the browser's full name.
                case ErrorTypes.IEHistory:
                    friendlyName = "Internet Explorer History";
                    break;
                case ErrorTypes.IERecentlyTypedURLs:
                    friendlyName = "Internet Explorer Recent URL`s";
                    break;
                case ErrorTypes.IETemporaryFiles:
                    friendlyName = "Internet Explorer Temporary Files";
                    break;
                case ErrorTypes.IETrackingCookies:
                    friendlyName = "Internet Explorer Tracking Cookies";
                    break;
                case ErrorTypes.OperaDownloadHistory:
                    friendlyName = "Opera Download History";
                    break;
                case ErrorTypes.OperaInternetCache:
                    friendlyName = "Opera Internet Cache";
                    break;
                case ErrorTypes.OperaTrackingCookies:
                    friendlyName = "Opera Tracking Cookies";
                    break;
                case ErrorTypes.OperaDBTrackingCookies:
                    friendlyName = "Opera Tracking Cookies";
                    break;
                case ErrorTypes.OperaDBURLHistory:
                    friendlyName = "Opera URL History";
                    break;
                case ErrorTypes.OperaFileURLHistory:
                    friendlyName = "Opera URL History";
                    break;
                // Windows-wide items: Explorer MRU lists, recent documents, the recycle bin, the
                // thumbnail cache, logs, memory dumps and temporary files.
                case ErrorTypes.OtherExplorerMRUs:
                    friendlyName = "Explorer MRUs";
                    break;
                case ErrorTypes.RecentDocuments:
                    friendlyName = "Recent Documents";
                    break;
                case ErrorTypes.RecycleBinFiles:
                    friendlyName = "Recycle Bin Files";
                    break;
                case ErrorTypes.ThumbnailCache:
                    friendlyName = "Thumb Cache";
                    break;
                case ErrorTypes.WindowsLogFiles:
                    friendlyName = "Windows Log Files";
                    break;
                case ErrorTypes.WindowsMemoryDumpFiles:
                    friendlyName = "Windows Memory Dump Files";
                    break;
                case ErrorTypes.WindowsTemporaryFiles:
                    friendlyName = "Windows Memory Temporary Files";
                    break;
                // Single entries for the Vivaldi cache, Edge service worker storage and a generic
                // application cache close the list.
                case ErrorTypes.VivaldiInternetCache:
                    friendlyName = "Vivaldi Internet Cache";
                    break;
                case ErrorTypes.EdgeServiceWorkerStorage:
                    friendlyName = "Edge Service Worker Storage";
                    break;
                case ErrorTypes.ApplicationCache:
                    friendlyName = "Application Cache";
                    break;

                default:
                    // Example: an ErrorTypes member without a case, say one named FooCache, is
                    // displayed as FooCache; a cast integer that names no member is displayed as
                    // its digits.
                    friendlyName = errorName.ToString();
                    break;
            }
            // Every case and the default assign friendlyName, so its initial value never reaches
            // the caller.
            return friendlyName;
        }
    }

}
