/*
 * Defines the actions that can be requested for an installed app, and the statuses an app can have
 * during the process, including timeout, scanning and cleaning.
 */
namespace Services.Uninstaller
{
    public enum Operation
    {
        Uninstall,
        Repair,
        Modify
    }

    public enum UninstallAppStatus
    {
        Uninstalling,
        Uninstalled,
        Failed,
        UninstallTimeout,
        NotStarted,
        Scanning,
        Cleaning
    }
}
