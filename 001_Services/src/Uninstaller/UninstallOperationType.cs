/*
 * Names the two uninstall operation types passed to UninstallApps.
 */
namespace Services.Uninstaller
{
    public enum UninstallOperationType
    {
        FullUninstall,
        ProgramsUninstaller

    }
}
