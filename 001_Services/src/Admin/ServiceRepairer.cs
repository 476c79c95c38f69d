/*
 * Brings the protection service back to a running state, after checking elevation and that the
 * service binary exists in the install folder. Through IServiceControl it creates the service if
 * absent or repoints a Broken one. It then sets automatic start and recovery before starting the
 * service and waiting up to 30 seconds.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Services.Definitions;
using Services.Utils;

namespace Services.Admin
{
  /// <summary>
  /// Restores the cleanup + protection service's registration and
  /// working state: creates (or re-points) the service, sets start
  /// type and recovery, and starts it.
  /// </summary>
  public class ServiceRepairer
  {
    private readonly IServiceControl _sc;
    private readonly string _installFolder;
    private readonly Func<bool> _elevated;
    public IServiceProbe Probe { get; set; } = new ServiceProbe();

    public ServiceRepairer(IServiceControl sc, string installFolder, Func<bool> elevated)
    {
      _sc = sc;
      _installFolder = installFolder;
      _elevated = elevated;
    }

    public string BinaryPath
    {
      // A null install folder leaves just the file name, which File.Exists then resolves against
      // the current directory.
      get { return Path.Combine(_installFolder ?? "", ServiceSelfConfig.BinaryName); }
    }

    public ServiceRepairResult Repair()
    {
      if (!_elevated())
        return ServiceRepairResult.NotElevated;
      if (!File.Exists(BinaryPath))
        return ServiceRepairResult.BinaryMissing;

      try
      {
        var before = ServiceHealth.Check(Probe, _installFolder);
        // An already running service only gets its recovery options refreshed.
        if (before == ProtectionServiceState.Running)
        {
          _sc.SetRecovery();
          return ServiceRepairResult.AlreadyOk;
        }
        // Existence comes from the control interface rather than the probed state, so Create runs
        // whenever _sc reports no service.
        if (!_sc.Exists())
        {
          if (_sc.Create(BinaryPath) != 0) return ServiceRepairResult.Failed;
        }
        else if (before == ProtectionServiceState.Broken)
        {
          // a registration pointing at a removed exe is re-pointed;
          // stopped/disabled ones point at the right exe
          if (_sc.SetBinaryPath(BinaryPath) != 0) return ServiceRepairResult.Failed;
        }
        // startup type before starting: a disabled service can't
        // start at all
        if (_sc.SetAutomatic() != 0) return ServiceRepairResult.Failed;
        // The recovery call's result is ignored; only the start outcome decides between Repaired
        // and StartFailed.
        _sc.SetRecovery();
        return _sc.StartAndWait(TimeSpan.FromSeconds(30))
          ? ServiceRepairResult.Repaired : ServiceRepairResult.StartFailed;
      }
      catch (Exception) { return ServiceRepairResult.Failed; }
    }
  }
}
