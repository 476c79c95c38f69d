/*
 * Translates winget exit codes into SoftwareUpdateStatus values and decides which failures should
 * point to a download page. The named constants list the codes, and Map pairs each handled code
 * with a status. StatusOf looks an exit code up in Map. OffersDownloadPage takes a status such as
 * the one StatusOf returns. InstallerCodeFrom pulls the installer's own exit code out of the
 * printed text when one is reported.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Services.Models;

namespace Services.SoftwareUpdater
{
    /// <summary>
    /// winget's result codes and the update status each one maps to.
    /// </summary>
    public static class WingetResultCodes
    {
        /// <summary>
        /// Not in Map, so StatusOf reports Failed for it, as it does for InvalidArguments and
        /// CommandRequiresAdmin.
        /// </summary>
        public const int InternalError = -1978335231;

        // --- General / environment ---
        public const int InvalidArguments = -1978335230;
        public const int CtrlSignalReceived = -1978335227;
        public const int ShellExecInstallFailed = -1978335226;
        public const int DownloadFailed = -1978335224;
        /// <summary>
        /// SourcesInvalid and the other source-related codes in this group map to SourceFailed.
        /// </summary>
        public const int SourcesInvalid = -1978335221;
        public const int SourceDataMissing = -1978335217;
        public const int NoApplicableInstaller = -1978335216;
        public const int InstallerHashMismatch = -1978335215;
        public const int SourceNameDoesNotExist = -1978335214;
        public const int NoApplicationsFound = -1978335212;
        public const int NoSourcesDefined = -1978335211;
        public const int MultipleApplicationsFound = -1978335210;
        public const int NoManifestFound = -1978335209;
        public const int CommandRequiresAdmin = -1978335207;
        public const int SourceNotSecure = -1978335206;
        public const int MsStoreInstallFailed = -1978335202;
        /// <summary>
        /// Maps to NoUpdateFound, like UpgradeVersionNotNewer, InstallAlreadyInstalled and
        /// InstallDowngrade.
        /// </summary>
        public const int UpdateNotApplicable = -1978335189;
        public const int InstallerSecurityCheckFailed = -1978335187;
        public const int DownloadSizeMismatch = -1978335186;
        public const int BlockedByPolicy = -1978335174;
        public const int SourceDataIntegrityFailure = -1978335169;
        public const int PackageAgreementsNotAccepted = -1978335167;
        public const int SourceOpenFailed = -1978335163;
        public const int SourceAgreementsNotAccepted = -1978335162;
        public const int MsiInstallFailed = -1978335159;
        public const int FailedToOpenAllSources = -1978335157;

        // --- "Already installed / nothing to do" ---
        public const int UpgradeVersionNotNewer = -1978335153;
        /// <summary>
        /// Maps to its own VersionUnknown status rather than to NoUpdateFound.
        /// </summary>
        public const int UpgradeVersionUnknown = -1978335152;

        // --- Policy / elevation ---
        public const int InstallerProhibitsElevation = -1978335146;

        // --- Download-phase failures ---
        public const int ServiceUnavailable = -1978335123;
        /// <summary>
        /// An empty downloaded installer counts as DownloadFailed, the same as a failed download.
        /// </summary>
        public const int InstallerZeroByteFile = -1978335098;
        public const int UpdateInstallTechnologyMismatch = -1978335090;

        // --- Installer execution failures ---
        public const int InstallPackageInUse = -1978334975;
        public const int InstallInstallInProgress = -1978334974;
        public const int InstallFileInUse = -1978334973;
        public const int InstallMissingDependency = -1978334972;
        public const int InstallDiskFull = -1978334971;
        public const int InstallInsufficientMemory = -1978334970;
        public const int InstallNoNetwork = -1978334969;
        public const int InstallContactSupport = -1978334968;
        /// <summary>
        /// This code and the next two (reboot needed to finish, reboot needed to install, reboot
        /// started) all map to RestartRequired.
        /// </summary>
        public const int InstallRebootRequiredToFinish = -1978334967;
        public const int InstallRebootRequiredForInstall = -1978334966;
        public const int InstallRebootInitiated = -1978334965;
        public const int InstallCancelledByUser = -1978334964;
        public const int InstallAlreadyInstalled = -1978334963;
        public const int InstallDowngrade = -1978334962;
        public const int InstallBlockedByPolicy = -1978334961;
        public const int InstallDependencies = -1978334960;
        public const int InstallPackageInUseByApplication = -1978334959;
        public const int InstallInvalidParameter = -1978334958;
        /// <summary>
        /// Maps to NoApplicableInstaller rather than to InstallerFailed.
        /// </summary>
        public const int InstallSystemNotSupported = -1978334957;
        public const int InstallUpgradeNotSupported = -1978334956;
        /// <summary>
        /// Maps to InstallerFailed, together with missing dependency, insufficient memory, invalid
        /// parameter, dependency and contact-support codes.
        /// </summary>
        public const int InstallCustomError = -1978334955;

        /// <summary>
        /// An unmapped code is Failed.
        /// </summary>
        public static SoftwareUpdateStatus StatusOf(int exitCode)
        {
            SoftwareUpdateStatus status;
            // For example, 0 gives Completed, InstallRebootInitiated gives RestartRequired, and
            // InternalError gives Failed.
            return Map.TryGetValue(exitCode, out status) ? status : SoftwareUpdateStatus.Failed;
        }

        /// <summary>
        /// Whether a failed outcome should offer the package's download page.
        /// </summary>
        public static bool OffersDownloadPage(SoftwareUpdateStatus s)
        {
            // Restart, no-update, in-use, in-progress, network, download, disk, cancellation,
            // policy, not-found, version-unknown, source and plain Failed outcomes all return
            // false, as does Completed.
            switch (s)
            {
                case SoftwareUpdateStatus.NoApplicableInstaller:
                case SoftwareUpdateStatus.HashMismatch:
                case SoftwareUpdateStatus.InstallerTypeMismatch:
                case SoftwareUpdateStatus.UpgradeNotSupported:
                case SoftwareUpdateStatus.ElevationNotAllowed:
                case SoftwareUpdateStatus.AgreementsNotAccepted:
                case SoftwareUpdateStatus.InstallerFailed:
                case SoftwareUpdateStatus.NotUpdatableHere:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The installer exit code reported in the output, if any.
        /// </summary>
        public static int? InstallerCodeFrom(string output)
        {
            // Takes the first "exit code:" match anywhere in the text, case-insensitive, with an
            // optional minus and up to ten digits. A value outside the Int32 range fails
            // int.TryParse and gives null.
            if (string.IsNullOrEmpty(output))
            {
                return null;
            }
            var m = InstallerExit.Match(output);
            int code;
            return m.Success && int.TryParse(m.Groups[1].Value, out code) ? (int?)code : (int?)null;
        }

        /// <summary>
        /// This field is static and readonly, and C# static field initializers run in text order,
        /// so its position after InstallerCodeFrom does not matter.
        /// </summary>
        private static readonly Regex InstallerExit = new Regex(@"exit code:\s*(-?\d{1,10})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Several codes share a status: size and security-check failures count as HashMismatch,
        /// and in-use codes count as PackageInUse. Keys are written as literals equal to the
        /// constants above, so a new or changed constant needs its entry here too. A duplicate key
        /// would throw when the class initializes.
        /// </summary>
        private static readonly Dictionary<int, SoftwareUpdateStatus> Map = new Dictionary<int, SoftwareUpdateStatus>
        {
            { unchecked((int)0x00000000), SoftwareUpdateStatus.Completed }, // S_OK

            { -1978334967, SoftwareUpdateStatus.RestartRequired },
            { -1978334965, SoftwareUpdateStatus.RestartRequired },
            { -1978334966, SoftwareUpdateStatus.RestartRequired },

            { -1978335189, SoftwareUpdateStatus.NoUpdateFound },
            { -1978335153, SoftwareUpdateStatus.NoUpdateFound },
            { -1978334963, SoftwareUpdateStatus.NoUpdateFound }, // already installed
            { -1978334962, SoftwareUpdateStatus.NoUpdateFound }, // downgrade

            { -1978335216, SoftwareUpdateStatus.NoApplicableInstaller },
            { -1978334957, SoftwareUpdateStatus.NoApplicableInstaller }, // system not supported

            { -1978335215, SoftwareUpdateStatus.HashMismatch },
            { -1978335186, SoftwareUpdateStatus.HashMismatch }, // size
            { -1978335187, SoftwareUpdateStatus.HashMismatch }, // security check

            { -1978335090, SoftwareUpdateStatus.InstallerTypeMismatch },
            { -1978334956, SoftwareUpdateStatus.UpgradeNotSupported },
            { -1978335152, SoftwareUpdateStatus.VersionUnknown },

            { -1978334975, SoftwareUpdateStatus.PackageInUse },
            { -1978334973, SoftwareUpdateStatus.PackageInUse },
            { -1978334959, SoftwareUpdateStatus.PackageInUse },

            { -1978334974, SoftwareUpdateStatus.InstallInProgress },

            { -1978334969, SoftwareUpdateStatus.NoNetwork },
            { -1978335123, SoftwareUpdateStatus.NoNetwork },

            { -1978335224, SoftwareUpdateStatus.DownloadFailed },
            { -1978335098, SoftwareUpdateStatus.DownloadFailed },

            { -1978334971, SoftwareUpdateStatus.DiskFull },

            { -1978335227, SoftwareUpdateStatus.Cancelled },
            { -1978334964, SoftwareUpdateStatus.Cancelled },

            { -1978335174, SoftwareUpdateStatus.BlockedByPolicy },
            { -1978334961, SoftwareUpdateStatus.BlockedByPolicy },

            { -1978335146, SoftwareUpdateStatus.ElevationNotAllowed },

            { -1978335212, SoftwareUpdateStatus.PackageNotFound },
            { -1978335210, SoftwareUpdateStatus.PackageNotFound },
            { -1978335209, SoftwareUpdateStatus.PackageNotFound },

            { -1978335167, SoftwareUpdateStatus.AgreementsNotAccepted },

            { -1978335226, SoftwareUpdateStatus.InstallerFailed },
            { -1978335202, SoftwareUpdateStatus.InstallerFailed},
            { -1978335159, SoftwareUpdateStatus.InstallerFailed },
            { -1978334955, SoftwareUpdateStatus.InstallerFailed },
            { -1978334968, SoftwareUpdateStatus.InstallerFailed },
            { -1978334972, SoftwareUpdateStatus.InstallerFailed },
            { -1978334960, SoftwareUpdateStatus.InstallerFailed },
            { -1978334970, SoftwareUpdateStatus.InstallerFailed },
            { -1978334958, SoftwareUpdateStatus.InstallerFailed },

            // Source errors: the run ended before anything was installed.
            { -1978335163, SoftwareUpdateStatus.SourceFailed },
            { -1978335157, SoftwareUpdateStatus.SourceFailed },
            { -1978335221, SoftwareUpdateStatus.SourceFailed },
            { -1978335217, SoftwareUpdateStatus.SourceFailed },
            { -1978335214, SoftwareUpdateStatus.SourceFailed },
            { -1978335211, SoftwareUpdateStatus.SourceFailed },
            { -1978335206, SoftwareUpdateStatus.SourceFailed },
            { -1978335169, SoftwareUpdateStatus.SourceFailed },
            { -1978335162, SoftwareUpdateStatus.SourceFailed }
        };
    }
}
