/*
 * Reads and writes tick counts as named values under the product's HKLM Software key, always in
 * the 64-bit view. Values are stored as invariant-culture strings so that Get can parse them back.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace Services.Admin
{
  public static class LicenseStateStore
  {
    public static long? Get(string name)
    {
      try
      {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.OpenSubKey(@"Software\DraleRel", false))
        {
          if (key == null) return null;
          long ticks;
          // A missing key, a missing value, non-numeric text or any exception all give null.
          return long.TryParse(key.GetValue(name)?.ToString(), out ticks) ? (long?)ticks : null;
        }
      }
      catch (Exception) { return null; }
    }

    public static string Set(string name, long? ticks)
    {
      try
      {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.CreateSubKey(@"Software\DraleRel", true))
        {
          // A null ticks deletes the value, and the false argument means a value that is already
          // absent is no error. The result is null on success, or the exception's type and
          // message.
          if (ticks.HasValue) key.SetValue(name, ticks.Value.ToString(CultureInfo.InvariantCulture));
          else key.DeleteValue(name, false);
        }
        return null;
      }
      catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }
  }
}
