/*
 * Writes one string setting under the product's HKLM Software key, preferring whichever registry
 * view already holds that key.
 */
using Microsoft.Win32;
using System;

namespace Services.Admin
{
  public static class MachineSettings
  {
    public static string SetValue(string name, string value)
    {
      try
      {
        // The 32-bit view is tried first, so when both views hold the key only the 32-bit one is
        // written. A view without the key opens as null and the loop moves on.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var key = root.OpenSubKey(@"Software\DraleRel", true))
        {
          if (key == null) continue;
          key.SetValue(name, value);
          return null; // wrote an existing hive
        }
        // neither bitness has the hive yet: create in WOW6432Node
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var key = root.CreateSubKey(@"Software\DraleRel"))
          key.SetValue(name, value);
        return null;
      }
      catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }
  }
}
