/*
 * Keeps per-scan counters of detected and cleaned items in memory and folds them into string
 * values under HKCU\Software\DraleRel, and also reads the program's product version. A scan is
 * expected to run in three steps: resetLiveCounters zeroes the live_ fields, scanning and cleaning
 * code raises them, and saveLiveDetectedErrors writes them out. Every registry read and write
 * opens the key through a new RegistryRepairUtils, and all values are stored as text, so each
 * reader parses the string back into a number or tick count. Per-type values are named by
 * appending "_Errors", "_Cleaned" or "_Ignored" to an error name. VersionUtils reads the version
 * of the running assembly, parses version strings with fallbacks, and writes InstallPath under the
 * same key.
 */
using System;
using System.Management;
using System.IO;
using System.ServiceProcess;

using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Data;
using System.Security.Principal;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Services.Interfaces;

namespace Services
{
    /// <summary>
    /// Manage the usage stats.
    /// </summary>
    public class UsageStatisticsUtils
    {
        /// <summary>
        /// Names of the total values stored beside the per-type counters. On save, RegistryErrors,
        /// TrackingCookies and WindowsBloatWareFileSizeScanned are overwritten with the latest
        /// scan's figure. The three Cleaned names and FileErrorsCleaned are added to the stored
        /// number instead.
        /// </summary>
        private static readonly string WindowsBloatWareFileSizeScannedKeyName = "WindowsBloatWareFileSizeScanned";
        private static readonly string WindowsBloatWareFileSizeCleanedKeyName = "WindowsBloatWareFileSizeCleaned";

        private static readonly string RegistryErrorsKeyName = "RegistryErrors";
        private static readonly string RegistryErrorsCleanedKeyName = "RegistryErrorsCleaned";

        private static readonly string TrackingCookiesKeyName = "TrackingCookies";
        private static readonly string TrackingCookiesCleanedKeyName = "TrackingCookiesCleaned";

        private static readonly string FileErrorsCleanedKeyName = "FileErrorsCleaned";

        /// <summary>
        /// Passed on to every RegistryRepairUtils this class creates. Nothing in the class writes
        /// to it directly.
        /// </summary>
        private readonly ILog _logger;

        /// <summary>
        /// Holds 22 error types. When one is passed to GetErrorItemCounter, its enum name becomes
        /// the stem of the registry value read, so InvalidProgId reads InvalidProgId_Errors.
        /// </summary>
        public static readonly Definitions.ErrorTypes[] errorTypes = new Definitions.ErrorTypes[]
       { Definitions.ErrorTypes.NonExistentTypeLib,
         Definitions.ErrorTypes.InvalidTypeLib,
         Definitions.ErrorTypes.InvalidProgId,
         Definitions.ErrorTypes.InvalidInterface,
         Definitions.ErrorTypes.InvalidInprocServer,
         Definitions.ErrorTypes.InvalidLocalServer,
         Definitions.ErrorTypes.InvalidProxyStubClsid,
         Definitions.ErrorTypes.InvalidAppID,
         Definitions.ErrorTypes.InvalidDllSurrogate,
         Definitions.ErrorTypes.InvalidFontReference,
         Definitions.ErrorTypes.InvalidUninstallString,
         Definitions.ErrorTypes.InvalidDllReference,
         Definitions.ErrorTypes.InvalidHelpFileReference,
         Definitions.ErrorTypes.InvalidAppPath,
         Definitions.ErrorTypes.InvalidSoundReference,
         Definitions.ErrorTypes.InvalidStartupReference,
         Definitions.ErrorTypes.InvalidFileReference,
         Definitions.ErrorTypes.InvalidShortcut,
         Definitions.ErrorTypes.InvalidFileExtension,
         Definitions.ErrorTypes.OtherExplorerMRUs,
         Definitions.ErrorTypes.FileSpyware,
         Definitions.ErrorTypes.ChromeDBTrackingCookies
       };

        // For live info
        public volatile int live_NonExistentTypeLib;
        /// <summary>
        /// Detection counts for the current scan. volatile makes single reads and writes visible
        /// across threads, but a ++ from several threads can still lose updates unless it goes
        /// through Interlocked. Every field in this group is added into getLiveRegistryErrors and
        /// persisted per type by saveLiveDetectedErrors.
        /// </summary>
        public volatile int live_InvalidTypeLib;
        public volatile int live_InvalidProgId;
        public volatile int live_InvalidInterface;
        public volatile int live_InvalidInprocServer;
        public volatile int live_InvalidLocalServer;
        public volatile int live_InvalidProxyStubClsid;
        public volatile int live_InvalidAppID;
        public volatile int live_InvalidDllSurrogate;
        public volatile int live_InvalidFontReference;
        public volatile int live_InvalidUninstallString;
        public volatile int live_InvalidDllReference;
        public volatile int live_InvalidHelpFileReference;
        public volatile int live_InvalidAppPath;
        public volatile int live_InvalidSoundReference;
        public volatile int live_InvalidStartupReference;
        public volatile int live_InvalidFileReference;
        public volatile int live_InvalidShortcut;
        public volatile int live_EmptyKey;
        public volatile int live_InvalidFileExtension;
        public volatile int live_GenericActiveXCOMError;

        /// <summary>
        /// Summed only by getLiveWindowsFilesErrors. saveLiveDetectedErrors persists none of these
        /// fields.
        /// </summary>
        public volatile int live_RecycleBinFiles;
        public volatile int live_WindowsTemporaryFiles;
        public volatile int live_ClipboardFiles;
        public volatile int live_WindowsMemoryDumpFiles;
        public volatile int live_CheckDiskFiles;
        public volatile int live_WindowsLogFiles;

