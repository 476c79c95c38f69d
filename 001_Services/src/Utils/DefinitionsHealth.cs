/*
 * Keeps a small JSON record, in the machine-wide application data folder, of when threat
 * definitions were last found current and when and why an update last failed. Load never throws
 * and returns an empty record when the file is missing or unreadable. Current and Failed each
 * change only their own fields through a locked read-modify-write, so one never erases the other's
 * data.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Services.Admin;

namespace Services.Utils
{
    public static class DefinitionsHealth
    {
        public class Record
        {
            public DateTime? LastCurrentUtc { get; set; }
            public DateTime? LastFailureUtc { get; set; }
            public string LastFailure { get; set; }
            public int Version { get; set; }
        }

        /// <summary>
        /// Public and assignable, so the location can be changed before use.
        /// </summary>
        public static string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SpyZooka", "definitions-status.json");

        private static readonly object _gate = new object();

        public static Record Load()
        {
            try
            {
                return System.IO.File.Exists(File)
                    ? JsonConvert.DeserializeObject<Record>(System.IO.File.ReadAllText(File))
                      ?? new Record()
                    : new Record();
            }
            catch (Exception)
            {
                return new Record();
            }
        }

        /// <summary>
        /// A success leaves the last failure in place; ProtectionStatus compares the two times and
        /// ignores a failure older than the success.
        /// </summary>
        public static void Current(int version)
        {
            Update(r =>
            {
                r.LastCurrentUtc = DateTime.UtcNow;
                r.Version = version;
            });
        }

        public static void Failed(string why)
        {
            Update(r =>
            {
                r.LastFailureUtc = DateTime.UtcNow;
                r.LastFailure = why;
            });
        }

        /// <summary>
        /// Always returns true, so used as an exception filter it records the failure and still
        /// lets the catch block run.
        /// </summary>
        public static bool FailedFilter(Exception ex)
        {
            Failed(ex.GetType().Name + ": " + ex.Message);
            return true;
        }

        private static void Update(Action<Record> change)
        {
            try
            {
                // The lock serializes updates within this process only.
                lock (_gate)
                {
                    Record record = Load();
                    change(record);
                    DataFiles.WriteAllText(File, JsonConvert.SerializeObject(record, Formatting.Indented));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
