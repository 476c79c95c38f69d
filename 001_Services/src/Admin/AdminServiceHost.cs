/*
 * Hosts the machine-level admin service. Start builds the command handler around a Task Scheduler
 * backend, starts the request pipe server with it, sets aside what doesn't belong in the data folder,
 * secures the protection files, and arms a timer (and a one-minute tick of the checkout watch).
 * Each tick re-secures the files, makes sure the service is on automatic start with recovery, and
 * runs TaskRepair against the handler's tasks and store. Start must run before the first tick,
 * because the checks read Handler.
 */
using System;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Utils;

namespace Services.Admin
{
  /// <summary>
  /// The machine-level admin service: owns the request pipe, the
  /// task-definition store, and re-checks its own task registrations
  /// periodically. Dead registrations are repaired from the stored
  /// originals.
  /// </summary>
  public class AdminServiceHost : IDisposable
  {
    private readonly string _installFolder;
    private readonly Action<string> _log;
    private AdminPipeServer _server;
    private Timer _timer;
    private Timer _checkoutTimer;
    /// <summary>The service's watch for paid checkouts that the app hands over (WatchCheckout).</summary>
    public CheckoutWatcher Checkout { get; private set; }
    public AdminCommandHandler Handler { get; private set; }

    public AdminServiceHost(string installFolder, Action<string> log)
    {
      // Trailing backslashes are stripped, so C:\App\ becomes C:\App; a null folder becomes empty.
      _installFolder = (installFolder ?? "").TrimEnd('\\');
      // A null log becomes a no-op, so every _log call can skip null checks.
      _log = log ?? (s => { });
    }

    public void Start()
    {
      // The channel flag is set before the handler and the pipe server are created.
      AdminChannel.InService = true;
      Handler = new AdminCommandHandler
      {
        Tasks = new TaskSchedulerBackend(),
        InstallFolder = _installFolder,
        Log = _log
      };
      Checkout = new CheckoutWatcher { Log = _log };
      Handler.WatchCheckout = Checkout.Add;
      AdminPipeServer.InstallFolderForCheck = _installFolder;
      _server = new AdminPipeServer(Handler, _log);
      _server.Start();
      try { DataFolderRepair.Run(_log); } catch (Exception ex) { _log("[Admin] data folder: " + ex.Message); }
      SecureProtectionFiles();
      // first check a minute in, then every six hours
      _timer = new Timer(_ => { StartupChecks(); },
        null, TimeSpan.FromSeconds(60), TimeSpan.FromHours(6));
      _checkoutTimer = new Timer(_ => Checkout.Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    private void SecureProtectionFiles()
    {
      try
      {
        foreach (var msg in ProtectionChanges.SecureFiles())
          _log("[Admin] protection file " + msg);
      }
      catch (Exception ex) { _log("[Admin] protection files: " + ex.Message); }
    }

    private void StartupChecks()
    {
      SecureProtectionFiles();
      try
      {
        var err = ServiceSelfConfig.EnsureAutomatic(null);
        if (err != null) _log("[Admin] service config: " + err);
      }
      catch (Exception ex) { _log("[Admin] service config failed: " + ex.Message); }
      try
      {
        // A new TaskRepair is built on every tick, so the store is read again each time.
        var r = new TaskRepair(Handler.Tasks, Handler.Store, _installFolder).Run();
        _log("[Admin] task check: " + r);
      }
      catch (Exception ex) { _log("[Admin] task check failed: " + ex.Message); }
    }

    public void Dispose()
    {
      // The timer is disposed first so that no further ticks are queued. Before Start, both fields
      // are null and nothing happens.
      try { _timer?.Dispose(); } catch (Exception) { }
      try { _checkoutTimer?.Dispose(); } catch (Exception) { }
      try { _server?.Dispose(); } catch (Exception) { }
    }
  }
}