        /// <summary>
        /// Summed by getLiveWindowsExplorerErrors. Of these three, only OtherExplorerMRUs is also
        /// persisted as its own "_Errors" value.
        /// </summary>
        public volatile int live_RecentDocuments;
        public volatile int live_OtherExplorerMRUs;
        public volatile int live_ThumbnailCache;

        /// <summary>
        /// live_IETrackingCookies is counted both here in getLiveInternetExplorerErrors and in
        /// getLiveTrackingCookiesErrors, so the two totals overlap.
        /// </summary>
        public volatile int live_IETemporaryFiles;
        public volatile int live_IETrackingCookies;
        public volatile int live_IERecentlyTypedURLs;
        public volatile int live_IEHistory;

        /// <summary>
        /// FirefoxDBTrackingCookies feeds both the Firefox total and the tracking-cookie total.
        /// FirefoxFileTrackingCookies feeds only the Firefox total.
        /// </summary>
        public volatile int live_FirefoxInternetCache;
        public volatile int live_FirefoxDBTrackingCookies;
        public volatile int live_FirefoxFileTrackingCookies;
        public volatile int live_FirefoxDownloadHistory;
        public volatile int live_FirefoxURLHistory;

        /// <summary>
        /// ChromeTrackingCookies is part of both getLiveChromeErrors and
        /// getLiveTrackingCookiesErrors.
        /// </summary>
        public volatile int live_ChromeInternetCache;
        public volatile int live_ChromeTrackingCookies;
        public volatile int live_ChromeDownloadHistory;
        public volatile int live_ChromeDBURLHistory;
        public volatile int live_ChromeFileURLHistory;

        /// <summary>
        /// OperaTrackingCookies is part of both getLiveOperaErrors and
        /// getLiveTrackingCookiesErrors.
        /// </summary>
        public volatile int live_OperaInternetCache;
        public volatile int live_OperaTrackingCookies;
        public volatile int live_OperaDownloadHistory;
        public volatile int live_OperaDBURLHistory;
        public volatile int live_OperaFileURLHistory;

        /// <summary>
        /// EdgeTrackingCookies is part of both getLiveEdgeErrors and getLiveTrackingCookiesErrors.
        /// </summary>
        public volatile int live_EdgeInternetCache;
        public volatile int live_EdgeInternetHistory;
        public volatile int live_EdgeTrackingCookies;
        public volatile int live_EdgeDownloadHistory;
        public volatile int live_EdgeSessionData;

        public volatile int live_BraveInternetCache;
        public volatile int live_BraveTrackingCookies;
        public volatile int live_BraveDownloadHistory;
        public volatile int live_BraveDBURLHistory;
        public volatile int live_BraveFileURLHistory;

        // Spyware
        public int live_FileSpyware;

        // Errors Cleaned

        // For live info
        public int live_NonExistentTypeLib_Cleaned;
        /// <summary>
        /// Cleaned counts are plain ints, not volatile. Each is added to its own "_Cleaned" value
        /// on save and also to the RegistryErrorsCleaned total through
        /// getLiveRegistryErrorsCleaned.
        /// </summary>
        public int live_InvalidTypeLib_Cleaned;
        public int live_InvalidProgId_Cleaned;
        public int live_InvalidInterface_Cleaned;
        public int live_InvalidInprocServer_Cleaned;
        public int live_InvalidLocalServer_Cleaned;
        public int live_InvalidProxyStubClsid_Cleaned;
        public int live_InvalidAppID_Cleaned;
        public int live_InvalidDllSurrogate_Cleaned;
        public int live_InvalidFontReference_Cleaned;
        public int live_InvalidUninstallString_Cleaned;
        public int live_GenericActiveXCOMError_Cleaned;
        public int live_InvalidDllReference_Cleaned;
        public int live_InvalidHelpFileReference_Cleaned;
        public int live_InvalidAppPath_Cleaned;
        public int live_InvalidSoundReference_Cleaned;
        public int live_InvalidStartupReference_Cleaned;
        public int live_InvalidFileReference_Cleaned;
        public int live_InvalidShortcut_Cleaned;
        public int live_EmptyKey_Cleaned;
        public int live_InvalidFileExtension_Cleaned;

        /// <summary>
        /// Persisted as OtherExplorerMRUs_Cleaned, but not part of the RegistryErrorsCleaned total.
        /// </summary>
        public int live_OtherExplorerMRUs_Cleaned;

        // Spyware
        public int live_FileSpyware_Cleaned;

        // Tracking Cookies
        public int live_FirefoxDBTrackingCookies_Cleaned;
        /// <summary>
        /// These have no per-type registry value. They reach the registry only through the
        /// TrackingCookiesCleaned total.
        /// </summary>
        public int live_ChromeTrackingCookies_Cleaned;
        public int live_OperaTrackingCookies_Cleaned;
        public int live_IETrackingCookies_Cleaned;
        public int live_EdgeTrackingCookies_Cleaned;

        /// <summary>
        /// On save, the scanned size replaces the stored value, while the cleaned size and
        /// FileErrorsCleaned are added to what is stored. The additions use unchecked ulong
        /// arithmetic.
        /// </summary>
        public ulong WindowsBloatWareFileSizeScanned { get; set; }
        public ulong WindowsBloatWareFileSizeCleaned { get; set; }
        public ulong FileErrorsCleaned { get; set; }

