/*
 * Turns an update offer into one action. Decide compares the offered with the installed version
 * and allows a downgrade only on the forced silent path and never below RollbackFloor. The parse
 * helpers turn raw answer fields into a Version or a force flag and treat malformed input as
 * absent, while Describe and Log record each decision as a single line.
 */
using System;
using Services.Interfaces;

namespace Services.AppUpdate
{
  /// <summary>
  /// Guarded update decision: a missing or unknown offer is no decision and never
  /// reads as version 0.
  /// </summary>
  public static class UpdateDecision
  {
    /// <summary>Lowest offered version a Force_Update silent rollback may land a box on.</summary>
    public static readonly Version RollbackFloor = new Version(5, 4, 0, 1);

    /// <summary>
    /// Pure decision over the installed version, the offered version (null = none offered)
    /// and the Force_Update bit. Nothing fires on no offer.
    /// </summary>
    public static UpdateAction Decide(Version installed, Version offered, bool forceUpdate,
      bool silentPath, bool validAnswer = true)
    {
      if (!validAnswer || installed == null || offered == null)
        return UpdateAction.None; // no version, no decision
      int cmp = offered.CompareTo(installed);
      if (cmp > 0)
        return UpdateAction.Upgrade;
      if (cmp == 0)
        return UpdateAction.None;
      // A downgrade only on the forced silent path, and never below the floor.
      if (!silentPath || !forceUpdate)
        return UpdateAction.None;
      if (offered.CompareTo(RollbackFloor) < 0)
        return UpdateAction.None;
      return UpdateAction.Rollback;
    }

    /// <summary>Writes a decision line to the log; never throws.</summary>
    public static void Log(ILog log, string line)
    {
      try
      {
        // A null log is skipped and a throwing logger is swallowed, so logging never interrupts
        // the decision.
        if (log != null)
          log.Error(line);
      }
      catch (Exception) { }
    }

    /// <summary>One-line diagnostic of the decision inputs and result.</summary>
    public static string Describe(Version installed, Version offered, bool forceUpdate,
      bool silentPath, bool validAnswer, UpdateAction action)
    {
      return "[UpdateDecision] installed=" + installed + " offered=" + (offered != null ? offered.ToString() : "(none)")
        + " ForceUpdate=" + (forceUpdate ? "1" : "0")
        + " path=" + (silentPath ? "silent" : "in-app")
        + " answer=" + (validAnswer ? "valid" : "none")
        + " -> " + action.ToString();
    }

    /// <summary>field: 1 = forced; anything else, null, is NOT forced.</summary>
    public static bool ParseForceUpdate(string value)
      => (value ?? "").Trim() == "1";

    /// <summary>Only a parsable version answer is usable; malformed data is no version.</summary>
    public static Version ParseOfferedVersion(string value)
    {
      Version parsed;
      if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value.Trim(), out parsed))
        return null;
      return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }

    /// <summary>Whether the current version is newer than the previous one.</summary>
    public static bool IsUpgradeFrom(string previous, string current)
    {
      Version oldVersion = ParseOfferedVersion(previous), newVersion = ParseOfferedVersion(current);
      if (oldVersion == null || newVersion == null)
        return true; // never suppress an otherwise valid answer
      return newVersion.CompareTo(oldVersion) > 0;
    }
  }
}
