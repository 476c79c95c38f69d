/*
 * Keeps five desktop notification switches, all on by default, in one JSON file under the shared
 * program data folder. Load falls back to the defaults for a missing, unreadable or malformed
 * file, and Save reports a failed write as false instead of throwing.
 */
using System;
using System.IO;
using Services.Admin;
using Newtonsoft.Json;

namespace Services.Settings
{
    // What to show on the desktop, one switch per kind of message.
    public sealed class NotifySettings
    {
        // The shared program data folder, so every process reads the same file.
        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraleRel", "notifications.json");

        /// <summary>
        /// The initializers keep a switch that is missing from the file at true, because
        /// Newtonsoft.Json sets only the properties present in the JSON.
        /// </summary>
        public bool Protection { get; set; } = true;
        public bool Subscription { get; set; } = true;
        public bool Offers { get; set; } = true;
        public bool Problems { get; set; } = true;
        public bool WhatsNew { get; set; } = true;

        public static NotifySettings Load()
        {
            try
            {
                // A file holding just the JSON null deserializes to null and is replaced by the
                // defaults.
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<NotifySettings>(File.ReadAllText(FilePath)) ?? new NotifySettings();
            }
            catch (Exception) { /* a bad file means the defaults */ }
            return new NotifySettings();
        }

        public bool Save()
        {
            try
            {
                // A write that fails is a plain false here.
                DataFiles.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
