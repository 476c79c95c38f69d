/*
 * Base of every update state: holds the service and engine each state hands to its successor and
 * lets any state start a new check. Activate, reachable only through IAppUpdateStateActivation,
 * runs the OnStateActivated hook that subclasses override to begin their work.
 */
using Services.Interfaces;
using Services.Interfaces.AppUpdate;

namespace Services.AppUpdate
{
    public abstract class AppUpdateState: IAppUpdateStateActivation
    {
        private IAppUpdateStateService _stateService;
        protected readonly IAppUpdateEngine _updateEngine;
        internal IAppUpdateStateService StateService => _stateService;
        public AppUpdateStateCode Code { get; private set; }

        public AppUpdateState(IAppUpdateStateService stateService, IAppUpdateEngine updateEngine, 
            AppUpdateStateCode code)
        {
            this._stateService = stateService;
            this._updateEngine = updateEngine;
            this.Code = code;
        }

        public void CheckForNewVersion()
        {
            this._stateService.State = new AppUpdateCheckingForNewVersionState(this._stateService, this._updateEngine);
        }

        protected virtual void OnStateActivated() { }
        void IAppUpdateStateActivation.Activate()
        {
            this.OnStateActivated();
        }
    }
}
