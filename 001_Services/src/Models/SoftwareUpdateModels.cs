/*
 * Describes a software update scan and the outcome of installing a single update, along with
 * subscription details, browser extension entries and fix progress snapshots. A scan result is
 * built through Found, NotChecked or NotAvailable, which set State and Reason together, and its
 * computed properties read the update lists and the optional Windows scan. An install result
 * derives Succeeded and Confirmed from Status and Verification, and Message picks a resource key
 * from those same fields.
 */
using System.Collections.Generic;
using Services.Localization;
using Services.SoftwareUpdater;

namespace Services.Models
{
    public class SoftwareUpdateScanResult
    {
        /// <summary>
        /// Stays "none" unless a factory or caller sets it; NotAvailable never sets it, so that
        /// result always keeps this value.
        /// </summary>
        public string Via { get; set; } = "none";
        public SoftwareScanState State { get; set; }
        public SoftwareScanReason Reason { get; set; }
        /// <summary>
        /// Lists start empty so the Count reads below never meet null unless a caller assigns null.
        /// </summary>
        public List<SoftwareUpdate> Updates { get; set; } = new List<SoftwareUpdate>();
        public List<SoftwareUpdate> UpToDate { get; set; } = new List<SoftwareUpdate>();
        public List<SoftwareUpdate> SelfUpdatingCurrent { get; set; } = new List<SoftwareUpdate>();
        public List<SoftwareUpdate> Ignored { get; set; } = new List<SoftwareUpdate>();

        public bool UpToDateChecked { get; set; }

        public WindowsUpdateScan Windows { get; set; }

        /// <summary>
        /// Zero when no Windows scan is attached or it did not reach Found, so Waiting is only read
        /// on a found scan.
        /// </summary>
        public int WindowsWaiting => Windows != null && Windows.State == WindowsUpdateState.Found
            ? Windows.Waiting.Count : 0;

        public bool HasOtherFindings => WindowsWaiting > 0 || SelfUpdatingCurrent.Count > 0;

        /// <summary>
        /// Null when Reason is None; otherwise the enum member name is appended to the key prefix.
        /// </summary>
        public string ReasonText => Reason != SoftwareScanReason.None
            ? Loc.T("Engine.SoftwareUpdater.Reason." + Reason.ToString())
            : null;

        /// <summary>
        /// Both checks matter: a state other than Found reports no updates even if the list was
        /// filled.
        /// </summary>
        public bool HasUpdates => State == SoftwareScanState.Found && Updates.Count > 0;

        /// <summary>
        /// A null list is replaced by an empty one, so HasUpdates and the Count reads stay valid.
        /// </summary>
        public static SoftwareUpdateScanResult Found(List<SoftwareUpdate> updates, string via) =>
            new SoftwareUpdateScanResult
                { State = SoftwareScanState.Found, Updates = updates ?? new List<SoftwareUpdate>(), Via = via };

        public static SoftwareUpdateScanResult NotChecked(SoftwareScanReason r, string via = "none") =>
            new SoftwareUpdateScanResult
                { State = SoftwareScanState.NotChecked, Reason = r, Via = via };

        public static SoftwareUpdateScanResult NotAvailable(SoftwareScanReason r) =>
            new SoftwareUpdateScanResult { State = SoftwareScanState.NotAvailable, Reason = r };
    }

    public class SoftwareUpdateResult
    {
        public SoftwareUpdateStatus Status { get; set; }
        public int ExitCode { get; set; }
        public int? InstallerCode { get; set; }
        public string DownloadUrl { get; set; }

        public bool Succeeded => Status == SoftwareUpdateStatus.Completed || Status == SoftwareUpdateStatus.RestartRequired;

        public UpdateVerification Verification { get; set; }

        public string ReportedVersion { get; set; }

        public string ProgramName { get; set; }
        public string InstalledVersion { get; set; }
        public string CatalogVersion { get; set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, Done needs Verification Confirmed, while
        /// RestartRequired counts unless verification saw the old version. For example,
        /// RestartRequired with Unreadable is confirmed, but Done with Unreadable is not.
        /// </summary>
        public bool Confirmed => Succeeded && (Verification == UpdateVerification.Confirmed
            || Status == SoftwareUpdateStatus.RestartRequired && Verification != UpdateVerification.StillOld);

        public string Message
        {
            get
            {
                var key = "Engine.SoftwareUpdater.Result." + Status.ToString();
                // Checks run in order and the first match wins; the installer's own code is
                // preferred over the formatted exit code when it is present.
                if (Status == SoftwareUpdateStatus.InstallerFailed)
                    return InstallerCode.HasValue
                        ? Loc.F("Engine.SoftwareUpdater.Result.InstallerFailedCode", InstallerCode.Value)
                        : Loc.F("Engine.SoftwareUpdater.Result.InstallerFailed", Hex(ExitCode));
                if (Status == SoftwareUpdateStatus.Failed)
                    return Loc.F(key, Hex(ExitCode));
                if (Status == SoftwareUpdateStatus.AlreadyNewer)
                    return Loc.F(key, ProgramName, InstalledVersion, CatalogVersion);
                // Verification messages apply only to successful statuses, since the failure
                // statuses have already returned above.
                if (Succeeded && Verification == UpdateVerification.StillOld)
                    return Loc.F("Engine.SoftwareUpdater.Verify.StillOld", ReportedVersion);
                if (Succeeded && Verification == UpdateVerification.Unreadable)
                    return Loc.F("Engine.SoftwareUpdater.Verify.Unreadable", ProgramName);
                return Loc.T(key);
            }
        }

        /// <summary>
        /// Formats as eight uppercase hex digits in two's complement; for example, 5 gives
        /// 0x00000005 and -1 gives 0xFFFFFFFF.
        /// </summary>
        public static string Hex(int code) => "0x" + code.ToString("X8");
    }

    public class SubscriptionDetails
    {
        public string Response { get; set; }
        public string Link { get; set; }
        public int Computers { get; set; }
        public int Computers_Total { get; set; }
        public System.DateTime Expiration_Time { get; set; }
    }

    public class ChromeExtensionDetails
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
        public string Status { get; set; }
    }

    public class ErrorFixProgressStatus
    {
        /// <summary>
        /// Captures one snapshot; every value except ErrorType is fixed after construction.
        /// </summary>
        public ErrorFixProgressStatus(
            string currentFixedCategory,
            double fixProgressPercentage,
            uint fixedItems,
            uint totalErrorCount,
            Definitions.ErrorTypes errorType,
            IErrorItem errorItem)
        {
            CurrentlyFixedCategory = currentFixedCategory;
            FixProgress = fixProgressPercentage;
            FixedItems = fixedItems;
            ErrorCount = totalErrorCount;
            ErrorType = errorType;
            ErrorItem = errorItem;
        }

        public string CurrentlyFixedCategory { get; private set; }
        public double FixProgress { get; private set; }
        public uint FixedItems { get; private set; }
        public uint ErrorCount { get; private set; }
        public Definitions.ErrorTypes ErrorType { get; set; }
        public IErrorItem ErrorItem { get; private set; }
    }
}
