/*
 * Holds the current AppUpdateState for the application. Assigning a different state notifies
 * observers and then activates it, and the constructor begins at the start state with the given
 * engine. A new subscriber immediately receives the current state.
 */
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.AppUpdate;
using System;
using System.Reflection;

namespace Services.AppUpdate
{
  /// <summary>
  /// App update service; notifies subscribers of the current update state.
  /// </summary>
  public class AppUpdateService : ObservableBase<AppUpdateState>, IAppUpdateService, IAppUpdateStateService
  {
    #region Properties

    private AppUpdateState _state;
    public AppUpdateState State
    {
      get
        => this._state;
      set
      {
        // Assigning the current instance again does nothing: no notification and no second
        // activation.
        if (this._state != value)
        {
          this._state = value;
          this.Notify(value);
          ((IAppUpdateStateActivation)this._state).Activate();
        }
      }
    }

    #endregion //Properties

    public AppUpdateService(IAppUpdateEngine appUpdateEngine)
      => this.State = new AppUpdateStartState(this, appUpdateEngine);

    #region Properties

    /// <summary>
    /// Read from the entry assembly, so this is the running program's version rather than this
    /// library's.
    /// </summary>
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
