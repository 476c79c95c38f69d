/*
 * Event data for the progress of an uninstall run.
 */
using System;

namespace Services.Uninstaller
{
    public class UninstallAppsProgressUpdatedEventArgs : EventArgs
    {
    }
}
