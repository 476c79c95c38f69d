/*
 * Maps each ErrorTypes value to a display name for the user, and members without their own case
 * fall back to the enum member's name. Some pairs of members, such as the database and file forms
 * of the same browser item, share one display name. Because of that, a display name cannot be
 * mapped back to a single member.
 */
using System;
using Services.Interfaces;
using Services.Utils;

using Services.ResourceAccess;

namespace Services.Definitions
{
	/// <summary>
	/// Has no fields, so every instance gives the same answers.
	/// </summary>
	internal class FriedlyNameErrorMappingTable
	{
	    /// <summary>
	    /// A pure lookup with no side effects; every path assigns a string, so it never returns
	    /// null.
	    /// </summary>
	    public String getErrorFriendlyName(ErrorTypes errorName)
	    {
	        // This starting value is always replaced by a case or by the default.
	        string friendlyName = "";

	        switch (errorName)
	        {
	            // The first cases name type library and ActiveX / COM problems, each under its own
	            // label.
	            case ErrorTypes.NonExistentTypeLib:
	                friendlyName = "Missing TypeLib Reference";
	                break;
	            case ErrorTypes.InvalidTypeLib:
	                friendlyName = "Invalid TypeLib Reference";
	                break;
	            // The ActiveX / COM members share the "ActiveX / COM ... Issue" form and differ
	            // only in the part named.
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
	            // InvalidFileReference shows as "Missing File Entry", though its member name says
	            // invalid.
	            case ErrorTypes.InvalidFileReference:
	                friendlyName = "Missing File Entry";
	                break;
	            // Labels here differ from member names, e.g. EmptyKey shows as "Empty Key
	            // Reference".
	            case ErrorTypes.EmptyKey:
	                friendlyName = "Empty Key Reference";
	                break;
	            // InvalidFileExtension and InvalidShortcut keep "Invalid" in their labels.
	            case ErrorTypes.InvalidFileExtension:
	                friendlyName = "Invalid File Extension";
	                break;
	            case ErrorTypes.InvalidShortcut:
	                friendlyName = "Invalid Shortcut Reference";
	                break;
	            // FileSpyware is shown simply as "Spyware".
	            case ErrorTypes.FileSpyware:
	                friendlyName = "Spyware";
	                break;
	            // CheckDiskFiles only gains spaces between its words.
	            case ErrorTypes.CheckDiskFiles:
	                friendlyName = "Check Disk Files";
	                break;
	            // Browser members follow the pattern of browser name then item, e.g.
	            // ChromeInternetCache gives "Chrome Internet Cache".
	            case ErrorTypes.ChromeDownloadHistory:
	                friendlyName = "Chrome Download History";
	                break;
	            case ErrorTypes.ChromeInternetCache:
	                friendlyName = "Chrome Internet Cache";
	                break;
	            case ErrorTypes.ChromeTrackingCookies:
	                friendlyName = "Chrome Tracking Cookies";
	                break;
	            // ChromeDBURLHistory and ChromeFileURLHistory both give "Chrome URL History".
	            case ErrorTypes.ChromeDBURLHistory:
	                friendlyName = "Chrome URL History";
	                break;
	            case ErrorTypes.ChromeFileURLHistory:
	                friendlyName = "Chrome URL History";
	                break;
	            // Shares "Chrome Tracking Cookies" with ChromeTrackingCookies.
	            case ErrorTypes.ChromeDBTrackingCookies:
	                friendlyName = "Chrome Tracking Cookies";
	                break;
	            case ErrorTypes.ClipboardFiles:
	                friendlyName = "Clipboard Files";
	                break;
	            // Each Edge member maps to its own label.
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
	            // FirefoxDBTrackingCookies and FirefoxFileTrackingCookies both give "Firefox
	            // Tracking Cookies".
	            case ErrorTypes.FirefoxDBTrackingCookies:
	                friendlyName = "Firefox Tracking Cookies";
	                break;
	            case ErrorTypes.FirefoxFileTrackingCookies:
	                friendlyName = "Firefox Tracking Cookies";
	                break;
	            case ErrorTypes.FirefoxURLHistory:
	                friendlyName = "Firefox URL History";
	                break;
	            // Members prefixed IE are spelled out as "Internet Explorer".
	            case ErrorTypes.IEHistory:
	                friendlyName = "Internet Explorer History";
	                break;
	            case ErrorTypes.IERecentlyTypedURLs:
	                // The label keeps the backtick character exactly as written.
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
	            // OperaTrackingCookies and OperaDBTrackingCookies share one label, as do the two
	            // Opera URL history members below.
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
	            // OtherExplorerMRUs drops its prefix and shows as "Explorer MRUs".
	            case ErrorTypes.OtherExplorerMRUs:
	                friendlyName = "Explorer MRUs";
	                break;
	            // RecentDocuments, RecycleBinFiles and the Windows log and dump members only gain
	            // spaces between their words.
	            case ErrorTypes.RecentDocuments:
	                friendlyName = "Recent Documents";
	                break;
	            case ErrorTypes.RecycleBinFiles:
	                friendlyName = "Recycle Bin Files";
	                break;
	            // ThumbnailCache is shortened to "Thumb Cache".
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
                // An unlisted member returns its identifier, e.g. a member named X shows as "X"; a
                // number with no member shows as its digits.
                default:
	                friendlyName = errorName.ToString();
	                break;
	        }
	        return friendlyName;
	    }
	}
}
