/*
 * Holds the update-available step of the app update state machine with the version that was found;
 * Download hands the shared state service a download state for that same version.
 */
using System;

using Services.Interfaces;
using Services.Interfaces.AppUpdate;

namespace Services.AppUpdate
{
    public class AppUpdateAvailableState : AppUpdateState
    {
        public Version NewVersion { get; private set; }

        public AppUpdateAvailableState(IAppUpdateStateService stateService, IAppUpdateEngine updateEngine, Version newVersion)
            : base(stateService, updateEngine, AppUpdateStateCode.UpdateAvailable)
        {
            NewVersion = newVersion;
        }

        public void Download()
        {
            StateService.State = new AppUpdateDownloadState(StateService, _updateEngine, NewVersion);
        }
    }
}
