/*
 * Runs LegacyNames.MigrateHive over HKLM, passing the 64-bit view first and then both the 64-bit
 * and 32-bit views. Any exception comes back as its type and message; null means success.
 */
using Microsoft.Win32;
using Services.Definitions;
using System;

namespace Services.Admin
{
  public static class LegacyMachineKey
  {
    public static string Migrate()
    {
      try
      {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var wow = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
          LegacyNames.MigrateHive(root, new[] { root, wow });
        }
        return null;
      }
      catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }
  }
}
