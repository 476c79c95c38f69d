/*
 * Idle state shown when a check finds nothing newer, recording the engine's current version once
 * at construction for display.
 */
using Services.Interfaces;
using System;

namespace Services.AppUpdate
{
    public class AppUpdateStartState: AppUpdateState
    {
        public Version CurrentVersion { get; private set;}

        internal AppUpdateStartState(IAppUpdateStateService stateService, IAppUpdateEngine updateEngine) : 
            base(stateService, updateEngine, AppUpdateStateCode.Start)
        {
            this.CurrentVersion = updateEngine.CurrentVersion;
        }
    }
}
