/*
 * Runs a version check as soon as this state is activated, then moves the service to an available,
 * start or error state. The check is asynchronous, so activation returns before the next state is
 * set.
 */
using Services.Interfaces;
using System;

namespace Services.AppUpdate
{
    public class AppUpdateCheckingForNewVersionState: AppUpdateState
    {
        internal AppUpdateCheckingForNewVersionState(IAppUpdateStateService stateService, IAppUpdateEngine updateEngine) : 
            base(stateService, updateEngine, AppUpdateStateCode.CheckingForNewVersion)
        {

        }

        protected override void OnStateActivated()
        {
            base.OnStateActivated();
            ExecuteCheckForNewVersion();
        }

        private async void ExecuteCheckForNewVersion()
        {
            try
            {
                Version latestVersion = await this._updateEngine.GetLatestVersionAsync();
                AppUpdateEngine engine = this._updateEngine as AppUpdateEngine;
                if (engine != null ? engine.Decide(latestVersion, false) == UpdateAction.Upgrade :
                        latestVersion.CompareTo(this._updateEngine.CurrentVersion) > 0)
                {
                    this.StateService.State = new AppUpdateAvailableState(this.StateService, _updateEngine, latestVersion);
                }
                else
                {
                    this.StateService.State = new AppUpdateStartState(this.StateService, this._updateEngine);
                }
            }
            catch(Exception)
            {
                this.StateService.State = new AppUpdateErrorState(this.StateService, this._updateEngine,
                    AppUpdateErrorStateCode.CheckFailed);
            }
        }
    }
}
