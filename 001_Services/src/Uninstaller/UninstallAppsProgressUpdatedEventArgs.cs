/*
 * Event data for the progress of an uninstall run: the app, the step it has reached, how many of
 * the run's apps are done, and the leftovers that are about to be cleaned.
 */
using System;
using System.Collections.Generic;
using Services.Models;
using Services.Models.Uninstaller;

namespace Services.Uninstaller
{
    public class UninstallAppsProgressUpdatedEventArgs : EventArgs
    {
        public InstalledAppModel App { get; set; }
        public UninstallAppStatus Status { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        public List<FileFix> FileLeftovers { get; set; }
        public List<string> RegistryLeftovers { get; set; }
    }
}
