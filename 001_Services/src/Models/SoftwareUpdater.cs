/*
 * Reason codes for a software scan outcome, and each app's update state, from updatable to
 * self-updating.
 */
namespace Services.Models
{
    public enum SoftwareScanReason
    {
        None,
        LanguageNotSupported,
        TimedOut,
        Failed,
        Cancelled,
        AppInstallerMissing,
        SystemContext,
        StillChecking
    }

    public enum SoftwareUpdateState
    {
        Updatable,
        UnknownVersion,
        NotUpdatableHere,
        SelfUpdating
    }
}
