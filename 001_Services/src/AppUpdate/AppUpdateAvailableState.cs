/*
 * Holds the newer version found by a check; Download replaces the service's state with a download
 * state for that version, whose constructor already publishes a zero-progress state.
 */
using Services.Interfaces;
using System;

namespace Services.AppUpdate
{
    public class AppUpdateAvailableState : AppUpdateState
    {
        public Version NewVersion { get; private set; }

        public AppUpdateAvailableState(IAppUpdateStateService stateService, 
            IAppUpdateEngine updateEngine, Version newVersion) : base(stateService, updateEngine, 
                AppUpdateStateCode.UpdateAvailable)
        {
            NewVersion = newVersion;
        }

        public void Download()
        {
            StateService.State = new AppUpdateDownloadState(StateService, _updateEngine, NewVersion);
        }
    }
}
