/*
 * Downloading snapshot carrying the target version and a progress fraction, 0 to 1 as the engines
 * here report it; a new instance is assigned for every report rather than updating one.
 */
using Services.Interfaces;
using System;

namespace Services.AppUpdate
{
    public class AppUpdateDownloadProgressChangedState: AppUpdateState
    {
        public Version NewVersion { get; private set;}
        public double Progress { get; private set; }

        internal AppUpdateDownloadProgressChangedState(IAppUpdateStateService progressService, 
            IAppUpdateEngine updateEngine, double progress, Version newVersion): base(progressService, updateEngine, 
                AppUpdateStateCode.Downloading)
        {
            this.Progress = progress;
            this.NewVersion = newVersion;
        }
    }
}
