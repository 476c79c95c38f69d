/*
 * Keeps the service's own registration on automatic start with restart-on-failure actions, by
 * reading its Start value from the registry and running sc.exe. EnsureAutomatic reads the current
 * type, changes it only when it is manual or disabled, and then always applies the recovery
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Admin
{
  /// <summary>
  /// Registration of the service itself: its startup type and
  /// recovery options, set through sc.exe.
  /// </summary>
  public static class ServiceSelfConfig
  {
    public const string ServiceName = "FennoLinUninstaller";
    public const string DisplayName = "FennoLin Uninstaller Service";
    public const string BinaryName = "SydeFen.exe";

    // restart 5 s / 5 s / 30 s; a day without failures clears the count
    public const string RecoveryArgs =
      "failure " + ServiceSelfConfig.ServiceName + " reset= 86400 actions= restart/5000/restart/5000/restart/30000";

    /// <summary>2 automatic, 3 manual, 4 disabled; null if the service
    /// doesn't exist or the value isn't readable</summary>
    public static int? ReadStartType()
    {
      try
      {
        using (var key = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Services\" + ServiceName, false))
        {
          var v = key?.GetValue("Start");
          // Start is a DWORD and reads back as int; any other type, or a missing key, gives null.
          return v is int n ? (int?)n : null;
        }
      }
      catch (Exception) { return null; }
    }

    /// <summary>Startup type comes before the recovery options. Null
    /// unless switching the startup type to automatic failed.</summary>
    public static string EnsureAutomatic(Func<string, int> sc)
    {
      sc = sc ?? RunSc;
      int? start = ReadStartType();
      // A null start type (service missing or unreadable) and a value of 2 both skip the config
      // call, but the recovery arguments are still sent.
      if (start == 3 || start == 4) // manual/disabled
      {
        int code = sc("config " + ServiceName + " start= auto");
        if (code != 0) return "sc config failed (" + code + ")";
      }
      // The exit code of the recovery call is not checked, so this call never produces an error
      // string.
      sc(RecoveryArgs);
      return null;
    }

    public static int RunSc(string args)
    {
      var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args);
      psi.CreateNoWindow = true; psi.UseShellExecute = false;
      using (var p = Process.Start(psi))
      {
        // If sc.exe has not exited after 30 seconds, the method returns -1 without waiting any
        // longer.
        if (!p.WaitForExit(30 * 1000)) return -1;
        return p.ExitCode;
      }
    }
  }
}
