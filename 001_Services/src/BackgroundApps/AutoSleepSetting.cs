/*
 * Keeps an on/off switch stored as the existence of a file under the all-users data folder, so
 * every process reads the same value. Readers check only whether the file exists. Set creates or
 * deletes the file and then reports the state actually found on disk.
 */
using System;
using System.IO;

namespace Services.BackgroundApps
{
    /// <summary>Whether SpyZooka is allowed to put background software to sleep without being asked. The switch is a file, so it crosses every process.</summary>
    public static class AutoSleepSetting
    {
        /// <summary>The released build's value.</summary>
        public const bool Released = true;

        /// <summary>True when the switch file is there.</summary>
        public static bool SwitchOn
        {
            // Any error while checking counts as off.
            get { try { return File.Exists(OnFile); } catch (Exception) { return false; } }
        }

        /// <summary>What installed code asks.</summary>
        public static bool IsOn { get { return SwitchOn; } }

        /// <summary>Turn it on or off: the switch file is the setting and whether it exists is all there is to decide.</summary>
        public static bool Set(bool on)
        {
            try
            {
                if (!on) Admin.DataFiles.Delete(OnFile);
                else Admin.DataFiles.WriteAllText(OnFile, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception) { }
            // Errors from Set are swallowed, so the return value re-read from disk is the only
            // sign of whether the change took.
            return SwitchOn;
        }

        /// <summary>Where the switch file lives, under the all-users data folder.</summary>
        public static string OnFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SpyZooka", "autosleep-on");
    }
}
