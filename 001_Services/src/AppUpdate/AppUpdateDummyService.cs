/*
 * Publishes the current update state to observers: assigning State a different instance notifies
 * subscribers first and then activates that state. The constructor enters the start state with the
 * given engine, and a new subscriber is sent the current state at once, so it never waits for the
 * next transition.
 */
using System;
using System.Reflection;

using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.AppUpdate;

namespace Services.AppUpdate
{
  /// <summary>
  /// Dummy AppUpdate service.
  /// </summary>
  internal class AppUpdateDummyService : ObservableBase<AppUpdateState>, IAppUpdateService, IAppUpdateStateService
  {
    #region Properties

    private AppUpdateState _state;
    public AppUpdateState State
    {
      get
        => this._state;
      set
      {
        // Reassigning the same instance is ignored, so that state is neither announced nor
        // activated twice.
        if (this._state != value)
        {
          this._state = value;
          this.Notify(value);
          ((IAppUpdateStateActivation)this._state).Activate();
        }
      }
    }

    #endregion //Properties

    public AppUpdateDummyService(IAppUpdateEngine appUpdateEngine)
      => this.State = new AppUpdateStartState(this, appUpdateEngine);

    #region Properties

    public Version RunningVersion
      => Assembly.GetEntryAssembly().GetName().Version;

    #endregion //Properties

    public override IDisposable Subscribe(IObserver<AppUpdateState> observer)
    {
      IDisposable subscription = base.Subscribe(observer);
      observer.OnNext(this.State);
      return subscription;
    }
  }
}