        /// <summary>
        /// The instance holds no registry handle. Each helper opens the key again when called.
        /// </summary>
        public UsageStatisticsUtils(ILog logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Must run before the next scan. saveLiveDetectedErrors adds the live counts to stored
        /// ones, so two saves without a reset in between add the same counts twice.
        /// </summary>
        public void resetLiveCounters()
        {
            this.live_NonExistentTypeLib = 0;
            this.live_InvalidTypeLib = 0;
            this.live_InvalidProgId = 0;
            this.live_InvalidInterface = 0;
            this.live_InvalidInprocServer = 0;
            this.live_InvalidLocalServer = 0;
            this.live_InvalidProxyStubClsid = 0;
            this.live_InvalidAppID = 0;
            this.live_InvalidDllSurrogate = 0;
            this.live_InvalidFontReference = 0;
            this.live_InvalidUninstallString = 0;
            this.live_InvalidDllReference = 0;
            this.live_InvalidHelpFileReference = 0;
            this.live_InvalidAppPath = 0;
            this.live_InvalidSoundReference = 0;
            this.live_InvalidStartupReference = 0;
            this.live_InvalidFileReference = 0;
            this.live_InvalidShortcut = 0;
            this.live_EmptyKey = 0;
            this.live_InvalidFileExtension = 0;
            this.live_GenericActiveXCOMError = 0;

            this.live_RecycleBinFiles = 0;
            this.live_WindowsTemporaryFiles = 0;
            this.live_ClipboardFiles = 0;
            this.live_WindowsMemoryDumpFiles = 0;
            this.live_CheckDiskFiles = 0;
            this.live_WindowsLogFiles = 0;

            this.live_RecentDocuments = 0;
            this.live_OtherExplorerMRUs = 0;
            this.live_ThumbnailCache = 0;

            this.live_IETemporaryFiles = 0;
            this.live_IETrackingCookies = 0;
            this.live_IERecentlyTypedURLs = 0;
            this.live_IEHistory = 0;

            this.live_FirefoxInternetCache = 0;
            this.live_FirefoxDBTrackingCookies = 0;
            this.live_FirefoxFileTrackingCookies = 0;
            this.live_FirefoxDownloadHistory = 0;
            this.live_FirefoxURLHistory = 0;

            this.live_ChromeInternetCache = 0;
            this.live_ChromeTrackingCookies = 0;
            this.live_ChromeDownloadHistory = 0;
            this.live_ChromeDBURLHistory = 0;
            this.live_ChromeFileURLHistory = 0;

            this.live_OperaInternetCache = 0;
            this.live_OperaTrackingCookies = 0;
            this.live_OperaDownloadHistory = 0;
            this.live_OperaDBURLHistory = 0;
            this.live_OperaFileURLHistory = 0;

            this.live_EdgeInternetCache = 0;
            this.live_EdgeInternetHistory = 0;
            this.live_EdgeTrackingCookies = 0;
            this.live_EdgeDownloadHistory = 0;
            this.live_EdgeSessionData = 0;

            // Spyware
            this.live_FileSpyware = 0;

            this.live_NonExistentTypeLib_Cleaned = 0;
            this.live_InvalidTypeLib_Cleaned = 0;
            this.live_InvalidProgId_Cleaned = 0;
            this.live_InvalidInterface_Cleaned = 0;
            this.live_InvalidInprocServer_Cleaned = 0;
            this.live_InvalidLocalServer_Cleaned = 0;
            this.live_InvalidProxyStubClsid_Cleaned = 0;
            this.live_InvalidAppID_Cleaned = 0;
            this.live_InvalidDllSurrogate_Cleaned = 0;
            this.live_InvalidFontReference_Cleaned = 0;
            this.live_InvalidUninstallString_Cleaned = 0;
            this.live_InvalidDllReference_Cleaned = 0;
            this.live_InvalidHelpFileReference_Cleaned = 0;
            this.live_InvalidAppPath_Cleaned = 0;
            this.live_InvalidSoundReference_Cleaned = 0;
            this.live_InvalidStartupReference_Cleaned = 0;
            this.live_InvalidFileReference_Cleaned = 0;
            this.live_InvalidShortcut_Cleaned = 0;
            this.live_EmptyKey_Cleaned = 0;
            this.live_InvalidFileExtension_Cleaned = 0;
            this.live_GenericActiveXCOMError_Cleaned = 0;
            this.live_OtherExplorerMRUs_Cleaned = 0;
            this.live_FileSpyware_Cleaned = 0;

            this.live_FirefoxDBTrackingCookies_Cleaned = 0;
            this.live_ChromeTrackingCookies_Cleaned = 0;
            this.live_OperaTrackingCookies_Cleaned = 0;
            this.live_IETrackingCookies_Cleaned = 0;
            this.live_EdgeTrackingCookies_Cleaned = 0;

            // The size totals are cleared too. A save straight after a reset writes 0 to
            // WindowsBloatWareFileSizeScanned and adds nothing to the cleaned totals.
            this.WindowsBloatWareFileSizeScanned = 0;
            this.WindowsBloatWareFileSizeCleaned = 0;
            this.FileErrorsCleaned = 0;
        }

        /// <summary>
        /// Pushes all live counters to the registry in a fixed order. It does per-type error counts
        /// first, then per-type cleaned counts, then the overwritten totals, then the accumulated
        /// totals, and it sets the first-scan flag last.
        /// </summary>
        public void saveLiveDetectedErrors()
        {
            // Exceptions from any step are swallowed here. The Increment*Counter methods catch
            // their own errors, but IncrementPersistedCounter parses the stored total with
            // int.Parse or ulong.Parse outside any catch. A non-numeric stored total therefore
            // skips every later step, including SetFirstScanStatus.
            try
            {
                // Each call adds the live count to the stored "_Errors" value. Zero counts write
                // nothing, so a type never detected gets no value.
                IncrementErrorItemCounter("NonExistentTypeLib", this.live_NonExistentTypeLib);
                IncrementErrorItemCounter("InvalidTypeLib", this.live_InvalidTypeLib);
                IncrementErrorItemCounter("InvalidProgId", this.live_InvalidProgId);
                IncrementErrorItemCounter("InvalidInterface", this.live_InvalidInterface);
                IncrementErrorItemCounter("InvalidInprocServer", this.live_InvalidInprocServer);
                IncrementErrorItemCounter("InvalidLocalServer", this.live_InvalidLocalServer);
                IncrementErrorItemCounter("InvalidProxyStubClsid", this.live_InvalidProxyStubClsid);
                IncrementErrorItemCounter("InvalidAppID", this.live_InvalidAppID);
                IncrementErrorItemCounter("InvalidDllSurrogate", this.live_InvalidDllSurrogate);
                IncrementErrorItemCounter("InvalidFontReference", this.live_InvalidFontReference);
                IncrementErrorItemCounter("InvalidUninstallString", this.live_InvalidUninstallString);
                IncrementErrorItemCounter("InvalidDllReference", this.live_InvalidDllReference);
                IncrementErrorItemCounter("InvalidHelpFileReference", this.live_InvalidHelpFileReference);
                IncrementErrorItemCounter("InvalidAppPath", this.live_InvalidAppPath);
                IncrementErrorItemCounter("InvalidSoundReference", this.live_InvalidSoundReference);
                IncrementErrorItemCounter("InvalidStartupReference", this.live_InvalidStartupReference);
                IncrementErrorItemCounter("InvalidFileReference", this.live_InvalidFileReference);
                IncrementErrorItemCounter("InvalidShortcut", this.live_InvalidShortcut);
                IncrementErrorItemCounter("EmptyKey", this.live_EmptyKey);
                IncrementErrorItemCounter("InvalidFileExtension", this.live_InvalidFileExtension);
                IncrementErrorItemCounter("OtherExplorerMRUs", this.live_OtherExplorerMRUs);
                IncrementErrorItemCounter("FileSpyware", this.live_FileSpyware);
                IncrementErrorItemCounter("GenericActiveXCOMError", this.live_GenericActiveXCOMError);

                // Cleaned items
                IncrementCleanedItemCounter("NonExistentTypeLib", this.live_NonExistentTypeLib_Cleaned);
                IncrementCleanedItemCounter("InvalidTypeLib", this.live_InvalidTypeLib_Cleaned);
                IncrementCleanedItemCounter("InvalidProgId", this.live_InvalidProgId_Cleaned);
                IncrementCleanedItemCounter("InvalidInterface", this.live_InvalidInterface_Cleaned);
                IncrementCleanedItemCounter("InvalidInprocServer", this.live_InvalidInprocServer_Cleaned);
                IncrementCleanedItemCounter("InvalidLocalServer", this.live_InvalidLocalServer_Cleaned);
                IncrementCleanedItemCounter("InvalidProxyStubClsid", this.live_InvalidProxyStubClsid_Cleaned);
                IncrementCleanedItemCounter("InvalidAppID", this.live_InvalidAppID_Cleaned);
                IncrementCleanedItemCounter("InvalidDllSurrogate", this.live_InvalidDllSurrogate_Cleaned);
                IncrementCleanedItemCounter("InvalidFontReference", this.live_InvalidFontReference_Cleaned);
                IncrementCleanedItemCounter("InvalidUninstallString", this.live_InvalidUninstallString_Cleaned);
                IncrementCleanedItemCounter("InvalidDllReference", this.live_InvalidDllReference_Cleaned);
                IncrementCleanedItemCounter("InvalidHelpFileReference", this.live_InvalidHelpFileReference_Cleaned);
                IncrementCleanedItemCounter("InvalidAppPath", this.live_InvalidAppPath_Cleaned);
                IncrementCleanedItemCounter("InvalidSoundReference", this.live_InvalidSoundReference_Cleaned);
                IncrementCleanedItemCounter("InvalidStartupReference", this.live_InvalidStartupReference_Cleaned);
                IncrementCleanedItemCounter("InvalidFileReference", this.live_InvalidFileReference_Cleaned);
                IncrementCleanedItemCounter("InvalidShortcut", this.live_InvalidShortcut_Cleaned);
                IncrementCleanedItemCounter("EmptyKey", this.live_EmptyKey_Cleaned);
                IncrementCleanedItemCounter("InvalidFileExtension", this.live_InvalidFileExtension_Cleaned);
                IncrementCleanedItemCounter("OtherExplorerMRUs", this.live_OtherExplorerMRUs_Cleaned);
                IncrementCleanedItemCounter("FileSpyware", this.live_FileSpyware_Cleaned);
                IncrementCleanedItemCounter("GenericActiveXCOMError", this.live_GenericActiveXCOMError_Cleaned);

                // WindowsBloatWare File size
                SetRegValue(WindowsBloatWareFileSizeScannedKeyName, WindowsBloatWareFileSizeScanned);

                // RegistryErrors
                SetRegValue(RegistryErrorsKeyName, getLiveRegistryErrors());
                // This replaces the stored total rather than adding to it. If the stored value is
                // "40" and this scan found 7, the value becomes "7".
                SetRegValue(TrackingCookiesKeyName, getLiveTrackingCookiesErrors());

                // and the cleaned ones
                IncrementPersistedCounter(WindowsBloatWareFileSizeCleanedKeyName, WindowsBloatWareFileSizeCleaned);
                // This adds to the stored total. A stored "40" plus 7 cleaned this run gives "47".
                IncrementPersistedCounter(RegistryErrorsCleanedKeyName, getLiveRegistryErrorsCleaned());
                IncrementPersistedCounter(TrackingCookiesCleanedKeyName, getLiveTrackingCookiesErrorsCleaned());
                IncrementPersistedCounter(FileErrorsCleanedKeyName, FileErrorsCleaned);

                // This is a little hackish, our best attempt to track if the user has completed the basic initial
                // onboarding scan for older versions of the app. No 100% guarantees that it will be tracked
                // correctly, but accurate enough.
                this.SetFirstScanStatus();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A missing value is read as "0" because GetRegStringValue supplies 0 as the default, so
        /// the result is a DateTime of zero ticks, not null. Null comes back only when the key
        /// can't be opened or reading throws, and a non-numeric value throws FormatException.
        /// </summary>
        public DateTime? GetLastTuneupTime()
        {
            return GetRegDateTimeValue("LastTuneupTime");
        }

        /// <summary>
        /// Stores DateTime.Ticks as decimal text. The Kind is not stored, so the value read back
        /// has DateTimeKind.Unspecified whatever was written.
        /// </summary>
        public bool SetLastTuneupTime(DateTime dateTime)
        {
            return SetRegValue("LastTuneupTime", dateTime);
        }

        /// <summary>
        /// This has the same missing-value and parse behaviour as GetLastTuneupTime, but for the
        /// LastScanTime value.
        /// </summary>
        public DateTime? getLastScanTime()
        {
            return GetRegDateTimeValue("LastScanTime");
        }

        /// <summary>
        /// This reads LastRepairTime with the same rules: a missing value gives zero ticks, and an
        /// unopenable key gives null.
        /// </summary>
        public DateTime? GetLastRepairTime()
        {
            return GetRegDateTimeValue("LastRepairTime");
        }

        /// <summary>
        /// The value is written as tick text, which GetRegDateTimeValue parses with the invariant
        /// culture.
        /// </summary>
        public bool SetLastScanTime(DateTime dateTime)
        {
            return SetRegValue("LastScanTime", dateTime);
        }

        /// <summary>
        /// Returns true even when the key can't be opened, because SetRegStringValue does the same.
        /// </summary>
        public bool SetLastRepairTime(DateTime dateTime)
        {
            return SetRegValue("LastRepairTime", dateTime);
        }

        /// <summary>
        /// Reads error + "_Ignored" and returns 0 in three cases: the value is missing (GetValue
        /// default 0), the key can't be opened, or the text isn't an int. A stored "12" returns 12.
        /// </summary>
        public int getIgnoredItemCounter(string error)
        {
            int counter = 0;
            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", false);
                if (key != null)
                {
                    object tmp_counter = key.GetValue(error + "_Ignored", 0);
                    try
                    {
                        counter = int.Parse(tmp_counter.ToString());
                    }
                    catch (Exception ex)
                    {
                        counter = 0;
                    }


                }
            }
            catch (Exception ex)
            {
            }

            return counter;
        }

        /// <summary>
        /// Get the count of cleaned error items.
        /// </summary>
        /// <param name="error">Key of error</param>
        /// <returns>Count.</returns>
        public int getCleanedItemCounter(string error)
        {
            // Works like getIgnoredItemCounter but with the "_Cleaned" suffix. Any failure gives
            // 0, so callers can't tell a zero count from a read error.
            int counter = 0;

            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", false);
                if (key != null)
                {
                    object tmp_counter = key.GetValue(error + "_Cleaned", 0);
                    try
                    {
                        counter = int.Parse(tmp_counter.ToString());
                    }
                    catch (Exception ex)
                    {
                        counter = 0;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return counter;
        }

        /// <summary>
        /// Get the count of error items.
        /// </summary>
        /// <param name="error">Key of error</param>
        /// <returns>Count.</returns>
        public int getErrorItemCounter(string error)
        {
            // Same pattern with the "_Errors" suffix. GetErrorCountersSum and GetErrorItemCounter
            // both read through here.
            int counter = 0;

            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", false);
                if (key != null)
                {
                    object tmp_counter = key.GetValue(error + "_Errors", 0);
                    try
                    {
                        counter = int.Parse(tmp_counter.ToString());
                    }
                    catch (Exception ex)
                    {
                        counter = 0;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return counter;
        }

        /// <summary>
        /// The enum member's name is the stem of the value name, so the registry names and enum
        /// names must match exactly.
        /// </summary>
        public int GetErrorItemCounter(Definitions.ErrorTypes errorType)
        {
            return getErrorItemCounter(errorType.ToString());
        }

        /// <summary>
        /// Increment the count of error items.
        /// </summary>
        /// <param name="error">Key of error</param>
        /// <param name="new_count">new count</param>
        /// <returns>Result.</returns>
        public bool IncrementErrorItemCounter(string error, int new_count)
        {
            // Read-modify-write on error + "_Errors". A new_count of zero or less writes nothing
            // and returns true, as does a key that can't be opened. If the stored text doesn't
            // parse, result becomes false but the counter restarts at 0, so the bad value is
            // overwritten with new_count. A stored "5" with new_count 3 writes "8".
            bool result = true;

            try
            {
                if (new_count > 0)
                {
                    RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                    RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", true);
                    if (key != null)
                    {
                        object tmp_counter = key.GetValue(error + "_Errors", 0);
                        int counter = 0;
                        try
                        {
                            counter = int.Parse(tmp_counter.ToString());
                        }
                        catch (Exception ex)
                        {
                            result = false;
                        }
                        // In the default unchecked context, an int that grows past int.MaxValue
                        // wraps to a negative value.
                        counter += new_count;
                        // Stored as REG_SZ text, which is why every reader parses it back with
                        // int.Parse.
                        key.SetValue(error + "_Errors", counter, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Increment the count of cleaned error items.
        /// </summary>
        /// <param name="error">Key of error</param>
        /// <param name="new_count">new count</param>
        /// <returns>Result.</returns>
        public bool IncrementCleanedItemCounter(string error, int new_count)
        {
            // Same flow as IncrementErrorItemCounter, applied to the "_Cleaned" value.
            bool result = true;

            try
            {
                if (new_count > 0)
                {
                    RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                    RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", true);
                    if (key != null)
                    {
                        object tmp_counter = key.GetValue(error + "_Cleaned", 0);
                        int counter = 0;
                        try
                        {
                            counter = int.Parse(tmp_counter.ToString());
                        }
                        catch (Exception ex)
                        {
                            result = false;
                        }
                        counter += new_count;
                        key.SetValue(error + "_Cleaned", counter, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }


            return result;
        }

        /// <summary>
        /// Increment the count of ignored error items.
        /// </summary>
        /// <param name="error">Key of error</param>
        /// <param name="new_count">new count</param>
        /// <returns>Result.</returns>
        public bool IncrementIgnoredItemCounter(string error, int new_count)
        {
            // Same flow applied to the "_Ignored" value, which getIgnoredItemCounter reads back.
            bool result = true;

            try
            {
                if (new_count > 0)
                {
                    RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                    RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", true);
                    if (key != null)
                    {
                        object tmp_counter = key.GetValue(error + "_Ignored", 0);
                        int counter = 0;
                        try
                        {
                            counter = int.Parse(tmp_counter.ToString());
                        }
                        catch (Exception ex)
                        {
                            result = false;
                        }
                        counter += new_count;
                        key.SetValue(error + "_Ignored", counter, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Adds up the 21 registry-type live counts in int arithmetic and then casts to uint.
        /// saveLiveDetectedErrors writes this sum over RegistryErrors.
        /// </summary>
        public uint getLiveRegistryErrors()
        {
            return (uint)(
                 this.live_NonExistentTypeLib +
                 this.live_InvalidTypeLib +
                 this.live_InvalidProgId +
                 this.live_InvalidInterface +
                 this.live_InvalidInprocServer +
                 this.live_InvalidLocalServer +
                 this.live_InvalidProxyStubClsid +
                 this.live_InvalidAppID +
                 this.live_InvalidDllSurrogate +
                 this.live_InvalidFontReference +
                 this.live_InvalidUninstallString +
                 this.live_InvalidDllReference +
                 this.live_InvalidHelpFileReference +
                 this.live_InvalidAppPath +
                 this.live_InvalidSoundReference +
                 this.live_InvalidStartupReference +
                 this.live_InvalidFileReference +
                 this.live_InvalidShortcut +
                 this.live_EmptyKey +
                 this.live_InvalidFileExtension +
             this.live_GenericActiveXCOMError);
        }
        /// <summary>
        /// Covers five sources: FirefoxDB, Chrome, Opera, Edge and IE. FirefoxFileTrackingCookies
        /// is not included.
        /// </summary>
        public uint getLiveTrackingCookiesErrors()
        {
            return (uint)(
                 this.live_FirefoxDBTrackingCookies +
                 this.live_ChromeTrackingCookies +
                 this.live_OperaTrackingCookies +
                 this.live_EdgeTrackingCookies +
                 this.live_IETrackingCookies);
        }

        /// <summary>
        /// This total is only returned to the caller. Nothing in this class persists it.
        /// </summary>
        public uint getLiveWindowsExplorerErrors()
        {
            return (uint)(
                 this.live_RecentDocuments +
                 this.live_OtherExplorerMRUs +
                 this.live_ThumbnailCache);
        }

        /// <summary>
        /// Totals the six Windows file-cleanup counters for the current scan. It is not written to
        /// the registry here.
        /// </summary>
        public uint getLiveWindowsFilesErrors()
        {
            return (uint)(
                 this.live_RecycleBinFiles +
                 this.live_WindowsTemporaryFiles +
                 this.live_ClipboardFiles +
                 this.live_WindowsMemoryDumpFiles +
                 this.live_CheckDiskFiles +
                 this.live_WindowsLogFiles);
        }

        /// <summary>
        /// Includes IETrackingCookies, which getLiveTrackingCookiesErrors also counts.
        /// </summary>
        public uint getLiveInternetExplorerErrors()
        {
            return (uint)(
                 this.live_IETemporaryFiles +
                 this.live_IETrackingCookies +
                 this.live_IERecentlyTypedURLs +
                 this.live_IEHistory);
        }

        /// <summary>
        /// Chrome total for the current scan. ChromeTrackingCookies also counts toward the
        /// tracking-cookie total.
        /// </summary>
        public uint getLiveChromeErrors()
        {
            return (uint)(
                 this.live_ChromeInternetCache +
                 this.live_ChromeTrackingCookies +
                 this.live_ChromeDownloadHistory +
                 this.live_ChromeDBURLHistory +
                 this.live_ChromeFileURLHistory);
        }
        /// <summary>
        /// Firefox total, covering both the DB and the file tracking-cookie counters.
        /// </summary>
        public uint getLiveFirefoxErrors()
        {
            return (uint)(
                 this.live_FirefoxInternetCache +
                 this.live_FirefoxDBTrackingCookies +
                 this.live_FirefoxFileTrackingCookies +
                 this.live_FirefoxDownloadHistory +
                 this.live_FirefoxURLHistory);
        }
        /// <summary>
        /// Opera total for the current scan, built from the five Opera fields.
        /// </summary>
        public uint getLiveOperaErrors()
        {
            return (uint)(
                 this.live_OperaInternetCache +
                 this.live_OperaTrackingCookies +
                 this.live_OperaDownloadHistory +
                 this.live_OperaDBURLHistory +
                 this.live_OperaFileURLHistory);
        }
        /// <summary>
        /// Edge total for the current scan, including EdgeSessionData.
        /// </summary>
        public uint getLiveEdgeErrors()
        {
            return (uint)(
                 this.live_EdgeInternetCache +
                 this.live_EdgeInternetHistory +
                 this.live_EdgeTrackingCookies +
                 this.live_EdgeDownloadHistory +
                 this.live_EdgeSessionData);
        }

        /// <summary>
        /// Returns the last scan's tracking-cookie count, since saving overwrites this value. Text
        /// that isn't an int throws FormatException from GetRegIntValue.
        /// </summary>
        public int GetTrackingCookiesErrors()
        {
            return GetRegIntValue(TrackingCookiesKeyName);
        }

        /// <summary>
        /// Returns the running total of cleaned tracking cookies accumulated across saves.
        /// </summary>
        public int GetTrackingCookiesErrorsCleaned()
        {
            return GetRegIntValue(TrackingCookiesCleanedKeyName);
        }

        /// <summary>
        /// Returns the registry error count from the most recent save, not a running total.
        /// </summary>
        public int GetRegistryErrors()
        {
            return GetRegIntValue(RegistryErrorsKeyName);
        }

        /// <summary>
        /// Returns the running total that saveLiveDetectedErrors adds to on each save.
        /// </summary>
        public int GetRegistryErrorsCleaned()
        {
            return GetRegIntValue(RegistryErrorsCleanedKeyName);
        }

        /// <summary>
        /// Returns the scanned size from the most recent save. A missing value reads as 0.
        /// </summary>
        public ulong GetWindowsBloatWareFileSizeScanned()
        {
            return GetRegULongValue(WindowsBloatWareFileSizeScannedKeyName);
        }

        /// <summary>
        /// Reads the accumulated WindowsBloatWareFileSizeCleaned value.
        /// </summary>
        public ulong GetWindowsBloatWareFileSizeRepaired()
        {
            return GetRegULongValue(WindowsBloatWareFileSizeCleanedKeyName);
        }

        /// <summary>
        /// Reads the accumulated FileErrorsCleaned value. Negative or non-numeric text throws from
        /// ulong.Parse.
        /// </summary>
        public ulong GetFileErrorsCleaned()
        {
            return GetRegULongValue(FileErrorsCleanedKeyName);
        }

        /// <summary>
        /// Adds the stored "_Errors" count for each name given. With no names the sum is 0, and a
        /// name with no value contributes 0.
        /// </summary>
        private int GetErrorCountersSum(params string[] errorTypes)
        {
            return errorTypes.Sum((errorType) => getErrorItemCounter(errorType));
        }

        /// <summary>
        /// Reads the stored int, adds value and writes the sum back as text. For example, "10" plus
        /// 5 writes "15". This is not atomic, so two savers running at once can lose an update.
        /// </summary>
        private void IncrementPersistedCounter(string regKeyName, int value)
        {
            SetRegValue(regKeyName, GetRegIntValue(regKeyName) + value);
        }

        /// <summary>
        /// Same read-add-write as the int overload, but with ulong arithmetic, which wraps on
        /// overflow in an unchecked context.
        /// </summary>
        private void IncrementPersistedCounter(string regKeyName, ulong value)
        {
            SetRegValue(regKeyName, GetRegULongValue(regKeyName) + value);
        }

        /// <summary>
        /// Chosen by overload resolution for DateTime arguments, so dates are stored as tick
        /// counts.
        /// </summary>
        private bool SetRegValue(string regKeyName, DateTime value)
        {
            return SetRegStringValue(regKeyName, value.Ticks.ToString());
        }

        /// <summary>
        /// Every other value type (int, uint, ulong) lands here and is stored as its ToString text.
        /// </summary>
        private bool SetRegValue(string regKeyName, object value)
        {
            return SetRegStringValue(regKeyName, value.ToString());
        }

        /// <summary>
        /// Writes a string value under HKCU\Software\DraleRel. It returns true when the key can't
        /// be opened, so true means only that nothing threw.
        /// </summary>
        private bool SetRegStringValue(string regkeyName, string value)
        {
            // A new RegistryRepairUtils opens the key for writing on each call.
            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", true);
                if (key != null)
                {
                    key.SetValue(regkeyName, (object)value);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// A missing value arrives as "0" and gives 0. Null from GetRegStringValue also gives 0.
        /// Negative or non-numeric text throws.
        /// </summary>
        private ulong GetRegULongValue(string regKeyName)
        {
            string tmpResult = GetRegStringValue(regKeyName);
            if (tmpResult == null)
            {
                return 0;
            }

            return ulong.Parse(tmpResult, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ticks are parsed with the invariant culture. A value that isn't a long throws, and an
        /// out-of-range tick count makes the DateTime constructor throw.
        /// </summary>
        private DateTime? GetRegDateTimeValue(string regKeyName)
        {
            string tmpResult = GetRegStringValue(regKeyName);
            if (tmpResult == null)
            {
                return null;
            }

            long ticks = long.Parse(tmpResult, System.Globalization.CultureInfo.InvariantCulture);
            return new DateTime(ticks);
        }

        /// <summary>
        /// Null gives 0. Other text must parse as an int or this throws to the caller.
        /// </summary>
        private int GetRegIntValue(string regKeyName)
        {
            string tmpResult = GetRegStringValue(regKeyName);
            if (tmpResult == null)
            {
                return 0;
            }

            return int.Parse(tmpResult, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The GetValue default of 0 means a missing value comes back as "0". Null is returned only
        /// when the key can't be opened or reading throws.
        /// </summary>
        private string GetRegStringValue(string regKeyName)
        {
            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", false);
                if (key != null)
                {
                    object tmpResult = key.GetValue(regKeyName, 0);
                    return tmpResult.ToString();
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Sums the 21 registry-type cleaned counters. The OtherExplorerMRUs and FileSpyware
        /// cleaned counts are not included.
        /// </summary>
        private int getLiveRegistryErrorsCleaned()
        {
            return (int)(
                 this.live_NonExistentTypeLib_Cleaned +
                 this.live_InvalidTypeLib_Cleaned +
                 this.live_InvalidProgId_Cleaned +
                 this.live_InvalidInterface_Cleaned +
                 this.live_InvalidInprocServer_Cleaned +
                 this.live_InvalidLocalServer_Cleaned +
                 this.live_InvalidProxyStubClsid_Cleaned +
                 this.live_InvalidAppID_Cleaned +
                 this.live_InvalidDllSurrogate_Cleaned +
                 this.live_InvalidFontReference_Cleaned +
                 this.live_InvalidUninstallString_Cleaned +
                 this.live_InvalidDllReference_Cleaned +
                 this.live_InvalidHelpFileReference_Cleaned +
                 this.live_InvalidAppPath_Cleaned +
                 this.live_InvalidSoundReference_Cleaned +
                 this.live_InvalidStartupReference_Cleaned +
                 this.live_InvalidFileReference_Cleaned +
                 this.live_InvalidShortcut_Cleaned +
                 this.live_EmptyKey_Cleaned +
                 this.live_InvalidFileExtension_Cleaned +
                 this.live_GenericActiveXCOMError_Cleaned);
        }
        /// <summary>
        /// Adds the five per-browser cleaned cookie counts. This sum is the only way they reach the
        /// registry.
        /// </summary>
        private int getLiveTrackingCookiesErrorsCleaned()
        {
            return (int)(
                 this.live_FirefoxDBTrackingCookies_Cleaned +
                 this.live_ChromeTrackingCookies_Cleaned +
                 this.live_OperaTrackingCookies_Cleaned +
                 this.live_EdgeTrackingCookies_Cleaned +
                 this.live_IETrackingCookies_Cleaned
                 );
        }

        /************************************/
        /*          USAGE STATISTICS        */
        /************************************/

        public int GetScansCount()
        {
            // Reads TotalScans, which is stored as text like the other counters.
            return GetRegIntValue("TotalScans");
        }

        /// <summary>
        /// Read, add one, write. A stored "4" becomes "5", and a missing value becomes "1".
        /// </summary>
        public void IncrementScansCount()
        {
            int count = GetRegIntValue("TotalScans");
            SetRegStringValue("TotalScans", (count + 1).ToString());
        }

        /// <summary>
        /// True only when the stored text parses to exactly 1. Missing gives 0 and so false, and
        /// non-integer text throws.
        /// </summary>
        public bool GetFirstScanStatus()
        {
            return GetRegIntValue("FirstScanCompleted") == 1;
        }

        /// <summary>
        /// saveLiveDetectedErrors calls this at the end of each save that doesn't throw.
        /// </summary>
        public void SetFirstScanStatus()
        {
            SetRegStringValue("FirstScanCompleted", "1");
        }
    }

    /// <summary>
    /// Manage the version.
    /// </summary>
    public class VersionUtils
    {
        private readonly ILog _logger;

        /// <summary>
        /// Like UsageStatisticsUtils, the logger is only handed to RegistryRepairUtils.
        /// </summary>
        public VersionUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Builds a four-part Version from the product-version fields of the executing assembly
        /// file's version resource. It does not use the assembly's own version.
        /// </summary>
        public Version getCurrentVersion()
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return new Version(fileVersionInfo.ProductMajorPart,
                                fileVersionInfo.ProductMinorPart,
                                fileVersionInfo.ProductBuildPart,
                                fileVersionInfo.ProductPrivatePart);
        }
        public String getCurrentVersionToString()
        {
            return getCurrentVersion().ToString();
        }

        public Version StringToVersion(String strVersion)
        {
            int major = 1;
            int minor = 0;
            int build = 0;
            int revision = 0;

            Version version = new Version(major, minor, build, revision);
            try
            {
                string[] splits = strVersion.Split('.');
                try
                {
                    major = int.Parse(splits[0]); minor = int.Parse(splits[1]);
                    build = int.Parse(splits[2]); revision = int.Parse(splits[3]);
                }
                catch (Exception ex)
                {

                }

                version = new Version(major, minor, build, revision);
            }
            catch (Exception ex)
            {

            }
            return version;
        }

        /// <summary>
        /// Writes InstallPath as REG_SZ under the same HKCU\Software\DraleRel key that holds the
        /// counters. Exceptions are swallowed.
        /// </summary>
        public bool setInstallPath(String installPath)
        {
            // Returns true only when the key opened and the write completed. If the key can't be
            // opened, the result stays false.
            bool result = false;
            try
            {
                RegistryRepairUtils reg = new RegistryRepairUtils(_logger);
                RegistryKey key = reg.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software\DraleRel", true);
                if (key != null)
                {
                    key.SetValue("InstallPath", (object)installPath, RegistryValueKind.String);
                    result = true;
                }

            }
            catch (Exception ex)
            {

            }
            return result;
        }
    }
}
