/*
 * Uninstaller enums: the requested operation, per-app status from not started through
 * uninstalling, scanning and cleaning to an end state, and the uninstall flow type.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using Services.Model.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;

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

    public enum UninstallOperationType { FullUninstall, ProgramsUninstaller }
}
