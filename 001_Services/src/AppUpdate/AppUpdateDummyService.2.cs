/*
 * Keeps the current app update state, publishes each change to observers and then activates it,
 * starting from the start state.
 */
using System;
using System.Windows;

using Services.Interfaces;
using Services.Interfaces.AppUpdate;
using Services.Infrastructure;

namespace Services.AppUpdate
{
    class AppUpdateDummyService : ObservableBase<AppUpdateState>, IAppUpdateService
    {
        private AppUpdateState _state;
        public AppUpdateState State
        {
            get { return _state; }
            set
            {
                // Assigning the instance already held does nothing; otherwise observers hear of
                // the new state before it is activated.
                if (_state != value)
                {
                    _state = value;
                    Notify(value);
                    ((IAppUpdateStateActivation)_state).Activate();
                }
            }
        }

        public AppUpdateDummyService(IAppUpdateEngine appUpdateEngine)
        {
            // Set through the property so the start state is published and activated; passing this
            // lets states replace State themselves.
            State = new AppUpdateStartState(this, appUpdateEngine);
        }

        public Version RunningVersion
        {
            get
            {
                return System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            }
        }
        
        public override IDisposable Subscribe(IObserver<AppUpdateState> observer)
        {
            var result = base.Subscribe(observer);
            // A new observer receives the current state right after subscribing.
            Notify(State);
            return result;
        }
    }
}
