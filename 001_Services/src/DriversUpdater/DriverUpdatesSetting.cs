/*
 * Holds the on/off choice of always listing driver updates, read and written through the swappable
 * Read and Write delegates under SettingName. AlwaysInclude calls Read on every access and turns
 * any exception into false. Set turns a failing write into no change.
 */
using System;
using Services.Utils;

namespace Services.DriversUpdater
{
    /// <summary>
    /// Whether the Drivers tab leads with driver updates. Off by default.
    ///
    /// Reading and writing are swappable so tests need no registry. Read is live, not cached.
    ///
    /// Fails to off. A registry we can't read keeps the quiet tab.
    /// </summary>
    public static class DriverUpdatesSetting
    {
        public const string SettingName = "AlwaysIncludeDriverUpdates";

        /// <summary>
        /// Reads with a default of false when nothing is stored.
        /// </summary>
        public static Func<bool> Read = () => RegistryUtils.GetRegistrySettingValue(SettingName, false, false);

        public static bool AlwaysInclude
        {
            get { try { return Read(); } catch (Exception) { return false; } }
        }

        /// <summary>
        /// Persists the caller's own toggle.
        /// </summary>
        public static Action<bool> Write = v => RegistryUtils.SetRegistrySettingValue(SettingName, v);

        /// <summary>
        /// Swallows: a setting we can't write just keeps its previous value.
        /// </summary>
        public static void Set(bool on) { try { Write(on); } catch (Exception) { } }
    }
}
