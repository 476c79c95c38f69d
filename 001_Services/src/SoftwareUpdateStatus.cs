/// <summary>
/// Outcome codes of a software update attempt, covering success, a needed restart, and
/// missing-package, network, disk, policy and installer failures; the values are explicit and run
/// from 0 to 24 without gaps.
/// </summary>
public enum SoftwareUpdateStatus
{
    Completed = 0,
    RestartRequired = 1,
    NoUpdateFound = 2,
    NoApplicableInstaller = 3,
    HashMismatch = 4,
    InstallerTypeMismatch = 5,
    UpgradeNotSupported = 6,
    VersionUnknown = 7,
    PackageInUse = 8,
    InstallInProgress = 9,
    NoNetwork = 10,
    DownloadFailed = 11,
    DiskFull = 12,
    Cancelled = 13,
    TimedOut = 14,
    BlockedByPolicy = 15,
    ElevationNotAllowed = 16,
    PackageNotFound = 17,
    AgreementsNotAccepted = 18,
    InstallerFailed = 19,
    SourceFailed = 20,
    WingetMissing = 21,
    NotUpdatableHere = 22,
    Failed = 23,
    AlreadyNewer = 24
}
