/*
 * Judges the protection service's state from an IServiceProbe, decides whether and how often to
 * offer a repair, and runs that repair. When already elevated the repair runs in-process;
 * otherwise it runs through one elevated relaunch of the app. The time the user was last asked is
 * kept in a per-user JSON file, read by LastAskedUtc and written by MarkAsked, so ShouldAsk can
 * space out prompts across runs.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Services.Utils;

namespace Services.Admin
{
  /// <summary>
  /// State of the protection service, the policy for asking to
  /// repair it and the UAC handoff for the repair.
  /// </summary>
  public static class ServiceHealth
  {
    public const string RepairArgument = "--repairservice";

    /// <summary>
    /// The state file sits under each user's local application data, so every user has a separate
    /// ask time.
    /// </summary>
    public static string StateFile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "DraleRel", "service-repair.json");

    public static string TurnedOffMessage
    {
      get { return Localization.Loc.T("Engine.ServiceHealth.TurnedOff"); }
    }

    public static string AskText
    {
      get { return Localization.Loc.F("Engine.ServiceHealth.Ask", TurnedOffMessage); }
    }

    public static ProtectionServiceState Check(IServiceProbe p, string installFolder)
    {
      string status;
      // Only a failing status read gives Unknown. A failing start-type read leaves start null and
      // the checks go on.
      try { status = p.Status(); }
      catch (Exception) { return ProtectionServiceState.Unknown; }
      int? start = null;
      try { start = p.StartType(); } catch (Exception) { }

      // Order matters: a null status means Missing, and start type 4 takes priority over status,
      // so a running but disabled service reports Disabled.
      if (status == null) return ProtectionServiceState.Missing;
      if (start == 4) return ProtectionServiceState.Disabled;
      if (status == "Running") return ProtectionServiceState.Running;
      if (status == "StartPending" || status == "ContinuePending")
        return ProtectionServiceState.Starting;
      // a stopped service whose exe is gone is broken, not just stopped
      string image = null;
      try { image = p.ImagePath(); } catch (Exception) { }
      string exe = ExeFromImagePath(image);
      if (exe != null && !File.Exists(exe))
        return ProtectionServiceState.Broken;
      return ProtectionServiceState.Stopped;
    }

    /// <summary>The program part of a service ImagePath: the quoted
    /// exe if quoted, otherwise up to .exe (arguments may follow)
    /// or the whole string.</summary>
    public static string ExeFromImagePath(string image)
    {
      if (string.IsNullOrWhiteSpace(image)) return null;
      // Environment variables are expanded first, so %SystemRoot%\x.exe becomes a full path before
      // parsing.
      image = Environment.ExpandEnvironmentVariables(image.Trim());
      if (image.StartsWith("\""))
      {
        int end = image.IndexOf('"', 1);
        // For "C:\A B\s.exe" -x the result is C:\A B\s.exe. An empty pair of quotes, or a missing
        // closing quote, gives null.
        return end > 1 ? image.Substring(1, end - 1) : null;
      }
      int dot = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
      // Unquoted C:\A\s.exe -x gives C:\A\s.exe. With no .exe, or with .exe at position 0, the
      // whole string is returned.
      return dot > 0 ? image.Substring(0, dot + 4) : image;
    }

    public static bool NeedsRepair(ProtectionServiceState s)
    {
      // Running, Starting and Unknown never call for a repair.
      return s == ProtectionServiceState.Stopped || s == ProtectionServiceState.Disabled
        || s == ProtectionServiceState.Missing || s == ProtectionServiceState.Broken;
    }

    /// <summary>At most once a day, or again when the clock went
    /// back.</summary>
    public static bool ShouldAsk(DateTime? lastAskedUtc, DateTime nowUtc)
    {
      // Example: if the user was asked at 10:00, then 09:59 the next day is 23:59 later and gives
      // false, while 10:00 gives true. A stored time later than now also gives true.
      return !lastAskedUtc.HasValue
        || (nowUtc - lastAskedUtc.Value) >= TimeSpan.FromHours(24)
        || lastAskedUtc.Value > nowUtc;
    }

    public static string ResultMessage(ServiceRepairResult r)
    {
      switch (r)
      {
        // AlreadyOk shares the Repaired text; NotElevated, StartFailed and Failed all fall to the
        // default text.
        case ServiceRepairResult.Repaired:
        case ServiceRepairResult.AlreadyOk:
          return Localization.Loc.T("Engine.ServiceHealth.Repaired");
        case ServiceRepairResult.BinaryMissing:
          return Localization.Loc.T("Engine.ServiceHealth.BinaryMissing");
        case ServiceRepairResult.Cancelled:
          return Localization.Loc.T("Engine.ServiceHealth.Cancelled");
        default:
          return Localization.Loc.T("Engine.ServiceHealth.Failed");
      }
    }

    private class AskState { public DateTime? LastAskedUtc { get; set; } }

    public static DateTime? LastAskedUtc()
    {
      try
      {
        // Any read or parse failure gives null, which makes ShouldAsk answer true.
        if (!File.Exists(StateFile)) return null;
        var s = JsonConvert.DeserializeObject<AskState>(File.ReadAllText(StateFile));
        return s == null ? (DateTime?)null : s.LastAskedUtc;
      }
      catch (Exception) { return null; }
    }

    public static void MarkAsked(DateTime nowUtc)
    {
      try
      {
        // A write failure is swallowed, so the next run may ask again.
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        File.WriteAllText(StateFile,
          JsonConvert.SerializeObject(new AskState { LastAskedUtc = nowUtc }));
      }
      catch (Exception) { }
    }

    /// <summary>The caller asks first. Already elevated is a direct
    /// repair; otherwise exactly one UAC prompt is started and its
    /// exit code is the answer.</summary>
    public static ServiceRepairResult RepairWithPrompt(string appExe, string installFolder)
    {
      // When already elevated, the repair runs directly with an elevation check that always
      // passes.
      if (UacUtils.IsProcessElevated)
        return new ServiceRepairer(new ServiceControl(), installFolder, () => true).Repair();

      try
      {
        // The runas verb needs UseShellExecute and starts the app with RepairArgument behind a UAC
        // prompt. A Win32Exception with native code 1223 is reported as Cancelled; any other
        // exception is reported as Failed.
        var psi = new ProcessStartInfo(appExe, RepairArgument);
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        using (var p = Process.Start(psi))
        {
          if (p == null) return ServiceRepairResult.Failed;
          if (!p.WaitForExit(120 * 1000)) return ServiceRepairResult.Failed;
          // The child's exit code is the result. A code that isn't a defined enum value, a null
          // process, or a wait longer than 120 seconds gives Failed.
          return Enum.IsDefined(typeof(ServiceRepairResult), p.ExitCode)
            ? (ServiceRepairResult)p.ExitCode : ServiceRepairResult.Failed;
        }
      }
      catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
      { return ServiceRepairResult.Cancelled; }
      catch (Exception) { return ServiceRepairResult.Failed; }
    }
  }
}
